/*
 * Drives Form1 through FormDriver and checks what its buttons, reader list, data grid, picture
 * box, message boxes and worker threads show after searching, connecting, previewing, switching
 * lights, disconnecting and closing. Each test sets the two reader environment variables before
 * FormDriver.Run, and some tests change them again mid-run so that the next search or connect
 * finds something different. Private fields of Form1 and of its _decoder are read by reflection,
 * so these tests depend on those field names.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxneLix;
using Xunit;

namespace PrivivexReaderTests
{
    public class IxneLixTests
    {
        /// <summary>
        /// Folder of sample frames next to the test assembly; it is the default image folder, and
        /// the RGB tests and the demo tests also read frames from it directly.
        /// </summary>
        internal static readonly string Samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");

        /// <summary>Sets what the stand-in reader finds on a search and what its camera sees.</summary>
        internal static void Readers(string addresses, string images = null)
        {
            // Environment variables are process-wide, so this value also reaches Form1 on its own
            // STA thread, and it stays set for later tests, which is why each test here calls
            // Readers first.
            Environment.SetEnvironmentVariable("PRIVIVEX_READERS", addresses);
            // A null argument falls back to Samples, so a folder passed by an earlier test is not
            // left in place for the next one.
            Environment.SetEnvironmentVariable("PRIVIVEX_READER_IMAGES", images ?? Samples);
        }

        /// <summary>
        /// Every cell of one grid row as a string; the tests expect a running number, the code
        /// type, the content and an integer, in that order.
        /// </summary>
        private static string[] Row(FormDriver form, int row) =>
            form.Field<DataGridView>("dataGridView").Rows[row].Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();

        private static int RowCount(FormDriver form) => form.Field<DataGridView>("dataGridView").Rows.Count;

        private static Image Picture(FormDriver form) => form.Field<PictureBox>("pictureBox1").Image;

        /// <summary>
        /// With a null owner the field is read from Form1 itself, otherwise from the object in
        /// Form1's owner field, e.g. Form1._decoder._decodeThread.
        /// </summary>
        private static Thread Thread(FormDriver form, string owner, string field) =>
            (Thread)FormDriver.Field(owner == null ? form.Form : FormDriver.Field(form.Form, owner), field);

        [Fact]
        public void StartAndSearch_FillTheReaderListOrSayNoneWasFound()
        {
            Readers("127.0.0.2,127.0.0.3");
            FormDriver.Run(form =>
            {
                Assert.Empty(form.Messages);
                Assert.False(form.Enabled("btnConnect"));

                // The list is checked straight after the click without pumping, so the search
                // fills it before the click returns.
                form.Search();
                var ips = form.Field<ComboBox>("cboIPs");
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, ips.Items.Cast<string>());
                // The first address is preselected, which is what lets Connect click btnConnect
                // straight after Search.
                Assert.Equal(0, ips.SelectedIndex);
                Assert.True(form.Enabled("btnConnect"));

                // A single space gives a search that finds nothing; the box is closed by
                // FormDriver's timer, so the test pumps until its text is recorded.
                Readers(" "); // no address
                form.Search();
                form.WaitUntil(() => form.Messages.Count > 0, "a message");
                Assert.Equal(new[] { "未找到读码器" }, form.Messages);
                // The earlier two addresses are cleared, not left in the list.
                Assert.Empty(ips.Items);
            });
        }

        [Fact]
        public void Connect_EnablesTheReaderControls_AndAFailedConnectChangesNone()
        {
            Readers("127.0.0.2,127.0.0.3");
            FormDriver.Run(form =>
            {
                form.Search();
                Readers("127.0.0.2");
                form.Field<ComboBox>("cboIPs").SelectedIndex = 1;
                form.Click("btnConnect");
                form.WaitUntil(() => form.Messages.Count > 0, "a message");
                Assert.Equal(new[] { "连接失败: ConnectionFailed" }, form.Messages);
                // The failed connect leaves every control as it was before connecting.
                Assert.True(form.Enabled("btnConnect"));
                Assert.False(form.Enabled("btnDisconnect") || form.Enabled("btnTrigger") || form.Enabled("btnStartPreview")
                             || form.Enabled("chkTopLight"));

                form.Field<ComboBox>("cboIPs").SelectedIndex = 0;
                form.Click("btnConnect");
                // Still only the earlier message, so a successful connect shows no box.
                Assert.Single(form.Messages);
                Assert.False(form.Enabled("btnConnect"));
                Assert.True(form.Enabled("btnDisconnect") && form.Enabled("btnTrigger") && form.Enabled("btnStartPreview"));
                Assert.False(form.Enabled("btnStopPreview"));
            });
        }

        [Fact]
        public void Preview_ShowsEachTriggeredFrameBoxedAndListsItsCodes()
        {
            Readers("127.0.0.2");
            FormDriver.Run(form =>
            {
                form.Connect();
                form.Click("btnStartPreview");
                Assert.False(form.Enabled("btnStartPreview"));
                Assert.True(form.Enabled("btnStopPreview"));
                // Starting the preview also starts the decoder's own thread.
                Assert.True(Thread(form, "_decoder", "_decodeThread").IsAlive);

                form.Click("btnTrigger");
                // Frames arrive and are decoded off the UI thread, so the test pumps until both
                // the first row and the picture appear.
                form.WaitUntil(() => RowCount(form) == 1 && Picture(form) != null, "the first frame");
                var row = Row(form, 0);
                Assert.Equal(new[] { "1", "QR-Code", "PRIVIVEX-0001" }, row.Take(3));
                Assert.True(int.TryParse(row[3], out _));
                var picture = (Bitmap)Picture(form);
                // The frame is scaled to the box's client area rather than shown at its own size.
                Assert.Equal(form.Field<PictureBox>("pictureBox1").ClientSize, picture.Size);
                // That point must carry the pure green of the box drawn around the found code,
                // which shows the box is drawn onto the scaled picture.
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), picture.GetPixel(picture.Width / 2, picture.Height * 18 / 120).ToArgb());

                form.Click("btnTrigger");
                // It also waits for a different Bitmap object, so the check below sees the
                // replaced one.
                form.WaitUntil(() => RowCount(form) == 2 && Picture(form) != picture, "the second frame");
                // Reading Width from a disposed GDI+ Bitmap throws ArgumentException, which is how
                // the test sees the old frame was disposed.
                Assert.Throws<ArgumentException>(() => picture.Width); // the frame it replaced is released
                // The grid holds only the latest frame's codes; its two rows come in no fixed
                // order, so their contents are sorted ordinally before comparing.
                Assert.Equal(new[] { "LOT 2026-12 A", "PRIVIVEX-0002" }, new[] { Row(form, 0)[2], Row(form, 1)[2] }.OrderBy(c => c, StringComparer.Ordinal));
                // Numbering restarts at 1 for each frame.
                Assert.Equal(new[] { "1", "2" }, new[] { Row(form, 0)[0], Row(form, 1)[0] });

                // Kept so the test can check that a restart does not leave this thread running.
                var preview = Thread(form, null, "_previewThread");
                form.Click("btnStopPreview");
                Assert.True(form.Enabled("btnStartPreview"));
                Assert.False(form.Enabled("btnStopPreview"));
                // Started again at once, while the stopped thread still waits on the reader.
                form.Click("btnStartPreview");
                // Starting again must first end the old thread, so it is already dead when the
                // click returns.
                Assert.False(preview.IsAlive, "the stopped preview thread runs beside the new one");
                form.Click("btnStopPreview");
                // The thread must end within three seconds of the stop.
                Assert.True(Thread(form, null, "_previewThread").Join(3000), "the preview thread did not end");
                Assert.Empty(form.Messages);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Preview_DrawsAGrayOrRgbFrameWhoseWidthIsNotAMultipleOf4Upright(bool rgb)
        {
            // A fresh folder holding only this one frame, so each trigger yields it.
            var images = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // A width of 117 is not a multiple of 4, so bitmap rows need padding; ReadPgm keeps
            // the raw gray bytes for the comparison below.
            var frame = ReadPgm(Path.Combine(Samples, "03_width_117.pgm"), out var width, out var height);
            // The RGB copy keeps the gray value in red and green with blue at 0, so shown.R can be
            // compared with the gray value in both cases.
            if (rgb)
                WriteYellowPpm(Path.Combine(images, "03_width_117.ppm"), frame, width, height);
            else
                File.Copy(Path.Combine(Samples, "03_width_117.pgm"), Path.Combine(images, "03_width_117.pgm"));
            Readers("127.0.0.2", images);
            FormDriver.Run(form =>
            {
                form.Connect();
                form.Click("btnStartPreview");
                form.Click("btnTrigger");
                form.WaitUntil(() => Picture(form) != null, "the frame");
                var picture = (Bitmap)Picture(form);

                // Where a source pixel and its neighbours share one value, the stretched picture
                // shows that value at the pixel's centre, unless the green box or label covers it.
                int compared = 0, wrong = 0;
                // The border is skipped so every 3×3 neighbourhood stays inside the frame.
                for (var y = 1; y < height - 1; y++)
                for (var x = 1; x < width - 1; x++)
                {
                    var value = frame[y * width + x];
                    // Only pixels in a flat 3×3 block are compared, so scaling cannot blur them at
                    // the sampled point.
                    if (Enumerable.Range(-1, 3).Any(dy => Enumerable.Range(-1, 3).Any(dx => frame[(y + dy) * width + x + dx] != value)))
                        continue;
                    // The centre of source pixel x maps to (x + 0.5) * picture.Width / width; with
                    // a picture 234 wide, x = 10 gives 10.5 * 234 / 117 = 21.
                    var shown = picture.GetPixel((int)((x + 0.5) * picture.Width / width), (int)((y + 0.5) * picture.Height / height));
                    // Points where green clearly exceeds red belong to the overlay and are
                    // skipped.
                    if (shown.G - shown.R > 60) continue;
                    compared++;
                    // A tolerance of 60 per channel; in the RGB case blue must also stay low,
                    // since the file's blue is 0.
                    if (Math.Abs(shown.R - value) > 60 || rgb && shown.B > 60) wrong++;
                }
                // At least a quarter of all pixels must have been compared, so the test cannot
                // pass by skipping nearly everything.
                Assert.True(compared > width * height / 4, $"only {compared} pixels compared");
                Assert.Equal(0, wrong);
                Assert.Equal("ODD WIDTH 117", Row(form, 0)[2]);
            });
            Directory.Delete(images, true);
        }

        /// <summary>
        /// Reads a binary PGM whose header fits in its first 20 bytes; the pixels are taken as the
        /// last width × height bytes, so the header's exact length does not matter, e.g. for a
        /// frame 117 × 10 the last 1170 bytes.
        /// </summary>
        internal static byte[] ReadPgm(string path, out int width, out int height)
        {
            var bytes = File.ReadAllBytes(path);
            // The limit of 5 gives the magic, width, height, maximum value and the remainder in
            // one piece.
            var header = System.Text.Encoding.ASCII.GetString(bytes, 0, 20).Split(new[] { ' ', '\n' }, 5);
            width = int.Parse(header[1]);
            height = int.Parse(header[2]);
            return bytes.Skip(bytes.Length - width * height).ToArray();
        }

        /// <summary>Writes the gray frame as an RGB PPM, yellow (v, v, 0) where the gray is v.</summary>
        internal static void WriteYellowPpm(string path, byte[] gray, int width, int height) =>
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n")
                .Concat(gray.SelectMany(v => new byte[] { v, v, 0 })).ToArray());

        [Fact]
        public void Lights_SwitchOnceConnected_AndReportWhenTheReaderIsGone()
        {
            Readers("127.0.0.2");
            var lights = new[] { "chkTopLight", "chkBottomLight", "chkLocateLight" };
            FormDriver.Run(form =>
            {
                // The predicate form passes only when none of the three lights is enabled before
                // connecting.
                Assert.DoesNotContain(lights, form.Enabled);
                form.Connect();
                foreach (var light in lights)
                {
                    Assert.True(form.Enabled(light));
                    // Switching each light on and then off must raise no message.
                    form.Field<CheckBox>(light).Checked = true;
                    form.Field<CheckBox>(light).Checked = false;
                }
                Assert.Empty(form.Messages);

                // The reader drops the connection under the form.
                PrivivexReaderSDK.privivex_reader_disconnect(form.Field<IntPtr>("_readerHandle"));
                // The light command now fails, and the box's text comes from the failed call's
                // status.
                form.Field<CheckBox>("chkBottomLight").Checked = true;
                form.WaitUntil(() => form.Messages.Count == 1, "a message");
                // The trigger fails next, giving the second box in this order.
                form.Click("btnTrigger");
                form.WaitUntil(() => form.Messages.Count == 2, "a second message");
                Assert.Equal(new[] { "控制光源失败: NotConnected", "触发读码失败" }, form.Messages);

                form.Click("btnDisconnect");
                // Disconnecting disables the lights again, even after these failures.
                Assert.DoesNotContain(lights, form.Enabled);
            });
        }

        [Fact]
        public void Disconnect_StopsThePreviewAndResetsTheButtons()
        {
            Readers("127.0.0.2");
            FormDriver.Run(form =>
            {
                form.Connect();
                form.Click("btnStartPreview");
                var preview = Thread(form, null, "_previewThread");
                // Disconnecting must also stop the running preview.
                form.Click("btnDisconnect");
                Assert.True(form.Enabled("btnConnect"));
                Assert.False(form.Enabled("btnDisconnect") || form.Enabled("btnTrigger") || form.Enabled("btnStartPreview")
                             || form.Enabled("btnStopPreview"));
                // The preview thread must end within three seconds of the disconnect.
                Assert.True(preview.Join(3000), "the preview thread did not end");
                Assert.Empty(form.Messages);
            });
        }

        [Fact]
        public void ClosingDuringAPreview_EndsTheFormsThreads()
        {
            Readers("127.0.0.2");
            Thread preview = null, decoder = null;
            FormDriver.Run(form =>
            {
                form.Connect();
                form.Click("btnStartPreview");
                form.Click("btnTrigger");
                // Not pumping, so the frame is on its way to the picture box when the window closes.
                System.Threading.Thread.Sleep(500);
                preview = Thread(form, null, "_previewThread");
                decoder = Thread(form, "_decoder", "_decodeThread");
                // Form1 was shown modelessly, so Close disposes it and IsDisposed can be checked
                // at once.
                form.Form.Close();
                Assert.True(form.Form.IsDisposed);
                // The preview thread must already be finished when Close returns.
                Assert.False(preview.IsAlive, "the preview thread outlived the reader's handle");
                Assert.Empty(form.Messages);
            });
            // Checked after Run has joined the form's thread, so the decoder has had the whole
            // shutdown to end.
            Assert.False(decoder.IsAlive, "the decoder's thread did not end");
        }
    }
}
