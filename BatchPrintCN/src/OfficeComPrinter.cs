/*
 * Prints word-processor, spreadsheet, presentation and text files by first converting them to a
 * temporary PDF in a separate worker executable. The PDF is then printed as a synthetic PDF job
 * through BatchPrinter. ResolveEngine turns the preferred engine and the file extension into a
 * display string. ExportToPdf and KeepOrDeleteConverted both re-derive the engine from that
 * string, so its exact wording is part of the contract. A conversion that runs longer than 90
 * seconds has its worker killed, together with the hidden office instances started since it began.
 * The temporary PDF is copied to an archive when that option is on, and it is deleted in every
 * case.
 */
namespace BatchPrintCN;

/// <summary>
/// Office/WPS 文档经转换子进程静默转 PDF，再按 PDF 作业打印。
/// </summary>
public static class OfficeComPrinter
{
    private static readonly HashSet<string> SupportedExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".odt", ".rtf",
        ".xls", ".xlsx", ".ods", ".csv",
        ".ppt", ".pptx", ".odp",
        ".txt",
    };

    /// <summary>
    /// Only the extension is checked here; the header check already happened in FileClassifier.
    /// </summary>
    public static bool CanHandle(PrintJob job) => SupportedExt.Contains(job.Ext);

    /// <summary>解析 Office 文档本次实际采用的转换引擎显示名。</summary>
    public static string ResolveEngine(string pref, string filePath)
    {
        // Any pref other than "minipdf" or "com" falls through to the automatic choice. For
        // example, pref "minipdf" with a .doc gives "com(回退)", and auto with no COM and a .xls
        // gives "无COM不可转".
        string ext = Path.GetExtension(filePath ?? "").ToLowerInvariant();
        bool mpSupports = ext == ".docx" || ext == ".xlsx" || ext == ".pptx";  // MiniPdf 仅支持这三种
        if (string.Equals(pref, "minipdf", StringComparison.OrdinalIgnoreCase))
        {
            // A forced MiniPdf choice falls back to COM for formats outside the three it supports,
            // but it does not check whether COM exists.
            if (!mpSupports) return "com(回退)";
            return "minipdf";
        }
        if (string.Equals(pref, "com", StringComparison.OrdinalIgnoreCase)) return "com";
        // auto
        if (EngineDetector.HasCom) return "com(自动)";
        if (!mpSupports) return "无COM不可转";
        return "minipdf(自动-未检测到Office/WPS)";
    }

    /// <summary>
    /// Takes no printer, options or cancel callback, and through the next overload the engine is
    /// "com".
    /// </summary>
    public static bool TryPrint(PrintJob job, BatchPrinter.LogHandler log)
        => TryPrint(job, null, null, null, log).ok;

    /// <summary>返回 (ok, pageCount)；异常在内部记录日志并按失败处理。</summary>
    public static (bool ok, int pages) TryPrint(PrintJob job, string? printer, PrintOptions? opt, Func<bool>? isCancelled, BatchPrinter.LogHandler log)
        => TryPrint(job, printer, opt, isCancelled, log, "com");

    public static (bool ok, int pages) TryPrint(PrintJob job, string? printer, PrintOptions? opt, Func<bool>? isCancelled, BatchPrinter.LogHandler log, string engine)
    {
        // Unsupported extensions fail quietly without a log line; only exceptions below are
        // logged.
        if (!CanHandle(job)) return (false, 0);
        try
        {
            return PrintViaPdfExport(job, printer, opt, isCancelled, log, engine);
        }
        catch (Exception ex)
        {
            log("Office/WPS 转 PDF 失败（将按失败处理）：" + ex.Message);
            return (false, 0);
        }
    }

    private static (bool ok, int pages) PrintViaPdfExport(PrintJob job, string? printer, PrintOptions? opt, Func<bool>? isCancelled, BatchPrinter.LogHandler log, string engine)
    {
        // Cancellation is checked once, before conversion starts; the print that follows is not
        // interrupted here.
        if (Cancelled(isCancelled, log)) return (false, 0);
        string? pdf = ExportToPdf(job, engine, log);
        if (string.IsNullOrEmpty(pdf) || !File.Exists(pdf)) return (false, 0);
        int pagesHint = 0;
        // The page count comes from the converted PDF and stays 0 if that PDF cannot be opened. It
        // is returned whether or not printing succeeded.
        try { using var f = PdfiumFile.Open(pdf); pagesHint = f.PageCount; } catch { }
        try
        {
            // 以临时 PDF 构造合成作业，沿用原作业的份数与页码范围。
            var synth = new PrintJob
            {
                FilePath = pdf,
                Kind = DocKind.Pdf,
                Copies = Math.Max(1, job.Copies),
                RangeText = job.RangeText,
                PageIndexes = null,
                DisplayName = job.Name,
            };
            // The nested BatchPrinter gets the caller's printer and options unchanged. A job that
            // converted but printed 0 copies successfully reports failure.
            var br = new BatchPrinter(printer!, opt!, log, null!);
            var r = br.Run(new List<PrintJob> { synth });
            return (r.Ok >= 1, pagesHint);
        }
        finally
        {
            // Running in finally means the temporary PDF is archived or removed even when printing
            // throws.
            KeepOrDeleteConverted(pdf, job, engine, opt, log);
        }
    }

    /// <summary>保留开启时按「原名.引擎.pdf」归档临时 PDF，随后删除临时文件。</summary>
    private static void KeepOrDeleteConverted(string tmp, PrintJob job, string engine, PrintOptions? opt, BatchPrinter.LogHandler log)
    {
        try
        {
            if (opt?.KeepConvertedPdf == true && File.Exists(tmp))
            {
                // With no output folder set, the archive goes under the user's local application
                // data in BatchPrintCN\printout.
                string dir = string.IsNullOrWhiteSpace(opt.ConvertOutputDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BatchPrintCN", "printout")
                    : opt.ConvertOutputDirectory;
                Directory.CreateDirectory(dir);
                // The engine tag in the file name is the engine ResolveEngine picked for the conversion.
                string eng = ResolveEngine(engine, job.FilePath).StartsWith("minipdf") ? "minipdf" : "com";
                // For example, job "报告.docx" printed with engine "com" is archived as "报告.com.pdf"
                // in that folder, after passing through BatchPrinter.UniquePath.
                string baseName = Path.GetFileNameWithoutExtension(job.Name);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "converted";
                string outBase = BatchPrinter.UniquePath(Path.Combine(dir, baseName + "." + eng + ".pdf"));
                File.Copy(tmp, outBase);
                log("已保留转换产物（引擎 " + eng + "）：" + outBase);
            }
        }
        catch (Exception ex) { log("保留转换产物失败：" + ex.Message); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>启动转换子进程把 Office 文档转为临时 PDF；失败返回 null。</summary>
    private static string? ExportToPdf(PrintJob job, string engine, BatchPrinter.LogHandler log)
    {
        string dir = AppPaths.TmpDir;
        try { Directory.CreateDirectory(dir); } catch { log("无法创建临时目录：" + dir); return null; }
        // A GUID in "N" form gives each conversion its own temporary file name, so concurrent
        // conversions do not collide.
        string tmp = Path.Combine(dir, "office-" + Guid.NewGuid().ToString("N") + ".pdf");
        // The worker must sit in the application's base directory next to the main executable.
        string worker = Path.Combine(AppContext.BaseDirectory, "BatchPrintCNWorker.exe");
        if (!File.Exists(worker))
        {
            log("未找到转换子进程 BatchPrintCNWorker.exe，无法转换 Office 文档。");
            return null;
        }

        // Word, Text and any other kind are all sent as "word".
        string kind = job.Kind == DocKind.Excel ? "excel" : job.Kind == DocKind.Ppt ? "ppt" : "word";
        string resolved = ResolveEngine(engine, job.FilePath);
        // This compares against ResolveEngine's exact text, so renaming that string silently
        // disables this early exit.
        if (resolved == "无COM不可转")
        {
            log("引擎：无 COM 可用——未检测到 Office/WPS，且 MiniPdf 不支持 .doc/.xls/.ppt 老格式；建议将文件另存为 docx/xlsx/pptx，或安装 WPS/Office 后重试。");
            return null;
        }
        string eng = resolved.StartsWith("minipdf") ? "minipdf" : "com";
        log("引擎：" + resolved + "；启动转换子进程静默转 PDF…");

        const int TimeoutMs = 90_000;
        try
        {
            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // manual quoting.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(worker)
            {
                CreateNoWindow = true, UseShellExecute = false,
                ArgumentList = { "--in", job.FilePath, "--out", tmp, "--kind", kind, "--engine", eng },
            });
            if (p == null) { log("转换子进程启动失败。"); return null; }
            if (!p.WaitForExit(TimeoutMs))
            {
                // The start time is read before Kill, while the worker is still running. It marks
                // the lower bound for which office processes EndHiddenOffice may end.
                DateTime since = p.StartTime;
                try { p.Kill(); } catch { }
                EndHiddenOffice(kind, since);
                try { File.Delete(tmp); } catch { }
                log("转换子进程超时（90 秒），已终止该任务。提示：加密的 Office 文档无法自动转换，请先在 Office/WPS 中解锁后另存，再打印。");
                return null;
            }
            log("转换子进程退出码：" + p.ExitCode);
            // Success is judged only by a non-empty output file; the exit code is just logged. A
            // non-zero exit that still wrote a PDF is accepted.
            if (File.Exists(tmp) && new FileInfo(tmp).Length > 0) return tmp;
            try { File.Delete(tmp); } catch { }
            return null;
        }
        catch (Exception ex) { log("启动转换子进程异常：" + ex.Message); return null; }
    }

    /// <summary>
    /// COM starts Office/WPS outside the worker's process tree, so killing the worker leaves it running;
    /// this ends the hidden instances of the kind (the names OfficeExport waits on) started since the worker.
    /// </summary>
    private static void EndHiddenOffice(string kind, DateTime since)
    {
        // Each kind maps to two process names, one for each office suite.
        string[] names = kind == "excel" ? new[] { "et", "EXCEL" } : kind == "ppt" ? new[] { "wpp", "POWERPNT" } : new[] { "wps", "WINWORD" };
        foreach (string name in names)
            foreach (var o in System.Diagnostics.Process.GetProcessesByName(name))
                using (o) { try { if (o.StartTime >= since && o.MainWindowHandle == IntPtr.Zero) o.Kill(); } catch { } }
    }

    private static bool Cancelled(Func<bool>? isCancelled, BatchPrinter.LogHandler log)
    {
        // A null callback means the job is never treated as cancelled.
        if (isCancelled != null && isCancelled()) { log("已由用户请求停止（当前文件打印完即停）。"); return true; }
        return false;
    }
}
