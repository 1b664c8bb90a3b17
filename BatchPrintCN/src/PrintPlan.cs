/*
 * Works out which zero-based page indexes to output and in what order. Explicit indexes win, then
 * a range text, then every page. The result is either rearranged for booklet printing or filtered
 * by parity. Booklet order uses -1 to mark a blank filler side. OutputPageCount separately counts
 * output sides or sheets from the page total.
 */
using System.Collections.Generic;
using System.Linq;

namespace BatchPrintCN
{
    // —— 页序规划：把“要输出哪些页 + 按什么顺序”从引擎里拆出来 —— //
    // 返回 -1 表示“空白页占位”（手册排版）。
    public static class PrintPlan
    {
        // —— 选页（范围/奇偶）+ 排序（手册）统一出口 —— //
        public static int[] PageSequence(int totalPages, string? rangeText, int[]? pageIndexes, PrintOptions? opt)
        {
            int[] logical;
            if (pageIndexes is { Length: > 0 })
                logical = pageIndexes.Where(i => i >= 0 && i < totalPages).Distinct().ToArray();
            else if (!string.IsNullOrWhiteSpace(rangeText))
            {
                logical = BatchPrinter.ParseRange(rangeText, totalPages);
                // A non-blank range that parses to no pages falls back to every page, not to
                // nothing.
                if (logical.Length == 0) logical = Enumerable.Range(0, totalPages).ToArray(); // 空范围=全部
            }
            else logical = Enumerable.Range(0, totalPages).ToArray();

            if (opt == null) return logical;
            // Booklet mode returns before the parity filter, so Odd or Even is ignored when
            // Booklet is set.
            if (opt.Booklet) return BookletSequence(logical, totalPages);
            // Indexes are zero-based, so i + 1 is the printed page number: index 0 is page 1 and
            // is kept for Odd.
            if (opt.PageParity == PageParityMode.Odd) logical = logical.Where(i => (i + 1) % 2 == 1).ToArray();
            else if (opt.PageParity == PageParityMode.Even) logical = logical.Where(i => (i + 1) % 2 == 0).ToArray();
            return logical;
        }

        // 骑马装订（BookBinding）：半张面序，页不足处补 -1 占位。
        // 8页 → 8,1, 2,7, 6,3, 4,5；P=12 → 12,1, 2,11, 10,3, 4,9, 8,5, 6,7。
        public static int[] BookletSequence(int[] basePages, int totalPages)
        {
            // Rounds the page count up to a multiple of 4, for example 5 pages gives 8.
            int bigP = (totalPages + 3) / 4 * 4;
            var set = new HashSet<int>(basePages.Where(i => i >= 0));
            var seq = new List<int>(bigP + 4);
            for (int t = 0; t < bigP / 2; t++)
            {
                // With bigP = 8: t = 0 gives hi 8 and lo 1 (indexes 7 and 0); t = 1 gives 2 and 7.
                // Any page that was not selected or lies past the end becomes -1.
                int hi = t % 2 == 0 ? bigP - t : t + 1;
                int lo = t % 2 == 0 ? t + 1 : bigP - t;
                seq.Add(set.Contains(hi - 1) ? hi - 1 : -1);
                seq.Add(set.Contains(lo - 1) ? lo - 1 : -1);
            }
            return seq.ToArray();
        }

        // 输出纸总张数
        public static int OutputPageCount(int totalPages, PrintOptions? opt)
        {
            // For 5 pages: rounded up to 8, then 8 / 2 = 4 sides.
            if (opt is { Booklet: true })
            {
                // 骑马装订：输出面数 = P/2（P = 页数向上取 4）
                return (totalPages + 3) / 4 * 4 / 2;
            }
            // Clamped to at least 1 so the division is safe. The count is a ceiling: 10 pages at 4
            // per sheet give 3.
            int pps = System.Math.Max(1, opt?.PagesPerSheet ?? 1);
            return (totalPages + pps - 1) / pps;
        }
    }
}
