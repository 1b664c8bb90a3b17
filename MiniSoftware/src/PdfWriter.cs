using System.Globalization;
using System.Text;

namespace MiniSoftware;

/// <summary>
/// Writes a PDF 1.4 file of pages holding text and lines; all text is in one Type0 CJK font
/// (Adobe-GB1, UniGB-UCS2-H) that is not embedded, so the reader supplies the glyphs.
/// </summary>
internal sealed class PdfWriter
{
    public const string DefaultFont = "STSong-Light";

    private readonly string _font;
    private readonly List<(float W, float H, StringBuilder Content)> _pages = new();

    public PdfWriter(string? fontName) => _font = string.IsNullOrWhiteSpace(fontName) ? DefaultFont : fontName;

    public int PageCount => _pages.Count;

    public void AddPage(float width, float height) => _pages.Add((width, height, new StringBuilder()));

    /// <summary>Width in points: 500/1000 em for ASCII, 1000/1000 for everything else, as the /W entry says.</summary>
    public static float Width(string text, float size)
    {
        int units = 0;
        foreach (char c in text) units += c < 128 ? 500 : 1000;
        return units * size / 1000f;
    }

    /// <summary>Draws text with its baseline at y, both measured from the page's top-left corner.</summary>
    public void Text(float x, float y, string text, DocxStyleInfo style)
    {
        if (text.Length == 0) return;
        var (_, h, sb) = _pages[^1];
        var c = style.Color ?? new PdfColor(0, 0, 0);
        float size = style.FontSize;
        sb.Append("BT /F1 ").Append(N(size)).Append(" Tf ")
          .Append(N(c.R)).Append(' ').Append(N(c.G)).Append(' ').Append(N(c.B)).Append(" rg ")
          .Append(N(c.R)).Append(' ').Append(N(c.G)).Append(' ').Append(N(c.B)).Append(" RG ");
        // Bold is drawn as fill plus stroke, italic as a sheared text matrix.
        sb.Append(style.Bold ? $"2 Tr {N(size * 0.03f)} w " : "0 Tr ");
        sb.Append("1 0 ").Append(style.Italic ? "0.21" : "0").Append(" 1 ").Append(N(x)).Append(' ').Append(N(h - y)).Append(" Tm <");
        foreach (char ch in style.Caps ? text.ToUpperInvariant() : text)
            sb.Append(((int)(char.IsSurrogate(ch) ? '?' : ch)).ToString("X4"));
        sb.Append("> Tj ET\n");
    }

    public void Line(float x1, float y1, float x2, float y2)
    {
        var (_, h, sb) = _pages[^1];
        sb.Append("0 G 0.5 w ").Append(N(x1)).Append(' ').Append(N(h - y1)).Append(" m ")
          .Append(N(x2)).Append(' ').Append(N(h - y2)).Append(" l S\n");
    }

    public void Save(string path)
    {
        if (_pages.Count == 0) AddPage(595f, 842f);
        string font = Name(_font);
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select((_, i) => $"{6 + 2 * i} 0 R")) + $"] /Count {_pages.Count} >>",
            $"<< /Type /Font /Subtype /Type0 /BaseFont {font} /Encoding /UniGB-UCS2-H /DescendantFonts [4 0 R] >>",
            $"<< /Type /Font /Subtype /CIDFontType0 /BaseFont {font} /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> /FontDescriptor 5 0 R /DW 1000 /W [1 95 500 814 939 500] >>",
            $"<< /Type /FontDescriptor /FontName {font} /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>",
        };
        for (int i = 0; i < _pages.Count; i++)
        {
            var (w, h, sb) = _pages[i];
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            string content = sb.ToString();
            objs.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream");
        }
        using var fs = File.Create(path);
        var offsets = new List<long>();
        void Write(string s) { var b = Encoding.ASCII.GetBytes(s); fs.Write(b, 0, b.Length); }
        Write("%PDF-1.4\n");
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(fs.Position);
            Write($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        long xref = fs.Position;
        Write($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (long o in offsets) Write($"{o:D10} 00000 n \n");
        Write($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }

    private static string N(float v) => Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);

    /// <summary>A PDF name; characters outside plain ASCII letters and digits are written as #xx.</summary>
    private static string Name(string s)
    {
        var sb = new StringBuilder("/");
        foreach (byte b in Encoding.UTF8.GetBytes(s))
            sb.Append(b > 32 && b < 127 && "()<>[]{}/%#".IndexOf((char)b) < 0 ? ((char)b).ToString() : $"#{b:X2}");
        return sb.ToString();
    }
}
