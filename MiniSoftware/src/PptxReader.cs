/*
 * Draws each slide listed in presentation.xml on its own page at the slide's size, with no margins
 * because shapes carry their own positions. Slide parts are found through the presentation's
 * relationships, and every shape that has a text body becomes a box of paragraphs. A running y
 * position carries from shape to shape on a slide, giving shapes without a transform a place below
 * the one before.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MiniSoftware;

/// <summary>
/// Reads the slides in presentation order, one page each at the p:sldSz size; each shape's
/// paragraphs are drawn at its a:off position, runs at a:rPr sz or 18 pt.
/// </summary>
internal static class PptxReader
{
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    /// <summary>
    /// The default 9144000 by 6858000 slide therefore comes out as 720 by 540 pt.
    /// </summary>
    private const float Emu = 12700f;   // EMU per point

    public static void Render(OpcPackage pkg, PdfWriter pdf)
    {
        const string pres = "ppt/presentation.xml";
        var root = pkg.Part(pres).Root ?? throw new InvalidDataException("文件缺少部件：" + pres);
        var size = root.Element(P + "sldSz");
        float w = Num(size, "cx", 9144000) / Emu, h = Num(size, "cy", 6858000) / Emu;
        var rels = pkg.Rels(pres);
        var layout = new PdfLayout(pdf, w, h, 0f, 0f, 0f, 0f);
        foreach (var sld in root.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>())
        {
            // An sldId whose relationship is missing throws rather than skipping the slide.
            if (!rels.TryGetValue((string?)sld.Attribute(OpcPackage.R + "id") ?? "", out string? part))
                throw new InvalidDataException("文件缺少幻灯片：" + (string?)sld.Attribute(OpcPackage.R + "id"));
            layout.NewPage();
            // Restarts on each slide at 5% of the height, which is 27 pt on the default size.
            float next = h * 0.05f;
            // Descendants includes shapes nested in groups; shapes without txBody are skipped.
            foreach (var sp in pkg.Part(part).Descendants(P + "sp"))
            {
                var body = sp.Element(P + "txBody");
                if (body == null) continue;
                var xfrm = sp.Element(P + "spPr")?.Element(A + "xfrm");
                // A shape placed only by its layout has no a:off here; it goes below the last one.
                float x = Num(xfrm?.Element(A + "off"), "x", (long)(w * 0.05f * Emu)) / Emu;
                // A transform without a:off puts the shape at y 0.
                float y = xfrm == null ? next : Num(xfrm.Element(A + "off"), "y", 0) / Emu;
                // Without an extent the shape spans the slide minus x on both sides: 720 − 2·36 =
                // 648 pt for a default shape.
                float width = Num(xfrm?.Element(A + "ext"), "cx", (long)((w - 2 * x) * Emu)) / Emu;
                var paragraphs = body.Elements(A + "p").Select(p => (Runs(p), Align(p))).ToList();
                // The value Box returns becomes the y of the next shape that has no transform.
                next = layout.Box(paragraphs, x, y, width, 18f);
            }
        }
    }

    private static List<TextRun> Runs(XElement p)
    {
        var runs = new List<TextRun>();
        foreach (var e in p.Elements())
        {
            // A line break is drawn at 18 pt whatever the surrounding runs use.
            if (e.Name == A + "br") { runs.Add(new TextRun("\n", new DocxStyleInfo(FontSize: 18f))); continue; }
            if (e.Name != A + "r" && e.Name != A + "fld") continue;
            var rPr = e.Element(A + "rPr");
            // sz is in hundredths of a point, so 3200 gives 32 pt and a missing sz gives 18 pt;
            // only an srgbClr solid fill sets the color.
            runs.Add(new TextRun((string?)e.Element(A + "t") ?? "", new DocxStyleInfo(
                FontSize: Num(rPr, "sz", 1800) / 100f,
                Bold: (string?)rPr?.Attribute("b") is "1" or "true",
                Italic: (string?)rPr?.Attribute("i") is "1" or "true",
                Color: PdfColor.FromHex((string?)rPr?.Element(A + "solidFill")?.Element(A + "srgbClr")?.Attribute("val")))));
        }
        return runs;
    }

    private static string Align(XElement p) => (string?)p.Element(A + "pPr")?.Attribute("algn") switch
    {
        "ctr" => "center",
        "r" => "right",
        _ => "",
    };

    /// <summary>
    /// Missing or non-integer attributes give the fallback.
    /// </summary>
    private static long Num(XElement? e, string name, long fallback)
        => long.TryParse((string?)e?.Attribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : fallback;
}
