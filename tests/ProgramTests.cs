/*
 * Runs the BinaryExtractor entry point on recordings built inside each test and checks the files
 * it writes. Each test builds frames from the SuperBlade types. Run serializes them with
 * BinaryFormatter into a fresh temporary folder, adds a D2C_test.csv table when one is given,
 * makes that folder the current directory and invokes the entry point by reflection. The tests
 * then read the images, CSV, text and WAV files from that folder and compare them with values
 * derived from the frames. Run changes the process-wide current directory, so test parallelization
 * is turned off.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using SuperBlade.AudioQueueAppender;
using SuperBlade.FaceTrackingQueueAppender;
using SuperBlade.PictureQueueAppender;
using SuperBlade.WindowQueueAppender;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinaryExtractor.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Fixed start time. Its milliseconds, 678, show up in every expected file name and line,
        /// which use the pattern year-month-day_hour-minute-second-millisecond.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 2, 3, 4, 5, 678);

        // Writes the frames, less the last cut bytes, and the D2C table if given, into a new folder and runs the program's entry point there.
        static string Run(string table, string[] args, int cut, params object[] frames)
        {
            // A random folder per call keeps each test's outputs and current directory apart from
            // the others.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (table != null)
            {
                File.WriteAllText(Path.Combine(folder, "D2C_test.csv"), table);
            }
            var formatter = new BinaryFormatter();
            // With exactly one argument, that argument names the recording file. With no arguments
            // the frames go to output.bin, which WithNoArgumentOutputBinIsRead expects the program
            // to read by default.
            using (var stream = new FileStream(Path.Combine(folder, args.Length == 1 ? args[0] : "output.bin"), FileMode.Create))
            {
                foreach (var frame in frames)
                {
                    formatter.Serialize(stream, frame);
                }
                // Dropping cut bytes from the end leaves the last serialized frame incomplete. A
                // cut of 0 leaves the file as written.
                stream.SetLength(stream.Length - cut);
            }
            // The directory is set before the call, so it still points at the folder if the entry
            // point throws. Reflection wraps that exception in TargetInvocationException.
            Environment.CurrentDirectory = folder;
            Assembly.Load("BinaryExtractor").EntryPoint.Invoke(null, new object[] { args });
            return folder;
        }

        /// <summary>
        /// Builds a full-size picture whose bytes vary by position and by n, so channels and frames
        /// can be told apart. Its time steps 40 ms per n: for example, n 1 gives 678 + 40 = 718 ms
        /// and timestamp 501.
        /// </summary>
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
            var folder = Run(null, new[] { "rec.bin" }, 0, frames);

            var names = new[] { "2026-01-02_03-04-05-678_500.png", "2026-01-02_03-04-05-718_501.png" };
            for (int n = 0; n < frames.Length; n++)
            {
                var frame = frames[n];
                using (var bmp = new Bitmap(Path.Combine(folder, "RGBImages", names[n])))
                {
                    Assert.Equal(new Size(640, 480), bmp.Size);
                    // Checks every 997th pixel. The bytes are stored blue, green, red, so byte
                    // i*4+2 must come back as red and byte i*4 as blue.
                    for (int i = 0; i < 640 * 480; i += 997)
                    {
                        var color = bmp.GetPixel(i % 640, i / 640);
                        Assert.Equal(new[] { frame.RawData[i * 4 + 2], frame.RawData[i * 4 + 1], frame.RawData[i * 4] }, new[] { color.R, color.G, color.B });
                    }
                }
            }
            // The time list holds one line per picture: the time, a space, then the raw timestamp.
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
                // Values run past 32767 and wrap to negative shorts. The CSV must show these as
                // unsigned, so a stored -1 is expected as 65535.
                frame.RawData[i] = (short)(i * 37 + 5);
            }
            frame.RawData[10 + 20 * 640] = 0x5546; // 5-5-5 colour 21, 10, 6

            var folder = Run(table.ToString(), new[] { "rec.bin" }, 0, frame);

            var csv = File.ReadAllLines(Path.Combine(folder, "AdjustedDepthData", "2026-01-02_03-04-05-678_7_adjust.csv")).Select(line => line.Split(',')).ToArray();
            // The CSV has one row per colour row. The value of depth pixel i sits at the row and
            // column its table line names.
            Assert.Equal(480, csv.Length);
            for (int i = 0; i < frame.RawData.Length; i++)
            {
                Assert.Equal(((ushort)frame.RawData[i]).ToString(), csv[(i / 640 + 2) % 480][(i % 640 + 3) % 640]);
            }
            using (var bmp = new Bitmap(Path.Combine(folder, "AdjustedDepthImages", "2026-01-02_03-04-05-678_7_adjust_depth.png")))
            {
                Assert.Equal(new Size(640, 480), bmp.Size);
                // Depth pixel (10, 20) lands on colour pixel (13, 22). The expected colours widen
                // each 5-bit channel to 8 bits, for example 21 << 3 | 21 >> 2 = 168 + 5 = 173,
                // with 10 giving 82 and 6 giving 49.
                var color = bmp.GetPixel(13, 22);
                Assert.Equal(new[] { 173, 82, 49 }, new int[] { color.R, color.G, color.B });
            }
        }

        [Fact]
        public void FacePointsAndTimesAreListed()
        {
            var frames = new[]
            {
                new FaceTrackingFrame { Time = Start, rawTimestamp = 11, data = new[] { new FacePoint { X = 1.5f, Y = -2, Z = 3 }, new FacePoint { X = 4, Y = 5, Z = 6.25f } } },
                new FaceTrackingFrame { Time = Start.AddSeconds(1), rawTimestamp = 12, data = new[] { new FacePoint { X = 7, Y = 8, Z = 9 } } }
            };
            var folder = Run(null, new[] { "rec.bin" }, 0, frames);

            // Each point gets its own line: frame time, the point's index within its frame, then X
            // Y Z in shortest float form. The second frame starts again at index 0.
            Assert.Equal(new[] { "2026-01-02_03-04-05-678 0 1.5 -2 3", "2026-01-02_03-04-05-678 1 4 5 6.25", "2026-01-02_03-04-06-678 0 7 8 9" }, File.ReadAllLines(Path.Combine(folder, "3DData.txt")));
            Assert.Equal(new[] { "2026-01-02_03-04-05-678 11", "2026-01-02_03-04-06-678 12" }, File.ReadAllLines(Path.Combine(folder, "_JustRecordtheTime_3D.txt")));
        }

        [Fact]
        public void AudioFramesBecomeOneWavInIndexOrder()
        {
            // The frames arrive as index 1, 2, 0. The WAV joins their bytes by Index into 1 to 8
            // and is named from Start, the time of index 0.
            var folder = Run(null, new[] { "rec.bin" }, 0,
                new AudioFrame { Index = 1, Time = Start.AddMilliseconds(100), RawData = new byte[] { 3, 4, 5, 6 } },
                new AudioFrame { Index = 2, Time = Start.AddMilliseconds(200), RawData = new byte[] { 7, 8 } },
                new AudioFrame { Index = 0, Time = Start, RawData = new byte[] { 1, 2 } });

            var wav = File.ReadAllBytes(Path.Combine(folder, "2026-01-02_03-04-05-678.wav"));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            // The data tag sits at offset 38 rather than 36, so the fmt chunk holds two bytes
            // beyond the basic 16 and the samples begin at byte 46.
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 38, 4));
            Assert.Equal(8, BitConverter.ToInt32(wav, 42));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, wav.Skip(46));
        }

        [Fact]
        public void WordSegmentsArePairedByTime()
        {
            // The world BEGINAT frame comes first in the stream, yet hello is listed first. Each
            // word gets one line: begin time, end time, ok flag and a trailing space.
            var folder = Run(null, new[] { "rec.bin" }, 0,
                new WordSegmentFrame { Time = Start.AddSeconds(2), timing = WordSegmentFrame.Timing.BEGINAT, word = "world" },
                new WordSegmentFrame { Time = Start, timing = WordSegmentFrame.Timing.BEGINAT, word = "hello", ok = true },
                new WordSegmentFrame { Time = Start.AddSeconds(1), timing = WordSegmentFrame.Timing.ENDAT, word = "hello", ok = true },
                new WordSegmentFrame { Time = Start.AddSeconds(3), timing = WordSegmentFrame.Timing.ENDAT, word = "world" });

            Assert.Equal(new[] { "hello 2026-01-02_03-04-05-678 2026-01-02_03-04-06-678 True ", "world 2026-01-02_03-04-07-678 2026-01-02_03-04-08-678 False " }, File.ReadAllLines(Path.Combine(folder, "_CheckItOut.txt")));
        }

        [Fact]
        public void WithNoD2CTableDepthFramesWriteNothing()
        {
            // Without D2C_test.csv, both depth folders are still created but stay empty. The
            // picture that follows the depth frame is still written.
            var folder = Run(null, new[] { "rec.bin" }, 0, new DepthFrame { Time = Start, RawTimestamp = 7, RawData = new short[640 * 480] }, Picture(0));

            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "AdjustedDepthData")));
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "AdjustedDepthImages")));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "RGBImages")));
        }

        [Fact]
        public void WithNoArgumentOutputBinIsRead()
        {
            var folder = Run(null, new string[0], 0, Picture(0));

            Assert.Equal(new[] { "2026-01-02_03-04-05-678 500" }, File.ReadAllLines(Path.Combine(folder, "_JustRecordtheTime_pic.txt")));
        }

        [Fact]
        public void LinesBeforeAFrameThatFailsAreKept()
        {
            // a 320 x 240 depth frame fails the 640 x 480 remap
            Assert.Throws<TargetInvocationException>(() => Run("", new[] { "rec.bin" }, 0,
                new FaceTrackingFrame { Time = Start, rawTimestamp = 11, data = new[] { new FacePoint { X = 1, Y = 2, Z = 3 } } },
                new DepthFrame { Time = Start, RawTimestamp = 7, RawData = new short[320 * 240] }));

            // Run never returns here, so the folder is reached through the current directory it
            // set. The face line written before the failing frame must still be in the file.
            Assert.Equal(new[] { "2026-01-02_03-04-05-678 0 1 2 3" }, File.ReadAllLines(Path.Combine(Environment.CurrentDirectory, "3DData.txt")));
        }

        [Fact]
        public void FramesBeforeACutShortOneAreWritten()
        {
            // Cutting 100 bytes breaks only the second picture. The first still yields one time
            // line and one PNG.
            var folder = Run(null, new[] { "rec.bin" }, 100, Picture(0), Picture(1));

            Assert.Equal(new[] { "2026-01-02_03-04-05-678 500" }, File.ReadAllLines(Path.Combine(folder, "_JustRecordtheTime_pic.txt")));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "RGBImages")));
        }
    }
}
