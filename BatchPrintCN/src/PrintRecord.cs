/*
 * One history entry per printed file, holding its name, extension, copies, pages, success flag,
 * time, printer, engine and source folder.
 */
namespace BatchPrintCN;

public sealed class PrintRecord
{
    public string Name = null!;
    public string? Ext;
    public int Copies;
    public int Pages;
    public bool Success;
    public DateTime Time;
    public string? Printer;       // 打印机名
    public string? Engine;
    public string? SourceFolder;
}
