/*
 * Runs WinformSdkDemo.exe under mono as a separate process, types the IP a user would enter on
 * standard input, and checks the printed output and the image.jpg saved in its working folder.
 * Reader addresses and frames reach that process as its own environment variables, drawn from the
 * same sample folder and frame helpers as IxneLixTests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace PrivivexReaderTests
{
    public class WinformSdkDemoTests
    {
        /// <summary>Runs the demo as a user does, typing the IP, in an empty working folder.</summary>
        private static string RunDemo(string readers, string typedIp, out string folder, string images = null)
        {
            // An empty working folder, so the saved image can be found and its absence asserted.
            folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The path is quoted so that spaces in the test folder stay one argument.
            var start = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinformSdkDemo.exe") + '"')
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // A UTF-8 locale, matching StandardOutputEncoding, so the printed non-ASCII text reads
            // back intact.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            start.EnvironmentVariables["PRIVIVEX_READERS"] = readers;
            start.EnvironmentVariables["PRIVIVEX_READER_IMAGES"] = images ?? IxneLixTests.Samples;
            using (var demo = Process.Start(start))
            {
                demo.StandardInput.WriteLine(typedIp);
                // Closing input after the one line leaves nothing more for the demo to read.
                demo.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // demo.
                var output = demo.StandardOutput.ReadToEnd();
                Assert.True(demo.WaitForExit(30000), "the demo did not end");
                Assert.Equal(0, demo.ExitCode);
                return output;
            }
        }

        [Fact]
        public void DemoRun_PrintsTheCodesOfTheFrameAndSavesItAsJpeg()
        {
            var frame = IxneLixTests.ReadPgm(Path.Combine(IxneLixTests.Samples, "01_one_qr.pgm"), out var width, out var height);
            var output = RunDemo("127.0.0.4,127.0.0.5", "127.0.0.5", out var folder);
            // The second of two addresses is listed as [2], so the numbering starts at 1.
            Assert.Contains("  IP [2]: 127.0.0.5", output);
            Assert.Contains("成功连接到读码器：127.0.0.5", output);
            Assert.Contains("Code1\nDecodedFormat = QR-Code\nContent = PRIVIVEX-0001\n", output);
            Assert.DoesNotContain("Code2", output);
            Assert.EndsWith("SDK 已释放，程序结束。\n", output);
            using (var image = Image.FromFile(Path.Combine(folder, "image.jpg")))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                // The saved JPEG keeps the frame's own size, unscaled.
                Assert.Equal(new Size(width, height), image.Size);
            }
            Directory.Delete(folder, true);

            // The same frame sent as RGB, yellow where it is light.
            var images = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            IxneLixTests.WriteYellowPpm(Path.Combine(images, "01_one_qr.ppm"), frame, width, height);
            output = RunDemo("127.0.0.4", "127.0.0.4", out folder, images);
            Assert.Contains("Content = PRIVIVEX-0001\n", output);
            using (var image = new Bitmap(Path.Combine(folder, "image.jpg")))
            {
                var corner = image.GetPixel(2, 2);
                // Yellow at the corner shows that the RGB channel order survives into the saved
                // JPEG.
                Assert.True(corner.R > 200 && corner.G > 200 && corner.B < 80, corner.ToString());
            }
            Directory.Delete(folder, true);
            Directory.Delete(images, true);
        }

        [Fact]
        public void DemoRun_ReportsNoReaderFoundAndAFailedConnect()
        {
            var output = RunDemo("127.0.0.4", "127.0.0.9", out var folder);
            Assert.Contains("连接读码器失败，IP: 127.0.0.9，错误码: ConnectionFailed", output);
            // A failed connect saves no image.
            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder, true);

            // With no reader found the demo never prompts, so the empty typed line goes unread.
            output = RunDemo(" ", "", out folder); // no address
            Assert.Contains("未搜索到任何读码器设备。", output);
            Assert.DoesNotContain("请输入", output);
            Directory.Delete(folder, true);
        }
    }
}
