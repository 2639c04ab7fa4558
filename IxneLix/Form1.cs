/*
 * Drives a barcode reader through the native SDK from a WinForms window. The constructor creates
 * the SDK handle. Searching fills the IP list, connecting enables the other controls, and
 * disconnecting turns them off again. Starting a preview runs a background thread that waits for
 * decode results. Each result's image becomes a bitmap with a numbered green outline per code, is
 * scaled to the picture box and is queued on the Decoder, while the grid is refreshed on the UI
 * thread. On closing, the preview stops, the reader disconnects, both threads are joined and the
 * handle is destroyed.
 */
using IxneLix.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace IxneLix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Zero until privivex_reader_create succeeds. DisconnectReader, TriggerReading and
        /// ControlLight return at once while it is zero.
        /// </summary>
        private IntPtr _readerHandle = IntPtr.Zero;
        private Thread _previewThread;
        /// <summary>
        /// Written by the UI thread and read by the preview thread's loop. Clearing it ends that
        /// loop after its current SDK wait.
        /// </summary>
        private bool _isPreviewRunning; // 预览状态标志
        private Decoder _decoder;

        public Form1()
        {
            InitializeComponent();
            InitializeControls();
            InitializeDataGridView();
        }

        private void InitializeControls()
        {
            // Every reader control starts disabled. A search enables connect, and a successful
            // connect enables the rest.
            btnConnect.Enabled = false;
            btnDisconnect.Enabled = false;
            btnTrigger.Enabled = false;
            btnStartPreview.Enabled = false;
            btnStopPreview.Enabled = false;
            chkTopLight.Enabled = false;
            chkBottomLight.Enabled = false;
            chkLocateLight.Enabled = false;
            _decoder = new Decoder(pictureBox1);
            _readerHandle = PrivivexReaderSDK.privivex_reader_create();

            if (_readerHandle == IntPtr.Zero)
            {
                MessageBox.Show("创建SDK句柄失败");
                return;
            }
            
        }

        private void InitializeDataGridView()
        {
            dataGridView.AllowUserToAddRows = false;
            dataGridView.BackgroundColor = Color.White;
            dataGridView.BorderStyle = BorderStyle.FixedSingle;
            dataGridView.RowHeadersVisible = false;
            dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView.Columns.AddRange(
                new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "No",
                    HeaderText = "序号"
                },
                new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "Category",
                    HeaderText = "码类型"
                },
                new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "Content",
                    HeaderText = "码内容"
                },
                new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "DecodeTime",
                    HeaderText = "解码时间(ms)"
                }
            );
        }

        private void ConnectReader(string ipAddress)
        {
            var status = PrivivexReaderSDK.privivex_reader_connect(_readerHandle, ipAddress);
            // On any status other than Success the message names the status, and the controls stay
            // as they were.
            if (status != PrivivexReaderSDK.ReaderStatus.Success)
            {
                MessageBox.Show($"连接失败: {status}");
                return;
            }

            btnConnect.Enabled = false;
            btnDisconnect.Enabled = true;
            btnTrigger.Enabled = true;
            btnStartPreview.Enabled = true;
            chkTopLight.Enabled = true;
            chkBottomLight.Enabled = true;
            chkLocateLight.Enabled = true;
        }

        private void DisconnectReader()
        {
            if (_readerHandle == IntPtr.Zero) return;

            PrivivexReaderSDK.privivex_reader_disconnect(_readerHandle);
            // StopPreview only clears the flag, so the preview thread ends after its current wait
            // rather than here.
            StopPreview();
            btnConnect.Enabled = true;
            btnDisconnect.Enabled = false;
            btnTrigger.Enabled = false;
            btnStartPreview.Enabled = false;
            btnStopPreview.Enabled = false;
            chkTopLight.Enabled = false;
            chkBottomLight.Enabled = false;
            chkLocateLight.Enabled = false;
        }

        private void TriggerReading()
        {
            if (_readerHandle == IntPtr.Zero)
            {
                return;
            }

            if (PrivivexReaderSDK.privivex_reader_trigger(_readerHandle) != PrivivexReaderSDK.ReaderStatus.Success)
                MessageBox.Show("触发读码失败");
        }

        private void ControlLight(PrivivexReaderSDK.LightType lightType, PrivivexReaderSDK.LightStatus status)
        {
            if (_readerHandle == IntPtr.Zero)
            {
                return;
            }

            // On failure the status is shown, but the check box keeps the state the user gave it.
            var result = PrivivexReaderSDK.privivex_reader_control_light(_readerHandle, lightType, status);
            if (result != PrivivexReaderSDK.ReaderStatus.Success)
                MessageBox.Show($"控制光源失败: {result}");
        }

        private void StartPreview()
        {
            // A second call while a preview runs does nothing.
            if (_isPreviewRunning) return;

            // The last preview's thread may still be inside its SDK wait of up to 1000 ms. It must end
            // first, or it would see the flag set again and run beside the new one.
            _previewThread?.Join();

            // The loop calls the SDK with a 1000 ms timeout for as long as the flag is set, and
            // any non-Success status just starts the next wait. An exception shows a message from
            // this worker thread and ends the loop but leaves _isPreviewRunning set, so
            // StartPreview keeps returning at its first check until StopPreview clears the flag.
            _previewThread = new Thread(() =>
            {
                while (_isPreviewRunning)
                    try
                    {
                        var result = new PrivivexReaderSDK.DecodeInfos();
                        if (PrivivexReaderSDK.privivex_reader_get_barcode_data(_readerHandle, ref result, 1000) !=
                            PrivivexReaderSDK.ReaderStatus.Success)
                        {
                            continue;
                        }
                        UpdatePreview(result);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"预览异常: {ex.Message}");
                        break;
                    }
            });

            // The flag is set before Start so that the new thread's first loop check sees true.
            _isPreviewRunning = true;
            _previewThread.Start();
            // StartDecoding returns at once if the decoder loop is already running, so later
            // previews reuse that loop.
            _decoder.StartDecoding();
        }

        private void StopPreview()
        {
            _isPreviewRunning = false;
        }

        /// <summary>
        /// Reads size consecutive DecodeInfo structs from native memory, each Marshal.SizeOf bytes
        /// after the last, then frees the block with FreeHGlobal, so infoPtr must not be used after
        /// the call. A zero pointer, or a size of 0 or less, gives an empty list and frees nothing.
        /// </summary>
        public static List<PrivivexReaderSDK.DecodeInfo> ConvertDecodeInfoList(IntPtr infoPtr, int size)
        {
            var infoList = new List<PrivivexReaderSDK.DecodeInfo>();

            if (infoPtr == IntPtr.Zero || size <= 0)
                return infoList;

            var structSize = Marshal.SizeOf(typeof(PrivivexReaderSDK.DecodeInfo));
            var currentPtr = infoPtr;
            for (var i = 0; i < size; i++)
            {
                var info =
                    (PrivivexReaderSDK.DecodeInfo)Marshal.PtrToStructure(currentPtr,
                        typeof(PrivivexReaderSDK.DecodeInfo)); // 反序列化当前结构体
                infoList.Add(info); // 添加到列表
                currentPtr += structSize; // 指针移动到下一个结构体地址
            }

            Marshal.FreeHGlobal(infoPtr);

            return infoList;
        }

        /// <summary>
        /// Runs on the preview thread. It copies the frame's pixels and frees the native pixel
        /// buffer, builds a bitmap for the format, and draws the outlines. It then scales the
        /// result, hands it to the Decoder and posts the grid rows.
        /// </summary>
        private void UpdatePreview(PrivivexReaderSDK.DecodeInfos decodeInfos)
        {
            var imageInfo = decodeInfos.imageInfo;
            // One byte per pixel, three for RGB and four for RGBA: a 640 x 480 grayscale frame copies
            // 307200 bytes. The one-byte count is also used for the JPEG formats, whose length
            // ImageInfo does not give.
            var bytesPerPixel = imageInfo.format == PrivivexReaderSDK.ImageFormat.FORMAT_RGB ? 3
                : imageInfo.format == PrivivexReaderSDK.ImageFormat.FORMAT_RGBA ? 4 : 1;
            var bmpData = new byte[imageInfo.width * imageInfo.height * bytesPerPixel];
            Marshal.Copy(imageInfo.pixels, bmpData, 0, bmpData.Length);
            Marshal.FreeHGlobal(imageInfo.pixels);

            Bitmap rawBitmap;
            // Grayscale and the two raw colour formats are built from the pixel bytes. Any other
            // format is read from the bytes as an encoded image stream.
            if (imageInfo.format == PrivivexReaderSDK.ImageFormat.FORMAT_GRAYSCALE)
                rawBitmap = Create8BitGrayscaleBitmap(bmpData, imageInfo.width, imageInfo.height);
            else if (bytesPerPixel > 1)
                rawBitmap = CreateColorBitmap(bmpData, imageInfo.width, imageInfo.height, bytesPerPixel);
            else
                rawBitmap = new Bitmap(new System.IO.MemoryStream(bmpData));

            // This also frees the native array of results.
            var results = ConvertDecodeInfoList(decodeInfos.Info, decodeInfos.size);

            // Graphics.FromImage does not accept indexed pixel formats such as the 8-bit grayscale
            // one, so the frame is first redrawn onto 32bpp ARGB. Only after that is rawBitmap
            // disposed.
            var argbBitmap = new Bitmap(rawBitmap.Width, rawBitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(argbBitmap))
            {
                graphics.DrawImage(rawBitmap, Point.Empty); // 将灰度图绘制到 ARGB 图像上
            }
            rawBitmap.Dispose();

            // Each code gets its outline and its 1-based number at its centre, matching the number
            // column of the grid.
            for (var i = 0; i < results.Count; i++)
            {
                using (var drawingContext = Graphics.FromImage(argbBitmap))
                {
                    DrawLines(drawingContext, results[i].corner, Color.FromArgb(255, 0, 255, 0), 5); // 绿色边框
                    DrawCenterText(drawingContext, results[i].corner, (i + 1).ToString());
                }
            }

            // Stretched to the picture box's client size without keeping the aspect ratio. A 1280
            // x 960 frame and a 552 x 523 box give a 552 x 523 bitmap.
            var resizedBitmap = ResizeImage(argbBitmap, pictureBox1.ClientSize.Width, pictureBox1.ClientSize.Height);
            argbBitmap.Dispose();

            // From here the Decoder holds the bitmap, and it is disposed when the next frame
            // replaces it on screen.
            _decoder.EnqueueFrame(resizedBitmap);

            // Posted to the UI thread without waiting, with results and decodeInfos captured by
            // the closure. Every row shows the same decodeTime, which belongs to the whole result
            // set.
            dataGridView.BeginInvoke(new Action(() =>
            {
                dataGridView.Rows.Clear(); // 清空现有行

                var number = 0;
                foreach (var result in results)
                    dataGridView.Rows.Add(
                        (++number).ToString(),
                        result.decodedFormat.ToString(),
                        result.content.ToString(),
                        decodeInfos.decodeTime.ToString()
                    );
            }));
        }

        /// <summary>
        /// Builds an 8-bit indexed bitmap whose palette maps index i to the gray (i, i, i), so each
        /// input byte shows as its own brightness. data must hold width * height bytes in rows
        /// without padding.
        /// </summary>
        private Bitmap Create8BitGrayscaleBitmap(byte[] data, int width, int height)
        {
            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            // 设置正确的灰度调色板
            var palette = bitmap.Palette;
            for (var i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i); // 灰度值映射为 R=G=B
            bitmap.Palette = palette;

            // 锁定位图数据并写入像素值
            var bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat);

            try
            {
                // With width 641 the stride is 644, so row y starts at y * 644 in the bitmap but
                // at y * 641 in data.
                var ptr = bmpData.Scan0;
                // Bitmap rows are padded to a multiple of 4 bytes, so each row is copied at the stride.
                for (var y = 0; y < height; y++)
                    Marshal.Copy(data, y * width, ptr + y * bmpData.Stride, width); // 将灰度数据写入位图
            }
            finally
            {
                bitmap.UnlockBits(bmpData); // 解锁位图数据
            }

            return bitmap;
        }

        /// <summary>
        /// Copies tightly packed RGB or RGBA rows into a 24-bit or 32-bit bitmap. data must hold
        /// width * height * bytesPerPixel bytes.
        /// </summary>
        private Bitmap CreateColorBitmap(byte[] data, int width, int height, int bytesPerPixel)
        {
            // The fourth byte of an RGBA pixel is not drawn.
            var bitmap = new Bitmap(width, height, bytesPerPixel == 3
                ? System.Drawing.Imaging.PixelFormat.Format24bppRgb
                : System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat);

            try
            {
                // GDI+ keeps a pixel as B, G, R, so red and blue change places; rows go at the stride.
                var row = new byte[width * bytesPerPixel];
                // Each source row is copied whole, then bytes 0 and 2 of every pixel are set from
                // the source in swapped order. G and any fourth byte stay where they are: the RGB
                // pixel (10, 20, 30) becomes 30, 20, 10 in the row.
                for (var y = 0; y < height; y++)
                {
                    Array.Copy(data, y * row.Length, row, 0, row.Length);
                    for (var x = 0; x < row.Length; x += bytesPerPixel)
                    {
                        row[x] = data[y * row.Length + x + 2];
                        row[x + 2] = data[y * row.Length + x];
                    }
                    // Only row.Length bytes are written, so any stride padding is left untouched.
                    // With width 3 in RGB, 9 bytes of a 12-byte stride are written.
                    Marshal.Copy(row, 0, bmpData.Scan0 + y * bmpData.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(bmpData);
            }

            return bitmap;
        }

        /// <summary>
        ///     功能：在码区域中心绘制文字
        /// </summary>
        /// <param name="g">画布</param>
        /// <param name="corner">四个顶点的坐标</param>
        /// <param name="word">要显示的内容（例如条码或字符串）</param>
        private void DrawCenterText(Graphics g, PrivivexReaderSDK.Corner corner, string word)
        {
            // At least four points are required, though only points 0 and 2 are used.
            if (corner.points == null || corner.points.Length < 4)
                return;

            // 将 corner.points 转换为 System.Drawing.PointF[]
            var location = new PointF[corner.points.Length];
            for (var i = 0; i < corner.points.Length; i++)
            {
                location[i].X = (float)corner.points[i].x;
                location[i].Y = (float)corner.points[i].y;
            }

            // The centre is the midpoint of the diagonal from point 0 to point 2. For (10, 20) and
            // (50, 60) the text is centred on (30, 40).
            var centerPoint = new PointF((location[0].X + location[2].X) / 2, (location[0].Y + location[2].Y) / 2);

            // 设置字体样式
            using (var font = new Font("Arial", 24, FontStyle.Bold))
            using (var brush = new SolidBrush(Color.FromArgb(255, 0, 255, 0)))
            using (var stringFormat = new StringFormat
                   {
                       Alignment = StringAlignment.Center,
                       LineAlignment = StringAlignment.Center
                   })
            {
                g.DrawString(word, font, brush, centerPoint, stringFormat);
            }
        }

        /// <summary>
        /// Draws a closed polygon through the points in the order given, so the SDK's corner order
        /// decides the shape. Fewer than four points draws nothing.
        /// </summary>
        private void DrawLines(Graphics g, PrivivexReaderSDK.Corner corner, Color color, int thickness)
        {
            if (corner.points == null || corner.points.Length < 4)
                return;

            var location = new System.Drawing.PointF[corner.points.Length];
            for (var i = 0; i < corner.points.Length; i++)
            {
                location[i].X = (float)corner.points[i].x;
                location[i].Y = (float)corner.points[i].y;
            }

            using (var pen = new Pen(color, thickness))
            {
                g.DrawPolygon(pen, location);
            }
        }

        /// <summary>
        /// Stretches original to exactly newWidth x newHeight. original is not disposed here, so
        /// the caller disposes it.
        /// </summary>
        private Bitmap ResizeImage(Bitmap original, int newWidth, int newHeight)
        {
            var resized = new Bitmap(newWidth, newHeight);
            using (var g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(original, 0, 0, newWidth, newHeight);
            }

            return resized;
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            cboIPs.Items.Clear();
            // The SDK returns an array of outCount pointers to ANSI strings. Each is read at
            // offset i * IntPtr.Size (8 bytes in a 64-bit process), and the array is then released
            // through privivex_reader_release_readers. Empty strings are skipped.
            var ips = PrivivexReaderSDK.privivex_reader_search_readers(_readerHandle, out var outCount);
            if (ips == IntPtr.Zero || outCount <= 0)
            {
                MessageBox.Show("未找到读码器");
                return;
            }

            var readerList = new List<string>();

            // 从非托管内存中读取返回的第 i 个指针（指向一个C字符串）
            for (var i = 0; i < outCount; i++)
            {
                var ipPtr = Marshal.ReadIntPtr(ips, i * IntPtr.Size);
                var ipAddress = Marshal.PtrToStringAnsi(ipPtr);
                if (!string.IsNullOrEmpty(ipAddress)) readerList.Add(ipAddress);
            }

            PrivivexReaderSDK.privivex_reader_release_readers(ips, outCount);

            cboIPs.Items.AddRange(readerList.ToArray());
            // The first reader found is preselected so that btnConnect_Click has a SelectedItem.
            cboIPs.SelectedIndex = 0;
            btnConnect.Enabled = true;
        }

        /// <summary>
        /// Shared by the three light check boxes. Each box's Tag, set in the designer, holds its
        /// LightType, and Checked maps to Open or Close.
        /// </summary>
        private void chkLight_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = (CheckBox)sender;
            ControlLight((PrivivexReaderSDK.LightType)checkBox.Tag,
                checkBox.Checked ? PrivivexReaderSDK.LightStatus.Open : PrivivexReaderSDK.LightStatus.Close);
        }

        private void btnTrigger_Click(object sender, EventArgs e)
        {
            TriggerReading();
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (cboIPs.Items.Count > 0)
            {
                var ipAddress = cboIPs.SelectedItem.ToString();
                ConnectReader(ipAddress);
            }
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            DisconnectReader();
        }

        private void btnStartPreview_Click(object sender, EventArgs e)
        {
            StartPreview();
            btnStartPreview.Enabled = false;
            btnStopPreview.Enabled = true;
        }

        private void btnStopPreview_Click(object sender, EventArgs e)
        {
            StopPreview();
            btnStartPreview.Enabled = true;
            btnStopPreview.Enabled = false;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Clearing the flag first lets the preview thread leave its loop while
            // DisconnectReader and the join below run.
            StopPreview();
            DisconnectReader();
            // The preview thread may still be inside its SDK wait of up to 1000 ms; it must be out
            // before the handle is destroyed.
            _previewThread?.Join();
            // Joined only once the preview thread has ended, so no new frame comes.
            _decoder.StopDecoding();
            // Destroyed last, once neither thread can still call into the SDK with the handle.
            PrivivexReaderSDK.privivex_reader_destroy(_readerHandle);
        }
    }
}
