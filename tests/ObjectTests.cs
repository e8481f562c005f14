/*
 * Tests ObjectConvert's framing, serialization and media parsing, and the byte, struct and string
 * extension methods, without any network. A frame starts with PACKET_SIZE bytes of zero-padded
 * ASCII digits giving the whole frame length, followed by the serialized object. The framing tests
 * copy such a frame into a RecvPacket and pass it through CheckRecvPacket, GetRecvData and a
 * session's DispatchPacket. The media tests lay out a VNP_MEDIA_HEADER, a header for the media
 * type and a payload with ObjectToByteArray, then read them back through GetMediaObject. The last
 * test sets the send-queue limit by writing MSInfo.ini and deletes the file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using CommonLib;
using CommonLib.Network;
using MSLib.MSInfo;
using Xunit;

namespace NetServerLib.Tests
{
    public class ObjectTests
    {
        [Fact]
        public void ReqMediaTypeRoundTripsThroughLengthHeader()
        {
            byte[] btFrame = Peers.Frame(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACKTEST);
            // The header counts the header bytes too; a 250-byte frame, for example, begins with
            // "0000000250".
            Assert.Equal(btFrame.Length.ToString("D10"), Encoding.ASCII.GetString(btFrame, 0, ObjectConvert.PACKET_SIZE));

            // The buffer is sized to the frame, and RecvLength tells the check how many bytes of
            // it have arrived so far.
            RecvPacket packet = new RecvPacket(null, btFrame.Length);
            btFrame.CopyTo(packet.Buffer, 0);
            // One byte short, so CheckRecvPacket must report the frame as not yet complete.
            packet.RecvLength = btFrame.Length - 1;
            Assert.False(ObjectConvert.CheckRecvPacket(packet));
            packet.RecvLength = btFrame.Length;
            // Once every byte is in, the check passes and sets PacketLength from the header.
            Assert.True(ObjectConvert.CheckRecvPacket(packet));
            Assert.Equal(btFrame.Length, packet.PacketLength);

            ReqMediaType req = Assert.IsType<ReqMediaType>(ObjectConvert.GetRecvData(packet));
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACKTEST, req.MediaSessType);

            TestSession session = new TestSession();
            // DispatchPacket hands the complete frame to OnReceived, which queues it, and the test
            // expects RecvLength to be reset to 0 afterwards, ready for the next frame.
            session.DispatchPacket(packet);
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACKTEST, session.TakeObject());
            Assert.Equal(0, packet.RecvLength);
        }

        [Serializable]
        public class CarrierObj : BaseObj
        {
            public object m_Inner = new Version(1, 2);
        }

        [Fact]
        public void MalformedObjectDataGivesNull()
        {
            // A buffer shorter than the header, and a 32-byte buffer with no serialized object in
            // it, both give null instead of throwing.
            Assert.Null(ObjectConvert.GetRecvData(new RecvPacket(this, ObjectConvert.PACKET_SIZE - 1)));
            Assert.Null(ObjectConvert.GetRecvData(new RecvPacket(this, 32)));
            Assert.Null(ObjectConvert.BytesToObject(Encoding.ASCII.GetBytes("not a serialized object")));

            // a message may only rebuild BaseObj types and enums, not any type a peer names
            byte[] btFrame = ObjectConvert.GetSendData(new CarrierObj());
            RecvPacket packet = new RecvPacket(null, btFrame.Length);
            btFrame.CopyTo(packet.Buffer, 0);
            packet.RecvLength = btFrame.Length;
            // The frame itself is well formed, so the null below comes from the object inside it.
            Assert.True(ObjectConvert.CheckRecvPacket(packet));
            Assert.Null(ObjectConvert.GetRecvData(packet));
        }

        [Theory]
        [InlineData(MEDIA_TYPE.VIDEO_H264, FRAME_TYPE.I_FRAME)]
        [InlineData(MEDIA_TYPE.VIDEO_H264, FRAME_TYPE.P_FRAME)]
        [InlineData(MEDIA_TYPE.VIDEO_MJPEG, FRAME_TYPE.P_FRAME)]
        [InlineData(MEDIA_TYPE.VIDEO_MPEG4, FRAME_TYPE.P_FRAME)]
        [InlineData(MEDIA_TYPE.AUDIO_ULAW, FRAME_TYPE.P_FRAME)]
        [InlineData(MEDIA_TYPE.METADATA, FRAME_TYPE.I_FRAME)]
        [InlineData(MEDIA_TYPE.METADATA, FRAME_TYPE.P_FRAME)]
        public void MediaObjectTakesHeaderValues(MEDIA_TYPE nType, FRAME_TYPE nFrameType)
        {
            // Only the metadata cases use this: the test expects a frame_size of 0 to come back as
            // I_FRAME and 16 as P_FRAME, as checked below.
            int nFrameSize = nFrameType == FRAME_TYPE.I_FRAME ? 0 : 16;
            // Audio uses the audio header, metadata the metadata header, and every video type the
            // video header.
            object header = nType == MEDIA_TYPE.AUDIO_ULAW
                ? new MEDIA_AUDIO_HEADER { stream_type = 2, rec_time_high = 3, rec_time_low = 4 }
                : nType == MEDIA_TYPE.METADATA
                ? new MEDIA_METADATA_HEADER { stream_type = 2, metadata_type = 5, frame_size = nFrameSize, rec_time_high = 3, rec_time_low = 4 }
                : new MEDIA_VIDEO_HEADER { stream_type = 2, frame_type = (int)nFrameType, frame_sequence = 6, frame_width = 640, frame_height = 480, rec_time_high = 3, rec_time_low = 4 };
            int nHeadSize = Marshal.SizeOf<VNP_MEDIA_HEADER>();
            // Layout: common header, then the type's header, then 8 payload bytes.
            byte[] btBuffer = new byte[nHeadSize + Marshal.SizeOf(header) + 8];
            // ObjectToByteArray writes the struct's packed bytes into the buffer at the given
            // offset, here 0.
            new VNP_MEDIA_HEADER { media_type = (int)nType, media_session = 11 }.ObjectToByteArray(ref btBuffer);
            header.ObjectToByteArray(ref btBuffer, nHeadSize);
            // The last byte is set so the payload is not left all zero and the data comparison at
            // the end covers it.
            btBuffer[btBuffer.Length - 1] = 0x5A;

            MediaObj media = ObjectConvert.GetMediaObject(btBuffer);

            Assert.Equal(nType, media.m_nMediaType);
            Assert.Equal(11, media.m_nMediaID);
            Assert.Equal((STREAM_TYPE)2, media.m_nStreamType);
            Assert.Equal(3u, media.m_nRecTimeHigh);
            Assert.Equal(4u, media.m_nRecTimeLow);
            // Sequence, width and height are checked only in the MPEG4 case.
            if (nType == MEDIA_TYPE.VIDEO_MPEG4)
            {
                Assert.Equal(new[] { 6, 640, 480 }, new[] { media.m_nFrameSequence, media.m_nWidth, media.m_nHeight });
            }
            if (nType == MEDIA_TYPE.METADATA)
            {
                Assert.Equal((METADATA_TYPE)5, media.m_nMetadataType);
            }
            // Frame type is checked for H264, MPEG4 and metadata; the MJPEG and audio cases pass
            // P_FRAME, but it is not checked for them.
            if (nType == MEDIA_TYPE.VIDEO_H264 || nType == MEDIA_TYPE.VIDEO_MPEG4 || nType == MEDIA_TYPE.METADATA)
            {
                Assert.Equal(nFrameType, media.m_nFrameType);
            }
            // The single data entry is everything after VNP_MEDIA_HEADER: the type's header plus
            // the payload, not the payload alone.
            Assert.Equal(btBuffer.ToArrayCopy(nHeadSize), Assert.Single(media.m_lstFrameData));
        }

        [Fact]
        public void MediaBufferShorterThanHeaderGivesNull()
        {
            // One byte short of the common header is enough for null.
            Assert.Null(ObjectConvert.GetMediaObject(new byte[Marshal.SizeOf<VNP_MEDIA_HEADER>() - 1]));
        }

        [Fact]
        public void ConvertersRoundTripStructsAndStrings()
        {
            byte[] btBuffer = new byte[3 + Marshal.SizeOf<VNP_MEDIA_HEADER>()];
            // Offset 3 shows that both writing and reading a struct honour a start offset.
            new VNP_MEDIA_HEADER { media_type = 4, media_session = 300 }.ObjectToByteArray(ref btBuffer, 3);
            VNP_MEDIA_HEADER header = (VNP_MEDIA_HEADER)btBuffer.ByteArrayToObject(3, typeof(VNP_MEDIA_HEADER));
            Assert.Equal(300, header.media_session);
            // ToArrayCopy(3) copies from index 3 to the end, the same bytes as Skip(3).
            Assert.Equal(btBuffer.Skip(3), btBuffer.ToArrayCopy(3));

            byte[] btString = "ab".StringToByte();
            // StringToByte adds a terminating zero byte, so "ab" gives 3 bytes.
            Assert.Equal(new byte[] { (byte)'a', (byte)'b', 0 }, btString);
            // An empty string gives an empty array, not a single zero byte.
            Assert.Empty("".StringToByte());
            byte[] btField = new byte[5];
            btField.SetString("abc");
            // The two unused bytes of the 5-byte field stay zero and are not part of the string
            // read back.
            Assert.Equal("abc", btField.ByteArrayToString());
            btField = new byte[2];
            btField.SetString("abc");
            // SetString cuts the text to the field: "abc" in 2 bytes reads back as "ab".
            Assert.Equal("ab", btField.ByteArrayToString());

            // An empty string converts to zero for each integer type instead of throwing.
            Assert.Equal(new object[] { (byte)0, (ushort)0, (short)0, 0, 0L, 0u, 0ul },
                new object[] { "".ToByte(), "".ToUInt16(), "".ToInt16(), "".ToInt32(), "".ToInt64(), "".ToUInt32(), "".ToUInt64() });
            Assert.Equal(12, "12".ToInt32());
        }

        [Fact]
        public void QueueLimitComesFromTcpBufferSetting()
        {
            // A TestSession constructed now reads TCPBUFFER from the [RecordSession] section of
            // this file in its constructor.
            File.WriteAllText(MSInfoManager.IniFilePath, "[" + MSInfoManager.RecordSession + "]\nTCPBUFFER=5\n");
            try
            {
                Assert.Equal(5, new TestSession().nMaxQueueCount);
            }
            finally
            {
                // Deleted in finally, so a failed assertion cannot leave the limit set for later
                // tests.
                File.Delete(MSInfoManager.IniFilePath);
            }
            // Without the file the limit falls back to 0x280, which is 640.
            Assert.Equal(0x280, new TestSession().nMaxQueueCount);
        }
    }
}
