/*
 * Decides whether a file can be printed and which document kind it is. The extension picks the
 * candidate kind, and for most kinds the first bytes of the file must also match that kind's
 * signature. GetKind is the single decision point: IsSupported turns any exception into false, and
 * CreateJob wraps a recognized file in a PrintJob with its byte size. Text, CSV, ODF and metafile
 * extensions are accepted on their extension alone, but every kind still needs a file that opens
 * and has at least one byte.
 */
namespace BatchPrintCN;

public static class FileClassifier
{
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".emf", ".wmf" };

    public static bool IsSupported(string path)
    {
        // Any exception from classification is reported as unsupported rather than passed on to
        // the caller.
        try { return GetKind(path) is not null; }
        catch { return false; }
    }

    /// <summary>判定文档种类：以扩展名定类型，再读文件头（幻数）校验真实性。失败返回 null。</summary>
    public static DocKind? GetKind(string path)
    {
        // The Images set already ignores case, but the == comparisons below need the lower-cased
        // extension.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Twelve bytes cover the longest check, the WebP test at offsets 8 to 11. An empty or
        // unopenable file gives null here, so even a .txt is rejected.
        var h = ReadHead(path, 12);
        if (h is null) return null;

        if (ext == ".pdf")  return HasPrefix(h, 0x25, 0x50, 0x44, 0x46, 0x2D) ? DocKind.Pdf : null;   // %PDF-
        // The extension decides the kind and the header only confirms it. A .docx without the zip
        // header gives null, not another kind, and .docx, .xlsx and .pptx share this header, so
        // only the extension tells them apart.
        if (ext == ".docx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Word : null;        // PK (zip)
        if (ext == ".xlsx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Excel : null;
        if (ext == ".pptx") return HasPrefix(h, 0x50, 0x4B, 0x03, 0x04) ? DocKind.Ppt : null;
        // The three legacy extensions share one eight-byte signature, and the extension then picks
        // Word, Excel or Ppt.
        if (ext is ".doc" or ".xls" or ".ppt")
            return HasPrefix(h, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)
                ? ext == ".doc" ? DocKind.Word : ext == ".xls" ? DocKind.Excel : DocKind.Ppt
                : null;
        if (ext == ".rtf")  return HasPrefix(h, 0x7B, 0x5C, 0x72, 0x74, 0x66) ? DocKind.Word : null;  // {\rtf
        if (ext == ".txt")  return DocKind.Text;
        if (ext == ".csv")  return DocKind.Excel;
        if (ext == ".odt")  return DocKind.Word;    // ODF 文本
        if (ext == ".ods")  return DocKind.Excel;   // ODF 表格
        if (ext == ".odp")  return DocKind.Ppt;     // ODF 演示
        if (Images.Contains(ext)) return HasImageHeader(ext, h) ? DocKind.Image : null;
        return null;
    }

    private static byte[]? ReadHead(string path, int count)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[count];
            int n = fs.Read(buf, 0, count);
            // The buffer keeps its full length even when fewer bytes were read, and the unread
            // tail stays zero. For example, a 3-byte file gives 12 bytes with 9 zeros, so
            // signatures are compared against those zeros instead of failing the length check.
            return n > 0 ? buf : null;
        }
        catch { return null; }
    }

    private static bool HasPrefix(byte[]? head, params byte[] sig)
    {
        // This length check only rejects a signature longer than the buffer. With ReadHead's
        // 12-byte buffer it does not catch short files.
        if (head is null || head.Length < sig.Length) return false;
        for (int i = 0; i < sig.Length; i++)
            if (head[i] != sig[i]) return false;
        return true;
    }

    private static bool HasImageHeader(string ext, byte[] h)
    {
        if (ext == ".png") return HasPrefix(h, 0x89, 0x50, 0x4E, 0x47);
        if (ext is ".jpg" or ".jpeg" or ".jpe" or ".jfif") return HasPrefix(h, 0xFF, 0xD8, 0xFF);
        if (ext == ".bmp") return HasPrefix(h, 0x42, 0x4D);
        if (ext == ".gif") return HasPrefix(h, 0x47, 0x49, 0x46, 0x38);
        // TIFF accepts either of two four-byte headers.
        if (ext == ".tif" || ext == ".tiff") return HasPrefix(h, 0x49, 0x49, 0x2A, 0x00) || HasPrefix(h, 0x4D, 0x4D, 0x00, 0x2A);
        // WebP：RIFF....WEBP，偏移 8-11 为 "WEBP"
        if (ext == ".webp") return HasPrefix(h, 0x52, 0x49, 0x46, 0x46) && h.Length >= 12
            && h[8] == 0x57 && h[9] == 0x45 && h[10] == 0x42 && h[11] == 0x50;
        if (ext == ".emf" || ext == ".wmf") return true; // 元文件仅看扩展名
        return false;
    }

    public static PrintJob? CreateJob(string path)
    {
        var kind = GetKind(path);
        if (kind is null) return null;
        // Copies keeps its default of 1, and no page range is set.
        return new PrintJob { FilePath = path, Kind = kind.Value, Size = new FileInfo(path).Length };
    }

    /// <summary>
    /// Any enum value without its own label gets the "其他" label.
    /// </summary>
    public static string KindText(DocKind k) => k switch
    {
        DocKind.Pdf => "PDF",
        DocKind.Word => "Word",
        DocKind.Excel => "Excel",
        DocKind.Ppt => "PPT",
        DocKind.Text => "文本",
        DocKind.Image => "图片",
        _ => "其他",
    };
}
