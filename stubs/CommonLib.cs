// Replacement for the maker's library CommonLib, which can't be had: only the members that
// NetServerLib uses, written from its callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CommonLib.Control
{
    public enum NVR_DEBUG_LEVEL
    {
        TRACE,
        ERROR,
    }

    public static class NVRUtil
    {
        /// <summary>
        /// Writes a debug message through System.Diagnostics.Trace.
        /// </summary>
        public static void OutputDebugString(string strMessage)
        {
            Trace.WriteLine(strMessage);
        }

        public static void OutputDebugString(int nLevel, object sender, string strMessage)
        {
            OutputDebugString(string.Format("[{0}] {1}: {2}", nLevel, sender.GetType().Name, strMessage));
        }

        public static void OutputDebugString(NVR_DEBUG_LEVEL nLevel, object sender, string strMessage)
        {
            OutputDebugString(string.Format("[{0}] {1}: {2}", nLevel, sender.GetType().Name, strMessage));
        }
    }
}

namespace CommonLib
{
    [Serializable()]
    public class BaseObj
    {
    }

    public enum MEDIA_TYPE
    {
        VIDEO_H264 = 1,
        VIDEO_MJPEG = 2,
        VIDEO_MPEG4 = 3,
        AUDIO_ULAW = 4,
        METADATA = 5,
    }

    /// <summary>
    /// Values come from the media headers' stream_type.
    /// </summary>
    public enum STREAM_TYPE
    {
    }

    public enum FRAME_TYPE
    {
        I_FRAME = 1,
        P_FRAME = 2,
    }

    /// <summary>
    /// Values come from MEDIA_METADATA_HEADER.metadata_type.
    /// </summary>
    public enum METADATA_TYPE
    {
    }

    public class MediaObj
    {
        public int m_nMediaID;
        public STREAM_TYPE m_nStreamType;
        public MEDIA_TYPE m_nMediaType;
        public int m_nFrameSequence;
        public FRAME_TYPE m_nFrameType;
        public int m_nWidth;
        public int m_nHeight;
        public uint m_nRecTimeHigh;
        public uint m_nRecTimeLow;
        public METADATA_TYPE m_nMetadataType;
        public List<byte[]> m_lstFrameData = new List<byte[]>();
    }
}

namespace CommonLib.Network
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VNP_MEDIA_HEADER
    {
        public int media_type;
        public int media_session;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MEDIA_VIDEO_HEADER
    {
        public int stream_type;
        public int frame_type;
        public int frame_sequence;
        public int frame_width;
        public int frame_height;
        public int rec_time_high;
        public int rec_time_low;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MEDIA_AUDIO_HEADER
    {
        public int stream_type;
        public int rec_time_high;
        public int rec_time_low;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MEDIA_METADATA_HEADER
    {
        public int stream_type;
        public int metadata_type;
        public int frame_size;
        public int rec_time_high;
        public int rec_time_low;
    }
}
