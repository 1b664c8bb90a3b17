/*
 * Turns a WordprocessingML package into PDF drawing calls. Render first loads styles.xml and
 * numbering.xml into one Context, sets the page from the body's sectPr, and then walks the body's
 * blocks in order. Each paragraph's formatting is built up in layers: docDefaults, then the
 * paragraph style's basedOn chain, then the list level's indent, then the direct pPr. Each run
 * adds its character style and direct rPr on top of that. List counters live in the Context for
 * the whole document, so numbering carries across paragraphs and table cells and depends on
 * reading them in document order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MiniSoftware;

/// <summary>
/// Reads word/document.xml in order: paragraphs and tables, with formatting resolved from
/// docDefaults, the style's basedOn chain and direct properties, and list prefixes from numbering.xml.
/// </summary>
internal static class DocxReader
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Per-document state shared by every step of one Render call. ReadStyles and ReadNumbering
    /// fill it before any block is read, and after that only Counters changes.
    /// </summary>
    private sealed class Context
    {
        /// <summary>
        /// Raw style elements by styleId, resolved by Chain each time a paragraph or run names one;
        /// a later duplicate id replaces an earlier one.
        /// </summary>
        public readonly Dictionary<string, XElement> Styles = new();
        /// <summary>
        /// Maps a numId to its abstract definition's levels by ilvl. Several numIds can share one
        /// level dictionary while keeping separate counters.
        /// </summary>
        public readonly Dictionary<string, Dictionary<int, DocxNumberingLevelDef>> Lists = new();
        /// <summary>
        /// Nine counters per numId, created on first use. A 0 means the level has not been numbered
        /// since it was last restarted.
        /// </summary>
        public readonly Dictionary<string, int[]> Counters = new();
        /// <summary>
        /// docDefaults resolved once: the base of every paragraph chain, the style of cell
        /// separator runs, and the source of the table text size.
        /// </summary>
        public DocxStyleInfo Defaults = new();
        /// <summary>
        /// Set when a paragraph style carries w:default on; used for paragraphs that name no
        /// pStyle.
        /// </summary>
        public string? DefaultParagraphStyle;
    }

    /// <summary>
    /// Styles and numbering are optional parts, read before any paragraph so that Chain and
    /// ListPrefix can see them; a document without w:body throws.
    /// </summary>
    public static void Render(OpcPackage pkg, PdfWriter pdf)
    {
        var body = pkg.Part("word/document.xml").Root?.Element(W + "body")
                   ?? throw new InvalidDataException("文件缺少正文：word/document.xml");
        var ctx = new Context();
        if (pkg.Has("word/styles.xml")) ReadStyles(pkg.Part("word/styles.xml").Root!, ctx);
        if (pkg.Has("word/numbering.xml")) ReadNumbering(pkg.Part("word/numbering.xml").Root!, ctx);
        // Page size and margins in twips; A4 with 72 pt margins when the section does not say.
        var sect = body.Element(W + "sectPr");
        XElement? size = sect?.Element(W + "pgSz"), mar = sect?.Element(W + "pgMar");
        // Tw divides twips by 20, so a w:w of 11906 gives 595.3 pt; each missing attribute falls
        // back on its own.
        var layout = new PdfLayout(pdf, Tw(size, "w") ?? 595f, Tw(size, "h") ?? 842f, Tw(mar, "top") ?? 72f,
                                   Tw(mar, "right") ?? 72f, Tw(mar, "bottom") ?? 72f, Tw(mar, "left") ?? 72f);
        // A page is opened before the first block is drawn.
        layout.NewPage();
        Blocks(body, layout, ctx);
    }

    /// <summary>
    /// Walks direct children only, in document order. Tables become rows of cells, each flattened
    /// to runs and drawn at the docDefaults size; content controls are unwrapped recursively; other
    /// elements such as sectPr draw nothing.
    /// </summary>
    private static void Blocks(XElement container, PdfLayout layout, Context ctx)
    {
        foreach (var e in container.Elements())
        {
            if (e.Name == W + "p") layout.Paragraph(Runs(e, ctx, out var style), style);
            else if (e.Name == W + "tbl")
                layout.Grid(e.Elements(W + "tr").Select(tr => tr.Elements(W + "tc").Select(tc => CellRuns(tc, ctx)).ToList()).ToList(),
                            ctx.Defaults.FontSize);
            else if (e.Name == W + "sdt" && e.Element(W + "sdtContent") is XElement content) Blocks(content, layout, ctx);
        }
    }

    /// <summary>
    /// Flattens a cell into one run list. The paragraph styles that Runs returns are dropped, so a
    /// cell keeps only run formatting, and only w:p children of the cell are read.
    /// </summary>
    private static List<TextRun> CellRuns(XElement tc, Context ctx)
    {
        var runs = new List<TextRun>();
        foreach (var p in tc.Elements(W + "p"))
        {
            // The separator is added only once something comes before it, so a cell whose leading
            // paragraphs have no runs does not start with blank lines.
            if (runs.Count > 0) runs.Add(new TextRun("\n", ctx.Defaults));
            runs.AddRange(Runs(p, ctx, out _));
        }
        return runs;
    }

    /// <summary>A paragraph's runs, with its list prefix first, and its resolved paragraph style.</summary>
    private static List<TextRun> Runs(XElement p, Context ctx, out DocxStyleInfo style)
    {
        var pPr = p.Element(W + "pPr");
        // With no pStyle the document's default paragraph style is used; with neither, the chain
        // returns docDefaults unchanged.
        style = Chain(ctx.Defaults, Val(pPr?.Element(W + "pStyle")) ?? ctx.DefaultParagraphStyle, ctx, true);
        var runs = new List<TextRun>();
        var numPr = pPr?.Element(W + "numPr");
        string numId = Val(numPr?.Element(W + "numId")) ?? "";
        // A missing or unreadable ilvl means level 0; a missing numId gives an empty key.
        int ilvl = int.TryParse(Val(numPr?.Element(W + "ilvl")), out int l) ? l : 0;
        // The prefix is made only when both numId and level resolve and the level is below nine,
        // the size of each counter array.
        if (ctx.Lists.TryGetValue(numId, out var levels) && levels.TryGetValue(ilvl, out var def) && ilvl < 9)
        {
            // The level's indent comes between the style's and the paragraph's own.
            style = style with { IndentLeft = def.IndentLeft, IndentFirstLine = -def.Hanging, HasIndentLeft = true, HasIndentFirstLine = true };
            // The prefix run carries the list indent and is bold when either the paragraph style
            // or the level's rPr is bold. Its suffix is a space, nothing, or by default a tab.
            runs.Add(new TextRun(ListPrefix(ctx, numId, ilvl, levels) + (def.Suff == "space" ? " " : def.Suff == "nothing" ? "" : "\t"),
                                 style with { Bold = style.Bold || def.Bold }));
        }
        // Direct paragraph properties come last so they override the list level's indent; only pPr
        // is applied here, not the paragraph's run properties.
        style = Apply(style, pPr, null);
        // Descendants also reaches runs inside wrappers such as hyperlinks.
        foreach (var r in p.Descendants(W + "r"))
        {
            var rPr = r.Element(W + "rPr");
            // Each run starts from the resolved paragraph style, adds its character style's chain
            // (run properties only), and then its own rPr.
            var rs = Apply(Chain(style, Val(rPr?.Element(W + "rStyle")), ctx, false), null, rPr);
            var sb = new StringBuilder();
            foreach (var e in r.Elements())
            {
                // A page break becomes a form feed and other breaks a newline; other run children,
                // such as drawings, add no text.
                if (e.Name == W + "t") sb.Append(e.Value);
                else if (e.Name == W + "tab") sb.Append('\t');
                else if (e.Name == W + "br") sb.Append((string?)e.Attribute(W + "type") == "page" ? '\f' : '\n');
                else if (e.Name == W + "cr") sb.Append('\n');
            }
            // A run with no text still adds an empty TextRun.
            runs.Add(new TextRun(sb.ToString(), rs));
        }
        return runs;
    }

    /// <summary>Counts this level on, restarts the deeper ones, and fills LvlText's %1..%9.</summary>
    private static string ListPrefix(Context ctx, string numId, int ilvl, Dictionary<int, DocxNumberingLevelDef> levels)
    {
        // Counters are kept per numId and created the first time the list is used.
        if (!ctx.Counters.TryGetValue(numId, out var counts)) ctx.Counters[numId] = counts = new int[9];
        var def = levels[ilvl];
        // A level's first item, or its first after a restart, takes the level's start value; each
        // later item adds one.
        counts[ilvl] = counts[ilvl] == 0 ? def.Start : counts[ilvl] + 1;
        // Deeper levels go back to 0 so the next item under a new parent restarts at its start
        // value. For example, one, two, sub, sub2, three, sub3 give 1., 2., 2.a), 2.b), 3., 3.a).
        for (int k = ilvl + 1; k < 9; k++) counts[k] = 0;
        // Bullets ignore lvlText and always draw one bullet character.
        if (def.NumFmt == "bullet") return "•";
        if (def.NumFmt == "none") return "";
        return Regex.Replace(def.LvlText, "%([1-9])", m =>
        {
            // %1 maps to index 0. A level not yet counted shows its start value, and a level the
            // list does not define borrows the current level's format and start.
            int k = m.Groups[1].Value[0] - '1';
            var lv = levels.TryGetValue(k, out var d) ? d : def;
            return Format(counts[k] == 0 ? lv.Start : counts[k], lv.NumFmt);
        });
    }

    private static string Format(int n, string fmt)
    {
        if (fmt is "lowerLetter" or "upperLetter")
        {
            // Letters repeat past z rather than carrying: 1 gives a, 26 gives z, 27 gives aa
            // (index 0, count 2), and 28 gives bb.
            string s = new((char)('a' + (n - 1) % 26), (n - 1) / 26 + 1);
            return fmt == "upperLetter" ? s.ToUpperInvariant() : s;
        }
        if (fmt is "lowerRoman" or "upperRoman")
        {
            var sb = new StringBuilder();
            int[] vals = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] syms = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            // Greedy subtraction from the largest value down: 1994 takes M, CM, XC, IV to give
            // MCMXCIV.
            for (int i = 0; i < vals.Length; i++) for (; n >= vals[i]; n -= vals[i]) sb.Append(syms[i]);
            return fmt == "lowerRoman" ? sb.ToString().ToLowerInvariant() : sb.ToString();
        }
        // Any other format, decimal included, prints the number with invariant digits.
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Applies a style's basedOn chain, base first; paragraph properties only for a paragraph style.</summary>
    private static DocxStyleInfo Chain(DocxStyleInfo s, string? styleId, Context ctx, bool paragraph, int depth = 0)
    {
        // Stops at a null or unknown id, or past depth 20, so a basedOn loop ends instead of
        // recursing forever.
        if (styleId == null || depth > 20 || !ctx.Styles.TryGetValue(styleId, out var st)) return s;
        // The base is applied first so the derived style's own properties override it. With Base
        // (bold, 14 pt) and Child (red) based on it, Child resolves to bold red 14 pt.
        s = Chain(s, Val(st.Element(W + "basedOn")), ctx, paragraph, depth + 1);
        // Character styles pass paragraph as false and contribute only rPr.
        return Apply(s, paragraph ? st.Element(W + "pPr") : null, st.Element(W + "rPr"));
    }

    /// <summary>
    /// Only properties present in the XML change the style; anything absent keeps the value from
    /// the layer below.
    /// </summary>
    private static DocxStyleInfo Apply(DocxStyleInfo s, XElement? pPr, XElement? rPr)
    {
        if (pPr != null)
        {
            if (Val(pPr.Element(W + "jc")) is string jc)
                s = s with { Alignment = jc == "center" ? "center" : jc is "right" or "end" ? "right" : "" };
            var sp = pPr.Element(W + "spacing");
            if (Tw(sp, "before") is float before) s = s with { SpacingBefore = before };
            if (Tw(sp, "after") is float after) s = s with { SpacingAfter = after };
            var ind = pPr.Element(W + "ind");
            if ((Tw(ind, "left") ?? Tw(ind, "start")) is float left) s = s with { IndentLeft = left, HasIndentLeft = true };
            if ((Tw(ind, "right") ?? Tw(ind, "end")) is float right) s = s with { IndentRight = right, HasIndentRight = true };
            if (Tw(ind, "firstLine") is float first) s = s with { IndentFirstLine = first, HasIndentFirstLine = true };
            // hanging is read after firstLine, so it wins when both are given, and it is stored as
            // a negative first-line indent.
            if (Tw(ind, "hanging") is float hanging) s = s with { IndentFirstLine = -hanging, HasIndentFirstLine = true };
        }
        if (rPr != null)
        {
            // sz is in half-points, so 28 gives 14 pt.
            if (float.TryParse(Val(rPr.Element(W + "sz")), NumberStyles.Float, CultureInfo.InvariantCulture, out float halfPoints))
                s = s with { FontSize = halfPoints / 2f };
            // A toggle without w:val is on; a val of 0, false or off turns off a value that a
            // style turned on.
            if (rPr.Element(W + "b") is XElement b) s = s with { Bold = On(b) };
            if (rPr.Element(W + "i") is XElement i) s = s with { Italic = On(i) };
            if (rPr.Element(W + "caps") is XElement caps) s = s with { Caps = On(caps) };
            if (rPr.Element(W + "color") is XElement color) s = s with { Color = PdfColor.FromHex(Val(color)) };
        }
        return s;
    }

    private static void ReadStyles(XElement root, Context ctx)
    {
        foreach (var st in root.Elements(W + "style"))
        {
            // A style without a styleId is stored under the empty key.
            string id = (string?)st.Attribute(W + "styleId") ?? "";
            ctx.Styles[id] = st;
            // When several paragraph styles are marked default, the last one read wins.
            if ((string?)st.Attribute(W + "type") == "paragraph" && st.Attribute(W + "default") is XAttribute d && On(d)) ctx.DefaultParagraphStyle = id;
        }
        var defaults = root.Element(W + "docDefaults");
        // Defaults start from a fresh DocxStyleInfo, so when docDefaults is missing its own
        // defaults stay in place.
        ctx.Defaults = Apply(new DocxStyleInfo(), defaults?.Element(W + "pPrDefault")?.Element(W + "pPr"),
                             defaults?.Element(W + "rPrDefault")?.Element(W + "rPr"));
    }

    private static void ReadNumbering(XElement root, Context ctx)
    {
        // Two passes: abstract definitions are read first, then each w:num points its numId at one
        // of them.
        var abstracts = new Dictionary<string, Dictionary<int, DocxNumberingLevelDef>>();
        foreach (var a in root.Elements(W + "abstractNum"))
        {
            var levels = abstracts[(string?)a.Attribute(W + "abstractNumId") ?? ""] = new();
            foreach (var lvl in a.Elements(W + "lvl"))
            {
                var ind = lvl.Element(W + "pPr")?.Element(W + "ind");
                var rPr = lvl.Element(W + "rPr");
                // Each lvl is keyed by its ilvl; a missing or bad ilvl becomes 0 and replaces an
                // earlier level 0.
                int ilvl = int.TryParse((string?)lvl.Attribute(W + "ilvl"), out int i) ? i : 0;
                // Missing values fall back to decimal format, empty lvlText, start 1, no indent
                // and a tab suffix.
                levels[ilvl] = new DocxNumberingLevelDef(ilvl, Val(lvl.Element(W + "numFmt")) ?? "decimal",
                    Val(lvl.Element(W + "lvlText")) ?? "", int.TryParse(Val(lvl.Element(W + "start")), out int start) ? start : 1,
                    (Tw(ind, "left") ?? Tw(ind, "start")) ?? 0f, Tw(ind, "hanging") ?? 0f,
                    (string?)rPr?.Element(W + "rFonts")?.Attribute(W + "ascii"), rPr?.Element(W + "b") is XElement b && On(b),
                    Val(lvl.Element(W + "suff")) ?? "tab");
            }
        }
        // A num whose abstractNumId matches no abstractNum is skipped, so its paragraphs get no
        // prefix.
        foreach (var num in root.Elements(W + "num"))
            if (abstracts.TryGetValue(Val(num.Element(W + "abstractNumId")) ?? "", out var levels))
                ctx.Lists[(string?)num.Attribute(W + "numId") ?? ""] = levels;
    }

    private static string? Val(XElement? e) => (string?)e?.Attribute(W + "val");

    private static bool On(XElement e) => On(e.Attribute(W + "val"));

    /// <summary>
    /// An absent attribute counts as on, as OOXML toggles do; only 0, false and off are off.
    /// </summary>
    private static bool On(XAttribute? a) => a == null ? true : (string)a is not ("0" or "false" or "off");

    /// <summary>A twips attribute in points, or null when it is missing.</summary>
    private static float? Tw(XElement? e, string name)
        => float.TryParse((string?)e?.Attribute(W + name), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v / 20f : null;
}
