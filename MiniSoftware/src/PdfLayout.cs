namespace MiniSoftware;

internal readonly record struct TextRun(string Text, DocxStyleInfo Style);

/// <summary>
/// Wraps runs into lines at a width (with PdfWriter's widths) and flows paragraphs and grids down
/// the pages; "\n" breaks a line, "\f" breaks a page, "\t" goes to the next 36 pt stop.
/// </summary>
internal sealed class PdfLayout
{
    private sealed class Part { public string Text = ""; public DocxStyleInfo Style = null!; public float X; }
    private sealed class Line { public List<Part> Parts = new(); public float Width, Size; public bool PageBreak; }

    private const float LineFactor = 1.2f, CellPad = 3f;
    private readonly PdfWriter _pdf;
    private readonly float _pageW, _pageH, _top, _right, _bottom, _left;
    private float _y;

    public PdfLayout(PdfWriter pdf, float pageW, float pageH, float top, float right, float bottom, float left)
        => (_pdf, _pageW, _pageH, _top, _right, _bottom, _left) = (pdf, pageW, pageH, top, right, bottom, left);

    public float TextWidth => _pageW - _left - _right;

    public void NewPage()
    {
        _pdf.AddPage(_pageW, _pageH);
        _y = _top;
    }

    /// <summary>A paragraph in the text column; indents and spacing come from its style.</summary>
    public void Paragraph(List<TextRun> runs, DocxStyleInfo style)
    {
        float width = TextWidth - style.IndentLeft - style.IndentRight;
        _y += style.SpacingBefore;
        var lines = Wrap(runs, width, style.IndentFirstLine, style.FontSize);
        _y = DrawLines(lines, _left + style.IndentLeft, width, _y, style.Alignment, true);
        _y += Math.Max(0f, style.SpacingAfter);
    }

    /// <summary>Rows of cells in equal columns across the text width, with a ruled border.</summary>
    public void Grid(List<List<List<TextRun>>> rows, float fontSize)
    {
        int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        if (cols == 0) return;
        float cw = TextWidth / cols;
        foreach (var row in rows)
        {
            var cells = row.Select(c => Wrap(c, cw - 2 * CellPad, 0f, fontSize)).ToList();
            float rh = cells.Select(c => c.Sum(l => l.Size * LineFactor)).DefaultIfEmpty(fontSize * LineFactor).Max() + 2 * CellPad;
            if (_y + rh > _pageH - _bottom && _y > _top) NewPage();
            for (int k = 0; k < cells.Count; k++)
                DrawLines(cells[k], _left + k * cw + CellPad, cw - 2 * CellPad, _y + CellPad, "", false);
            _pdf.Line(_left, _y, _left + cols * cw, _y);
            _pdf.Line(_left, _y + rh, _left + cols * cw, _y + rh);
            for (int k = 0; k <= cols; k++) _pdf.Line(_left + k * cw, _y, _left + k * cw, _y + rh);
            _y += rh;
        }
    }

    /// <summary>Paragraphs drawn from a fixed top-left point on the current page, with no page flow; returns the y below them.</summary>
    public float Box(List<(List<TextRun> Runs, string Align)> paragraphs, float x, float y, float width, float fontSize)
    {
        foreach (var (runs, align) in paragraphs)
            y = DrawLines(Wrap(runs, width, 0f, fontSize), x, width, y, align, false);
        return y;
    }

    private float DrawLines(List<Line> lines, float left, float width, float y, string align, bool flow)
    {
        foreach (var line in lines)
        {
            float lh = line.Size * LineFactor;
            if (flow && y + lh > _pageH - _bottom && y > _top) { NewPage(); y = _y; }
            float dx = align == "center" ? (width - line.Width) / 2 : align == "right" ? width - line.Width : 0f;
            foreach (var p in line.Parts) _pdf.Text(left + dx + p.X, y + line.Size, p.Text, p.Style);
            y += lh;
            if (flow && line.PageBreak) { NewPage(); y = _y; }
        }
        return y;
    }

    private static List<Line> Wrap(List<TextRun> runs, float width, float firstIndent, float defaultSize)
    {
        var lines = new List<Line>();
        var line = new Line();
        float x = firstIndent;
        void Break(bool page)
        {
            line.PageBreak = page;
            lines.Add(line);
            line = new Line();
            x = 0f;
        }
        void Add(string text, DocxStyleInfo style, float w)
        {
            var last = line.Parts.Count > 0 ? line.Parts[^1] : null;
            // A run continues the last part when nothing (such as a tab) moved x in between.
            if (last != null && last.Style == style && text != "" && Math.Abs(last.X + PdfWriter.Width(last.Text, style.FontSize) - x) < 0.01f)
                last.Text += text;
            else line.Parts.Add(new Part { Text = text, Style = style, X = x });
            x += w;
            line.Width = x;
            line.Size = Math.Max(line.Size, style.FontSize);
        }
        foreach (var run in runs)
        {
            float size = run.Style.FontSize;
            foreach (string tok in Tokens(run.Text))
            {
                if (tok == "\n" || tok == "\f") { Break(tok == "\f"); continue; }
                if (tok == "\t") { Add("", run.Style, 36f - (x % 36f + 36f) % 36f); continue; }
                float tw = PdfWriter.Width(tok, size);
                if (x + tw > width && line.Parts.Count > 0 && tok.Trim().Length > 0) Break(false);
                if (x + tw <= width || tok.Length == 1) { Add(tok, run.Style, tw); continue; }
                // A word wider than the whole line is cut where the line ends.
                foreach (char c in tok)
                {
                    float cw = PdfWriter.Width(c.ToString(), size);
                    if (x + cw > width && line.Parts.Count > 0) Break(false);
                    Add(c.ToString(), run.Style, cw);
                }
            }
        }
        lines.Add(line);
        foreach (var l in lines) if (l.Size == 0f) l.Size = defaultSize;
        return lines;
    }

    /// <summary>Breaks text into what a line may not split: a CJK character, a control character, or a word with its spaces.</summary>
    private static IEnumerable<string> Tokens(string s)
    {
        static bool Single(char c) => c is '\n' or '\f' or '\t' || c >= '\u2E80';
        for (int i = 0; i < s.Length;)
        {
            int j = i + 1;
            if (!Single(s[i]))
            {
                while (j < s.Length && s[j] != ' ' && !Single(s[j])) j++;
                while (j < s.Length && s[j] == ' ') j++;
            }
            yield return s[i..j];
            i = j;
        }
    }
}
