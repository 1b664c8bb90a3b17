/*
 * Declares the PDFium entry points used by the program, all with the Cdecl calling convention, and
 * exposes them through thin wrappers that keep the native names private. The library is
 * initialized lazily on the first document load. Render loads a page, creates a native bitmap,
 * fills it, draws the page into it, and copies the pixels into a GDI+ Bitmap. It frees the native
 * bitmap and page before returning, whether or not an exception is thrown.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BatchPrintCN;

/// <summary>
/// PDFium native interop (P/Invoke)。pdfium.dll 随程序内附，
/// 用于把 PDF 页面渲染成位图参与打印。
/// </summary>
internal static class PdfiumNative
{
    private const string Dll = "pdfium.dll";

    private const int FPDF_ANNOT = 1;   // 渲染注释

    /// <summary>
    /// This static flag is set only after FPDF_InitLibrary returns, so a throwing init is retried
    /// on the next load.
    /// </summary>
    private static bool _init;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_InitLibrary();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_GetPageCount(IntPtr doc);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int width, int height, int rotate, int flags);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFBitmap_GetStride(IntPtr bitmap);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_CloseDocument(IntPtr doc);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_GetLastError();   // 0=成功 1=未知 2=文件 3=格式 4=密码 5=权限 6=页面

    /// <summary>触发 PDFium 全局初始化（幂等）。</summary>
    public static void EnsureInit()
    {
        if (_init) return;
        FPDF_InitLibrary();
        _init = true;
    }

    public static int GetPageCount(IntPtr doc) => FPDF_GetPageCount(doc);

    public static IntPtr LoadDocument(string path) => LoadDocument(path, null);
    public static IntPtr LoadDocument(string path, string? password)
    {
        // Init runs here so that callers never call it themselves before opening a document.
        EnsureInit();
        return FPDF_LoadDocument(path, password);
    }

    public static IntPtr LoadPage(IntPtr doc, int index) => FPDF_LoadPage(doc, index);

    public static float GetPageWidth(IntPtr page) => FPDF_GetPageWidthF(page);

    public static float GetPageHeight(IntPtr page) => FPDF_GetPageHeightF(page);

    public static void ClosePage(IntPtr page) => FPDF_ClosePage(page);

    public static void CloseDocument(IntPtr doc) => FPDF_CloseDocument(doc);

    public static int GetLastError() => FPDF_GetLastError();

    /// <summary>
    /// 把指定页渲染为指定尺寸的位图（填充白底避免透明面印成黑底）。
    /// 返回新 Bitmap（调用方负责 Dispose）。
    /// </summary>
    public static Bitmap Render(IntPtr doc, int index, int width, int height)
    {
        var page = FPDF_LoadPage(doc, index);
        if (page == IntPtr.Zero) throw new Exception("PDF 页面加载失败（错误码 " + FPDF_GetLastError() + "）");
        try
        {
            var bmp = FPDFBitmap_Create(width, height, 0);
            if (bmp == IntPtr.Zero) throw new Exception("创建渲染位图失败");
            try
            {
                FPDFBitmap_FillRect(bmp, 0, 0, width, height, 0xFFFFFFFF); // 纯白底
                // Rotation 0 draws the page as stored, and the flag adds annotations to the
                // output.
                FPDF_RenderPageBitmap(bmp, page, 0, 0, width, height, 0, FPDF_ANNOT);
                // The pixels are copied into managed memory before the finally frees the native
                // bitmap, so the returned Bitmap does not depend on PDFium memory.
                return CopyToManaged(bmp, width, height);
            }
            finally { FPDFBitmap_Destroy(bmp); }
        }
        finally { FPDF_ClosePage(page); }
    }

    private static Bitmap CopyToManaged(IntPtr bmp, int width, int height)
    {
        var src = FPDFBitmap_GetBuffer(bmp);
        int srcStride = FPDFBitmap_GetStride(bmp); // 4 bytes/px

        var bmpOut = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bmpOut.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            int dstStride = data.Stride;
            // The two buffers may pad rows differently. Copying the smaller stride per row keeps
            // both reads and writes inside their buffers, and each row starts at its own stride
            // offset.
            int rowBytes = Math.Min(srcStride, dstStride);
            var row = new byte[rowBytes];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(IntPtr.Add(src, y * srcStride), row, 0, rowBytes);
                Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * dstStride), rowBytes);
            }
        }
        finally { bmpOut.UnlockBits(data); }
        return bmpOut;
    }
}
