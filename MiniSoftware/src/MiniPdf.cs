/*
 * Converts a docx, xlsx or pptx file to PDF by opening it as a zip package and passing that
 * package and a PdfWriter to the reader for its extension. The writer is saved to the output path
 * once rendering is done. OpcPackage loads parts as XML and maps relationship ids to part names,
 * and the using declaration closes the zip when the method returns.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace MiniSoftware;

/// <summary>
/// Managed docx/xlsx/pptx to PDF converter; the reader is picked by the input's extension.
/// </summary>
public static class MiniPdf
{
    /// <param name="fontName">Font all text is drawn in; null keeps STSong-Light.</param>
    public static void ConvertToPdf(string inputPath, string outputPath, string? fontName)
    {
        string ext = Path.GetExtension(inputPath).ToLowerInvariant();
        // The extension is checked before the file is opened, so an unsupported input throws
        // without being read.
        if (ext is not (".docx" or ".xlsx" or ".pptx"))
            throw new NotSupportedException("MiniPdf 仅支持 docx/xlsx/pptx：" + Path.GetFileName(inputPath));
        using var pkg = new OpcPackage(inputPath);
        var pdf = new PdfWriter(fontName);
        if (ext == ".docx") DocxReader.Render(pkg, pdf);
        else if (ext == ".xlsx") XlsxReader.Render(pkg, pdf);
        else PptxReader.Render(pkg, pdf);
        pdf.Save(outputPath);
    }
}

/// <summary>An Office Open XML package: zip parts read as XML, and their relationships.</summary>
internal sealed class OpcPackage : IDisposable
{
    public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    private readonly ZipArchive _zip;

    public OpcPackage(string path)
    {
        // Only zip format errors are rewrapped with the file name; other errors, such as a missing
        // file, propagate unchanged.
        try { _zip = ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw new InvalidDataException("不是有效的 Office 文件（无法按 zip 包读取）：" + Path.GetFileName(path)); }
    }

    public bool Has(string part) => _zip.GetEntry(part) != null;

    public XDocument Part(string part)
    {
        var e = _zip.GetEntry(part) ?? throw new InvalidDataException("文件缺少部件：" + part);
        using var s = e.Open();
        return XDocument.Load(s);
    }

    /// <summary>Relationship id to the target part's full name, resolved against the part's folder.</summary>
    public Dictionary<string, string> Rels(string part)
    {
        int slash = part.LastIndexOf('/');
        // For "word/document.xml" this gives dir "word/" and rels "word/_rels/document.xml.rels".
        // For a part with no slash, dir is "".
        string dir = part[..(slash + 1)], rels = dir + "_rels/" + part[(slash + 1)..] + ".rels";
        var map = new Dictionary<string, string>();
        if (!Has(rels)) return map;
        foreach (var r in Part(rels).Root!.Elements(Rel + "Relationship"))
        {
            string target = (string?)r.Attribute("Target") ?? "";
            var segs = new List<string>();
            // A target starting with '/' is taken from the package root. With dir "ppt/slides/",
            // "../media/a.png" resolves to "ppt/media/a.png", and a ".." at the root is dropped.
            foreach (string s in (target.StartsWith('/') ? target[1..] : dir + target).Split('/'))
                if (s == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); }
                else if (s != ".") segs.Add(s);
            // A missing Id is stored under "", and a repeated Id overwrites the earlier entry.
            map[(string?)r.Attribute("Id") ?? ""] = string.Join("/", segs);
        }
        return map;
    }

    public void Dispose() => _zip.Dispose();
}
