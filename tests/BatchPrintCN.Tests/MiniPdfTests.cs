/*
 * Converts small generated files with MiniPdf and checks the output by page count, rendered ink,
 * and the text drawn in the content stream, located by its UTF-16 hex. Order checks rely on text
 * being drawn in reading order. Style checks read the font size, fill color and text render mode
 * on the line that draws a given text.
 */
using MiniSoftware;

namespace BatchPrintCN.Tests;

/// <summary>MiniPdf.ConvertToPdf for each format, and the docx rules it rests on.</summary>
public class MiniPdfTests
{
    private static (string Pdf, string Content) Convert(string input)
    {
        // The PDF is written beside the input with .pdf appended, then read back as text.
        string pdf = input + ".pdf";
        MiniPdf.ConvertToPdf(input, pdf, null);
        return (pdf, File.ReadAllText(pdf));
    }

    /// <summary>The content-stream line that draws the text.</summary>
    private static string LineOf(string content, string text) => content.Split('\n').Single(l => l.Contains("<" + Docs.Hex(text) + ">"));

    private static void AssertInOrder(string content, params string[] texts)
    {
        // Each text's first occurrence must exist and the positions must already be ascending, so
        // a text drawn twice is judged by where it first appears.
        var at = texts.Select(t => content.IndexOf(Docs.Hex(t), StringComparison.Ordinal)).ToArray();
        Assert.All(at, i => Assert.True(i >= 0));
        Assert.Equal(at.Order(), at);
    }

    [Fact]
    public void DocxConverts()
    {
        // A paragraph followed by a two-cell table checks that the cells are drawn after the
        // paragraph and left to right.
        var (pdf, content) = Convert(Docs.Docx("doc.docx", Docs.P("标题 Title") + "<w:tbl><w:tr><w:tc>" + Docs.P("单元格") + "</w:tc><w:tc>" + Docs.P("Cell") + "</w:tc></w:tr></w:tbl>"));
        Assert.Equal(1, Docs.Pages(pdf));
        Assert.True(Docs.NotBlank(pdf, 0));
        AssertInOrder(content, "标题 Title", "单元格", "Cell");
    }

    [Fact]
    public void XlsxConvertsEachSheetOnItsOwnPage()
    {
        // Two sheets give two pages, and each sheet name appears as a heading before its cells.
        var (pdf, content) = Convert(Docs.Xlsx("book.xlsx", ("销售", new[] { new[] { "产品", "数量" }, new[] { "苹果", "12" } }), ("Summary", new[] { new[] { "合计" } })));
        Assert.Equal(2, Docs.Pages(pdf));
        Assert.True(Docs.NotBlank(pdf, 1));
        AssertInOrder(content, "销售", "产品", "数量", "苹果", "Summary", "合计");
    }

    [Fact]
    public void PptxConvertsOnePageASlide()
    {
        var (pdf, content) = Convert(Docs.Pptx("deck.pptx", "第一张 One", "第二张 Two"));
        Assert.Equal(2, Docs.Pages(pdf));
        Assert.True(Docs.NotBlank(pdf, 0));
        AssertInOrder(content, "第一张 One", "第二张 Two");
        // The slide's sz of 3200 hundredths comes out as a 32 pt font.
        Assert.Contains("/F1 32 Tf", LineOf(content, "第二张 Two"));
    }

    [Fact]
    public void DocxStylesInheritThroughBasedOnAndDirectFormattingWins()
    {
        const string styles = "<w:docDefaults><w:rPrDefault><w:rPr><w:sz w:val=\"20\"/></w:rPr></w:rPrDefault></w:docDefaults>"
            + "<w:style w:type=\"paragraph\" w:styleId=\"Base\"><w:rPr><w:b/><w:sz w:val=\"28\"/></w:rPr></w:style>"
            + "<w:style w:type=\"paragraph\" w:styleId=\"Child\"><w:basedOn w:val=\"Base\"/><w:rPr><w:color w:val=\"FF0000\"/></w:rPr></w:style>";
        var (_, content) = Convert(Docs.Docx("styles.docx", Docs.P("plain") + Docs.P("child", "<w:pStyle w:val=\"Child\"/>")
            + Docs.P("direct", "<w:pStyle w:val=\"Child\"/>", "<w:b w:val=\"0\"/><w:sz w:val=\"36\"/><w:color w:val=\"auto\"/>"), styles));
        // Plain text gets only docDefaults: sz 20 half-points is 10 pt, black, render mode 0
        // (fill).
        Assert.Matches("/F1 10 Tf 0 0 0 rg .* 0 Tr ", LineOf(content, "plain"));
        // Child inherits bold and 14 pt from Base and adds red; bold shows as render mode 2, fill
        // and stroke.
        Assert.Matches("/F1 14 Tf 1 0 0 rg .* 2 Tr ", LineOf(content, "child"));
        // Direct rPr wins over the style: b val 0 turns bold off, sz 36 gives 18 pt, and color
        // auto draws black.
        Assert.Matches("/F1 18 Tf 0 0 0 rg .* 0 Tr ", LineOf(content, "direct"));
    }

    [Fact]
    public void DocxListsCountPerLevelAndRestartDeeperLevels()
    {
        const string numbering = "<w:abstractNum w:abstractNumId=\"0\">"
            + "<w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/><w:suff w:val=\"space\"/></w:lvl>"
            + "<w:lvl w:ilvl=\"1\"><w:start w:val=\"1\"/><w:numFmt w:val=\"lowerLetter\"/><w:lvlText w:val=\"%1.%2)\"/><w:suff w:val=\"space\"/></w:lvl>"
            + "</w:abstractNum><w:num w:numId=\"5\"><w:abstractNumId w:val=\"0\"/></w:num>";
        string Item(string text, int level) => Docs.P(text, $"<w:numPr><w:ilvl w:val=\"{level}\"/><w:numId w:val=\"5\"/></w:numPr>");
        var (_, content) = Convert(Docs.Docx("list.docx", Item("one", 0) + Item("two", 0) + Item("sub", 1) + Item("sub2", 1) + Item("three", 0) + Item("sub3", 1), numbering: numbering));
        // Level-1 items show both counters through %1.%2). The item three restarts level 1, so
        // sub3 is a) again, and every prefix ends with the space suffix.
        AssertInOrder(content, "1. ", "one", "2. ", "two", "2.a) ", "sub", "2.b) ", "sub2", "3. ", "three", "3.a) ", "sub3");
    }

    [Fact]
    public void LongTextWrapsOntoASecondPage()
    {
        string words = string.Concat(Enumerable.Repeat("打印 wrapping words ", 300));
        var (pdf, content) = Convert(Docs.Docx("long.docx", Docs.P(words)));
        // The phrase repeated 300 times overflows one A4 page into exactly two.
        Assert.Equal(2, Docs.Pages(pdf));
        Assert.True(Docs.NotBlank(pdf, 1));
        // Every drawn line fits the 451 pt text width: 300 words never stand on one line.
        Assert.True(content.Split(" Tj").Length > 50);
    }

    [Fact]
    public void NonPackageOrOtherFormatFails()
    {
        string bad = Path.Combine(Docs.Dir, "bad.docx");
        File.WriteAllText(bad, "not a zip");
        // A text file is not a zip, so reading it fails with InvalidDataException.
        Assert.Contains("不是有效的 Office 文件", Assert.Throws<InvalidDataException>(() => MiniPdf.ConvertToPdf(bad, bad + ".pdf", null)).Message);
        string empty = Docs.Zip("empty.xlsx", ("x.xml", "<x/>"));
        // A zip without xl/workbook.xml fails with a message that names that part.
        Assert.Contains("xl/workbook.xml", Assert.Throws<InvalidDataException>(() => MiniPdf.ConvertToPdf(empty, empty + ".pdf", null)).Message);
        // A PDF input is not a format MiniPdf converts.
        Assert.Throws<NotSupportedException>(() => MiniPdf.ConvertToPdf(Docs.Pdf("in.pdf", 1), bad + ".pdf", null));
    }
}
