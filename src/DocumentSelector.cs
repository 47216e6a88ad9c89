/*
 * Keeps a list of editor tabs handed in by SetDocuments and shows those whose path, or display
 * name when there is no path, contains the filter text. It reports the user's choices through
 * events and never switches documents itself. Rebuild refills the owner-drawn list from _all and
 * _current, while SetCurrent and RefreshItems only change the selection or repaint. _updating is
 * raised around every selection change made by the code, so SelectedIndexChanged does not echo it
 * back as DocumentActivated. Row painting reads _current and _hoverIndex, so both are set before
 * the list is invalidated.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriviNix;

/// <summary>
/// The dockable document selector. It lists every open document with a filter box, marks
/// unsaved documents, and shows a tooltip with the full path on hover.
/// </summary>
public sealed class DocumentSelector : UserControl
{
    private readonly TextBox _filter;
    private readonly ListBox _list;
    private readonly Label _count;
    private readonly ToolTip _tips;
    /// <summary>
    /// The full, unfiltered set; the count label reads this, so its totals ignore the filter.
    /// </summary>
    private List<EditorTab> _all;
    /// <summary>
    /// The row painted as selected; DrawItem follows this rather than the list box's own selection
    /// state.
    /// </summary>
    private EditorTab? _current;
    /// <summary>
    /// True while the code itself changes the list's selection, so ActivateSelected ignores those
    /// changes.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// -1 means the pointer is over no row.
    /// </summary>
    private int _hoverIndex;

    public event Action<EditorTab>? DocumentActivated;
    public event Action<EditorTab>? CloseDocumentRequested;
    public event Action<EditorTab, Control, Point>? ContextMenuRequested;
    public event EventHandler? HideRequested;

    public DocumentSelector()
    {
        Font = SystemFonts.MessageBoxFont;

        _filter = new TextBox { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Filter documents" };
        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = (int)(Font.GetHeight() * 1.7),
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            HorizontalScrollbar = false
        };
        _count = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
        _tips = new ToolTip();
        _all = [];
        _hoverIndex = -1;

        var hide = new Button { Text = "✕", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat, TabStop = false };
        hide.FlatAppearance.BorderSize = 0;
        hide.Click += (_, _) => HideRequested?.Invoke(this, EventArgs.Empty);
        _tips.SetToolTip(hide, "Hide the document selector (Ctrl+Shift+D)");

        var header = new Panel { Dock = DockStyle.Top, Height = 26 };
        header.Controls.Add(_count);
        header.Controls.Add(hide);

        var search = new Panel { Dock = DockStyle.Top, Height = _filter.PreferredHeight + 6, Padding = new Padding(4, 0, 4, 6) };
        search.Controls.Add(_filter);

        // Docking goes from the last added control, so header sits topmost, search below it, and
        // the list fills what remains.
        Controls.Add(_list);
        Controls.Add(search);
        Controls.Add(header);

        // Every edit of the filter text refilters the list.
        _filter.TextChanged += (_, _) => Rebuild();
        _filter.KeyDown += FilterKeyDown;
        _list.DrawItem += DrawItem;
        _list.SelectedIndexChanged += (_, _) => ActivateSelected();
        _list.MouseDown += ListMouseDown;
        _list.MouseMove += (_, e) =>
        {
            var i = _list.IndexFromPoint(e.Location);
            // The tooltip is reset only when the pointer crosses into another row, not on every
            // move.
            if (i != _hoverIndex)
            {
                _hoverIndex = i;
                _tips.SetToolTip(_list, i >= 0 ? Tooltip((EditorTab)_list.Items[i]!) : "");
                _list.Invalidate();
            }
        };
        _list.MouseLeave += (_, _) => { _hoverIndex = -1; _list.Invalidate(); };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete && _list.SelectedItem is EditorTab t)
            {
                CloseDocumentRequested?.Invoke(t);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && _list.SelectedItem is EditorTab u)
            {
                DocumentActivated?.Invoke(u);
                // After the event, Enter moves keyboard focus into that document's editor.
                u.Editor.Focus();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Shows the path, or the display name when there is none, an unsaved note on its own line if
    /// modified, then the encoding name and line ending.
    /// </summary>
    private static string Tooltip(EditorTab t) =>
        (t.FilePath ?? t.DisplayName) + (t.IsModified ? "\n(unsaved changes)" : "") +
        $"\n{t.Encoding.Name}, {t.LineEnding}";

    public void SetDocuments(IEnumerable<EditorTab> tabs, EditorTab? current)
    {
        // Copies the tabs into a new list, so later changes to the caller's collection are not
        // seen until the next call.
        _all = [.. tabs];
        _current = current;
        Rebuild();
    }

    public void SetCurrent(EditorTab? current)
    {
        _current = current;
        _updating = true;
        // If the current document is hidden by the filter, the list ends up with no selection.
        _list.SelectedItem = current != null && _list.Items.Contains(current) ? current : null;
        _updating = false;
        _list.Invalidate();
    }

    public void RefreshItems()
    {
        // Repaints and recounts without refiltering, so added, removed or renamed documents need
        // SetDocuments.
        _list.Invalidate();
        UpdateCount();
    }

    public void FocusFilter()
    {
        _filter.Focus();
        _filter.SelectAll();
    }

    private void Rebuild()
    {
        var filter = _filter.Text.Trim();
        // An empty filter reuses _all itself; otherwise the match is a case-insensitive,
        // culture-aware substring test, so "src" matches any path containing "SRC".
        var shown = filter.Length == 0
            ? _all
            : _all.Where(t => (t.FilePath ?? t.DisplayName).Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();

        _updating = true;
        // Keeps the scroll position across the clear; it is restored only if still in range, e.g.
        // a top of 12 with 5 rows left is dropped.
        var top = _list.TopIndex;
        _list.BeginUpdate();
        _list.Items.Clear();
        // The rows now hold other documents, so the next move over any row renews the tooltip.
        _hoverIndex = -1;
        foreach (var t in shown)
        {
            _list.Items.Add(t);
        }
        if (_current != null && _list.Items.Contains(_current))
        {
            _list.SelectedItem = _current;
        }
        if (top < _list.Items.Count)
        {
            _list.TopIndex = top;
        }
        _list.EndUpdate();
        // Cleared only after all selection changes above, so none of them raise DocumentActivated.
        _updating = false;
        UpdateCount();
    }

    private void UpdateCount()
    {
        var modified = _all.Count(t => t.IsModified);
        _count.Text = $"Documents ({_all.Count})" + (modified > 0 ? $"  • {modified} unsaved" : "");
    }

    private void ActivateSelected()
    {
        // Skips code-driven changes, an empty selection and reselection of the current document,
        // so clicking the current row raises nothing.
        if (_updating || _list.SelectedItem is not EditorTab t || t == _current)
        {
            return;
        }
        // _current is set before the event so a repeat SelectedIndexChanged for the same row is
        // ignored.
        _current = t;
        DocumentActivated?.Invoke(t);
    }

    private void FilterKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter when _list.Items.Count > 0:
                // Enter opens the selected row, or the first shown row when none is selected;
                // SuppressKeyPress keeps the key out of the text box.
                var first = (EditorTab)(_list.SelectedItem ?? _list.Items[0]!);
                DocumentActivated?.Invoke(first);
                first.Editor.Focus();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Escape:
                // Clearing the text triggers Rebuild, so every document is listed again before
                // focus returns to the current editor.
                _filter.Clear();
                _current?.Editor.Focus();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Down when _list.Items.Count > 0:
                _list.Focus();
                // From no selection (-1) this selects row 0, and it stops at the last row.
                _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1);
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    private void ListMouseDown(object? sender, MouseEventArgs e)
    {
        var i = _list.IndexFromPoint(e.Location);
        if (i < 0)
        {
            return;
        }

        var tab = (EditorTab)_list.Items[i]!;
        if (e.Button == MouseButtons.Middle)
        {
            // Middle click closes the row's document without selecting it.
            CloseDocumentRequested?.Invoke(tab);
        }
        else if (e.Button == MouseButtons.Right)
        {
            // Setting the selection raises SelectedIndexChanged with _updating false, so
            // right-clicking another row also activates it before the menu request.
            _list.SelectedIndex = i;
            ContextMenuRequested?.Invoke(tab, _list, e.Location);
        }
    }

    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        // Guards against an index outside the list, such as -1 while the list is empty.
        if (e.Index < 0 || e.Index >= _list.Items.Count)
        {
            return;
        }

        var tab = (EditorTab)_list.Items[e.Index]!;
        var g = e.Graphics;
        var r = e.Bounds;
        var selected = tab == _current;
        var hot = e.Index == _hoverIndex;

        using (var fill = new SolidBrush(selected
            ? Color.FromArgb(204, 228, 247)
            : hot ? Color.FromArgb(229, 241, 251) : SystemColors.Window))
        {
            g.FillRectangle(fill, r);
        }
        if (selected)
        {
            using var accent = new SolidBrush(Color.FromArgb(0, 120, 212));
            g.FillRectangle(accent, r.Left, r.Top, 3, r.Height);
        }

        // The text leaves 10 px on the left for the accent bar and 20 px on the right for the
        // unsaved dot.
        var text = new Rectangle(r.Left + 10, r.Top, r.Width - 30, r.Height);
        using var font = new Font(Font, tab.IsModified ? FontStyle.Bold : FontStyle.Regular);
        var color = tab.Editor.ReadOnly ? SystemColors.GrayText : SystemColors.ControlText;
        TextRenderer.DrawText(g, tab.DisplayName, font, text, color,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (tab.IsModified)
        {
            // An 8 px dot 18 px in from the right, centred vertically: a 27 px row puts its top 9
            // px down.
            var dot = new Rectangle(r.Right - 18, r.Top + (r.Height - 8) / 2, 8, 8);
            using var brush = new SolidBrush(Color.FromArgb(245, 158, 11));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, dot);
        }
    }
}
