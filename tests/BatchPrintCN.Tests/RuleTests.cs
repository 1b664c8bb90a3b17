/*
 * Checks the rule code that needs no printer or Office. FileClassifier takes a document kind from
 * the extension and rejects files whose first bytes disagree. BatchPrinter and RangeVerdict parse
 * page-range text, and PrintPlan turns a page count and options into a zero-based page order and
 * sheet counts. EffectiveOptions layers a per-file override on the global PrintOptions, and
 * EngineDetector with OfficeComPrinter picks the conversion engine. The engine test rewrites
 * EngineDetector's private static cache by reflection, so it runs detection again afterward to
 * leave that shared state as detection sets it.
 */
using System.Reflection;

namespace BatchPrintCN.Tests;

/// <summary>The jobs that rest on rules alone: classifying, page ranges, page order, overrides, summaries.</summary>
public class RuleTests
{
    /// <summary>
    /// Writes the given bytes as the whole file in the test folder and returns its path; the
    /// System.IO prefix is needed because this method's own name hides File.
    /// </summary>
    private static string File(string name, params byte[] head)
    {
        string path = Path.Combine(Docs.Dir, name);
        System.IO.File.WriteAllBytes(path, head);
        return path;
    }

    [Fact]
    public void ClassifierTakesKindFromExtensionConfirmedByHeader()
    {
        Assert.Equal(DocKind.Pdf, FileClassifier.GetKind(File("a.pdf", 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31)));
        Assert.Equal(DocKind.Word, FileClassifier.GetKind(File("a.docx", 0x50, 0x4B, 0x03, 0x04)));
        Assert.Equal(DocKind.Word, FileClassifier.GetKind(File("a.doc", 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)));
        Assert.Equal(DocKind.Image, FileClassifier.GetKind(File("a.png", 0x89, 0x50, 0x4E, 0x47)));
        Assert.Equal(DocKind.Text, FileClassifier.GetKind(File("a.txt", 0x41)));
        Assert.Equal("文本", FileClassifier.KindText(DocKind.Text));
        Assert.Equal("图片", FileClassifier.KindText(DocKind.Image));
    }

    [Fact]
    public void ClassifierRefusesWrongHeaderEmptyAndUnknownFiles()
    {
        // CreateJob returns null when the header disagrees with the extension, for example the
        // a.docx bytes under a .pdf name, and when the file is empty.
        Assert.Null(FileClassifier.CreateJob(File("fake.pdf", 0x50, 0x4B, 0x03, 0x04)));
        Assert.Null(FileClassifier.CreateJob(File("jpeg.png", 0xFF, 0xD8, 0xFF, 0xE0)));
        Assert.Null(FileClassifier.CreateJob(File("empty.pdf")));
        // IsSupported rejects an extension outside the known kinds even when its header is one
        // that is accepted elsewhere, and it also rejects a path that does not exist.
        Assert.False(FileClassifier.IsSupported(File("a.zip", 0x50, 0x4B, 0x03, 0x04)));
        Assert.False(FileClassifier.IsSupported(Path.Combine(Docs.Dir, "missing.pdf")));
    }

    [Fact]
    public void RangesParseReversedFullWidthAndClip()
    {
        // "10-1" is read as 1 through 10, text with two dashes gives nothing, and full-width
        // digits, dash and comma parse like ASCII ones.
        Assert.Equal(Enumerable.Range(1, 10), BatchPrinter.ParsedPages("10-1"));
        Assert.Empty(BatchPrinter.ParsedPages("1-2-3"));
        Assert.Equal(new[] { 1, 2, 3, 5 }, BatchPrinter.ParsedPages("１－３，５"));
        // ParseRange clips to the page count and returns zero-based indexes, so 2-9 on 5 pages
        // keeps pages 2 to 5 as 1 to 4; blank text gives null.
        Assert.Equal(new[] { 1, 2, 3, 4 }, BatchPrinter.ParseRange("2-9", 5));
        Assert.Null(BatchPrinter.ParseRange("  ", 5));
        Assert.True(BatchPrinter.UsesFullWidthInput("１"));
        // Only full-width digits flag the input; a full-width comma between ASCII digits does not.
        Assert.False(BatchPrinter.UsesFullWidthInput("1，2"));
    }

    [Fact]
    public void RangeVerdictMarksEachCase()
    {
        // Empty text has its own mark and counts every page as valid, 5 here.
        var empty = RangeVerdict.Build("", 5);
        Assert.Equal((RangeMark.Empty, 5), (empty.Mark, empty.Valid));
        Assert.Equal(RangeMark.Ok, RangeVerdict.Build("1-3", 5).Mark);
        // 4-8 on 5 pages keeps 4 and 5 (Valid 2) and drops 6, 7 and 8 (Ignored 3), which marks the
        // range Partial.
        var partial = RangeVerdict.Build("4-8", 5);
        Assert.Equal((RangeMark.Partial, 2, 3), (partial.Mark, partial.Valid, partial.Ignored));
        Assert.Equal(RangeMark.Invalid, RangeVerdict.Build("9", 5).Mark);
        // A page count of 0 leaves the length unknown, so only the syntax is judged: UnknownOk for
        // text that parses, UnknownBad otherwise.
        Assert.Equal(RangeMark.UnknownOk, RangeVerdict.Build("1-2", 0).Mark);
        Assert.Equal(RangeMark.UnknownBad, RangeVerdict.Build("x", 0).Mark);
        Assert.True(RangeVerdict.Build("３", 5).FullWidth);
        // PageList joins runs into a-b spans; with a limit of 2 items it stops after 1-3 and 5 and
        // adds an ellipsis.
        Assert.Equal("1-3,5,7-9", RangeVerdict.PageList(new() { 1, 2, 3, 5, 7, 8, 9 }, ",", 3));
        Assert.Equal("1-3,5,…", RangeVerdict.PageList(new() { 1, 2, 3, 5, 7, 8, 9 }, ",", 2));
    }

    [Fact]
    public void PageSequenceChoosesIndexesRangeAndParity()
    {
        // Results are zero-based indexes, and explicit indexes win over the range text; repeats
        // collapse and 7 falls outside 5 pages, so {4,4,7} gives only 4.
        Assert.Equal(new[] { 4 }, PrintPlan.PageSequence(5, "1-3", new[] { 4, 4, 7 }, null));
        Assert.Equal(new[] { 1, 2 }, PrintPlan.PageSequence(5, "2-3", null, null));
        // A range with no page inside the document, or blank text, falls back to all pages.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, PrintPlan.PageSequence(5, "9", null, null));
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, PrintPlan.PageSequence(5, " ", null, null));
        // Odd keeps pages 1, 3 and 5, which are indexes 0, 2 and 4; Even keeps indexes 1 and 3.
        Assert.Equal(new[] { 0, 2, 4 }, PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.Odd }));
        Assert.Equal(new[] { 1, 3 }, PrintPlan.PageSequence(5, null, null, new PrintOptions { PageParity = PageParityMode.Even }));
        // With Booklet set, the parity filter is not applied, so all 8 pages remain.
        Assert.Equal(8, PrintPlan.PageSequence(8, null, null, new PrintOptions { Booklet = true, PageParity = PageParityMode.Odd }).Length);
    }

    [Fact]
    public void BookletOrderAndSheetCounts()
    {
        // For 8 pages each pair joins an outer and an inner page: (7,0), (1,6), (5,2), (3,4). For
        // 10 pages the slots round up to 12, and -1 marks the two blank slots.
        Assert.Equal(new[] { 7, 0, 1, 6, 5, 2, 3, 4 }, PrintPlan.BookletSequence(Enumerable.Range(0, 8).ToArray(), 8));
        Assert.Equal(new[] { -1, 0, 1, -1, 9, 2, 3, 8, 7, 4, 5, 6 }, PrintPlan.BookletSequence(Enumerable.Range(0, 10).ToArray(), 10));
        // The result 6 equals the 12 padded booklet slots at two per side, so PagesPerSheet 4 does
        // not shrink it further.
        Assert.Equal(6, PrintPlan.OutputPageCount(10, new PrintOptions { Booklet = true, PagesPerSheet = 4 }));
        // 7 pages at 2 per sheet round up to 4, and a PagesPerSheet of 0 leaves the count
        // unchanged.
        Assert.Equal(4, PrintPlan.OutputPageCount(7, new PrintOptions { PagesPerSheet = 2 }));
        Assert.Equal(7, PrintPlan.OutputPageCount(7, new PrintOptions { PagesPerSheet = 0 }));
    }

    [Fact]
    public void OverridesResolveOverGlobalOptions()
    {
        var global = new PrintOptions();
        // With a null override, or one that sets only the display name, Resolve returns the same
        // global instance instead of a new one.
        Assert.Same(global, EffectiveOptions.Resolve(global, null!));
        Assert.Same(global, EffectiveOptions.Resolve(global, new PerFileOverride { PaperDisplayName = "A5" }));
        // A custom scale clears FitToPage on the result, while the global options keep FitToPage
        // true and A4.
        var custom = EffectiveOptions.Resolve(global, new PerFileOverride { Scale = ScaleMode.Custom, Paper = System.Drawing.Printing.PaperKind.A5 });
        Assert.Equal((false, ScaleMode.Custom, "A5"), (custom.FitToPage, custom.EffectiveScale, custom.PaperDisplayName));
        Assert.Equal((true, "A4"), (global.FitToPage, global.PaperDisplayName));
        // Copies of 0 and blank range text both defer to the global value.
        Assert.Equal(3, EffectiveOptions.Copies(new PerFileOverride { Copies = 0 }, 3));
        Assert.Equal(2, EffectiveOptions.Copies(new PerFileOverride { Copies = 2 }, 3));
        Assert.Equal("1-2", EffectiveOptions.RangeText(new PerFileOverride { PageRange = "  " }, "1-2"));
        // CustomFields maps a key for each field the override sets; ScalePercent 50 adds no key of
        // its own here.
        Assert.Equal(new[] { "s.PsScaleMode", "s.ColCopies" }, new PerFileOverride { Scale = ScaleMode.None, ScalePercent = 50, Copies = 2 }.CustomFields(k => k));
    }

    [Fact]
    public void SummaryShowsLayoutParityAndPaperSource()
    {
        // Default options summarise as simplex, automatic orientation, colour, A4 and fit to page,
        // with the parts joined by " / ".
        Assert.Equal("单面 / 自动 / 彩色 / A4 / 缩放到合适页面", new PrintOptions().Summary());
        // With Booklet on, PagesPerSheet 4 is left out of the text; the next assertion shows the
        // pages-per-sheet part when booklet is off.
        Assert.Equal("双面-长边 / 横向 / 黑白 / A4 / 50% / 小册子 / 仅奇数页 / 纸盒:Tray 2", new PrintOptions
        {
            Duplex = DuplexMode.LongEdge, Orientation = OrientationMode.Landscape, Color = ColorMode.BlackWhite, Scale = ScaleMode.Custom,
            ScalePercent = 50, Booklet = true, PagesPerSheet = 4, PageParity = PageParityMode.Odd, PaperSourceName = "Tray 2",
        }.Summary());
        Assert.EndsWith("/ 每页6版 / 仅偶数页", new PrintOptions { PagesPerSheet = 6, PageParity = PageParityMode.Even }.Summary());
    }

    [Fact]
    public void EngineDetectionAndResolution()
    {
        // The private static fields _checked and _hasCom cache the detection result; clearing
        // _checked makes Describe return an empty string until Detect runs.
        var checkedField = typeof(EngineDetector).GetField("_checked", BindingFlags.NonPublic | BindingFlags.Static)!;
        var hasCom = typeof(EngineDetector).GetField("_hasCom", BindingFlags.NonPublic | BindingFlags.Static)!;
        checkedField.SetValue(null, false);
        Assert.Equal("", EngineDetector.Describe());
        EngineDetector.Detect();
        // Without Office or WPS, auto picks minipdf for .pptx but reports .xls as not convertible,
        // and requested engine names match regardless of case.
        Assert.Equal("未检测到 Office/WPS", EngineDetector.Describe());
        Assert.Equal("minipdf", OfficeComPrinter.ResolveEngine("MiniPdf", "a.docx"));
        Assert.Equal("com(回退)", OfficeComPrinter.ResolveEngine("minipdf", "a.doc"));
        Assert.Equal("com", OfficeComPrinter.ResolveEngine("com", "a.docx"));
        Assert.Equal("minipdf(自动-未检测到Office/WPS)", OfficeComPrinter.ResolveEngine("auto", "a.pptx"));
        Assert.Equal("无COM不可转", OfficeComPrinter.ResolveEngine("auto", "a.xls"));
        // Forcing _hasCom to true lets auto choose COM for .xls; the finally block runs Detect
        // again to reset both fields.
        hasCom.SetValue(null, true);
        try { Assert.Equal("com(自动)", OfficeComPrinter.ResolveEngine("auto", "a.xls")); }
        finally { EngineDetector.Detect(); }
    }

    [Fact]
    public void PdfiumOpensPlainEncryptedAndDamagedFiles()
    {
        // Page sizes come in points, 595 by 842 for index 2 of this 3-page file.
        using (var pdf = PdfiumFile.Open(Docs.Pdf("size.pdf", 3)))
            Assert.Equal((3, new System.Drawing.SizeF(595f, 842f)), (pdf.PageCount, pdf.GetPageSizePt(2)));
        string locked = Docs.Encrypted("pdfium-locked.pdf", "pw");
        // An encrypted file throws PdfPasswordRequiredException both without a password and with a
        // wrong one, each with its own message; the right password opens both pages.
        Assert.Contains("需要密码", Assert.Throws<PdfPasswordRequiredException>(() => PdfiumFile.Open(locked)).Message);
        Assert.Contains("密码不正确", Assert.Throws<PdfPasswordRequiredException>(() => PdfiumFile.Open(locked, "no")).Message);
        using (var pdf = PdfiumFile.Open(locked, "pw")) Assert.Equal(2, pdf.PageCount);
        // A file holding only the header bytes from the first classifier case plus a newline
        // throws a plain Exception, and Assert.Throws demands exactly that type.
        Assert.Contains("无法打开 PDF", Assert.Throws<Exception>(() => PdfiumFile.Open(File("broken.pdf", 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x0A))).Message);
    }
}
