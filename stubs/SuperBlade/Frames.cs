// Replacement of the recorder's frame types, which can't be had: only the fields that BinaryExtractor reads.
using System;

namespace SuperBlade.PictureQueueAppender
{
    // 640x480 pixels, 4 bytes each: blue, green, red, unused.
    [Serializable]
    public class PictureFrame
    {
        public DateTime Time;
        public long RawTimestamp;
        public byte[] RawData;
    }

    // 640x480 depth values, row by row.
    [Serializable]
    public class DepthFrame
    {
        public DateTime Time;
        public long RawTimestamp;
        public short[] RawData;
    }
}

namespace SuperBlade.FaceTrackingQueueAppender
{
    [Serializable]
    public struct FacePoint
    {
        public float X;
        public float Y;
        public float Z;
    }

    [Serializable]
    public class FaceTrackingFrame
    {
        public DateTime Time;
        public long rawTimestamp;
        public FacePoint[] data;
    }
}

namespace SuperBlade.AudioQueueAppender
{
    // 16 kHz, 16-bit, mono PCM.
    [Serializable]
    public class AudioFrame
    {
        public int Index;
        public DateTime Time;
        public byte[] RawData;
    }
}

namespace SuperBlade.WindowQueueAppender
{
    [Serializable]
    public class WordSegmentFrame
    {
        public enum Timing
        {
            BEGINAT,
            ENDAT
        }

        public DateTime Time;
        public Timing timing;
        public string word;
        public bool ok;
    }
}
