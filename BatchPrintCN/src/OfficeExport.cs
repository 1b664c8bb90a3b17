/*
 * Converts an Office document to PDF by driving a desktop office suite through COM late binding,
 * trying the WPS ProgID first and the Microsoft one second. Export picks the Word, Excel or
 * PowerPoint routine from a kind string. Each routine opens the input read-only, tries
 * ExportAsFixedFormat, and falls back to SaveAs if that throws. Each returns null on success or a
 * message otherwise, and its finally block closes the document, quits the application, releases
 * the COM references and waits for the engine process.
 */
using System.Runtime.InteropServices;

namespace BatchPrintCN;

public static class OfficeExport
{
    public static string Export(string input, string output, string kind)
    {
        // Matching is case-sensitive, and any other kind, including null, takes the Word path.
        switch (kind)
        {
            case "excel": return ExportExcel(input, output);
            case "ppt": return ExportPpt(input, output);
            default: return ExportWord(input, output);
        }
    }

    public static string ExportWord(string input, string output)
    {
        Type? t = Type.GetTypeFromProgID("Kwps.Application") ?? Type.GetTypeFromProgID("Word.Application");
        if (t is null) return "未检测到 WPS 文字或 Microsoft Word，无法转换 Word/文本文档。";
        // The result picks only the log label and the process name awaited in finally.
        bool wps = t.FullName!.IndexOf("Kwps", StringComparison.OrdinalIgnoreCase) >= 0;
        FileLogger.Write($"Worker 引擎：{(wps ? "WPS 文字 (Kwps)" : "Microsoft Word")}");
        dynamic app = Activator.CreateInstance(t)!;
        dynamic? doc = null;
        try
        {
            app.Visible = false;
            // Kept in its own try so an engine that rejects this property still opens the
            // document.
            try { app.DisplayAlerts = 0; } catch { }
            doc = app.Documents.Open(input, ReadOnly: true);
            try { doc.ExportAsFixedFormat(output, 17); }
            catch { doc.SaveAs2(output, 17); }
            // Success is judged by a non-empty output file, not by the export calls returning
            // without error.
            return File.Exists(output) && new FileInfo(output).Length > 0 ? null! : "导出未生成 PDF 文件。";
        }
        catch (Exception ex) { return "Word 导出失败：" + ex.Message; }
        finally
        {
            // Close(false) discards changes, and the document is released before the application
            // is quit.
            if (doc is not null) { try { doc.Close(false); } catch { } Release(doc); }
            try { app.Quit(); } catch { }
            Release(app);
            WaitComExit(wps ? "wps" : "WINWORD");
        }
    }

    public static string ExportExcel(string input, string output)
    {
        Type? t = Type.GetTypeFromProgID("Ket.Application") ?? Type.GetTypeFromProgID("Excel.Application");
        if (t is null) return "未检测到 WPS 表格或 Microsoft Excel，无法转换 Excel 文档。";
        bool wps = t.FullName!.IndexOf("Ket", StringComparison.OrdinalIgnoreCase) >= 0;
        FileLogger.Write($"Worker 引擎：{(wps ? "WPS 表格 (Ket)" : "Microsoft Excel")}");
        dynamic app = Activator.CreateInstance(t)!;
        dynamic? wb = null;
        try
        {
            app.Visible = false;
            try { app.DisplayAlerts = false; } catch { }
            // UpdateLinks: 0 opens the workbook without updating links to other files.
            wb = app.Workbooks.Open(input, ReadOnly: true, UpdateLinks: 0);
            // Type 0 = xlTypePDF
            try { wb.ExportAsFixedFormat(0, output); }
            catch { wb.SaveAs(output, 57); }
            return File.Exists(output) && new FileInfo(output).Length > 0 ? null! : "导出未生成 PDF 文件。";
        }
        catch (Exception ex) { return "Excel 导出失败：" + ex.Message; }
        finally
        {
            if (wb is not null) { try { wb.Close(false); } catch { } Release(wb); }
            try { app.Quit(); } catch { }
            Release(app);
            WaitComExit(wps ? "et" : "EXCEL");
        }
    }

    public static string ExportPpt(string input, string output)
    {
        Type? t = Type.GetTypeFromProgID("Kwpp.Application") ?? Type.GetTypeFromProgID("PowerPoint.Application");
        if (t is null) return "未检测到 WPS 演示或 Microsoft PowerPoint，无法转换 PPT 文档。";
        bool wps = t.FullName!.IndexOf("Kwpp", StringComparison.OrdinalIgnoreCase) >= 0;
        FileLogger.Write($"Worker 引擎：{(wps ? "WPS 演示 (Kwpp)" : "Microsoft PowerPoint")}");
        dynamic app = Activator.CreateInstance(t)!;
        dynamic? pres = null;
        try
        {
            app.Visible = false;
            // WithWindow: false opens the presentation with no window. Unlike the other routines,
            // this one does not set DisplayAlerts.
            pres = app.Presentations.Open(input, ReadOnly: true, WithWindow: false);
            try { pres.ExportAsFixedFormat(output, 2); }     // ppFixedFormatTypePDF
            catch { pres.SaveAs(output, 32); }               // ppSaveAsPDF
            return File.Exists(output) && new FileInfo(output).Length > 0 ? null! : "导出未生成 PDF 文件。";
        }
        catch (Exception ex) { return "PPT 导出失败：" + ex.Message; }
        finally
        {
            // PowerPoint's Close takes no save flag, so it is called without arguments.
            if (pres is not null) { try { pres.Close(); } catch { } Release(pres); }
            try { app.Quit(); } catch { }
            Release(app);
            WaitComExit(wps ? "wpp" : "POWERPNT");
        }
    }

    private static void WaitComExit(string processName)
    {
        try
        {
            // Every process with this name is awaited, including ones not started here, for up to
            // 6000 ms each. For example, two WINWORD processes that stay running block for up to
            // 12 seconds.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(processName))
            {
                try { if (!p.HasExited) p.WaitForExit(6000); } catch { }
                try { p.Dispose(); } catch { }
            }
        }
        catch { }
    }

    private static void Release(object? o)
    {
        // FinalReleaseComObject drops all runtime references at once, so the object must not be
        // used afterwards. Null and non-COM values are skipped, and errors are swallowed.
        try { if (o is not null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
        catch { }
    }
}
