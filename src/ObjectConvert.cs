/*
 * Converts between BaseObj messages and a length-prefixed wire format, and parses binary media
 * packets into MediaObj. GetSendData serializes with BinaryFormatter and prepends a
 * PACKET_SIZE-byte ASCII decimal length that counts the header itself. On receive, CheckRecvPacket
 * reads that header to learn when a whole message has arrived, and GetRecvData strips it and
 * deserializes through BaseObjBinder. GetMediaObject splits a buffer into a VNP_MEDIA_HEADER and
 * its body, and MakeMediaObject reads the per-type header at the start of that body.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Diagnostics;

using CommonLib;
using CommonLib.Network;

namespace NetServerLib
{
    public class ObjectConvert
    {
        public enum MEDIA_SESSION_TYPE
        {
            NONE = 0,
            PLAYBACK = 1,
            BACKUP = 2,
            PLAYBACKTEST = 3,
            PLAYBACKTEST1 = 4,
            PLAYBACKTEST2 = 5,
        }

        /// <summary>
        /// Width of the length header in bytes; GetDataLength also uses it as the radix when
        /// parsing those digits.
        /// </summary>
        public const int PACKET_SIZE = 10;

        /// <summary>
        /// BytesToObject 가 만드는 형식: BaseObj 파생 클래스와 열거형만, 그 밖의 형식은 SerializationException
        /// </summary>
        private class BaseObjBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves by assembly-qualified name; a type that cannot be found also ends in
                // the exception below.
                Type type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                if (type != null && (typeof(BaseObj).IsAssignableFrom(type) || type.IsEnum))
                    return type;
                throw new System.Runtime.Serialization.SerializationException(String.Format("type not allowed: {0}, {1}", typeName, assemblyName));
            }
        }

        /// <summary>
        /// Returns null when serialization fails, for example on a type not marked [Serializable].
        /// </summary>
        public static byte[] ObjectToBytes(object obj)
        {
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                MemoryStream stream = new MemoryStream();
                bf.Serialize(stream, obj);
                byte[] bufferOut = new byte[stream.Length];
                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, so only stream.Length bytes are copied.
                Buffer.BlockCopy(stream.GetBuffer(), 0, bufferOut, 0, bufferOut.Length);
                return bufferOut;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns null on any failure, whether a type rejected by the binder or truncated data;
        /// callers cannot tell these cases apart.
        /// </summary>
        public static object BytesToObject(byte[] buffer)
        {
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new BaseObjBinder();
                MemoryStream stream = new MemoryStream(buffer);
                return bf.Deserialize(stream);
            }
            catch (System.Runtime.Serialization.SerializationException e)
            {
                Debug.WriteLine(e);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads bytes startIndex through endIndex inclusive as ASCII decimal digits, 48 being '0'.
        /// The header "0000000123" gives 123. A non-digit byte is not rejected and simply adds its
        /// value minus 48.
        /// </summary>
        public static int GetDataLength(byte[] data, int startIndex, int endIndex)
        {
            int nLength = 0;
            for (int i = startIndex; i <= endIndex; i++)
            {
                nLength = nLength * PACKET_SIZE + (data[i] - 48);
            }
            return nLength;
        }

        /// <summary>
        /// Needs the full 10-byte header first, then parses the length and caches it in
        /// packet.PacketLength for later calls; a length of zero or less is refused. With header
        /// "0000000123" this returns false until RecvLength reaches 123.
        /// </summary>
        public static bool CheckRecvPacket(RecvPacket packet)
        {
            if (packet.RecvLength < PACKET_SIZE)
                return false;
            if (packet.PacketLength <= 0)
                packet.PacketLength = GetDataLength(packet.Buffer, 0, (PACKET_SIZE - 1));
            if (packet.RecvLength < packet.PacketLength || packet.PacketLength <= 0)
                return false;

            return true;
        }

        public static BaseObj GetRecvData(RecvPacket packet)
        {
            if (packet == null)
                return null;
            // Expects PacketLength already set, as CheckRecvPacket does. The body is bytes
            // PACKET_SIZE through PacketLength-1, and a result that is not a BaseObj comes back as
            // null.
            if (packet.Buffer.Length < PACKET_SIZE || packet.PacketLength < PACKET_SIZE)
                return null;
            int nLength = packet.PacketLength - PACKET_SIZE;
            byte[] objData = new byte[nLength];
            System.Array.Copy(packet.Buffer, PACKET_SIZE, objData, 0, nLength);
            return BytesToObject(objData) as BaseObj;
        }

        public static byte[] GetSendData(BaseObj baseObj)
        {
            byte[] bySendbuffer = null;
            try
            {
                byte[] objData = ObjectToBytes(baseObj);
                // For a 113-byte serialized object the total is 123, strLeng is "123" and
                // nZeroSize is 7, so the header is seven '0' bytes then '1','2','3'. If
                // serialization failed, objData is null, this line throws and null is returned.
                int nLength = objData.Length + PACKET_SIZE;
                string strLeng = nLength.ToString();
                int nZeroSize = PACKET_SIZE - strLeng.Length;
                bySendbuffer = new byte[nLength];
                for (int i = 0, j = 0; i < PACKET_SIZE; i++)
                {
                    if (nZeroSize - i > 0)
                        bySendbuffer[i] = 48;
                    else
                        bySendbuffer[i] = (byte)strLeng[j++];
                }
                System.Array.Copy(objData, 0, bySendbuffer, PACKET_SIZE, objData.Length);
            }
            catch (Exception)
            {
                return null;
            }
            return bySendbuffer;
        }

        #region connector

        /// <summary>
        /// Chooses by packetHeader.media_type and reads the matching struct from the start of
        /// btFrameData; an unrecognised type returns null. Only the MPEG4 branch copies frame
        /// sequence and size, and the MJPEG and audio branches set no frame type.
        /// </summary>
        private static MediaObj MakeMediaObject(VNP_MEDIA_HEADER packetHeader, byte[] btFrameData)
        {
            MediaObj retVal = null;
            uint nFrameSize = 0;
            if ((int)MEDIA_TYPE.VIDEO_H264 == packetHeader.media_type)
            {
                MEDIA_VIDEO_HEADER videoHeader = (MEDIA_VIDEO_HEADER)ObjectByteArrayConverter.ByteArrayToObject(btFrameData, typeof(MEDIA_VIDEO_HEADER));
                nFrameSize = (uint)Marshal.SizeOf(typeof(MEDIA_VIDEO_HEADER));

                retVal = new MediaObj();
                retVal.m_nMediaID = packetHeader.media_session;
                retVal.m_nStreamType = (STREAM_TYPE)videoHeader.stream_type;
                retVal.m_nMediaType = MEDIA_TYPE.VIDEO_H264;
                retVal.m_nFrameType = (FRAME_TYPE)videoHeader.frame_type;
                retVal.m_nRecTimeHigh = (uint)videoHeader.rec_time_high;
                retVal.m_nRecTimeLow = (uint)videoHeader.rec_time_low;
            }
            else if ((int)MEDIA_TYPE.VIDEO_MJPEG == packetHeader.media_type)
            {
                MEDIA_VIDEO_HEADER videoHeader = (MEDIA_VIDEO_HEADER)ObjectByteArrayConverter.ByteArrayToObject(btFrameData, typeof(MEDIA_VIDEO_HEADER));
                nFrameSize = (uint)Marshal.SizeOf(typeof(MEDIA_VIDEO_HEADER));

                retVal = new MediaObj();
                retVal.m_nMediaID = packetHeader.media_session;
                retVal.m_nStreamType = (STREAM_TYPE)videoHeader.stream_type;
                retVal.m_nMediaType = MEDIA_TYPE.VIDEO_MJPEG;
                retVal.m_nRecTimeHigh = (uint)videoHeader.rec_time_high;
                retVal.m_nRecTimeLow = (uint)videoHeader.rec_time_low;
            }
            else if ((int)MEDIA_TYPE.VIDEO_MPEG4 == packetHeader.media_type)
            {
                MEDIA_VIDEO_HEADER videoHeader = (MEDIA_VIDEO_HEADER)ObjectByteArrayConverter.ByteArrayToObject(btFrameData, typeof(MEDIA_VIDEO_HEADER));
                nFrameSize = (uint)Marshal.SizeOf(typeof(MEDIA_VIDEO_HEADER));

                retVal = new MediaObj();
                retVal.m_nMediaID = packetHeader.media_session;
                retVal.m_nStreamType = (STREAM_TYPE)videoHeader.stream_type;
                retVal.m_nFrameSequence = videoHeader.frame_sequence;
                retVal.m_nMediaType = MEDIA_TYPE.VIDEO_MPEG4;
                retVal.m_nFrameType = (FRAME_TYPE)videoHeader.frame_type;
                retVal.m_nWidth = videoHeader.frame_width;
                retVal.m_nHeight = videoHeader.frame_height;
                retVal.m_nRecTimeHigh = (uint)videoHeader.rec_time_high;
                retVal.m_nRecTimeLow = (uint)videoHeader.rec_time_low;
            }
            else if ((int)MEDIA_TYPE.AUDIO_ULAW == packetHeader.media_type)
            {
                MEDIA_AUDIO_HEADER audioHeader = (MEDIA_AUDIO_HEADER)ObjectByteArrayConverter.ByteArrayToObject(btFrameData, typeof(MEDIA_AUDIO_HEADER));
                nFrameSize = (uint)Marshal.SizeOf(typeof(MEDIA_AUDIO_HEADER));

                retVal = new MediaObj();
                retVal.m_nMediaID = packetHeader.media_session;
                retVal.m_nStreamType = (STREAM_TYPE)audioHeader.stream_type;
                retVal.m_nMediaType = MEDIA_TYPE.AUDIO_ULAW;
                retVal.m_nRecTimeHigh = (uint)audioHeader.rec_time_high;
                retVal.m_nRecTimeLow = (uint)audioHeader.rec_time_low;
            }
            else if ((int)MEDIA_TYPE.METADATA == packetHeader.media_type)
            {
                MEDIA_METADATA_HEADER mtdHeader = (MEDIA_METADATA_HEADER)ObjectByteArrayConverter.ByteArrayToObject(btFrameData, typeof(MEDIA_METADATA_HEADER));
                nFrameSize = (uint)Marshal.SizeOf(typeof(MEDIA_METADATA_HEADER));

                retVal = new MediaObj();
                retVal.m_nMediaID = packetHeader.media_session;
                retVal.m_nStreamType = (STREAM_TYPE)mtdHeader.stream_type;
                retVal.m_nMetadataType = (METADATA_TYPE)mtdHeader.metadata_type;
                retVal.m_nMediaType = MEDIA_TYPE.METADATA;
                // The metadata header has no frame type, so a frame_size of 0 is recorded as
                // I_FRAME and anything else as P_FRAME.
                if (0 == mtdHeader.frame_size)
                    retVal.m_nFrameType = FRAME_TYPE.I_FRAME;
                else
                    retVal.m_nFrameType = FRAME_TYPE.P_FRAME;
                retVal.m_nRecTimeHigh = (uint)mtdHeader.rec_time_high;
                retVal.m_nRecTimeLow = (uint)mtdHeader.rec_time_low;
            }
            return retVal;
        }

        /// <summary>
        /// Expects buf to begin with a VNP_MEDIA_HEADER, with the rest as the body. Exceptions are
        /// logged and give null.
        /// </summary>
        public static MediaObj GetMediaObject(byte[] buf)
        {
            MediaObj retVal = null;
            try
            {
                VNP_MEDIA_HEADER packet_header = (VNP_MEDIA_HEADER)ObjectByteArrayConverter.ByteArrayToObject(buf, typeof(VNP_MEDIA_HEADER));
                int nSize = Marshal.SizeOf(typeof(VNP_MEDIA_HEADER));

                byte[] bodybuf = new byte[buf.Length - nSize];
                Array.Copy(buf, nSize, bodybuf, 0, bodybuf.Length);

                retVal = MakeMediaObject(packet_header, bodybuf);
                if (null != retVal)
                {
                    // For H.264 and metadata I-frames the frame list is cleared first, so it holds
                    // just this frame; other frames are appended. The stored body still begins
                    // with the per-type header read in MakeMediaObject.
                    if (((retVal.m_nMediaType == MEDIA_TYPE.VIDEO_H264) && retVal.m_nFrameType == FRAME_TYPE.I_FRAME)
                        || ((retVal.m_nMediaType == MEDIA_TYPE.METADATA) && retVal.m_nFrameType == FRAME_TYPE.I_FRAME))
                    {
                        retVal.m_lstFrameData.Clear();
                        retVal.m_lstFrameData.Add(bodybuf);
                    }
                    else
                    {
                        retVal.m_lstFrameData.Add(bodybuf);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            return retVal;
        }
        #endregion
    }
}
