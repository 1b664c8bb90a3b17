/*
 * Wraps an open native PDF document handle for page measuring and rendering. Open converts
 * PDFium's load error codes into exceptions, with a dedicated exception type for a missing or
 * wrong password. RenderPage turns the page size in points and a dpi into pixel dimensions, caps
 * them, and hands them to PdfiumNative.Render. Dispose closes the handle once.
 */
using System.Drawing;

namespace BatchPrintCN;

/// <summary>PDF 已加密且尚无密码——需先询问。</summary>
public sealed class PdfPasswordRequiredException : Exception
{
    public PdfPasswordRequiredException(string message) : base(message) { }
}

/// <summary>
/// PDF 文档句柄包装（基于 PDFium），用于逐页渲染打印。
/// </summary>
public sealed class PdfiumFile : IDisposable
{
    private IntPtr _doc;
    private bool _disposed;

    private PdfiumFile(IntPtr doc) => _doc = doc;

    public static PdfiumFile Open(string path) => Open(path, null);
    public static PdfiumFile Open(string path, string? password)
    {
        var doc = PdfiumNative.LoadDocument(path, password);
        if (doc == IntPtr.Zero)
        {
            int code = PdfiumNative.GetLastError();
            // Code 4 is the password case. The message tells whether no password was given or the
            // given one failed, so the caller can ask for a password.
            if (code == 4) throw new PdfPasswordRequiredException(
                string.IsNullOrEmpty(password) ? "PDF 已加密，需要密码：" + Path.GetFileName(path)
                                               : "PDF 密码不正确或已加密（权限不足）：" + Path.GetFileName(path));
            if (code == 5) throw new Exception("PDF 权限不足（不允许打印/复制）：" + Path.GetFileName(path));
            throw new Exception("无法打开 PDF（可能已损坏）：" + Path.GetFileName(path) + "（错误码 " + code + "）");
        }
        return new PdfiumFile(doc);
    }

    /// <summary>总页数。</summary>
    public int PageCount => PdfiumNative.GetPageCount(_doc);

    /// <summary>指定页尺寸（pt，1pt = 1/72 英寸）。</summary>
    public SizeF GetPageSizePt(int index)
    {
        // Each call loads and closes the page, so RenderPage loads the same page twice: once here
        // and once in Render.
        var page = PdfiumNative.LoadPage(_doc, index);
        if (page == IntPtr.Zero) throw new Exception("PDF 页面加载失败");
        try { return new SizeF(PdfiumNative.GetPageWidth(page), PdfiumNative.GetPageHeight(page)); }
        finally { PdfiumNative.ClosePage(page); }
    }

    /// <summary>
    /// 把指定页按目标 dpi 渲染为位图。
    /// </summary>
    public Bitmap RenderPage(int index, float dpi)
    {
        var size = GetPageSizePt(index);
        // For example, an A4 page of 595×842 pt at 300 dpi gives 2479×3508 pixels, which is under
        // both caps.
        int w = Math.Max(1, (int)Math.Round(size.Width * dpi / 72f));
        int h = Math.Max(1, (int)Math.Round(size.Height * dpi / 72f));

        // 上限保护：最长边 ≤ 9600
        const int maxSide = 9600;
        if (w > maxSide || h > maxSide)
        {
            float s = Math.Min(maxSide / (float)w, maxSide / (float)h);
            w = Math.Max(1, (int)(w * s));
            h = Math.Max(1, (int)(h * s));
        }

        // 内存保护：单张位图像素总数不超过约 1200 万
        const long maxPixels = 12_000_000;
        long px = (long)w * h;
        if (px > maxPixels)
        {
            // Scaling both sides by the square root keeps the aspect ratio. For example, A4 at 600
            // dpi is 4958×7017, about 34.8 million pixels, so s≈0.587 gives about 2911×4121.
            double s = Math.Sqrt(maxPixels / (double)px);
            w = Math.Max(1, (int)(w * s));
            h = Math.Max(1, (int)(h * s));
        }

        return PdfiumNative.Render(_doc, index, w, h);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Zeroing the handle, together with the flag, makes repeated Dispose calls harmless.
        if (_doc != IntPtr.Zero) { PdfiumNative.CloseDocument(_doc); _doc = IntPtr.Zero; }
    }
}
