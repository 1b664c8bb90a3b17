/*
 * End-to-end printing tests. Each one builds input files, sends them through BatchPrinter to the
 * PDF queue, and inspects the PDFs that arrive by page count, orientation and ink. Expected page
 * counts after layout options follow from simple arithmetic on the source pages. The last tests
 * cover failure, cancellation and stopping, including cancelling jobs in the queue itself.
 */
namespace BatchPrintCN.Tests;

/// <summary>Printing through BatchPrinter to the PDF queue (cups-pdf), reading back what arrives.</summary>
public class PrintTests
{
    private static string PrintedFile(PrintOptions opt, PrintJob job)
    {
        // Exactly one job must succeed, with the log shown on failure, and exactly one new file
        // must arrive.
        var (r, printed, log) = Docs.Print(opt, job);
        Assert.True(r.Ok == 1, string.Join("\n", log));
        return Assert.Single(printed);
    }

    private static int PrintedPages(PrintOptions opt, PrintJob job) => Docs.Pages(PrintedFile(opt, job));

    private static bool Landscape(string pdf)
    {
        using var f = PdfiumFile.Open(pdf);
        // Only the first page decides the orientation.
        var size = f.GetPageSizePt(0);
        return size.Width > size.Height;
    }

    [Fact]
    public void RangeSelectsPages()
    {
        var job = Docs.Job(Docs.Pdf("three.pdf", 3));
        // Pages 1 and 3 out of three leave two.
        job.RangeText = "1,3";
        Assert.Equal(2, PrintedPages(new PrintOptions(), job));
    }

    [Fact]
    public void BookletOfEightPagesGivesFourSheets()
    {
        // Eight pages, two to a side, give four sides.
        string sheets = PrintedFile(new PrintOptions { Booklet = true }, Docs.Job(Docs.Pdf("eight.pdf", 8)));
        Assert.Equal(4, Docs.Pages(sheets));
        // Every sheet, not only the first, shows a page in its left and in its right half.
        Assert.All(Enumerable.Range(0, 4), i => Assert.True(Docs.NotBlank(sheets, i, 0f, 0.5f) && Docs.NotBlank(sheets, i, 0.5f, 1f), "sheet " + (i + 1)));
    }

    /// <summary>
    /// Five pages at four to a sheet need two sheets, the second holding page 5 alone.
    /// </summary>
    [Fact]
    public void FourPagesPerSheetOnFivePagesGivesTwoSheets()
        => Assert.Equal(2, PrintedPages(new PrintOptions { PagesPerSheet = 4 }, Docs.Job(Docs.Pdf("five.pdf", 5))));

    [Fact]
    public void WideImagePrintsOneLandscapePage()
    {
        string printed = PrintedFile(new PrintOptions(), Docs.Job(Docs.Image("blue.png")));
        // A 200 by 100 image gives one page whose width exceeds its height.
        Assert.Equal((1, true), (Docs.Pages(printed), Landscape(printed)));
    }

    [Fact]
    public void DocxPrintsThroughWorkerAndKeepsConvertedPdf()
    {
        string keep = Path.Combine(Docs.Dir, "keep");
        var opt = new PrintOptions { KeepConvertedPdf = true, ConvertOutputDirectory = keep };
        Assert.Equal(1, PrintedPages(opt, Docs.Job(Docs.Docx("letter.docx", Docs.P("你好 Hello")))));
        // The kept PDF is named after the input with .minipdf.pdf added, in the chosen output
        // folder.
        Assert.True(File.Exists(Path.Combine(keep, "letter.minipdf.pdf")));
    }

    [Fact]
    public void EncryptedPdfAsksForPasswordAndEmptyAnswerCancelsOnlyThatFile()
    {
        // Answers are handed out in job order: the first file gets the right password and the
        // second an empty answer, which cancels it.
        var answers = new Queue<string>(new[] { "secret", "" });
        var (r, printed, log) = Docs.Print(new PrintOptions(), _ => answers.Dequeue(),
            Docs.Job(Docs.Encrypted("locked.pdf", "secret")), Docs.Job(Docs.Encrypted("locked2.pdf", "secret")), Docs.Job(Docs.Pdf("after.pdf", 1)));
        // The cancelled file counts as a failure while the plain PDF after it still prints, so the
        // printed page counts are 2 then 1.
        Assert.Equal((2, 1), (r.Ok, r.Fail));
        Assert.Contains(log, l => l.Contains("已取消打印加密 PDF：locked2.pdf"));
        Assert.Equal(new[] { 2, 1 }, printed.Select(Docs.Pages));
    }

    [Fact]
    public void PerFileOverrideAppliesToItsJobOnly()
    {
        var first = Docs.Job(Docs.Pdf("four.pdf", 4));
        first.Override = new PerFileOverride { PagesPerSheet = 2 };
        var (r, printed, _) = Docs.Print(new PrintOptions(), first, Docs.Job(Docs.Pdf("four-plain.pdf", 4)));
        Assert.Equal(2, r.Ok);
        // The override puts four pages two to a sheet onto two landscape sheets; the plain job
        // keeps four portrait pages.
        Assert.Equal(new[] { 2, 4 }, printed.Select(Docs.Pages));
        Assert.Equal(new[] { true, false }, printed.Select(Landscape));
    }

    [Fact]
    public void UnknownPrinterFailsThatFileAndStopLeavesTheRestUnsent()
    {
        var log = new List<string>();
        var stages = new List<PrintStage>();
        var printer = new BatchPrinter("NoSuchPrinter", new PrintOptions(), log.Add, _ => { });
        printer.Progress = p =>
        {
            stages.Add(p.Stage);
            // Stopping on the first failure means only s1 is tried; s2 and s3 stay in Remaining.
            if (p.Stage == PrintStage.Failed) printer.CancelRequested = true;
        };
        var jobs = new[] { "s1.pdf", "s2.pdf", "s3.pdf" }.Select(n => Docs.Job(Docs.Pdf(n, 1))).ToList();
        var r = printer.Run(jobs);
        Assert.Equal((0, 1), (r.Ok, r.Fail));
        Assert.Contains(log, l => l.Contains("找不到打印机：NoSuchPrinter"));
        Assert.Equal(new[] { PrintStage.Started, PrintStage.Failed }, stages);
        Assert.Equal(jobs.Skip(1), r.Remaining);
        Assert.Contains("已由用户请求停止，剩余任务不再发送。", log);
    }

    [Fact]
    public void CancelAllJobsEmptiesAStoppedQueue()
    {
        // A disabled queue holds submitted jobs, so both lp jobs are still there to cancel.
        Docs.Run("cupsdisable", "PDF");
        // The finally block re-enables the queue so later tests can print even when an assertion
        // here fails.
        try
        {
            string pdf = Docs.Pdf("queued.pdf", 1);
            Docs.Run("lp", "-d", "PDF", pdf);
            Docs.Run("lp", "-d", "PDF", pdf);
            // Both held jobs are cancelled; an unknown queue cancels nothing and returns 0.
            Assert.Equal(2, PrinterQueue.CancelAllJobs("PDF"));
            Assert.Equal("", Docs.Run("lpstat", "-o", "PDF").Output.Trim());
            Assert.Equal(0, PrinterQueue.CancelAllJobs("NoSuchQueue"));
        }
        finally { Docs.Run("cupsenable", "PDF"); }
    }
}
