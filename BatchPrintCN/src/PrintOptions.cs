/*
 * Holds the settings for a run or a single job: duplex, orientation, paper, tray, scaling, colour,
 * page layout and output folders. EffectiveScale reconciles the nullable Scale with the older
 * FitToPage flag, and Summary renders all the settings as one line of text.
 */
using System.Drawing.Printing;

namespace BatchPrintCN;

public class PrintOptions
{
    public DuplexMode Duplex;
    public OrientationMode Orientation;
    /// <summary>
    /// Paper is matched by kind when printing; PaperDisplayName is used only in Summary.
    /// </summary>
    public PaperKind Paper = PaperKind.A4;
    public string PaperDisplayName = "A4";
    public bool FitToPage = true;     // 缩放到合适页面（旧开关，兼容保留；新代码请读 EffectiveScale）
    public int ScalePercent = 100;    // 自定义比例
    public ColorMode Color;
    public int PagesPerSheet = 1;     // 1=不拼版 2/4/6/9/16
    public PageParityMode PageParity;   // 奇数页 / 偶数页 / 全部
    public string? PaperSourceName;   // 纸盒/送纸器名称（空 = 打印机默认）
    public bool Booklet;              // 册子打印：每页 2 版 + 横向，便于装订
    public bool KeepConvertedPdf;
    public string? ConvertOutputDirectory;
    public string? PrintoutDirectory;
    // 缩放模式；为 null 时按旧开关 FitToPage 推断
    public ScaleMode? Scale = ScaleMode.FitPage;

    /// <summary>
    /// Scale defaults to FitPage, so FitToPage matters only once Scale is null. Null with FitToPage
    /// false gives Custom, which applies ScalePercent.
    /// </summary>
    public ScaleMode EffectiveScale => Scale ?? (FitToPage ? ScaleMode.FitPage : ScaleMode.Custom);

    /// <summary>浅拷贝。</summary>
    public PrintOptions Clone() => (PrintOptions)MemberwiseClone();

    /// <summary>当前生效的打印设置摘要（清单/日志里展示）。</summary>
    public string Summary()
    {
        string duplex = Duplex == DuplexMode.LongEdge ? "双面-长边" : Duplex == DuplexMode.ShortEdge ? "双面-短边" : "单面";
        string orient = Orientation == OrientationMode.Portrait ? "纵向" : Orientation == OrientationMode.Landscape ? "横向" : "自动";
        string color = Color == ColorMode.BlackWhite ? "黑白" : "彩色";
        string scale = EffectiveScale == ScaleMode.FitPage ? "缩放到合适页面"
                       : EffectiveScale == ScaleMode.None ? "不缩放"
                       : EffectiveScale == ScaleMode.ShrinkOnly ? "缩小适配"
                       : EffectiveScale == ScaleMode.StretchFill ? "拉伸适配" : $"{ScalePercent}%";
        // Booklet takes precedence over PagesPerSheet in the summary, matching the printing logic,
        // and 1-up adds nothing.
        string layout = Booklet ? " / 小册子" : PagesPerSheet > 1 ? $" / 每页{PagesPerSheet}版" : "";
        string parity = PageParity == PageParityMode.Odd ? " / 仅奇数页"
                        : PageParity == PageParityMode.Even ? " / 仅偶数页" : "";
        string source = string.IsNullOrWhiteSpace(PaperSourceName) ? "" : $" / 纸盒:{PaperSourceName}";
        // Optional parts that are unset add nothing, so a default options object gives only the
        // first five fields.
        return $"{duplex} / {orient} / {color} / {PaperDisplayName} / {scale}{layout}{parity}{source}";
    }
}
