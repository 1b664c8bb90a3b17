/*
 * Converts .docx, .xlsx and .pptx to PDF through MiniPdf; CanHandle filters by extension, and
 * Export returns null on success or an error message on failure.
 */
using System;
using System.IO;
using MiniSoftware;

namespace BatchPrintCN;

/// <summary>
/// 纯托管转换引擎：用 MiniPdf 把 docx/xlsx/pptx 直接转 PDF，不依赖本机 Office/WPS。
/// 仅支持 .docx/.xlsx/.pptx；其他格式仍走 Office/WPS 兜底。
/// </summary>
public static class MiniPdfConvert
{
    public static bool CanHandle(string inputPath)
    {
        // A null path becomes an empty string, which has no extension, so CanHandle returns false.
        var ext = Path.GetExtension(inputPath ?? "").ToLowerInvariant();
        return ext is ".docx" or ".xlsx" or ".pptx";
    }

    /// <returns>null；或一条错误。</returns>
    public static string? Export(string inputPath, string outputPath)
    {
        try
        {
            FileLogger.Write("Worker 引擎：MiniPdf（纯托管，无 Office 依赖）");
            MiniPdf.ConvertToPdf(inputPath, outputPath, null);
            // A missing or zero-byte output counts as a failure even when no exception was thrown.
            return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0
                ? null
                : "MiniPdf 导出未生成 PDF 文件。";
        }
        catch (Exception ex)
        {
            return "MiniPdf 转换失败：" + ex.Message;
        }
    }
}
