/*
 * Checks a page-range expression against a page total that may be unknown. It records the 1-based
 * pages it hits, how many fall past the end, a summary mark, and whether full-width characters
 * were typed. PageList turns such pages back into compact text.
 */
using System.Collections.Generic;

namespace BatchPrintCN
{
    public enum RangeMark { Empty, Ok, Partial, Invalid, UnknownOk, UnknownBad }

    public sealed class RangeVerdict
    {
        public RangeMark Mark = RangeMark.Empty;
        public int Total;                                       // 检验快照时的总页数（0=未知）
        public List<int> Pages;                                 // 其中真正命中的页（1起，去重升序）
        public int Valid, Ignored;                              // 命中 / 落在总页数外的页数
        public bool FullWidth;                                  // 输入里有全角字符

        public bool TotalKnown => Total > 0;

        // 检验一段页码表达式：它是否合法、会选中哪些页、有没有越界的页。
        public static RangeVerdict Build(string rangeText, int total)
        {
            var v = new RangeVerdict { Total = total, Pages = new List<int>(), FullWidth = BatchPrinter.UsesFullWidthInput(rangeText) };
            // Blank input means the whole document, so Valid is the total, or 0 when the total is
            // unknown.
            if (string.IsNullOrWhiteSpace(rangeText)) { v.Mark = RangeMark.Empty; v.Valid = total > 0 ? total : 0; return v; }

            var parsed = BatchPrinter.ParsedPages(rangeText);                    // 语法命中的页【未截到总页数】
            // With an unknown total nothing can be out of range, so the mark depends only on
            // whether parsing produced pages.
            if (total <= 0) { v.Mark = parsed.Count > 0 ? RangeMark.UnknownOk : RangeMark.UnknownBad; v.Pages = parsed; v.Valid = parsed.Count; return v; }

            // Only the upper bound is checked. For "1-5" with total 3, Pages is 1,2,3, Ignored is
            // 2 and the mark is Partial.
            foreach (int p in parsed) if (p <= total) v.Pages.Add(p);
            v.Valid = v.Pages.Count; v.Ignored = parsed.Count - v.Valid;
            v.Mark = v.Valid == 0 ? RangeMark.Invalid : (v.Ignored > 0 ? RangeMark.Partial : RangeMark.Ok);
            return v;
        }

        // 把一串页码压成紧凑的列表文本：1-3,5,7-9；过长时截断。
        public static string PageList(List<int> pages, string sep, int max)
        {
            var runs = new List<string>();
            // Groups consecutive numbers into runs, for example [1,2,3,5] becomes "1-3" and "5";
            // ascending input is expected.
            for (int i = 0; i < pages.Count;)
            {
                int j = i;
                while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1) j++;
                runs.Add(j == i ? $"{pages[i]}" : $"{pages[i]}-{pages[j]}");
                i = j + 1;
            }
            // Past max runs, only the first max are kept and an ellipsis is appended, so max 1
            // gives "1-3,…".
            if (runs.Count <= max) return string.Join(sep, runs);
            return string.Join(sep, runs.GetRange(0, max)) + sep + "…";
        }
    }
}
