using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using SuperBlade.PictureQueueAppender;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinaryExtractor.Tests
{
    public class ProgramTests
    {
        static readonly DateTime Start = new DateTime(2026, 1, 2, 3, 4, 5, 678);

        // Writes the frames into a .bin in a new folder and runs the program's entry point there.
        static string Run(string binName, string[] args, params object[] frames)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var formatter = new BinaryFormatter();
            using (var stream = new FileStream(Path.Combine(folder, binName), FileMode.Create))
            {
                foreach (var frame in frames)
                {
                    formatter.Serialize(stream, frame);
                }
            }
            Environment.CurrentDirectory = folder;
            Assembly.Load("BinaryExtractor").EntryPoint.Invoke(null, new object[] { args });
            return folder;
        }

        static PictureFrame Picture(int n)
        {
            var frame = new PictureFrame { Time = Start.AddMilliseconds(n * 40), RawTimestamp = 500 + n, RawData = new byte[640 * 480 * 4] };
            for (int i = 0; i < frame.RawData.Length; i++)
            {
                frame.RawData[i] = (byte)(i * 7 + i / 2560 + n * 50);
            }
            return frame;
        }

        [Fact]
        public void PictureFramesBecomePngsAndTimes()
        {
            var frames = new[] { Picture(0), Picture(1) };
            var folder = Run("rec.bin", new[] { "rec.bin" }, frames);

            var names = new[] { "2026-01-02_03-04-05-678_500.png", "2026-01-02_03-04-05-718_501.png" };
            for (int n = 0; n < frames.Length; n++)
            {
                var frame = frames[n];
                using (var bmp = new Bitmap(Path.Combine(folder, "RGBImages", names[n])))
                {
                    Assert.Equal(new Size(640, 480), bmp.Size);
                    for (int i = 0; i < 640 * 480; i += 997)
                    {
                        var color = bmp.GetPixel(i % 640, i / 640);
                        Assert.Equal(new[] { frame.RawData[i * 4 + 2], frame.RawData[i * 4 + 1], frame.RawData[i * 4] }, new[] { color.R, color.G, color.B });
                    }
                }
            }
            Assert.Equal(new[] { "2026-01-02_03-04-05-678 500", "2026-01-02_03-04-05-718 501" }, File.ReadAllLines(Path.Combine(folder, "_JustRecordtheTime_pic.txt")));
        }
    }
}
