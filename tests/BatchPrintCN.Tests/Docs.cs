/*
 * Helpers shared by the tests. They write minimal Office packages and PDFs into one temporary
 * folder, run external tools, and inspect PDFs through Pdfium. Print drives BatchPrinter against
 * the PDF queue and collects the files the queue writes to PrintedDir, telling them apart from
 * older files by a snapshot taken first. Because that snapshot and the single queue are shared,
 * the assembly turns off parallel test runs.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using MiniSoftware;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrintCN.Tests;

/// <summary>Makes the tests' files, runs programs and reads back what the PDF queue printed.</summary>
internal static class Docs
{
    /// <summary>
    /// Created once per test run; every helper writes its files here.
    /// </summary>
    public static readonly string Dir = Directory.CreateTempSubdirectory("batchprintcn-").FullName;
    /// <summary>
    /// CUPS_PDF_OUT overrides the folder the PDF queue writes to.
    /// </summary>
    public static readonly string PrintedDir = Environment.GetEnvironmentVariable("CUPS_PDF_OUT") ?? "/var/spool/cups-pdf/BatchPrintCN";
    private const string Wml = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    private const string Sml = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
    private const string Pml = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

    /// <summary>
    /// Each part is a pair of path inside the zip and XML text, written exactly as given.
    /// </summary>
    public static string Zip(string name, params (string Part, string Xml)[] parts)
    {
        string path = Path.Combine(Dir, name);
        // Any older file of the same name is removed first, because opening in Create mode needs a
        // file that does not exist yet.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (part, xml) in parts)
        {
            using var w = new StreamWriter(zip.CreateEntry(part).Open());
            w.Write(xml);
        }
        return path;
    }

    /// <summary>
    /// styles.xml and numbering.xml are always written, empty unless given, so the reader finds
    /// both parts and falls back to its defaults.
    /// </summary>
    public static string Docx(string name, string body, string styles = "", string numbering = "")
        => Zip(name, ("word/document.xml", $"<w:document {Wml}><w:body>{body}</w:body></w:document>"),
                     ("word/styles.xml", $"<w:styles {Wml}>{styles}</w:styles>"),
                     ("word/numbering.xml", $"<w:numbering {Wml}>{numbering}</w:numbering>"));

    /// <summary>
    /// Each paragraph is exactly one run. pPr and rPr are inserted as raw XML, and xml:space
    /// preserve keeps leading and trailing spaces in the text.
    /// </summary>
    public static string P(string text, string pPr = "", string rPr = "")
        => $"<w:p><w:pPr>{pPr}</w:pPr><w:r><w:rPr>{rPr}</w:rPr><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

    /// <summary>
    /// Relationship ids run rId1, rId2 and so on in target order, matching the r:id values that
    /// Xlsx and Pptx write; targets are relative to the source part's folder.
    /// </summary>
    public static string Rels(params string[] targets) => "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + string.Concat(targets.Select((t, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"x\" Target=\"{t}\"/>")) + "</Relationships>";

    /// <summary>Sheets given as name and rows of inline-string cells.</summary>
    public static string Xlsx(string name, params (string Name, string[][] Rows)[] sheets)
    {
        // Cells carry no r reference, so XlsxReader places them in order.
        var parts = new List<(string, string)>
        {
            ("xl/workbook.xml", $"<workbook {Sml}><sheets>" + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels(sheets.Select((_, i) => $"worksheets/sheet{i + 1}.xml").ToArray())),
        };
        for (int i = 0; i < sheets.Length; i++)
            parts.Add(($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet {Sml}><sheetData>" + string.Concat(sheets[i].Rows.Select(r => "<row>"
                + string.Concat(r.Select(c => $"<c t=\"inlineStr\"><is><t>{c}</t></is></c>")) + "</row>")) + "</sheetData></worksheet>"));
        return Zip(name, parts.ToArray());
    }

    /// <summary>One text shape a slide, listed in sldIdLst in the given order.</summary>
    public static string Pptx(string name, params string[] slides)
    {
        // sldId values start at 256, and the order in sldIdLst is the order the slides print.
        var parts = new List<(string, string)>
        {
            ("ppt/presentation.xml", $"<p:presentation {Pml}><p:sldIdLst>" + string.Concat(slides.Select((_, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 1}\"/>"))
                + "</p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", Rels(slides.Select((_, i) => $"slides/slide{i + 1}.xml").ToArray())),
        };
        // The shape sits 914400 EMU (72 pt) from the top left and is 7315200 EMU (576 pt) wide;
        // its sz of 3200 gives the 32 pt text that MiniPdfTests checks.
        for (int i = 0; i < slides.Length; i++)
            parts.Add(($"ppt/slides/slide{i + 1}.xml", $"<p:sld {Pml}><p:cSld><p:spTree><p:sp><p:spPr><a:xfrm><a:off x=\"914400\" y=\"914400\"/><a:ext cx=\"7315200\" cy=\"1828800\"/></a:xfrm></p:spPr>"
                + $"<p:txBody><a:p><a:r><a:rPr sz=\"3200\"/><a:t>{slides[i]}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
        return Zip(name, parts.ToArray());
    }

    /// <summary>A PDF of the given number of A4 pages, each with its number on it.</summary>
    public static string Pdf(string name, int pages)
    {
        var pdf = new PdfWriter(null);
        for (int i = 1; i <= pages; i++)
        {
            // A4 in points, with text at 72 pt so each page has plenty of ink for NotBlank.
            pdf.AddPage(595f, 842f);
            pdf.Text(100f, 400f, "Page " + i, new DocxStyleInfo(FontSize: 72f));
        }
        string path = Path.Combine(Dir, name);
        pdf.Save(path);
        return path;
    }

    public static string Encrypted(string name, string password)
    {
        string path = Path.Combine(Dir, name);
        // qpdf sets the same user and owner password with a 256-bit key, encrypting a two-page
        // plain copy kept beside the result.
        Run("qpdf", "--encrypt", password, password, "256", "--", Pdf("plain-" + name, 2), path);
        return path;
    }

    public static string Image(string name)
    {
        string path = Path.Combine(Dir, name);
        // Twice as wide as it is high, so printing it should give a landscape page.
        using var bmp = new Bitmap(200, 100);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>The text as MiniPdf writes it into a content stream: UTF-16 hex.</summary>
    public static string Hex(string text) => string.Concat(text.Select(c => ((int)c).ToString("X4")));

    public static int Pages(string pdf)
    {
        using var f = PdfiumFile.Open(pdf);
        return f.PageCount;
    }

    /// <summary>Whether the page has ink between the given fractions of its width.</summary>
    public static bool NotBlank(string pdf, int page, float from = 0f, float to = 1f)
    {
        using var f = PdfiumFile.Open(pdf);
        // The page is rendered small, at 36, to keep the pixel scan short. A pixel with brightness
        // below 0.9 counts as ink, and every row is scanned across the given column range.
        using var bmp = f.RenderPage(page, 36);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = (int)(bmp.Width * from); x < (int)(bmp.Width * to); x++)
                if (bmp.GetPixel(x, y).GetBrightness() < 0.9f) return true;
        return false;
    }

    public static (int Code, string Output) Run(string file, params string[] args)
    {
        // Arguments go through ArgumentList, so each one reaches the program as given without
        // shell quoting.
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is appended after standard output in the returned text.
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static string Worker => Path.Combine(AppContext.BaseDirectory, "BatchPrintCNWorker.exe");

    /// <summary>Runs the jobs through BatchPrinter, as the start does, and waits for the queue to empty.</summary>
    public static (PrintRunResult Result, List<string> Printed, List<string> Log) Print(PrintOptions opt, params PrintJob[] jobs)
        => Print(opt, null, jobs);

    public static (PrintRunResult Result, List<string> Printed, List<string> Log) Print(PrintOptions opt, Func<string, string>? askPassword,
                                                                                        params PrintJob[] jobs)
    {
        // Files already in PrintedDir are remembered so that only this call's output counts.
        AppPaths.Init();
        var before = Directory.GetFiles(PrintedDir).ToHashSet();
        var log = new List<string>();
        // Uses the minipdf engine, collects log lines, and ignores the status callback.
        var r = new BatchPrinter("PDF", opt, log.Add, _ => { }, askPassword) { ConverterEngine = "minipdf" }.Run(jobs);
        var deadline = DateTime.Now.AddSeconds(60);
        List<string> printed;
        do
        {
            // Polls every 300 ms until at least as many new files exist as jobs succeeded and
            // lpstat shows nothing queued for PDF, or until 60 s pass. New files are ordered by
            // write time.
            Thread.Sleep(300);
            printed = Directory.GetFiles(PrintedDir).Where(f => !before.Contains(f)).OrderBy(File.GetLastWriteTime).ToList();
        } while ((printed.Count < r.Ok || Run("lpstat", "-o", "PDF").Output.Trim() != "") && DateTime.Now < deadline);
        // After the deadline it returns whatever has arrived, leaving the counts for the test to
        // check.
        return (r, printed, log);
    }

    /// <summary>
    /// The null-forgiving operator assumes the classifier accepts every file the tests create.
    /// </summary>
    public static PrintJob Job(string path) => FileClassifier.CreateJob(path)!;
}
