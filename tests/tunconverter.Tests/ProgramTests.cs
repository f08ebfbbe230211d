/*
 * Runs the built tunconverter.dll through dotnet in a child process, and uses sox to make
 * one-second 440 Hz sine inputs and to read back the channel count and sample rate of outputs.
 * Each test works in its own temp folder, made by the field initializer and deleted recursively by
 * Dispose. xUnit builds a new instance per test, so the folders never mix. The run helper asserts
 * exit code zero, so a failing tool fails the test and shows its stdout.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tunconverter.Tests
{
    // Each test runs the built program in its own process, in a fresh folder, with no TERM (as under cron or CI).
    public class ProgramTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("tunconverter").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        string run(string file, string arguments)
        {
            var psi = new ProcessStartInfo(file, arguments);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.Environment.Remove("TERM");
            using (var p = Process.Start(psi))
            {
                // Stdout is read to the end before WaitForExit so the child cannot block on a full
                // pipe while the test waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + arguments + " exited " + p.ExitCode + ":\n" + output);
                return output;
            }
        }

        string tunconverter(string arguments)
        {
            // The dll path is quoted so a base directory containing spaces stays one argument.
            return run("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "tunconverter.dll") + "\" " + arguments);
        }

        void synth(string name, int samplerate, int channels)
        {
            run("sox", "-n -r " + samplerate + " -c " + channels + " " + name + " synth 1 sine 440");
        }

        string info(string option, string name)
        {
            return run("sox", "--i " + option + " " + name).Trim();
        }

        [Fact]
        public void StereoToTun()
        {
            synth("st.wav", 44100, 2);
            Assert.EndsWith("Done.", tunconverter("st.wav tun").Trim());

            byte[] tun = File.ReadAllBytes(Path.Combine(dir, "st.tun"));
            Assert.Equal("ALP ", System.Text.Encoding.ASCII.GetString(tun, 0, 4));
            Assert.Equal(8, BitConverter.ToInt32(tun, 4));
            Assert.Equal("ADPCM", System.Text.Encoding.ASCII.GetString(tun, 8, 5));
            // Byte 15 holds the channel count. After the 16-byte header, 22050 samples × 2
            // channels × 4 bits / 8 gives 22050 bytes.
            Assert.Equal(2, tun[15]);
            // 1 s at 22050 Hz, 4 bits a sample, two channels
            Assert.InRange(tun.Length - 16, 22000, 22100);
        }

        [Fact]
        public void MonoToPcmKeepsRate()
        {
            synth("mo.wav", 16000, 1);
            tunconverter("mo.wav pcm");

            byte[] pcm = File.ReadAllBytes(Path.Combine(dir, "mo.pcm"));
            Assert.Equal(12, BitConverter.ToInt32(pcm, 4));
            Assert.Equal(1, pcm[15]);
            // The pcm header is 20 bytes, with the rate at offset 16. 16000 samples at half a byte
            // each gives 8000 bytes.
            Assert.Equal(16000, BitConverter.ToInt32(pcm, 16));
            Assert.InRange(pcm.Length - 20, 7950, 8050);
        }

        [Fact]
        public void AlpToOrdinary()
        {
            synth("st.wav", 44100, 2);
            tunconverter("st.wav tun");
            // Deleting the source makes sure the later st.wav is written by the converter.
            File.Delete(Path.Combine(dir, "st.wav"));
            tunconverter("st.tun wav");
            Assert.Equal("2", info("-c", "st.wav"));
            Assert.Equal("22050", info("-r", "st.wav"));

            // Afterwards the folder should hold exactly st.tun, st.wav, mo.wav, mo.pcm and mo.ogg.
            synth("mo.wav", 16000, 1);
            tunconverter("mo.wav pcm");
            tunconverter("mo.pcm ogg");
            Assert.Equal("1", info("-c", "mo.ogg"));
            Assert.Equal("16000", info("-r", "mo.ogg"));

            // the temporary halves are gone
            Assert.Equal(5, Directory.GetFiles(dir).Length);
        }

        [Theory]
        [InlineData("mo.wav")]
        [InlineData("mo.wav ogg")]
        [InlineData("mo.wav x/y")]
        public void WrongArgumentsPrintUsage(string arguments)
        {
            synth("mo.wav", 16000, 1);
            // Usage still exits 0, since run asserts it, and only mo.wav may remain, so no output
            // is written.
            Assert.StartsWith("Usage:", tunconverter(arguments));
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
