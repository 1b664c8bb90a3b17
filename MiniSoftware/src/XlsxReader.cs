/*
 * Prints a workbook sheet by sheet on A4 pages with 72 pt margins. Each page is headed by the
 * sheet name, followed by the sheet's rows as one grid in 10 pt text. The shared string table is
 * read once up front because cells of type s refer to it by index. Cells are placed by the column
 * in their reference, so gaps within a row stay as empty cells.
 */
using System.Xml.Linq;

namespace MiniSoftware;

/// <summary>
/// Reads the sheets in workbook order; each starts a page with its name as a heading, then its
/// rows as a grid of columns (shared strings, inline strings, numbers and booleans).
/// </summary>
internal static class XlsxReader
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static void Render(OpcPackage pkg, PdfWriter pdf)
    {
        const string book = "xl/workbook.xml";
        var sheets = pkg.Part(book).Root?.Element(S + "sheets")?.Elements(S + "sheet").ToList()
                     ?? throw new InvalidDataException("文件缺少工作表列表：" + book);
        var rels = pkg.Rels(book);
        var shared = new List<string>();
        if (pkg.Has("xl/sharedStrings.xml"))
            foreach (var si in pkg.Part("xl/sharedStrings.xml").Root!.Elements(S + "si"))
                shared.Add(string.Concat(si.Descendants(S + "t").Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value)));
        var text = new DocxStyleInfo(FontSize: 10f);
        var layout = new PdfLayout(pdf, 595f, 842f, 72f, 72f, 72f, 72f);
        foreach (var sheet in sheets)
        {
            string id = (string?)sheet.Attribute(OpcPackage.R + "id") ?? "";
            // A sheet with no relationship throws, naming the sheet.
            if (!rels.TryGetValue(id, out string? part)) throw new InvalidDataException("文件缺少工作表：" + (string?)sheet.Attribute("name"));
            layout.NewPage();
            layout.Paragraph(new() { new TextRun((string?)sheet.Attribute("name") ?? "", text with { FontSize = 14f, Bold = true }) },
                             new DocxStyleInfo(FontSize: 14f, SpacingAfter: 8f));
            var rows = new List<List<List<TextRun>>>();
            // A sheet part with no sheetData gives an empty grid. Row numbers are not read, so
            // skipped rows leave no gap.
            foreach (var row in pkg.Part(part).Root?.Element(S + "sheetData")?.Elements(S + "row") ?? Enumerable.Empty<XElement>())
            {
                var cells = new List<List<TextRun>>();
                foreach (var c in row.Elements(S + "c"))
                {
                    // A cell without a usable reference takes the next column. A reference
                    // pointing left of cells already placed adds its text to that existing cell.
                    int col = Column((string?)c.Attribute("r")) ?? cells.Count;
                    while (cells.Count <= col) cells.Add(new List<TextRun>());
                    cells[col].Add(new TextRun(Value(c, shared), text));
                }
                rows.Add(cells);
            }
            layout.Grid(rows, text.FontSize);
        }
    }

    private static string Value(XElement c, List<string> shared)
    {
        string? v = (string?)c.Element(S + "v");
        // A shared index out of range gives an empty string. Numbers, cached formula results and
        // other types print the stored v text as it is, unformatted.
        return (string?)c.Attribute("t") switch
        {
            "s" => int.TryParse(v, out int i) && i >= 0 && i < shared.Count ? shared[i] : "",
            "inlineStr" => string.Concat(c.Element(S + "is")?.Descendants(S + "t").Select(t => t.Value) ?? Enumerable.Empty<string>()),
            "b" => v == "1" ? "TRUE" : "FALSE",
            _ => v ?? "",
        };
    }

    /// <summary>The zero-based column of a reference such as "B3".</summary>
    private static int? Column(string? cellRef)
    {
        if (string.IsNullOrEmpty(cellRef) || !char.IsLetter(cellRef[0])) return null;
        int col = 0;
        // Letters are read as bijective base 26: B gives 2 and AA gives 26 + 1 = 27. The result is
        // made zero-based, so B3 is column 1 and AA1 is column 26.
        foreach (char ch in cellRef.TakeWhile(char.IsLetter)) col = col * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
        return col - 1;
    }
}
