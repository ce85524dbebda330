using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using SuperBlade.PictureQueueAppender;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinaryExtractor.Tests
{
    public class ProgramTests
    {
        static readonly DateTime Start = new DateTime(2026, 1, 2, 3, 4, 5, 678);

        // Writes the frames, and the D2C table if given, into a new folder and runs the program's entry point there.
        static string Run(string table, string[] args, params object[] frames)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (table != null)
            {
                File.WriteAllText(Path.Combine(folder, "D2C_test.csv"), table);
            }
            var formatter = new BinaryFormatter();
            using (var stream = new FileStream(Path.Combine(folder, args.Length == 1 ? args[0] : "output.bin"), FileMode.Create))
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
            var folder = Run(null, new[] { "rec.bin" }, frames);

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
    
        [Fact]
        public void DepthFramesAreMovedThroughTheD2CTable()
        {
            // depth pixel (x, y) moves to colour pixel (x + 3, y + 2), wrapping round the frame
            var table = new StringBuilder();
            for (int i = 0; i < 640 * 480; i++)
            {
                table.AppendLine(String.Format("{0},{1}", (i % 640 + 3) % 640, (i / 640 + 2) % 480));
            }
            var frame = new DepthFrame { Time = Start, RawTimestamp = 7, RawData = new short[640 * 480] };
            for (int i = 0; i < frame.RawData.Length; i++)
            {
                frame.RawData[i] = (short)(i * 37 + 5);
            }
            frame.RawData[10 + 20 * 640] = 0x5546; // 5-5-5 colour 21, 10, 6

            var folder = Run(table.ToString(), new[] { "rec.bin" }, frame);

            var csv = File.ReadAllLines(Path.Combine(folder, "AdjustedDepthData", "2026-01-02_03-04-05-678_7_adjust.csv")).Select(line => line.Split(',')).ToArray();
            Assert.Equal(480, csv.Length);
            for (int i = 0; i < frame.RawData.Length; i++)
            {
                Assert.Equal(((ushort)frame.RawData[i]).ToString(), csv[(i / 640 + 2) % 480][(i % 640 + 3) % 640]);
            }
            using (var bmp = new Bitmap(Path.Combine(folder, "AdjustedDepthImages", "2026-01-02_03-04-05-678_7_adjust_depth.png")))
            {
                Assert.Equal(new Size(640, 480), bmp.Size);
                var color = bmp.GetPixel(13, 22);
                Assert.Equal(new[] { 173, 82, 49 }, new int[] { color.R, color.G, color.B });
            }
        }
    }
}
