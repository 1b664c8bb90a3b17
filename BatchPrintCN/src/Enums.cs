namespace BatchPrintCN
{
    public enum DocKind { Pdf, Word, Excel, Ppt, Text, Image }

    // 彩色 / 黑白（全局色彩设置）
    public enum ColorMode { Color, BlackWhite }

    /// <summary>
    /// 缩放模式：框内 / 原始尺寸 / 仅缩小 / 拉伸铺满 / 按比例。
    /// </summary>
    public enum ScaleMode { FitPage, None, ShrinkOnly, StretchFill, Custom }

    // 打印方向
    public enum OrientationMode { Auto, Portrait, Landscape }

    public enum DuplexMode { Simplex, LongEdge, ShortEdge }

    public enum PageParityMode { All, Odd, Even }
}
