/*
 * Converts sound files to and from a headered, byte-interleaved IMA ADPCM format by running the
 * SoX command-line tool. Main checks the two arguments and then takes one of two paths. For .tun
 * or .pcm input, split separates the data into one raw stream per channel, and SoX combines and
 * encodes them into the requested extension. For other input, getInfo asks SoX for the channel
 * count and sample rate, SoX pipes one raw IMA stream per channel, and merge joins them under a
 * header. split and merge share a header layout: chunk size at offset 4, channel count at offset
 * 15, and an optional sample rate at offset 16.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace tunconverter
{
    class Program
    {
        /// <summary>
        /// Bytes taken from each channel per interleave step in split and merge; with 1, the
        /// channels alternate byte by byte, e.g. first-channel byte, second-channel byte, and so
        /// on.
        /// </summary>
        public static readonly int chunklength = 1;
        /// <summary>
        /// On Windows SoX is expected in a SoX folder relative to the working directory; elsewhere
        /// the bare name is resolved through the PATH.
        /// </summary>
        public static readonly string soxpath = OperatingSystem.IsWindows() ? @"SoX\sox.exe" : "sox";
       
		static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                usage();
                return;
            }
			else
			{
				// The banner is cosmetic: reading WindowWidth or moving the cursor can throw when
				// there is no usable console, so those errors are swallowed and conversion
				// continues. The offset width/2-7 roughly centres the 15-character text.
				try
				{
					int width = Console.WindowWidth;
					Console.Write(new string('*', width));
					Console.CursorLeft += width/2-7;
					Console.WriteLine("Fancy interface");
					Console.Write(new string('*', width));
				}
				catch(IOException) { }
				catch(ArgumentOutOfRangeException) { }
			}

            string inpath, ext;

            try
            {
                inpath = Path.GetFullPath(args[0]);
                ext = Path.GetExtension(inpath);
            }
            catch (ArgumentException)
            {
                usage();
                return;
            }
            // args[1] becomes the output extension through Path.ChangeExtension, so characters
            // that are illegal in file names are rejected before any file is created.
            if (args[1].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                usage();
                return;
            }
            if (ext.ToLower() == ".tun" || ext.ToLower() == ".pcm")
            {
                //Convert from tun or pcm
                string temp1 = Path.GetRandomFileName();
                // These are bare names, so the temporary raw files land in the current working
                // directory.
                string temp2 = Path.GetRandomFileName();
                int channels;
                int samplerate;
                
                using (var input = new FileStream(inpath, FileMode.Open, FileAccess.Read))
                using (var output1 = new FileStream(temp1, FileMode.Create, FileAccess.ReadWrite))
                using (var output2 = new FileStream(temp2, FileMode.Create, FileAccess.ReadWrite))
                {
                    // split must finish and the streams must close before SoX starts, so the temp
                    // files are complete when SoX opens them.
                    split(input, output1, output2, out channels, out samplerate);
                }

                var psi = new ProcessStartInfo();
                psi.FileName = soxpath;
                if (channels > 1)
                {
                    // -M merges the two raw inputs into one multi-channel output. Raw IMA carries
                    // no header, so each input needs its type and rate given explicitly. The
                    // output goes next to the input, with the new extension.
                    psi.Arguments = @" -M -t ima -r " + samplerate + " " + temp1 + " -t ima -r " + samplerate + " " + temp2 + " \"" + Path.ChangeExtension(inpath, args[1]) + "\"";
                }
                else
                {
                    psi.Arguments = @" -t ima -r " + samplerate + " " + temp1 + " \"" + Path.ChangeExtension(inpath, args[1]) + "\"";
                }
                psi.UseShellExecute = false;

                var p = Process.Start(psi);
                // Waiting is required because the temp files are deleted right after and SoX reads
                // them until it exits.
                p.WaitForExit();

                File.Delete(temp1);
                File.Delete(temp2);
            }
            else
            {
                //Convert from other sound types
                int channels;
                int samplerate;

                getInfo(inpath, out channels, out samplerate);

                // tun output always uses 22050 Hz and the short header with no rate field; pcm
                // keeps the source rate and stores it in the header.
                if (args[1] == "tun" || args[1] == "pcm")
                {
                    if (args[1] == "tun")
                        samplerate = 22050;

                    var psi1 = new ProcessStartInfo();
                    psi1.FileName = soxpath;
                    if (channels == 1)
                    {
                        // "-" sends the raw IMA data to standard output, which is read below
                        // rather than written to a file.
                        psi1.Arguments = "\"" + inpath + "\" -r " + samplerate + " -t ima -";
                    }
                    else
                    {
                        // remix 1 keeps only the first channel, and a second SoX process extracts
                        // channel 2, so any multi-channel source is written as exactly two
                        // channels.
                        psi1.Arguments = "\"" + inpath + "\" -r " + samplerate + " -t ima - remix 1";
                    }
                    psi1.UseShellExecute = false;
                    psi1.RedirectStandardOutput = true;

                    var output = new FileStream(Path.ChangeExtension(inpath, args[1]), FileMode.Create, FileAccess.Write);
                    var p1 = Process.Start(psi1);
                    var stream1 = p1.StandardOutput.BaseStream;

                    // With one channel merge never reads its second stream, so Stream.Null is
                    // passed.
                    if (channels == 1)
                    {
                        if (args[1] == "tun")
                            merge(stream1, Stream.Null, output, 1);
                        else
                            merge(stream1, Stream.Null, output, 1, samplerate);
                    }
                    else
                    {
                        var psi2 = new ProcessStartInfo();
                        psi2.FileName = soxpath;
                        psi2.Arguments = "\"" + inpath + "\" -r " + samplerate + " -t ima - remix 2";
                        psi2.UseShellExecute = false;
                        psi2.RedirectStandardOutput = true;

                        // Both SoX processes run at the same time, and merge reads their outputs
                        // alternately, one chunk from each.
                        var p2 = Process.Start(psi2);
                        var stream2 = p2.StandardOutput.BaseStream;

                        if (args[1] == "tun")
                            merge(stream1, stream2, output, 2);
                        else
                            merge(stream1, stream2, output, 2, samplerate);

                        p2.Dispose();
                        stream2.Dispose();
                    }

                    output.Dispose();
                    p1.Dispose();
                    stream1.Dispose();
                }
                else
                {
                    usage();
                    return;
                }
            }

            Console.WriteLine("Done.");
        }

        static void split(Stream input, Stream output1, Stream output2, out int channels, out int samplerate)
        {
            int readcount = 1;
            long remainder = input.Length;
            byte[] buffer = new byte[chunklength];

            // Reads a 4-byte chunk size at offset 4 and the channel byte at offset 15 (4+4+7).
            // When the chunk size is 12, a 4-byte sample rate follows at offset 16; otherwise the
            // rate defaults to 22050. BitConverter uses machine byte order.
            input.Seek(4, SeekOrigin.Begin);
            byte[] bytes = new byte[4];
            input.Read(bytes, 0, 4);
            int chunksize = BitConverter.ToInt32(bytes, 0);
			input.Seek(7, SeekOrigin.Current);
            input.Read(bytes, 0, 1);
            channels = bytes[0];
            if(chunksize == 12)
            {
                input.Read(bytes, 0, 4);
                samplerate = BitConverter.ToInt32(bytes, 0);
            }
            else
            {
                samplerate = 22050;
            }

            // Bytes alternate between the two outputs, and with one channel output2 stays empty.
            // The loop stops when a read returns 0 or remainder, counted from the full file
            // length, reaches 0.
            while (readcount > 0 && remainder > 0)
            { 
                readcount = input.Read(buffer, 0, chunklength);
                output1.Write(buffer, 0, readcount);
                remainder -= readcount;

                if (channels > 1)
                {
                    readcount = input.Read(buffer, 0, chunklength);
                    output2.Write(buffer, 0, readcount);
                    remainder -= readcount;
                }
            }
        }

        /// <summary>
        /// Writes a 16-byte header, or 20 bytes with the sample rate appended when samplerate is
        /// nonzero, then interleaves chunks from in1 and in2. The default of 0 selects the short
        /// form used for tun.
        /// </summary>
        static void merge(Stream in1, Stream in2, Stream output, int channels, int samplerate = 0)
        {
            int readcount = 1;
            byte[] header;
                        
            if (samplerate == 0)
            {
                header = new byte[] { 0x41, 0x4c, 0x50, 0x20, 0x08, 0x00, 0x00, 0x00, 0x41, 0x44, 0x50, 0x43, 0x4D, 0x00, 0x00, 0x00 };
                // Offset 4 holds 8 here and 12 in the long form, which is the value split tests to
                // decide whether a rate follows. Convert.ToByte throws for channel counts above
                // 255.
                header[15] = Convert.ToByte(channels);
            }
            else
            {
                header = new byte[] { 0x41, 0x4c, 0x50, 0x20, 0x0c, 0x00, 0x00, 0x00, 0x41, 0x44, 0x50, 0x43, 0x4D, 0x00, 0x00, 0x00 };
                header[15] = Convert.ToByte(channels);
                header = header.Concat(BitConverter.GetBytes(samplerate)).ToArray();
            }

            output.Write(header, 0, header.Length);

            byte[] buffer = new byte[chunklength];

            // The loop ends when the last read of a pass returns 0; for stereo that read is in2,
            // so if in1 ends first, later passes write only in2's bytes.
            while (readcount > 0)
            { 
                readcount = in1.Read(buffer, 0, chunklength);
                output.Write(buffer, 0, readcount);

                if (channels > 1)
                { 
                    readcount = in2.Read(buffer, 0, chunklength);
                    output.Write(buffer, 0, readcount);
                }
            }
        }

        /// <summary>
        /// Runs sox --i and scans its text report line by line; 1 channel and 22050 Hz remain if no
        /// matching lines appear.
        /// </summary>
        static void getInfo(string inputfile, out int channels, out int samplerate)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = soxpath;
            psi.Arguments = "--i \"" + inputfile + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;

            channels = 1;
            samplerate = 22050;

            using (var p = Process.Start(psi))
            {
                using (var spout = p.StandardOutput)
                {
                    while (!spout.EndOfStream)
                    {
                        string line = spout.ReadLine();
                        // Takes the text after the first colon, and int.Parse accepts the spaces
                        // around it, e.g. "Channels       : 2" gives 2. A matching line without a
                        // plain integer throws FormatException.
                        string value = line.Substring(line.IndexOf(':') + 1);

                        if (line.StartsWith("Channels"))
                        {
                            channels = int.Parse(value);
                        }
                        else if (line.StartsWith("Sample Rate"))
                        {
                            samplerate = int.Parse(value);
                        }
                    }
                }
            }
        }
                
		/// <summary>
		/// Shown for a wrong argument count, an invalid path or extension, or a target other than
		/// tun or pcm for non-tun/pcm input.
		/// </summary>
		static void usage()
        {
            string[] usage = {  "Usage:",
                                "Convert to tun file:",
                                "   tunconverter input.ext tun",
                                "Convert to pcm file:",
                                "   tunconverter input.ext pcm",
                                "Convert to ogg file:",
                                "   tunconverter input.tun ogg",
                                "             OR              ",
                                "   tunconverter input.pcm ogg"
                             };

            foreach (string s in usage)
            {
                Console.WriteLine(s);
            }
        }
    }
}
