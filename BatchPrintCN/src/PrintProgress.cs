/*
 * Plain data record for one print-queue event, holding its stage, file, engine, failure reason,
 * copies and pages.
 */
namespace BatchPrintCN
{
    public enum PrintStage { Started, Completed, Failed }

    // 全局打印队列的进度事件。
    public sealed class PrintProgress
    {
        public PrintStage Stage;
        public string? FileName;
        public string? Engine;     // 引擎名称
        public string? Reason;     // 失败原因
        public int Copies;         // 份数
        public int Pages;          // 页数
    }
}
