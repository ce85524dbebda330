// Plain stand-in for the recorder and its camera: writes a sample output.bin and D2C.csv into the current folder.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using SuperBlade.AudioQueueAppender;
using SuperBlade.FaceTrackingQueueAppender;
using SuperBlade.PictureQueueAppender;
using SuperBlade.WindowQueueAppender;

namespace SuperBlade
{
    class Recorder
    {
        static void Main(string[] args)
        {
            var start = DateTime.Now;
            var formatter = new BinaryFormatter();
            using (var stream = new FileStream("output.bin", FileMode.Create))
            {
                for (int n = 0; n < 3; n++)
                {
                    var time = start.AddMilliseconds(n * 33);
                    var picture = new PictureFrame { Time = time, RawTimestamp = 1000 + n, RawData = new byte[640 * 480 * 4] };
                    var depth = new DepthFrame { Time = time, RawTimestamp = 1000 + n, RawData = new short[640 * 480] };
                    for (int i = 0; i < 640 * 480; i++)
                    {
                        picture.RawData[i * 4] = (byte)(i % 640 * 255 / 639);
                        picture.RawData[i * 4 + 1] = (byte)(i / 640 * 255 / 479);
                        picture.RawData[i * 4 + 2] = (byte)(n * 100);
                        depth.RawData[i] = (short)(500 + i / 640 * 8 + n * 100);
                    }
                    var face = new FaceTrackingFrame { Time = time, rawTimestamp = 1000 + n, data = new FacePoint[5] };
                    for (int i = 0; i < face.data.Length; i++)
                    {
                        face.data[i] = new FacePoint { X = 0.01f * i, Y = 0.02f * n, Z = 0.6f };
                    }
                    formatter.Serialize(stream, picture);
                    formatter.Serialize(stream, depth);
                    formatter.Serialize(stream, face);
                }

                // one second of a 440 Hz tone, in ten frames
                for (int n = 0; n < 10; n++)
                {
                    var audio = new AudioFrame { Index = n, Time = start.AddMilliseconds(n * 100), RawData = new byte[3200] };
                    for (int i = 0; i < 1600; i++)
                    {
                        var sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (n * 1600 + i) / 16000));
                        audio.RawData[i * 2] = (byte)sample;
                        audio.RawData[i * 2 + 1] = (byte)(sample >> 8);
                    }
                    formatter.Serialize(stream, audio);
                }

                var words = new[] { "hello", "world" };
                for (int n = 0; n < words.Length; n++)
                {
                    formatter.Serialize(stream, new WordSegmentFrame { Time = start.AddMilliseconds(n * 500), timing = WordSegmentFrame.Timing.BEGINAT, word = words[n], ok = n == 0 });
                    formatter.Serialize(stream, new WordSegmentFrame { Time = start.AddMilliseconds(n * 500 + 400), timing = WordSegmentFrame.Timing.ENDAT, word = words[n], ok = n == 0 });
                }
            }

            // each depth pixel, row by row, maps to the colour pixel a little to its right and below
            var table = new StringBuilder();
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    table.AppendLine(String.Format("{0},{1}", Math.Min(x + 8, 639), Math.Min(y + 4, 479)));
                }
            }
            File.WriteAllText("D2C.csv", table.ToString());
        }
    }
}
