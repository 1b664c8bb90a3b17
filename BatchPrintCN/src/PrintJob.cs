namespace BatchPrintCN;

public class PrintJob
{
    /// <summary>
    /// Name and Ext below are recomputed from this path on every read. Ext is lower-case, and it is
    /// empty when there is no extension.
    /// </summary>
    public string FilePath { get; set; } = "";
    public DocKind Kind { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// OfficeComPrinter raises values below 1 to 1 when building its synthetic job.
    /// </summary>
    public int Copies { get; set; } = 1;
    /// <summary>原始页码表达式，如 "1-3,5"；空=全部。</summary>
    public string? RangeText { get; set; }
    /// <summary>0-based 页索引。</summary>
    public int[]? PageIndexes { get; set; }
    public string Name => Path.GetFileName(FilePath);
    public string Ext => (Path.GetExtension(FilePath) ?? "").ToLowerInvariant();
    /// <summary>队列展示名。</summary>
    public string? DisplayName { get; set; }
    /// <summary>单文件打印设置覆盖（按文件生效）。</summary>
    public PerFileOverride? Override { get; set; }
}
