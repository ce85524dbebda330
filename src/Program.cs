/*
 * Reads a recording file of BinaryFormatter-serialized frames (output.bin, or the single
 * command-line argument) and unpacks each frame type into files in the working directory. Picture
 * frames become PNGs in RGBImages. Depth frames are handled only when a file whose full path
 * contains "D2C" exists: they are remapped through that file's per-pixel coordinate table and
 * saved as CSV and PNG. Face-tracking frames append 3D points and times to text files. Audio and
 * word-segment frames are buffered until reading stops, then written as one WAV (header from
 * WriteWavHeader) and one timing list.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

using SuperBlade;
using SuperBlade.PictureQueueAppender;
using SuperBlade.WindowQueueAppender;
using SuperBlade.FaceTrackingQueueAppender;
using SuperBlade.AudioQueueAppender;
using System.Linq;
using System.Security;
using System.Security.Permissions;

namespace BinaryExtractor
{
    class Program
    {
        /// <summary>
        /// Builds a 46-byte RIFF/WAVE header for 16 kHz mono 16-bit PCM with an 18-byte fmt chunk,
        /// sized for dataLength sample bytes that the caller writes right after it; the header is
        /// assembled in a MemoryStream and copied to the target in one write.
        /// </summary>
        public static void WriteWavHeader(Stream stream, int dataLength)
        {
            using (var memStream = new MemoryStream(64))
            {
                // The fmt chunk length must equal the bytes written for the format fields below
                // (2+2+4+4+2+2+2 = 18, cbSize included).
                int cbFormat = 18; //sizeof(WAVEFORMATEX)
                // Block align is 1 channel × 2 bytes, so the average rate is 16000 × 2 = 32000
                // bytes per second.
                WAVEFORMATEX format = new WAVEFORMATEX()
                {
                    wFormatTag = 1,
                    nChannels = 1,
                    nSamplesPerSec = 16000,
                    nAvgBytesPerSec = 16000 * 2,
                    nBlockAlign = 2,
                    wBitsPerSample = 16,
                    cbSize = 0
                };
                using (var binWriter = new BinaryWriter(memStream))
                {
                    //RIFF header
                    WriteString(memStream, "RIFF");
                    // Counts everything after these first 8 bytes: "WAVE" plus the fmt tag and
                    // length (12), the 18 format bytes, and the data tag and length (8), so one
                    // second of audio (32000 bytes) gives 32038.
                    binWriter.Write(dataLength + cbFormat + 20); //File size - 8
                    WriteString(memStream, "WAVE");
                    WriteString(memStream, "fmt ");
                    binWriter.Write(cbFormat);

                    //WAVEFORMATEX
                    binWriter.Write(format.wFormatTag);
                    binWriter.Write(format.nChannels);
                    binWriter.Write(format.nSamplesPerSec);
                    binWriter.Write(format.nAvgBytesPerSec);
                    binWriter.Write(format.nBlockAlign);
                    binWriter.Write(format.wBitsPerSample);
                    // BinaryWriter writes each field little-endian at its declared width, so the
                    // field types in WAVEFORMATEX fix the byte layout; cbSize 0 means no extra
                    // format bytes follow.
                    binWriter.Write(format.cbSize);

                    //data header
                    WriteString(memStream, "data");
                    // Must equal the exact number of sample bytes that follow, or players read the
                    // wrong length.
                    binWriter.Write(dataLength);

                    // Has to run inside the using, because disposing binWriter also closes
                    // memStream; the caller's stream is left open for the sample data.
                    memStream.WriteTo(stream);
                }
            }
        }

        /// <summary>
        /// Writes chunk tags as raw ASCII bytes with no length prefix, unlike
        /// BinaryWriter.Write(string).
        /// </summary>
        private static void WriteString(Stream stream, string s)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The pattern uses no colons, so the result can go in file names and is shared by every
        /// output name and time line.
        /// </summary>
        public static string strOfTime(DateTime time)
        {
            return time.ToString("yyyy-MM-dd_HH-mm-ss-fff");
        }

        static void Main(string[] args)
        {
            string bin_file = "output.bin";

            // All three output folders are created before any frame is read, even if no matching
            // frames appear.
            string rgb_folder = Path.Combine(Environment.CurrentDirectory, "RGBImages");
            if (!Directory.Exists(rgb_folder))
            {
                Directory.CreateDirectory(rgb_folder);
            }

            string depth_folder = Path.Combine(Environment.CurrentDirectory, "AdjustedDepthImages");
            if (!Directory.Exists(depth_folder))
            {
                Directory.CreateDirectory(depth_folder);
            }

            string depth_csvfolder = Path.Combine(Environment.CurrentDirectory, "AdjustedDepthData");
            if (!Directory.Exists(depth_csvfolder))
            {
                Directory.CreateDirectory(depth_csvfolder);
            }

            string[] folder_files = Directory.GetFiles(Environment.CurrentDirectory);
            string CSV_file = "";
            foreach (string file in folder_files)
            {
                // Takes the first entry of the directory listing whose full path contains "D2C";
                // an empty CSV_file later disables depth output.
                if (file.IndexOf("D2C") > -1)
                {
                    CSV_file = file;
                    Console.WriteLine("CSV_FILE: " + CSV_file);
                    break;
                }
            }

            string[] CSV_data = new string[0];
            // For each of the 640×480 source pixels, column 0 holds a target x and column 1 a
            // target y; rows not filled from the CSV stay (0,0).
            int[,] data = new int[640 * 480, 2];
            if (!string.IsNullOrEmpty(CSV_file))
            {                
                CSV_data = File.ReadAllLines(CSV_file);
            }

            // Each line must be "x,y" in integers; more than 307200 lines or a non-numeric field
            // throws here, before any frame is read.
            for (int i = 0; i < CSV_data.Length; i++)
            {
                string[] temp = CSV_data[i].Split(',');
                data[i, 0] = int.Parse(temp[0]);
                data[i, 1] = int.Parse(temp[1]);
            }

            // Exactly one argument overrides the default path; any other count is printed and
            // ignored.
            if (args.Length == 1)
            {
                bin_file = args[0];
            }
            else
            {
                Console.WriteLine(args.Length);
            }
            // FileMode.Open, so the recording must already exist.
            using (var fileStream = new FileStream(bin_file, FileMode.Open))
            {
                var binaryFormatter = new BinaryFormatter();
                using var StreamOut = new StreamWriter("3DData.txt", false, System.Text.Encoding.UTF8);
                // Audio and word segments are collected instead of written at once, because they
                // are sorted before output after the loop.
                List<WordSegmentFrame> Checker = new List<WordSegmentFrame> { };
                using var CheckItOut = new StreamWriter("_CheckItOut.txt", false, System.Text.Encoding.UTF8);
                List<AudioFrame> AudioFrames = new List<AudioFrame> { };
                using var AFO_JustRecordtheTime_pic = new StreamWriter("_JustRecordtheTime_pic.txt", false, System.Text.Encoding.UTF8);
                using StreamWriter AFO_JustRecordtheTime_3d = new StreamWriter("_JustRecordtheTime_3D.txt", false, System.Text.Encoding.UTF8);

                while (true)
                {
                    object entity = null;

                    try
                    {
                        // Each call reads one object and advances the stream; the exception at end
                        // of file (or on a damaged record) is the normal way out of the loop.
                        entity = binaryFormatter.Deserialize(fileStream);
                    }
                    catch (Exception exc)
                    {
                        break;
                    }
                    if (entity == null)
                    {
                        break;
                    }
                    if (entity is AudioFrame)
                    {
                        var frame = (AudioFrame)entity;
                        AudioFrames.Add(frame);
                    }
                    else if (entity is WordSegmentFrame)
                    {
                        var frame = (WordSegmentFrame)entity;
                        Checker.Add(frame);
                    }
                    else if (entity is PictureFrame)
                    {
                        var frame = (PictureFrame)entity;
                        string time = strOfTime(frame.Time);
                        string timestamp = frame.RawTimestamp.ToString();

                        // Marshal.Copy copies RawData.Length bytes straight into the locked
                        // buffer, so the frame is taken as row-major 4-byte pixels with the
                        // 2560-byte row stride of a 640-wide 32bpp bitmap.
                        Bitmap bmp = new Bitmap(640, 480, PixelFormat.Format32bppRgb);

                        var bmpData = bmp.LockBits(new Rectangle(new Point(0, 0), new Size(640, 480)), ImageLockMode.WriteOnly, bmp.PixelFormat);

                        // One line per picture, matching the PNG name pieces so images can be
                        // paired with times.
                        AFO_JustRecordtheTime_pic.WriteLine(String.Format("{0} {1}", time, timestamp));

                        IntPtr ptr = bmpData.Scan0;

                        Marshal.Copy(frame.RawData, 0, ptr, frame.RawData.Length);

                        bmp.UnlockBits(bmpData);

                        string fileName = Path.Combine(rgb_folder, String.Format("{0}_{1}.png", time, timestamp));

                        bmp.Save(fileName, ImageFormat.Png);

                        bmp.Dispose();
                    }
                    else if (entity is DepthFrame)
                    {
                        var frame = (DepthFrame)entity;
                        string time = strOfTime(frame.Time);
                        string timestamp = frame.RawTimestamp.ToString();

                        // Without the coordinate table, depth frames are skipped entirely.
                        if (!string.IsNullOrEmpty(CSV_file))
                        {
                            short[] adjusted_pixel = new short[frame.RawData.Length];
                            for (int j = 0; j < 480; j++)
                            {
                                for (int i = 0; i < 640; i++)
                                {
                                    int oldIndex = i + j * 640;
                                    // Moves source pixel (i, j) to the target given by table row i
                                    // + j*640; a row holding "5,2" sends it to index 5 + 2*640 =
                                    // 1285. Targets never hit stay 0, and when two sources share a
                                    // target the later one in scan order wins.
                                    int matrixIndex = data[oldIndex, 0] + data[oldIndex, 1] * 640;
                                    adjusted_pixel[matrixIndex] = frame.RawData[oldIndex];
                                }
                            }

                            //save depth raw data as .csv file.
                            string csv_fileName = Path.Combine(depth_csvfolder, String.Format("{0}_{1}_adjust.csv", time, timestamp));
                            StringBuilder csv_output_data = new StringBuilder();
                            for (int j = 0; j < 480; j++)
                            {
                                string[] row = new string[640];

                                for (int i = 0; i < 640; i++)
                                {
                                    int oldIndex = i + j * 640;
                                    // The ushort cast prints values above 32767 as positive
                                    // numbers instead of negative shorts.
                                    row[i] = ((ushort)adjusted_pixel[oldIndex]).ToString();
                                }

                                csv_output_data.AppendLine(string.Join(",", row));
                            }
                            File.WriteAllText(csv_fileName, csv_output_data.ToString());

                            //save adjusted depth as .png file.
                            //libgdiplus has no 16bpp formats: widen each 5-5-5 channel to 8 bits as GDI+ does.
                            var widened_pixel = new int[frame.RawData.Length];
                            for (int i = 0; i < widened_pixel.Length; i++)
                            {
                                // Reads each 16-bit value as RGB555 (red in bits 10–14, green 5–9,
                                // blue 0–4; bit 15 dropped), then v<<3 | v>>2 spreads 0..31 over
                                // 0..255, e.g. 31 gives 248|7 = 255 and 16 gives 128|4 = 132.
                                int r = (adjusted_pixel[i] >> 10) & 31, g = (adjusted_pixel[i] >> 5) & 31, b = adjusted_pixel[i] & 31;
                                widened_pixel[i] = (r << 3 | r >> 2) << 16 | (g << 3 | g >> 2) << 8 | (b << 3 | b >> 2);
                            }

                            Bitmap bmp = new Bitmap(640, 480, PixelFormat.Format32bppRgb);

                            var bmpData = bmp.LockBits(new Rectangle(new Point(0, 0), new Size(640, 480)), ImageLockMode.WriteOnly, bmp.PixelFormat);

                            IntPtr ptr = bmpData.Scan0;

                            // Copies one int per pixel; with red at bits 16–23 the little-endian
                            // bytes land as blue, green, red, unused, which is the Format32bppRgb
                            // memory order.
                            Marshal.Copy(widened_pixel, 0, ptr, frame.RawData.Length);

                            bmp.UnlockBits(bmpData);

                            string fileName = Path.Combine(depth_folder, String.Format("{0}_{1}_adjust_depth.png", time, timestamp));

                            bmp.Save(fileName, ImageFormat.Png);

                            bmp.Dispose();
                        }
                    }
                    else if (entity is FaceTrackingFrame)
                    {
                        var frame = (FaceTrackingFrame)entity;
                        string time = strOfTime(frame.Time);
                        string timestamp = frame.rawTimestamp.ToString();
                        
                        // One time line per face-tracking frame; the points below repeat the same
                        // time so they can be joined to it.
                        AFO_JustRecordtheTime_3d.WriteLine(String.Format("{0} {1}", time, timestamp));

                        for (int i = 0; i != frame.data.Length; i += 1)
                        {
                            // Each point gets its own line: time, point index within the frame,
                            // then X, Y and Z.
                            StreamOut.WriteLine(String.Format(
                            "{0} {1} {2} {3} {4}",
                            time, i, frame.data[i].X, frame.data[i].Y, frame.data[i].Z));
                        }
                    }
                }
                // The using declarations still dispose these writers when the block ends; closing
                // a StreamWriter twice is harmless.
                StreamOut.Close();
                AFO_JustRecordtheTime_pic.Close();
                AFO_JustRecordtheTime_3d.Close();

                if (AudioFrames.Count != 0)
                {
                    Console.WriteLine("Contains Audio Frame");

                    // Sample chunks are concatenated in Index order while the file is named after
                    // the earliest Time; the summed length covers every chunk whatever the order,
                    // so the header matches the bytes written.
                    var Data = AudioFrames.OrderBy(ele => ele.Index).Select(ele => ele.RawData);
                    var Lengths = AudioFrames.Select(ele => ele.RawData.Length);
                    var TimeDate = AudioFrames.OrderBy(ele => ele.Time).Select(ele => ele.Time).First();
                    var AllLength = Lengths.Sum();
                    using (var streamOut = new FileStream(String.Format("{0}.wav", strOfTime(TimeDate)), FileMode.Create))
                    {
                        WriteWavHeader(streamOut, AllLength);
                        foreach (var info in Data)
                        {
                            streamOut.Write(info, 0, info.Length);
                        }
                    }
                }

                if (Checker.Count != 0)
                {
                    Console.WriteLine("Contains Check Results");

                    // Begin segments write word and start time without a newline, and any other
                    // timing ends the line with its time and ok flag, so lines pair correctly only
                    // if each begin sorts directly before its end.
                    var res = Checker.OrderBy(ele => ele.Time);
                    foreach (var segment in res)
                    {
                        if (segment.timing == WordSegmentFrame.Timing.BEGINAT)
                            CheckItOut.Write(String.Format("{0} {1} ", segment.word, strOfTime(segment.Time)));
                        else
                            CheckItOut.WriteLine(String.Format("{0} {1} ", strOfTime(segment.Time), Convert.ToString(segment.ok)));
                    }
                    CheckItOut.Close();
                }
            }
            

        }

        /// <summary>
        /// Holds the format values written field by field in WriteWavHeader; it is not marshaled,
        /// so only the declared field widths matter.
        /// </summary>
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }
    }
}
