using System;
using System.Runtime.InteropServices;

namespace IxneLix
{
    /// <summary>
    /// P/Invoke entry points of the native reader library. All use cdecl and take the handle
    /// returned by privivex_reader_create.
    /// </summary>
    public class PrivivexReaderSDK
    {
        private const string dllName = "PrivivexReaderSdk.dll";

        // 初始化读码器句柄
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr privivex_reader_create();

        // 搜索读码器
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr privivex_reader_search_readers(IntPtr handle, out int outCount);

        // 释放 privivex_reader_search_readers 分配的资源
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void privivex_reader_release_readers(IntPtr ips, int outCount);

        // 连接读码器
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_connect(IntPtr handle, string ip);

        // 判断是否连接
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int privivex_reader_is_connected(IntPtr handle);

        // 软触发读码器
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_trigger(IntPtr handle);

        // 控制读码器的光源 0-顶光 1-底光 2-定位光源
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_control_light(IntPtr handle, LightType type,
            LightStatus status);

        // 获取Barcode
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReaderStatus privivex_reader_get_barcode_data(IntPtr handle, ref DecodeInfos result,
            int timeoutMs);

        // 断开连接
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int privivex_reader_disconnect(IntPtr handle);

        // 释放句柄
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void privivex_reader_destroy(IntPtr handle);

        // 图像格式枚举
        public enum ImageFormat
        {
            /// <summary>
            /// Values run from 0 in declaration order and must match the native numbering.
            /// UpdatePreview takes FORMAT_GRAYSCALE, FORMAT_RGB and FORMAT_RGBA as raw pixels and
            /// hands any other value to Bitmap as encoded image data.
            /// </summary>
            FORMAT_GRAYSCALE = 0,
            FORMAT_RGB,
            FORMAT_RGBA,
            FORMAT_JPEG,
            FORMAT_TURBO_JPEG
        }

        // 错误码
        public enum ReaderStatus
        {
            /// <summary>
            /// Values run from 0 in declaration order, so inserting or reordering members remaps
            /// the native codes. Callers treat only Success (0) as success.
            /// </summary>
            Success = 0, // 执行成功
            NotConnected, // 未连接
            ConnectionFailed, // 连接失败
            ExcuteFailed, // 执行失败
            ReadFailed,
            InvalidData, // 解析数据失败
            SocketError // Socket超时
        }

        // 读码器光源类型
        public enum LightType
        {
            /// <summary>
            /// Declaration order gives 0, 1 and 2, the numbers privivex_reader_control_light
            /// expects.
            /// </summary>
            TopLight, // 顶光
            BottomLight, // 底光
            LocateLight // 定位光源
        }

        // 光源状态
        public enum LightStatus
        {
            /// <summary>
            /// Close is 0 and Open is 1.
            /// </summary>
            Close, // 关
            Open // 开
        }

        //二维点
        [StructLayout(LayoutKind.Sequential)]
        public struct PointF
        {
            /// <summary>
            /// Two doubles, so 16 bytes, unlike System.Drawing.PointF, which holds floats. Callers
            /// convert each coordinate explicitly.
            /// </summary>
            public double x;
            public double y;
        }

        // 四个角的坐标
        [StructLayout(LayoutKind.Sequential)]
        public struct Corner
        {
            /// <summary>
            /// Always marshalled inline as four points. Callers treat points 0 and 2 as opposite
            /// corners.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public PointF[] points;
        }

        // 解码信息结构体
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DecodeInfo
        {
            /// <summary>
            /// Marshal.SizeOf of this layout is the stride ConvertDecodeInfoList uses to step
            /// between records. Changing any field or SizeConst shifts every record after the
            /// first.
            /// </summary>
            public int category;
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

        // 解码信息集合
        [StructLayout(LayoutKind.Sequential)]
        public struct DecodeInfos
        {
            /// <summary>
            /// size counts the DecodeInfo records at Info. Form1 frees Info and imageInfo.pixels
            /// with Marshal.FreeHGlobal once it has copied them.
            /// </summary>
            public int mode;
            public int size;
            public IntPtr Info;
            public int bResult;
            public int decodeTime;
            public int readTime;
            public ImageInfo imageInfo;
        }

        // 图像信息结构体
        [StructLayout(LayoutKind.Sequential)]
        public struct ImageInfo
        {
            /// <summary>
            /// UpdatePreview reads width * height pixels from pixels, of one byte each, three for
            /// FORMAT_RGB or four for FORMAT_RGBA.
            /// </summary>
            public int width;
            public int height;
            public ImageFormat format;
            public IntPtr pixels;
        }
    }
}
