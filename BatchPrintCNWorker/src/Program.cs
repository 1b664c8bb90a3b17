/*
 * Command-line worker that converts one file to PDF. It parses flags, checks the source file,
 * chooses the MiniPdf or Office COM export, and logs each outcome. It exits with 0 on success, 1
 * on a conversion error or exception, and 2 when arguments or the source are missing.
 */
using System;
using System.IO;

namespace BatchPrintCN;

internal static class Program
{
    private static int Main(string[] args)
    {
        AppPaths.Init();
        string? input = null, output = null, kind = "word", enginePref = "com";
        for (int i = 0; i < args.Length; i++)
        {
            // A flag in last position with no value is ignored, and a repeated flag keeps its last
            // value, so --in a --in b uses b.
            if (args[i] == "--in" && i + 1 < args.Length) input = args[i + 1];
            else if (args[i] == "--out" && i + 1 < args.Length) output = args[i + 1];
            else if (args[i] == "--kind" && i + 1 < args.Length) kind = args[i + 1];
            else if (args[i] == "--engine" && i + 1 < args.Length) enginePref = args[i + 1];
        }
        FileLogger.Write("Worker 启动：" + string.Join(" ", args));
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(output) || !File.Exists(input))
        {
            FileLogger.Write("Worker 参数不足或源文件不存在。");
            return 2;
        }
        var ext = Path.GetExtension(input).ToLowerInvariant();
        try
        {
            // enginePref: "com"(默认) 或 "minipdf"(纯托管，零 Office 依赖)。
            // 纯托管引擎只认 docx/xlsx/pptx；其他格式仍回退本机 Office/WPS 的 COM 引擎。
            string? err;
            bool useMiniPdf = string.Equals(enginePref, "minipdf", StringComparison.OrdinalIgnoreCase);
            // The engine name is matched ignoring case, so --engine MiniPdf with a .doc input
            // falls through to OfficeExport.
            if (useMiniPdf && MiniPdfConvert.CanHandle(input))
            {
                err = MiniPdfConvert.Export(input, output);
            }
            else
            {
                if (useMiniPdf) FileLogger.Write("引擎：COM(回退)——MiniPdf 不支持 " + ext + " 老格式，回退本机 Office/WPS。");
                err = OfficeExport.Export(input, output, kind);
            }
            if (err != null)
            {
                FileLogger.Write("Worker 转换失败：" + err);
                return 1;
            }
            FileLogger.Write("Worker 转换成功：" + output);
            return 0;
        }
        catch (Exception ex)
        {
            // Concatenating the exception logs its full ToString text, including the stack trace.
            FileLogger.Write("Worker 异常：" + ex);
            return 1;
        }
    }
}
