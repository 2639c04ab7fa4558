/*
 * Declares the managed view of a native reader library: enums for status codes and light control,
 * sequential structs mirroring the native decode and image records, and Cdecl entry points. A
 * caller creates a handle with privivex_reader_create, passes it to every other call, and ends
 * with privivex_reader_destroy. Search results go back through privivex_reader_release_readers.
 * The struct layouts must match the native side field for field, because results are copied in by
 * the marshaller at fixed offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace WinformSdkDemo
{
    public class PrivivexReaderSDK
    {
        private const string dllName = "PrivivexReaderSdk.dll";
        /// <summary>
        /// Values count up from 0 in declaration order, so Success is 0 and native return codes map
        /// by position; reordering the members would change what each code means.
        /// </summary>
        public enum ReaderStatus { Success, NotConnected, ConnectionFailed, ExcuteFailed, ReadFailed, InvalidData, SocketError }
        public enum LightType { TopLight, BottomLight, LocateLight }
        public enum LightStatus { Close, Open }

        public enum ImageFormat
        {
            FORMAT_GRAYSCALE = 0,
            FORMAT_RGB = 1,
            FORMAT_RGBA = 2,
            FORMAT_JPEG = 3,
            FORMAT_TURBO_JPEG = 4,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PointF
        {
            /// <summary>
            /// Two doubles, so each point takes 16 bytes.
            /// </summary>
            public double x;
            public double y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Corner
        {
            /// <summary>
            /// The four points are stored inline, not behind a pointer, so the marshaller always
            /// copies exactly four.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public PointF[] points;
        }


        [StructLayout(LayoutKind.Sequential)]
        public struct DecodeInfo
        {
            public int category;
            /// <summary>
            /// Each text field is a fixed inline character buffer of SizeConst characters; changing
            /// a size shifts the offset of every later field, including corner.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string decodedFormat;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string content;
            public Corner corner;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ppm;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string codeScoreDetail;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ImageInfo
        {
            public int width;
            public int height;
            public ImageFormat format;
            public IntPtr pixels;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DecodeInfos
        {
            public int mode;
            public int size;
            /// <summary>
            /// Points to size DecodeInfo records laid out back to back;
            /// Program.ConvertDecodeInfoList walks this block and releases it.
            /// </summary>
            public IntPtr Info;


            public int bResult;

            public int decodeTime;
            public int readTime;

            public ImageInfo imageInfo;

        }
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr privivex_reader_create();


        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr privivex_reader_search_readers(IntPtr handle, out int outCount);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void privivex_reader_release_readers(IntPtr ips, int outCount);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_connect(IntPtr handle, string ip);


        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int privivex_reader_is_connected(IntPtr handle);


        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_trigger(IntPtr handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_control_light(IntPtr handle, LightType type, LightStatus status);

        /// <summary>
        /// Fills result in place, so the struct is passed by ref; Program passes 1000 as timeoutMs.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_get_barcode_data(IntPtr handle, ref DecodeInfos result, int timeoutMs);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int privivex_reader_disconnect(IntPtr handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void privivex_reader_destroy(IntPtr handle);


    }
}
