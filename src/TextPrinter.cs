using System.Drawing;
using System.Drawing.Printing;

namespace BriviNix;

public sealed class TextPrinter : PrintDocument
{
    private readonly string[] _lines;
    private readonly string _title;
    private readonly Font _font;
    private readonly Font _headerFont;
    private readonly bool _lineNumbers;
    private int _lineIndex;
    private string? _carry;
    private int _page;

    public TextPrinter(string text, string title, string fontName, float fontSize, int tabWidth, bool lineNumbers)
    {
        // Tabs become a fixed run of spaces because DrawString and the manual wrap measure them as
        // ordinary glyphs; a width below one is raised to one, so a tab never disappears.
        string tabs = new(' ', Math.Max(1, tabWidth));
        // CRLF is folded first so it yields one line break, not two; a lone CR is then treated as
        // a break too.
        _lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(l => l.Replace("\t", tabs)).ToArray();
        _title = title;
        // The body font is capped at 10 points whatever the editor uses, so a large screen font
        // still prints a normal page.
        _font = new Font(fontName, Math.Min(fontSize, 10f));
        _headerFont = new Font("Segoe UI", 8f);
        _lineNumbers = lineNumbers;
        DocumentName = title;
        DefaultPageSettings.Margins = new Margins(60, 60, 60, 60);
    }

    /// <summary>
    /// Printing state is reset here so the same document can be printed or previewed again from the
    /// first line.
    /// </summary>
    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        _lineIndex = 0;
        _carry = null;
        _page = 0;
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        Graphics g = e.Graphics!;
        Rectangle b = e.MarginBounds;
        _page++;

        // Header and footer.
        float headerHeight = _headerFont.GetHeight(g);
        // Title and date sit just above the top margin and the page label just below the bottom
        // one, so all three stay outside the text area.
        g.DrawString(_title, _headerFont, Brushes.Gray, b.Left, b.Top - headerHeight - 8);
        string date = DateTime.Now.ToString("g");
        float dateWidth = g.MeasureString(date, _headerFont).Width;
        g.DrawString(date, _headerFont, Brushes.Gray, b.Right - dateWidth, b.Top - headerHeight - 8);
        string pageLabel = $"Page {_page}";
        float pageLabelWidth = g.MeasureString(pageLabel, _headerFont).Width;
        g.DrawString(pageLabel, _headerFont, Brushes.Gray,
            b.Left + (b.Width - pageLabelWidth) / 2, b.Bottom + 8);

        float lineHeight = _font.GetHeight(g);
        float y = b.Top;
        float lineNumberWidth = _lineNumbers
            ? g.MeasureString(new string('9', _lines.Length.ToString().Length + 1), _font).Width : 0;
        float textWidth = b.Width - lineNumberWidth;

        // Lines are wrapped by hand, so the format itself must not wrap.
        using var typographic = StringFormat.GenericTypographic;
        using StringFormat fmt = new(typographic)
        {
            FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap
        };

        // Only whole lines are drawn; a line that would cross the bottom margin waits for the next
        // page.
        while (_lineIndex < _lines.Length && y + lineHeight <= b.Bottom)
        {
            // A continuation of a wrapped line carries no line number, so each number marks where
            // its source line starts.
            bool wrapped = _carry != null;
            string line = _carry ?? _lines[_lineIndex];

            if (_lineNumbers && !wrapped)
            {
                g.DrawString((_lineIndex + 1).ToString(), _font, Brushes.Gray, b.Left, y, fmt);
            }

            int count = FitCharacters(g, line, textWidth, fmt);
            g.DrawString(line[..count], _font, Brushes.Black, b.Left + lineNumberWidth, y, fmt);

            y += lineHeight;
            // The unprinted rest is kept in _carry and printed next, on this page or the next one,
            // before the index moves on.
            if (count < line.Length)
            {
                _carry = line[count..];
            }
            else
            {
                _carry = null;
                _lineIndex++;
            }
        }

        // Stops after the last line; an empty text still prints one page holding a single empty
        // line.
        e.HasMorePages = _lineIndex < _lines.Length;
    }

    // Character-based wrapping: the longest prefix that fits the width. Long
    // lines without spaces must wrap too, or they print off the edge.
    private int FitCharacters(Graphics g, string line, float width, StringFormat fmt)
    {
        if (line.Length == 0)
        {
            return 0;
        }

        // The whole line is measured first, so most lines skip the binary search.
        if (g.MeasureString(line, _font, PointF.Empty, fmt).Width <= width)
        {
            return line.Length;
        }

        // lo starts at 1, so at least one character is taken and a line always shrinks, even when
        // one glyph is wider than the page.
        int lo = 1, hi = line.Length;
        while (lo < hi)
        {
            // Rounds up so that lo = mid always moves forward and the loop ends.
            int mid = (lo + hi + 1) / 2;
            if (g.MeasureString(line[..mid], _font, PointF.Empty, fmt).Width <= width)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // Prefer breaking at a space near the break point.
        int space = line.LastIndexOf(' ', lo - 1, Math.Min(lo, 40));
        // The space stays at the end of this piece, so the next piece starts with a word; a space
        // at index 0 is ignored, because breaking there would leave an empty piece.
        return space > 0 ? space + 1 : lo;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _font.Dispose();
            _headerFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
