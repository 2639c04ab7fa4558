/*
 * Runs a console walkthrough of the reader library: create a handle, list the readers found,
 * connect to an IP typed by the user, trigger one read, print each decoded code and save the
 * captured frame as image.jpg. Main owns the handle and the search buffer and releases both before
 * exiting, whichever branch ran. ConvertDecodeInfoList turns the native array of decode records
 * into a list. SaveAsBitmap copies the raw frame into a GDI+ bitmap through one of two builders
 * or, for compressed data, through the stream decoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace WinformSdkDemo
{
    class Program
    {
        static void Main(string[] args)
        {


            IntPtr reader = PrivivexReaderSDK.privivex_reader_create();
            // A zero handle means creation failed, so the method returns before anything else is
            // allocated or released.
            if (reader == IntPtr.Zero)
            {
                Console.WriteLine("创建 SDK 句柄失败！");

                return;
            }
            Console.WriteLine("SDK 句柄创建成功。");

            // outCount is read even on failure, and a zero pointer or a non-positive count is
            // treated as no readers.
            IntPtr ips = PrivivexReaderSDK.privivex_reader_search_readers(reader, out int outCount);
            if (outCount <= 0 || ips == IntPtr.Zero)
            {
                Console.WriteLine("未搜索到任何读码器设备。");
            }
            else
            {
                Console.WriteLine($"搜索成功，找到 {outCount} 个读码器设备：");
                List<string> iplist = new List<string>();
                for (int i = 0; i < outCount; i++)
                {
                    // The buffer is an array of pointers, one per reader, so entry i sits at i *
                    // IntPtr.Size bytes, e.g. offset 16 for the third entry in a 64-bit process.
                    IntPtr ipPtr = Marshal.ReadIntPtr(ips, i * IntPtr.Size);
                    string ip = Marshal.PtrToStringAnsi(ipPtr);

                    if (!string.IsNullOrEmpty(ip))
                    {
                        iplist.Add(ip);
                        Console.WriteLine($"  IP [{i + 1}]: {ip}");
                    }
                    else
                    {
                        Console.WriteLine($"  IP [{i + 1}]: (空或无效)");
                    }

                }
                Console.WriteLine("请输入可搜索到的IP地址：");
                string myip = Console.ReadLine();
                PrivivexReaderSDK.ReaderStatus status = PrivivexReaderSDK.privivex_reader_connect(reader, myip);
                if (status == PrivivexReaderSDK.ReaderStatus.Success)
                {
                    Console.WriteLine("成功连接到读码器：" + myip);
                    PrivivexReaderSDK.privivex_reader_trigger(reader);
                    //若第一次触发后立即调用获取数据的接口，可能出现获取数据失败的情况，建议适当延时再调用获取数据的接口
                    Thread.Sleep(5);
                    PrivivexReaderSDK.DecodeInfos decodeInfo = new PrivivexReaderSDK.DecodeInfos();
                    // The zeroed struct is filled in place through ref, with 1000 passed as
                    // timeoutMs.
                    PrivivexReaderSDK.ReaderStatus readerStatus = PrivivexReaderSDK.privivex_reader_get_barcode_data(reader, ref decodeInfo, 1000);
                    if (PrivivexReaderSDK.ReaderStatus.Success == readerStatus)
                    {
                        //处理识别信息
                        var infoList = ConvertDecodeInfoList(decodeInfo.Info, decodeInfo.size);
                        Console.WriteLine($"mode = {decodeInfo.mode}");
                        for (int i = 0; i < infoList.Count; i++)
                        {
                            Console.WriteLine($"Code{i + 1}");
                            Console.WriteLine("DecodedFormat = " + infoList[i].decodedFormat);
                            Console.WriteLine("Content = " + infoList[i].content);
                        }

                        //处理图像
                        SaveAsBitmap(decodeInfo.imageInfo, "image.jpg");
                    }
                    // Printed in both outcomes, so a failed read still shows its ReaderStatus
                    // name.
                    Console.WriteLine($"status ={readerStatus}");

                }
                else
                {
                    Console.WriteLine($"连接读码器失败，IP: {myip}，错误码: {status}");
                }
            }

            // 释放 IP 缓冲区
            PrivivexReaderSDK.privivex_reader_release_readers(ips, outCount);

            // 销毁 SDK 实例
            PrivivexReaderSDK.privivex_reader_destroy(reader);

            Console.WriteLine("SDK 已释放，程序结束。");

            Console.ReadKey();
        }

        #region  解析条码内容
        /// <summary>
        /// Copies size consecutive DecodeInfo records starting at infoPtr into a list, returning an
        /// empty list for a zero pointer or a non-positive size; on that early return nothing is
        /// freed.
        /// </summary>
        public static List<PrivivexReaderSDK.DecodeInfo> ConvertDecodeInfoList(IntPtr infoPtr, int size)
        {

            var resultList = new List<PrivivexReaderSDK.DecodeInfo>();
            if (infoPtr == IntPtr.Zero || size <= 0)
                return resultList;

            // 逐个读取内存指针
            int structSize = Marshal.SizeOf<PrivivexReaderSDK.DecodeInfo>();
            // Records are packed at Marshal.SizeOf of the managed layout, so record i is read at
            // infoPtr + i * structSize.
            IntPtr currentPtr = infoPtr;
            for (int i = 0; i < size; ++i)
            {
                var info = Marshal.PtrToStructure<PrivivexReaderSDK.DecodeInfo>(currentPtr);
                resultList.Add(info);
                currentPtr += structSize;
            }

            // The whole native block is released here, so decodeInfo.Info must not be read again
            // after this call.
            Marshal.FreeHGlobal(infoPtr);


            return resultList;
        }
        #endregion
        static void SaveAsBitmap(PrivivexReaderSDK.ImageInfo imageData, string outputPath)
        {
            // Copies width * height pixels of one byte, e.g. 640 * 480 = 307200, or of three for RGB
            // and four for RGBA; the JPEG formats get the one-byte length, as ImageInfo does not
            // give theirs.
            int bytesPerPixel = imageData.format == PrivivexReaderSDK.ImageFormat.FORMAT_RGB ? 3
                : imageData.format == PrivivexReaderSDK.ImageFormat.FORMAT_RGBA ? 4 : 1;
            // The multiplication is done in int, so width * height * bytesPerPixel must stay below
            // int.MaxValue.
            byte[] imageBytes = new byte[imageData.width * imageData.height * bytesPerPixel];
            Marshal.Copy(imageData.pixels, imageBytes, 0, imageBytes.Length);
            // The pixel buffer is released once copied, so imageData.pixels must not be used after
            // this line.
            Marshal.FreeHGlobal(imageData.pixels);
            System.Drawing.Bitmap imageSave;
            // FORMAT_GRAYSCALE is tested first because it also has one byte per pixel; the final
            // branch is therefore left with the two JPEG formats.
            if (imageData.format == PrivivexReaderSDK.ImageFormat.FORMAT_GRAYSCALE)
            {
                // 原始灰度图（8 bits per pixel）
                imageSave = Create8BitGrayscaleBitmap(imageBytes, imageData.width, imageData.height);
            }
            else if (bytesPerPixel > 1)
            {
                // 原始 RGB / RGBA 像素
                imageSave = CreateColorBitmap(imageBytes, imageData.width, imageData.height, bytesPerPixel);
            }
            else
            {
                // 交由 .NET 自动识别 JPEG / PNG 等格式
                imageSave = new System.Drawing.Bitmap(new MemoryStream(imageBytes));
            }
            // Every branch ends in JPEG encoding, whatever the source format was.
            imageSave.Save(outputPath, System.Drawing.Imaging.ImageFormat.Jpeg);
            imageSave.Dispose();
        }
        /// <summary>
        /// 构建 8 位灰度 Bitmap（FORMAT_GRAYSCALE）
        /// </summary>
        static System.Drawing.Bitmap Create8BitGrayscaleBitmap(byte[] data, int width, int height)
        {
            // An 8bpp indexed bitmap stores palette indices, so a palette that maps index i to
            // gray (i, i, i) makes each byte stand for its own brightness.
            System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            // 设置灰度调色板
            ColorPalette palette = image.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
            // The Palette property returns a copy, so the edited palette has to be assigned back
            // before it takes effect.
            image.Palette = palette;

            // 锁定像素区域并写入图像数据
            var rect = new System.Drawing.Rectangle(0, 0, width, height);
            var bmpData = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
            try
            {
                // Source rows are width bytes apart while destination rows are Stride apart; for
                // width 5 the stride is 8, so row 2 is read from offset 10 and written at offset
                // 16.
                IntPtr ptr = bmpData.Scan0;
                // Rows are padded to a multiple of 4 bytes, so each row is copied at the stride.
                for (int y = 0; y < height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(data, y * width, ptr + y * bmpData.Stride, width);
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable even if a copy throws.
                image.UnlockBits(bmpData);
            }
            return image;
        }
        /// <summary>
        /// 构建 24 / 32 位 Bitmap（FORMAT_RGB / FORMAT_RGBA），RGBA 的第四个字节不用
        /// </summary>
        static System.Drawing.Bitmap CreateColorBitmap(byte[] data, int width, int height, int bytesPerPixel)
        {
            // Three bytes per pixel selects 24bpp and any other count selects 32bpp; SaveAsBitmap
            // only ever passes 3 or 4.
            System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height, bytesPerPixel == 3
                ? System.Drawing.Imaging.PixelFormat.Format24bppRgb
                : System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var rect = new System.Drawing.Rectangle(0, 0, width, height);
            var bmpData = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
            try
            {
                // GDI+ keeps a pixel as B, G, R, so red and blue change places; rows go at the stride.
                byte[] row = new byte[width * bytesPerPixel];
                for (int y = 0; y < height; y++)
                {
                    // The row is first copied whole so that green and the fourth byte keep their
                    // values before the swap.
                    Array.Copy(data, y * row.Length, row, 0, row.Length);
                    for (int x = 0; x < row.Length; x += bytesPerPixel)
                    {
                        // Both bytes are read from data, not from row, so the first assignment
                        // cannot overwrite the source of the second; an RGB pixel (10, 20, 30) is
                        // stored as (30, 20, 10).
                        row[x] = data[y * row.Length + x + 2];
                        row[x + 2] = data[y * row.Length + x];
                    }
                    // For width 3 at 24bpp a row is 9 bytes and the stride 12, so row y starts at
                    // y * 12.
                    Marshal.Copy(row, 0, bmpData.Scan0 + y * bmpData.Stride, row.Length);
                }
            }
            finally
            {
                image.UnlockBits(bmpData);
            }
            return image;
        }
    }
}
