using System;
using System.Collections.Generic;

namespace BatchPrintCN
{
    /// <summary>
    /// Per-file print-option override. Lets users compose a batch that
    /// mixes files with different print settings in a single run.
    ///
    /// Every field is nullable. null = "inherit the effective options the user
    /// already set globally". Only the customized subset
    /// is applied per file; everything else falls through to the global state.
    /// </summary>
    public sealed class PerFileOverride
    {
        public DuplexMode?  Duplex;
        public ColorMode?   Color;
        public System.Drawing.Printing.PaperKind? Paper;
        public string       PaperDisplayName;
        public ScaleMode?   Scale;
        public int?         ScalePercent;
        public int?         PagesPerSheet;
        public bool?        Booklet;
        public PageParityMode? PageParity;
        public string       PaperSourceOverride;
        public int?         Copies;
        public string       PageRange;     // blank keeps the per-row value; explicit "all"/"3-5" overrides

        /// <summary>
        /// PaperDisplayName is not checked here, so setting only a display name counts as no
        /// override and Resolve returns the global options.
        /// </summary>
        public bool HasAny =>
               Duplex.HasValue || Color.HasValue || Paper.HasValue
            || Scale.HasValue || ScalePercent.HasValue || PagesPerSheet.HasValue
            || Booklet.HasValue || PageParity.HasValue || !string.IsNullOrEmpty(PaperSourceOverride)
            || Copies.HasValue || !string.IsNullOrWhiteSpace(PageRange);

        /// <summary>
        /// Localized list of field names whose override is currently set.
        /// Caller supplies <paramref name="localize"/> to look up display strings.
        /// </summary>
        public List<string> CustomFields(Func<string, string> localize)
        {
            var r = new List<string>();
            if (Duplex.HasValue)        r.Add(localize("s.PsDuplex"));
            if (Color.HasValue)         r.Add(localize("s.PsColorMode"));
            if (Paper.HasValue)         r.Add(localize("s.PsPaper"));
            // Scale and ScalePercent are shown as one field, so the list can be shorter than the
            // number of set members.
            if (Scale.HasValue || ScalePercent.HasValue) r.Add(localize("s.PsScaleMode"));
            if (PagesPerSheet.HasValue) r.Add(localize("s.PsPagesPerSheet"));
            if (Booklet.HasValue)       r.Add(localize("s.PsBooklet"));
            if (PageParity.HasValue)    r.Add(localize("s.PsParity"));
            if (!string.IsNullOrEmpty(PaperSourceOverride)) r.Add(localize("s.PsPaperSource"));
            if (Copies.HasValue)        r.Add(localize("s.ColCopies"));
            if (!string.IsNullOrWhiteSpace(PageRange)) r.Add(localize("s.ColRange"));
            return r;
        }
    }

    /// <summary>
    /// Compose a per-file effective PrintOptions = global options + per-file overrides.
    /// The underlying global options object stays untouched.
    /// </summary>
    public static class EffectiveOptions
    {
        public static PrintOptions Resolve(PrintOptions global, PerFileOverride ov)
        {
            // A null global is treated as default options, so callers always get a non-null
            // result.
            if (global == null) global = new PrintOptions();
            // With no override the global instance itself is returned, not a copy; callers must
            // not mutate the result.
            if (ov == null || !ov.HasAny) return global;

            var o = global.Clone();
            if (ov.Duplex.HasValue)         o.Duplex = ov.Duplex.Value;
            if (ov.Color.HasValue)          o.Color  = ov.Color.Value;
            // Without a display name the enum name is used, e.g. PaperKind.A4 shows as "A4".
            if (ov.Paper.HasValue)          { o.Paper = ov.Paper.Value; o.PaperDisplayName = string.IsNullOrWhiteSpace(ov.PaperDisplayName) ? ov.Paper.Value.ToString() : ov.PaperDisplayName; }
            // FitToPage is kept in step with Scale, true only for FitPage; ScalePercent alone
            // leaves FitToPage unchanged.
            if (ov.Scale.HasValue)          { o.Scale = ov.Scale; o.FitToPage = (ov.Scale.Value == ScaleMode.FitPage); }
            if (ov.ScalePercent.HasValue)   o.ScalePercent = ov.ScalePercent.Value;
            if (ov.PagesPerSheet.HasValue)  o.PagesPerSheet = ov.PagesPerSheet.Value;
            if (ov.Booklet.HasValue)        o.Booklet = ov.Booklet.Value;
            if (ov.PageParity.HasValue)     o.PageParity = ov.PageParity.Value;
            // Copies and PageRange are not applied here; they are resolved per row through Copies
            // and RangeText.
            if (!string.IsNullOrEmpty(ov.PaperSourceOverride)) o.PaperSourceName = ov.PaperSourceOverride;
            return o;
        }

        /// <summary>
        /// Effective copies / page-range for a file. Falls back to the row's
        /// own value when no override is set.
        /// </summary>
        public static int Copies(PerFileOverride ov, int columnValue)
            => (ov != null && ov.Copies.HasValue && ov.Copies.Value >= 1) ? ov.Copies.Value : columnValue;

        /// <summary>
        /// A whitespace-only range counts as unset, so the row's own text is kept.
        /// </summary>
        public static string RangeText(PerFileOverride ov, string columnText)
            => (ov != null && !string.IsNullOrWhiteSpace(ov.PageRange)) ? ov.PageRange : columnText;
    }
}
