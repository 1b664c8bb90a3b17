/*
 * Sends a list of print jobs to one printer in order, logging each step and raising an optional
 * progress callback for every job. Run loops over the jobs until cancellation is requested. For
 * each job, PrintOne stores the job's resolved options in _eff and then sends the job to one of
 * three paths: PDFs go to a per-page renderer, images go to a single-page renderer, and everything
 * else goes to the Office COM path. While a job prints, almost every option is read through E, so
 * per-job overrides reach printer setup, scaling, grid layout and grayscale conversion. Static
 * helpers turn page-range text, including full-width digits, into sorted page numbers.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text;

namespace BatchPrintCN;

public class BatchPrinter
{
    public delegate void LogHandler(string line);

    private readonly LogHandler _log;
    private readonly Action<int> _onJobDone;
    private readonly string _printer;
    private readonly PrintOptions _opt;
    /// <summary>
    /// Called with the PDF path when a file needs a password. A null or empty answer cancels that
    /// job, and without this callback encrypted PDFs fail.
    /// </summary>
    private readonly Func<string, string>? _askPassword;
    /// <summary>
    /// Checked between jobs in Run and also handed to the Office path as a lambda. It is volatile
    /// so a stop request written from another thread is seen.
    /// </summary>
    public volatile bool CancelRequested;

    /// <summary>
    /// Exceptions thrown by this callback are swallowed in Report, so a faulty listener cannot fail
    /// a job.
    /// </summary>
    public Action<PrintProgress>? Progress;

    /// <summary>
    /// Engine selector passed to OfficeComPrinter when it resolves an engine name and when it
    /// prints.
    /// </summary>
    public string ConverterEngine = "com";

    public BatchPrinter(string printer, PrintOptions options, LogHandler log, Action<int> onJobDone)
        : this(printer, options, log, onJobDone, null) { }

    public BatchPrinter(string printer, PrintOptions options, LogHandler log, Action<int> onJobDone,
                        Func<string, string>? askPassword)
    {
        _printer = printer;
        _opt = options ?? new PrintOptions();
        // Null callbacks are replaced with no-ops, so the rest of the class calls them without
        // null checks.
        _log = log ?? (_ => { });
        _onJobDone = onJobDone ?? (_ => { });
        _askPassword = askPassword;
    }

    /// <summary>
    /// Resolved options for the job currently printing. It is null between jobs, so E then falls
    /// back to the run-wide options.
    /// </summary>
    private PrintOptions? _eff;
    private PrintOptions E => _eff ?? _opt;

    /// <summary>
    /// Returns an empty string for a null or empty path, or when GetDirectoryName throws, so
    /// building a record can never fail here.
    /// </summary>
    private static string SafeGetDir(string path)
    {
        try { return string.IsNullOrEmpty(path) ? "" : (Path.GetDirectoryName(path) ?? ""); }
        catch { return ""; }
    }

    private void Report(PrintStage stage, PrintRecord rec, string? reason)
    {
        // The delegate is copied to a local first, so it cannot become null between the check and
        // the call.
        var cb = Progress;
        if (cb == null) return;
        try
        {
            cb(new PrintProgress
            {
                Stage = stage,
                FileName = rec.Name,
                Engine = rec.Engine,
                Reason = reason,
                Copies = rec.Copies,
                Pages = rec.Pages
            });
        }
        catch { }
    }

    public PrintRunResult Run(IReadOnlyList<PrintJob> jobs)
    {
        // done counts every job that was attempted, whether it succeeded or failed. It drives both
        // _onJobDone and the Remaining list.
        int ok = 0, fail = 0, done = 0;
        var records = new List<PrintRecord>();
        foreach (var job in jobs)
        {
            // Cancellation is checked only before a job starts, so a job already in progress
            // always finishes.
            if (CancelRequested)
            {
                _log("已由用户请求停止，剩余任务不再发送。");
                break;
            }
            // Returns "-" for jobs that do not use the Office path, and the engine name is logged
            // only when it is not "-".
            string engine = ActualEngine(job);
            var rec = new PrintRecord
            {
                Name = job.DisplayName ?? job.Name,
                Ext = Path.GetExtension(job.FilePath) ?? "",
                Copies = job.Copies,
                Printer = _printer,
                Time = DateTime.Now,
                Engine = engine,
                SourceFolder = SafeGetDir(job.FilePath)
            };
            // Any exception from PrintOne, such as a missing printer, a bad range or a refused
            // password, marks the record as failed and the loop continues with the next job.
            try
            {
                // The override summary comes from a separate Resolve call, because _eff is not set
                // until PrintOne runs.
                _log($"正在打印：{rec.Name}（{FileClassifier.KindText(job.Kind)}，份数 {job.Copies}"
                   + (engine != "-" ? $"，引擎 {engine}" : "")
                   + (job.Override != null && job.Override.HasAny
                        ? $"，本文件自定义参数：{EffectiveOptions.Resolve(_opt, job.Override).Summary()}"
                        : "") + "）");
                Report(PrintStage.Started, rec, null);
                int pages = PrintOne(job);
                // Pages is whatever the print path returns: a PDF's total page count whatever
                // range was chosen, 1 for an image, or the Office path's own count.
                rec.Pages = pages;
                rec.Success = true;
                ok++;
                _log($"完成：{rec.Name}");
                Report(PrintStage.Completed, rec, null);
            }
            catch (Exception ex)
            {
                fail++;
                rec.Success = false;
                _log($"失败：{rec.Name} → {ex.Message}");
                Report(PrintStage.Failed, rec, ex.Message);
            }
            records.Add(rec);
            done++;
            _onJobDone(done);
        }
        // Remaining holds the jobs that were never attempted. For example, five jobs cancelled
        // after two leaves the last three.
        return new PrintRunResult { Ok = ok, Fail = fail, Records = records, Remaining = jobs.Skip(done).ToList() };
    }

    private string ActualEngine(PrintJob job)
    {
        if (!OfficeComPrinter.CanHandle(job)) return "-";
        return OfficeComPrinter.ResolveEngine(ConverterEngine, job.FilePath);
    }

    private int PrintOne(PrintJob job)
    {
        // _eff is set before dispatch so that E reflects this job's overrides. The finally block
        // clears it even when printing throws, so the next job starts from _opt.
        _eff = EffectiveOptions.Resolve(_opt, job.Override);
        try
        {
            // Every kind other than Pdf and Image falls through to the Office path, which rejects
            // any format that OfficeComPrinter.CanHandle refuses.
            return job.Kind switch
            {
                DocKind.Pdf => PrintPdfFile(job.FilePath, job),
                DocKind.Image => PrintImage(job),
                _ => PrintOfficeDocument(job),
            };
        }
        finally
        {
            _eff = null;
        }
    }

    private int PrintOfficeDocument(PrintJob job)
    {
        if (OfficeComPrinter.CanHandle(job))
        {
            // TryPrint reports whether the COM path succeeded along with its page count. The
            // lambda lets it see a stop request partway through a conversion.
            var (viaCom, comPages) = OfficeComPrinter.TryPrint(job, _printer, E, () => CancelRequested, _log, ConverterEngine);
            if (viaCom)
            {
                string engineName = ActualEngine(job);
                _log($"已通过静默转 PDF 无感打印（引擎：{engineName}；双面/黑白/纸张/缩放/份数均已生效）。");
                return comPages;
            }
            throw new Exception("文档转换或打印失败，请用 Office/WPS 打开检查文件是否正常。");
        }
        throw new Exception("该格式不是 Office/WPS 支持打印的类型（支持 doc/docx/odt/rtf、xls/xlsx/ods/csv、ppt/pptx/odp、txt）。");
    }

    private void ApplyPrinter(PrintDocument doc, PrintJob job)
    {
        // StandardPrintController prints without showing the print-status dialog.
        doc.PrintController = new StandardPrintController();
        // With zero margins, MarginBounds covers the whole page, and every layout calculation
        // below draws inside MarginBounds.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        if (!string.IsNullOrWhiteSpace(_printer))
        {
            // The name must match an installed printer exactly. An empty name leaves the system
            // default printer in place.
            var installed = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            if (Array.IndexOf(installed, _printer) < 0) throw new Exception($"找不到打印机：{_printer}");
            doc.PrinterSettings.PrinterName = _printer;
        }
        // Copies is set only when above 1 and is clamped to 999, so a value of 1 or less keeps the
        // driver's default.
        if (job.Copies > 1) doc.PrinterSettings.Copies = (short)Math.Min(999, Math.Max(1, job.Copies));
        // 双面
        try
        {
            // Duplex, paper and tray each sit in their own try block, so a driver that rejects one
            // setting does not block the others or the job.
            if (E.Duplex == DuplexMode.LongEdge) doc.PrinterSettings.Duplex = Duplex.Vertical;
            else if (E.Duplex == DuplexMode.ShortEdge) doc.PrinterSettings.Duplex = Duplex.Horizontal;
            else doc.PrinterSettings.Duplex = Duplex.Simplex;
        }
        catch { }
        // 纸张
        try
        {
            // Paper is matched by PaperKind. If the printer offers no match, the driver's default
            // paper stays.
            var ps = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == E.Paper);
            if (ps != null) doc.DefaultPageSettings.PaperSize = ps;
        }
        catch { }
        // 纸盒（按名称匹配打印机驱动暴露的纸盒）
        try
        {
            if (!string.IsNullOrWhiteSpace(E.PaperSourceName))
            {
                // The tray is matched by name, ignoring case.
                var src = doc.PrinterSettings.PaperSources.Cast<PaperSource>().FirstOrDefault(
                           p => string.Equals(p.SourceName, E.PaperSourceName, StringComparison.OrdinalIgnoreCase));
                if (src != null) doc.DefaultPageSettings.PaperSource = src;
                else _log($"未找到纸盒「{E.PaperSourceName}」，使用打印机默认纸盒。");
            }
        }
        catch { }

        // 虚拟 PDF 打印机：预设输出文件
        TrySetPrintToFile(doc, job);
    }

    /// <summary>
    /// 若目标是 Microsoft Print to PDF，自动预设输出 PDF 路径并开启 PrintToFile；失败时回退系统保存对话框。
    /// </summary>
    private void TrySetPrintToFile(PrintDocument doc, PrintJob job)
    {
        if (string.IsNullOrWhiteSpace(_printer)) return;
        // Output to a file is preset only when the printer name contains this text. Every other
        // printer is left untouched.
        if (_printer.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) < 0) return;
        try
        {
            // The folder is taken from the run-wide options, not from the per-job ones. If it is
            // blank, a printout folder under local application data is used.
            string dir = string.IsNullOrWhiteSpace(_opt.PrintoutDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "BatchPrintCN", "printout")
                : _opt.PrintoutDirectory!;
            Directory.CreateDirectory(dir);
            string baseName = Path.GetFileNameWithoutExtension(job.DisplayName ?? job.Name);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "printout";
            // Name clashes are resolved so earlier output files are not overwritten.
            string target = UniquePath(Path.Combine(dir, baseName + ".pdf"));
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = target;
        }
        catch (Exception ex)
        {
            _log($"Print to PDF 自动落盘失败，回退系统保存对话框：{ex.Message}");
            // Turning PrintToFile back off lets the driver ask for a file name itself.
            try { doc.PrinterSettings.PrintToFile = false; } catch { }
        }
    }

    /// <summary>
    /// Example: if "a.pdf" exists, it tries "a (2).pdf", then "a (3).pdf", and so on, returning the
    /// first name that does not exist.
    /// </summary>
    internal static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string bare = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        int i = 2;
        while (true)
        {
            string c = Path.Combine(dir, $"{bare} ({i}){ext}");
            if (!File.Exists(c)) return c;
            i++;
        }
    }

    private PdfiumFile OpenPdfWithPassword(string file)
    {
        try
        {
            // The file is first opened without a password. Only a PdfPasswordRequiredException
            // leads to asking, and only once. An error from the second Open, such as a wrong
            // password, is passed up.
            return PdfiumFile.Open(file);
        }
        catch (PdfPasswordRequiredException)
        {
            if (_askPassword == null)
                throw new Exception($"PDF 已加密，需要密码才能打印：{Path.GetFileName(file)}");
            string? password = _askPassword(file);
            if (string.IsNullOrEmpty(password))
                throw new Exception($"已取消打印加密 PDF：{Path.GetFileName(file)}");
            return PdfiumFile.Open(file, password);
        }
    }

    private int PrintPdfFile(string file, PrintJob job)
    {
        using var pdf = OpenPdfWithPassword(file);
        int total = pdf.PageCount;
        // PageSequence combines the range text, explicit page indexes and options into a list of
        // 0-based page indexes. In the grid layout, a negative entry leaves its cell blank.
        var sequence = PrintPlan.PageSequence(total, job.RangeText, job.PageIndexes, E);
        // An empty sequence fails the job before any printer setup happens.
        if (sequence.Length == 0) throw new Exception($"页码范围无效：{job.RangeText}");
        bool booklet = E.Booklet;

        using var doc = new PrintDocument();
        doc.DocumentName = job.DisplayName ?? job.Name;
        ApplyPrinter(doc, job);
        // 小册子 = 2 版 + 横向
        int n = booklet ? 2 : Math.Max(1, E.PagesPerSheet);

        if (n == 1)
        {
            int pos = 0;
            // Orientation is worked out for every page in advance. When QueryPageSettings fires,
            // pos is the index of the next page to draw, so each sheet gets its own orientation
            // before PrintPage renders it. The default comes from the first page, which exists
            // because the sequence is non-empty.
            bool[] pageLandscapes = sequence.Select(i => UseLandscape(pdf.GetPageSizePt(i))).ToArray();
            doc.DefaultPageSettings.Landscape = pageLandscapes[0];
            doc.QueryPageSettings += (s, e) =>
            {
                if (pos < pageLandscapes.Length) e.PageSettings.Landscape = pageLandscapes[pos];
            };
            doc.PrintPage += (s, e) =>
            {
                if (pos >= sequence.Length) { e.HasMorePages = false; return; }
                int pageIndex = sequence[pos];
                bool thisLandscape = pageLandscapes[pos];
                pos++;
                e.PageSettings.Landscape = thisLandscape;
                // Pages are rendered at 300 dpi, and the same dpi is passed on so that pixels can
                // be converted to hundredths of an inch. For example, 2480 px at 300 dpi gives
                // about 827, which is 8.27 inches.
                using var bmp = pdf.RenderPage(pageIndex, 300);
                var rect = ApplyScaleMode(FitTo(e.MarginBounds, bmp.Width, bmp.Height, thisLandscape),
                                          bmp.Size, 300f, e.MarginBounds);
                DrawPage(e.Graphics!, bmp, rect);
                e.HasMorePages = pos < sequence.Length;
            };
        }
        else
        {
            // 多版/小册子：按网格拼接
            ComputeGrid(n, out int cols, out int rows, out bool gridLandscape);
            if (booklet) gridLandscape = true;
            if (E.Orientation == OrientationMode.Portrait) gridLandscape = false;
            else if (E.Orientation == OrientationMode.Landscape) gridLandscape = true;
            // This is ceiling division. For example, 10 pages at 4-up give 3 sheets, and the last
            // sheet fills only 2 cells.
            int sheetCount = (sequence.Length + n - 1) / n;
            int sheet = 0;
            doc.DefaultPageSettings.Landscape = gridLandscape;   // CUPS sizes the whole job from the default page
            doc.QueryPageSettings += (s, e) => e.PageSettings.Landscape = gridLandscape;
            doc.PrintPage += (s, e) =>
            {
                if (sheet >= sheetCount) { e.HasMorePages = false; return; }
                e.PageSettings.Landscape = gridLandscape;
                int startPos = sheet * n;
                // MarginBounds is split evenly into cells, each at least 1 unit wide and tall.
                int cellW = Math.Max(1, e.MarginBounds.Width / cols);
                int cellH = Math.Max(1, e.MarginBounds.Height / rows);
                for (int k = 0; k < n; k++)
                {
                    int pos = startPos + k;
                    if (pos >= sequence.Length) break;          // 文档页耗尽：缺的版格子留白
                    int pageIndex = sequence[pos];
                    if (pageIndex < 0) continue;                // 负数：跳过，格子保持空白
                    // Cells are filled row by row. For 6-up with 3 columns, k=4 lands in column 1
                    // of row 1.
                    int c = k % cols, r = k / cols;
                    // Grid cells are rendered at 200 dpi, lower than the 300 dpi used for a single
                    // page.
                    using var bmp = pdf.RenderPage(pageIndex, 200);
                    var cell = new Rectangle(e.MarginBounds.X + c * cellW,
                                             e.MarginBounds.Y + r * cellH, cellW, cellH);
                    // An inset of 6 units on every side leaves a gap between neighbouring cells.
                    var inner = new Rectangle(cell.X + 6, cell.Y + 6,
                                              Math.Max(1, cell.Width - 12), Math.Max(1, cell.Height - 12));
                    var rect = ApplyScaleMode(FitTo(inner, bmp.Width, bmp.Height, bmp.Width > bmp.Height),
                                              bmp.Size, 200f, inner);
                    DrawPage(e.Graphics!, bmp, rect);
                }
                sheet++;
                e.HasMorePages = sheet < sheetCount;
            };
        }
        doc.Print();
        // Returns the document's total page count, not the number of pages actually printed.
        return total;
    }

    /// <summary>
    /// The percentage is clamped to between 1 and 400, applied to the fitted rectangle, and the
    /// result is re-centred inside it. For example, an 800x600 fit at 50% becomes 400x300, offset
    /// by 200,150. If the older FitToPage flag is set, the fitted rectangle is returned unchanged.
    /// </summary>
    private Rectangle ApplyScale(Rectangle r)
    {
        if (E.FitToPage) return r;
        double p = E.ScalePercent;
        if (p < 1) p = 1;
        if (p > 400) p = 400;
        double f = p / 100.0;
        int w = Math.Max(1, (int)(r.Width * f));
        int h = Math.Max(1, (int)(r.Height * f));
        int x = r.X + (r.Width - w) / 2;
        int y = r.Y + (r.Height - h) / 2;
        return new Rectangle(x, y, w, h);
    }

    /// <summary>统一的缩放模式：把页面矩形换算成实际要画的矩形（在可打印区域内居中）。</summary>
    private Rectangle ApplyScaleMode(Rectangle fitRect, Size nativePx, float dpi, Rectangle bounds)
    {
        // Centres the given size inside bounds. Content larger than bounds extends past them
        // equally on both sides.
        Rectangle Centered(double w, double h)
        {
            int W = Math.Max(1, (int)Math.Round(w)), H = Math.Max(1, (int)Math.Round(h));
            int x = bounds.X + (bounds.Width - W) / 2, y = bounds.Y + (bounds.Height - H) / 2;
            return new Rectangle(x, y, W, H);
        }

        switch (E.EffectiveScale)
        {
            case ScaleMode.None:
                // Dividing pixels by dpi and multiplying by 100 gives hundredths of an inch, the
                // default unit of print graphics, so the content prints at its natural size.
                return Centered(nativePx.Width * 100.0 / dpi, nativePx.Height * 100.0 / dpi);
            case ScaleMode.ShrinkOnly:
            {
                // 等比例放不下时缩小，放得下则保持原尺寸
                double natW = nativePx.Width * 100.0 / dpi, natH = nativePx.Height * 100.0 / dpi;
                // The factor is capped at 1. For example, content 1000 wide in bounds 800 wide
                // gets f=0.8, while smaller content keeps its size.
                double f = Math.Min(1d, Math.Min(bounds.Width / natW, bounds.Height / natH));
                return Centered(natW * f, natH * f);
            }
            case ScaleMode.StretchFill:
                return bounds;
            case ScaleMode.Custom:
                return ApplyScale(fitRect);
            // FitPage, and any mode not listed above, uses the aspect-preserving fitted rectangle.
            default:
                return fitRect;
        }
    }

    private void DrawPage(Graphics g, Image src, Rectangle rect)
    {
        // Grayscale conversion happens at draw time. An image that is not a Bitmap is copied
        // first, and the gray copy is disposed after drawing.
        if (E.Color == ColorMode.BlackWhite)
        {
            Bitmap gray;
            if (src is Bitmap srcBmp) gray = ToGray(srcBmp);
            else { using var tmp = new Bitmap(src); gray = ToGray(tmp); }
            using (gray) g.DrawImage(gray, rect);
        }
        else g.DrawImage(src, rect);
    }

    private static Bitmap ToGray(Bitmap src)
    {
        var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        // Each colour channel receives the same weighted sum 0.299R + 0.587G + 0.114B (the Rec.
        // 601 luma weights), while the alpha row passes through unchanged.
        float[][] mat =
        {
            new[] {0.299f, 0.299f, 0.299f, 0f, 0f},
            new[] {0.587f, 0.587f, 0.587f, 0f, 0f},
            new[] {0.114f, 0.114f, 0.114f, 0f, 0f},
            new[] {0f, 0f, 0f, 1f, 0f},
            new[] {0f, 0f, 0f, 0f, 1f},
        };
        using var g = Graphics.FromImage(bmp);
        using var attr = new ImageAttributes();
        attr.SetColorMatrix(new ColorMatrix(mat), ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height,
                    GraphicsUnit.Pixel, attr);
        return bmp;
    }

    private int PrintImage(PrintJob job)
    {
        // Images always print one per sheet, so PagesPerSheet only produces this log line.
        if (E.PagesPerSheet > 1) _log("提示：图片按单页打印；每页版数仅对 PDF 多页文档生效。");
        using var doc = new PrintDocument();
        doc.DocumentName = job.Name;
        ApplyPrinter(doc, job);
        // painted ensures the image is drawn on exactly one page, even if PrintPage fires again.
        bool painted = false;
        using var img = Image.FromFile(job.FilePath);
        bool landscape = UseLandscape(new SizeF(img.Width, img.Height));
        doc.DefaultPageSettings.Landscape = landscape;
        doc.QueryPageSettings += (s, e) => e.PageSettings.Landscape = landscape;
        doc.PrintPage += (s, e) =>
        {
            if (painted) { e.HasMorePages = false; return; }
            painted = true;
            e.PageSettings.Landscape = landscape;
            // Falls back to 96 dpi when the image reports no resolution. This value matters only
            // for the None and ShrinkOnly scale modes.
            float dpi = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f;
            var rect = ApplyScaleMode(FitTo(e.MarginBounds, img.Width, img.Height, landscape), img.Size,
                                      dpi, e.MarginBounds);
            DrawPage(e.Graphics!, img, rect);
            e.HasMorePages = false;
        };
        doc.Print();
        return 1;
    }

    /// <summary>
    /// 解析页码范围。支持单页(12)、范围(1-10)、倒序(10-1)、列表(1,3,5-9)；半角分隔符(,)和全角分隔符(，)均可。
    /// 结果按升序返回（0 起始）。全角数字会先被归一化为半角。
    /// </summary>
    public static int[]? ParseRange(string? text, int total)
    {
        // Blank text gives null, meaning no range was set, as distinct from an empty result. Pages
        // above total are dropped and the rest become 0-based. For example, "3-1，8" with a total
        // of 5 gives [0,1,2].
        if (string.IsNullOrWhiteSpace(text)) return null;
        // 仅 <= total 的页（升序）；跳过越界页
        return ParsedPages(text).Where(n => n <= total).Select(n => n - 1).ToArray();
    }

    /// <summary>文本中出现的有效页码（升序去重，不含页数上限检查）。</summary>
    public static List<int> ParsedPages(string? text)
    {
        // The SortedSet removes duplicates and keeps page numbers in ascending order.
        var set = new SortedSet<int>();
        // Half-width and full-width commas and semicolons all separate entries.
        foreach (string raw in NormalizeRangeInput(text ?? "").Split(new[] { ',', '，', ';', '；' },
                                                        StringSplitOptions.RemoveEmptyEntries))
        {
            string t = raw.Trim();
            if (t.Contains('-'))
            {
                // Both ends must parse, and a reversed range is allowed; the result is clamped to
                // between 1 and ParsedPageCap. For example, "0-3" gives 1,2,3. "-5" splits into an
                // empty string and "5" and is ignored, as is any token with more than one dash.
                var p = t.Split('-');
                if (p.Length == 2 && int.TryParse(p[0], out int a) && int.TryParse(p[1], out int b))
                {
                    int lo = Math.Max(1, Math.Min(a, b)), hi = Math.Min(ParsedPageCap, Math.Max(a, b));
                    for (int n = lo; n <= hi; n++) set.Add(n);
                }
            }
            else if (int.TryParse(t, out int n) && n >= 1 && n <= ParsedPageCap)
            {
                set.Add(n);
            }
        }
        return set.ToList();
    }

    /// <summary>解析时接受的最大页码，防止超大范围（如 1-1000000000）耗尽内存。</summary>
    public const int ParsedPageCap = 100_000;

    public static bool UsesFullWidthInput(string? text)
    {
        // True when the text contains any full-width digit or full-width dash, because only those
        // change under normalisation.
        return !string.IsNullOrEmpty(text) && NormalizeRangeInput(text) != text;
    }

    internal static string NormalizeRangeInput(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Full-width digits are contiguous code points, so subtracting '０' gives the digit's
            // value, which is then added to '0'.
            if (c >= '０' && c <= '９')
                sb.Append((char)('0' + (c - '０')));
            else if (c == '－')
                sb.Append('-');
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    private bool UseLandscape(SizeF contentSize)
    {
        // A forced orientation wins. Auto chooses landscape only when the content is wider than it
        // is tall.
        if (E.Orientation == OrientationMode.Portrait) return false;
        if (E.Orientation == OrientationMode.Landscape) return true;
        return contentSize.Width > contentSize.Height;
    }

    /// <summary>
    /// Scales the image to fit inside bounds while keeping its aspect ratio, then centres it.
    /// Example: in bounds of 800x1000, a 2000x1000 image gives factor 0.4, so 800x400 placed 300
    /// units down.
    /// </summary>
    private static Rectangle FitTo(Rectangle bounds, int imgW, int imgH, bool landscape)
    {
        int bw = bounds.Width > 0 ? bounds.Width : 1, bh = bounds.Height > 0 ? bounds.Height : 1;
        double factor = Math.Min((double)bw / imgW, (double)bh / imgH);
        int w = Math.Max(1, (int)(imgW * factor)), h = Math.Max(1, (int)(imgH * factor));
        int x = bounds.X + (bw - w) / 2, y = bounds.Y + (bh - h) / 2;
        return new Rectangle(x, y, w, h);
    }

    /// <summary>
    /// Only 2, 4, 6, 9 and 16 have layouts; any other count gets a single 1x1 cell. The landscape
    /// value is a default that PrintPdfFile may override.
    /// </summary>
    private static void ComputeGrid(int n, out int cols, out int rows, out bool landscape)
    {
        switch (n)
        {
            case 2: cols = 2; rows = 1; landscape = true; break;
            case 4: cols = 2; rows = 2; landscape = false; break;
            case 6: cols = 3; rows = 2; landscape = true; break;
            case 9: cols = 3; rows = 3; landscape = false; break;
            case 16: cols = 4; rows = 4; landscape = false; break;
            default: cols = 1; rows = 1; landscape = false; break;
        }
    }
}
