/*
 * Docked find/replace bar that acts on whichever editor tab the supplied delegate returns at each
 * call. Typing calls Incremental, which searches from _anchor; FindNext steps through matches and
 * moves _anchor to the new selection, so later typing starts from there. Each search or replace
 * ends in UpdateStatus, which re-highlights through Search.HighlightAll and sets the count text
 * and the find box colour. Toggle changes are saved into AppSettings at once, and Remember adds
 * the find and replace texts to history whenever a search or replace runs. Keys are handled both
 * in the combo boxes' KeyDown handlers and in ProcessCmdKey.
 */
using System.Text.RegularExpressions;

namespace BriviNix;

/// <summary>
/// The find/replace bar docked at the bottom of the window, like Notepad++/VS/JetBrains.  Typing
/// runs an incremental search from where the caret was; Enter/Shift+Enter steps through matches; all
/// hits are highlighted in the editor with a count.  Search controls are handled here rather than
/// as menu accelerators so Enter works inside the combo boxes.
/// </summary>
public sealed class FindBar : UserControl
{
    readonly ComboBox _find = new() { Width = 280, DropDownStyle = ComboBoxStyle.DropDown };
    readonly ComboBox _replace = new() { Width = 280, DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// Its visibility decides whether Remember records replace history and whether Tab moves to the
    /// replace box.
    /// </summary>
    readonly FlowLayoutPanel _replaceRow;
    /// <summary>
    /// The tooltip text is kept in Tag and applied in OnHandleCreated.
    /// </summary>
    readonly CheckBox _matchCase = Toggle("Aa", "Match case (Alt+C)");
    readonly CheckBox _wholeWord = Toggle("W", "Whole word (Alt+W)");
    readonly CheckBox _regex = Toggle(".*", "Regular expression (Alt+R)");
    readonly CheckBox _inSelection = new() { Text = "In selection", AutoSize = true, Margin = new Padding(8, 6, 3, 3) };
    readonly Label _status = new() { AutoSize = true, Margin = new Padding(8, 7, 3, 3), MinimumSize = new Size(110, 0) };
    readonly ToolTip _tips = new();
    readonly AppSettings _settings;
    readonly Func<EditorTab?> _current;
    /// <summary>
    /// Caret offset that incremental search starts from; set when the bar opens and after each
    /// FindNext, so adding characters re-searches from the same point rather than from the last
    /// match.
    /// </summary>
    int _anchor;     // where incremental search started this visit
    /// <summary>
    /// Captured before any tint so UpdateStatus can undo the pink error colour.
    /// </summary>
    Color _normalBack;

    public event EventHandler? Closed;

    public bool ReplaceVisible => _replaceRow.Visible;

    public FindBar(AppSettings settings, Func<EditorTab?> current)
    {
        _settings = settings;
        _current = current;
        Dock = DockStyle.Bottom;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(4, 2, 4, 2);
        Font = SystemFonts.MessageBoxFont;

        // The toggles are set from settings before their CheckedChanged handlers are attached
        // below, so this does not call OptionsChanged.
        _matchCase.Checked = settings.FindMatchCase;
        _wholeWord.Checked = settings.FindWholeWord;
        _regex.Checked = settings.FindRegex;
        _find.Items.AddRange(settings.FindHistory.ToArray());
        _replace.Items.AddRange(settings.ReplaceHistory.ToArray());

        var findRow = Row();
        findRow.Controls.Add(Caption("Find:"));
        findRow.Controls.Add(_find);
        findRow.Controls.Add(Button("↑", "Previous match (Shift+F3 / Shift+Enter)", (_, _) => FindNext(false)));
        findRow.Controls.Add(Button("↓", "Next match (F3 / Enter)", (_, _) => FindNext(true)));
        findRow.Controls.Add(_matchCase);
        findRow.Controls.Add(_wholeWord);
        findRow.Controls.Add(_regex);
        findRow.Controls.Add(Button("Select all", "Select every match for multi-cursor editing (Alt+Enter)",
            (_, _) => SelectAllMatches(), 80));
        findRow.Controls.Add(_status);

        _replaceRow = Row();
        _replaceRow.Controls.Add(Caption("Replace:"));
        _replaceRow.Controls.Add(_replace);
        _replaceRow.Controls.Add(Button("Replace", "Replace this match and find the next one", (_, _) => ReplaceOne(), 70));
        _replaceRow.Controls.Add(Button("Replace all", "Replace every match (Ctrl+Alt+Enter)", (_, _) => ReplaceAll(), 80));
        _replaceRow.Controls.Add(_inSelection);

        // TabStop is off, keeping the close button out of keyboard tab order.
        var close = new Button { Text = "✕", FlatStyle = FlatStyle.Flat, Width = 26, Height = 24, Dock = DockStyle.Right, TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => Close();
        _tips.SetToolTip(close, "Close (Esc)");

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        layout.Controls.Add(findRow, 0, 0);
        layout.Controls.Add(_replaceRow, 0, 1);
        Controls.Add(layout);
        Controls.Add(close);

        _normalBack = _find.BackColor;
        // Every edit of the find text reruns the incremental search.
        _find.TextChanged += (_, _) => Incremental();
        _matchCase.CheckedChanged += (_, _) => OptionsChanged();
        _wholeWord.CheckedChanged += (_, _) => OptionsChanged();
        _regex.CheckedChanged += (_, _) => OptionsChanged();
        _find.KeyDown += FindKeyDown;
        _replace.KeyDown += ReplaceKeyDown;
    }

    static FlowLayoutPanel Row() => new()
    {
        AutoSize = true, WrapContents = false, Dock = DockStyle.Fill,
        Margin = Padding.Empty, AutoSizeMode = AutoSizeMode.GrowAndShrink
    };

    static Label Caption(string text) => new()
    {
        Text = text, AutoSize = false, Width = 64, TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        Height = 26, Margin = new Padding(0, 1, 3, 0)
    };

    static CheckBox Toggle(string text, string tip) => new()
    {
        Text = text, Appearance = Appearance.Button, Width = 34, Height = 26,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Standard,
        Margin = new Padding(2, 1, 0, 0), Tag = tip
    };

    /// <summary>
    /// An instance method, unlike the other builders, because it registers the tooltip on this
    /// bar's _tips.
    /// </summary>
    Button Button(string text, string tip, EventHandler click, int width = 30)
    {
        var b = new Button { Text = text, Width = width, Height = 26, Margin = new Padding(2, 1, 0, 0) };
        b.Click += click;
        _tips.SetToolTip(b, tip);
        return b;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Tooltips for the three toggles are registered here from their Tag values.
        foreach (var t in new[] { _matchCase, _wholeWord, _regex })
            _tips.SetToolTip(t, (string)t.Tag!);
    }

    /// <summary>
    /// A new snapshot of the box text and toggles on each read.
    /// </summary>
    public SearchOptions Options => new(_find.Text, _matchCase.Checked, _wholeWord.Checked, _regex.Checked);
    public bool HasSearch => _find.Text.Length > 0;

    /// <summary>Show the bar (focusing the find box) — with or without the replace row.</summary>
    public void ShowFind(bool withReplace)
    {
        var tab = _current();
        _replaceRow.Visible = withReplace;
        Visible = true;
        if (tab is not null)
        {
            var sel = tab.Editor.SelectedText;
            var multiline = sel.Contains('\n');
            // In selection is pre-checked only when replacing over a selection that spans lines.
            _inSelection.Checked = withReplace && multiline;   // selection search is the common case for Replace
            _anchor = tab.Editor.SelectionStart;
            // _anchor is set first, so the TextChanged fired by seeding a single-line selection
            // (under 300 characters) searches from that selection's start and finds it again.
            if (sel.Length > 0 && !multiline && sel.Length < 300) _find.Text = sel;
        }
        _find.Focus();
        // Selecting the box text lets typing replace it outright.
        _find.SelectAll();
        // Updates highlights and count even when the find text did not change.
        RefreshHighlights();
    }

    public void Close()
    {
        Visible = false;
        var tab = _current();
        if (tab is not null)
        {
            // Passing null options clears all match highlights.
            Search.HighlightAll(tab.Editor, null);
            tab.Editor.Focus();
        }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void FindNext(bool forward)
    {
        var tab = _current();
        if (tab is null) return;
        // With an empty box, F3 or a step button opens the bar instead of searching.
        if (!HasSearch) { ShowFind(withReplace: false); return; }
        if (!CheckRegex()) return;
        Remember();
        var found = Search.FindNext(tab.Editor, Options, forward, out var wrapped);
        _anchor = tab.Editor.SelectionStart;
        UpdateStatus(tab, found, wrapped);
    }

    /// <summary>Refresh match highlighting/count (called after the editor changes under the bar).</summary>
    public void RefreshHighlights()
    {
        var tab = _current();
        if (tab is null || !Visible) return;
        // An invalid regex only clears the highlights; the status text is left as it was.
        if (_regex.Checked && !Search.IsValidRegex(_find.Text)) { Search.HighlightAll(tab.Editor, null); return; }
        UpdateStatus(tab, found: true, wrapped: false);
    }

    void Incremental()
    {
        var tab = _current();
        if (tab is null) return;
        if (!CheckRegex()) return;
        var found = Search.FindFrom(tab.Editor, Options, _anchor);
        // With no match, the selection collapses back to the anchor, so the caret returns to where
        // the search began.
        if (!found && _find.Text.Length > 0) tab.Editor.SetSelection(_anchor, _anchor);
        UpdateStatus(tab, found || _find.Text.Length == 0, wrapped: false);
    }

    void OptionsChanged()
    {
        // The toggles are written to settings immediately, not only when a search runs.
        _settings.FindMatchCase = _matchCase.Checked;
        _settings.FindWholeWord = _wholeWord.Checked;
        _settings.FindRegex = _regex.Checked;
        Incremental();
        _find.Focus();
    }

    bool CheckRegex()
    {
        // Validation applies only in regex mode with non-empty text; the box turns pink and
        // callers stop before Search is called.
        if (_regex.Checked && _find.Text.Length > 0 && !Search.IsValidRegex(_find.Text))
        {
            _find.BackColor = Color.FromArgb(255, 224, 224);
            _status.Text = "Invalid regular expression";
            return false;
        }
        return true;
    }

    void UpdateStatus(EditorTab tab, bool found, bool wrapped)
    {
        // When current is zero only the total is shown, e.g. "12 matches"; otherwise e.g. "3 of 12
        // (wrapped)".
        var (total, current) = Search.HighlightAll(tab.Editor, HasSearch ? Options : null);
        // Pink when there is search text but nothing matches.
        _find.BackColor = HasSearch && total == 0 ? Color.FromArgb(255, 224, 224) : _normalBack;
        if (!HasSearch) { _status.Text = ""; return; }
        if (total == 0) { _status.Text = "No results"; return; }
        _status.Text = current > 0
            ? $"{current:N0} of {total:N0}{(wrapped ? "  (wrapped)" : "")}"
            : $"{total:N0} match{(total == 1 ? "" : "es")}";
    }

    void ReplaceOne()
    {
        var tab = _current();
        if (tab is null || !HasSearch || !CheckRegex()) return;
        if (tab.Editor.ReadOnly) return;
        Remember();
        Search.ReplaceCurrent(tab.Editor, Options, _replace.Text);
        UpdateStatus(tab, true, false);
    }

    void ReplaceAll()
    {
        var tab = _current();
        if (tab is null || !HasSearch || !CheckRegex()) return;
        if (tab.Editor.ReadOnly) return;
        Remember();
        // Replacement is limited to the selection only when the box is checked and the selection
        // is non-empty.
        var inSel = _inSelection.Checked && tab.Editor.SelectionEnd > tab.Editor.SelectionStart;
        var n = Search.ReplaceAll(tab.Editor, Options, _replace.Text, inSel);
        UpdateStatus(tab, true, false);
        // Overwrites the count that UpdateStatus just wrote with the number replaced.
        _status.Text = n == 0 ? "No results" : $"Replaced {n:N0}";
    }

    void SelectAllMatches()
    {
        var tab = _current();
        if (tab is null || !HasSearch || !CheckRegex()) return;
        var text = _find.Text;
        // The raw text is passed to SearchInTarget, so case, whole-word and regex behaviour come
        // only through these flags.
        tab.Editor.SearchFlags = Options.Flags;
        int pos = 0, n = 0;
        int end = tab.Editor.TextLength;
        while (pos < end)
        {
            // Each pass limits the target to the rest of the document, and a hit moves TargetStart
            // and TargetEnd onto the match.
            tab.Editor.TargetStart = pos;
            tab.Editor.TargetEnd = end;
            if (tab.Editor.SearchInTarget(text) < 0) break;
            int s = tab.Editor.TargetStart, e = tab.Editor.TargetEnd;
            // The first match replaces the current selection and later ones are added, with the
            // caret at the match end.
            if (n == 0) tab.Editor.SetSelection(e, s);
            else tab.Editor.AddSelection(e, s);
            n++;
            // An empty match (e equal to s) advances one position so the loop cannot stall, e.g. a
            // zero-length hit at 10 resumes at 11.
            pos = e > s ? e : e + 1;
        }
        // Close hides the bar and focuses the editor with all the new selections.
        if (n > 0) { Close(); _status.Text = $"{n:N0} selected"; }
    }

    void Remember()
    {
        AppSettings.AddHistory(_settings.FindHistory, _find.Text);
        RefillHistory(_find, _settings.FindHistory);
        if (_replaceRow.Visible && _replace.Text.Length > 0)
        {
            AppSettings.AddHistory(_settings.ReplaceHistory, _replace.Text);
            RefillHistory(_replace, _settings.ReplaceHistory);
        }
    }

    static void RefillHistory(ComboBox box, System.Collections.Generic.List<string> items)
    {
        // Skipped when the combo already starts with the newest history entry, e.g. when the same
        // search is repeated; otherwise the text and selection are saved and restored around the
        // rebuild.
        if (box.Items.Count > 0 && Equals(box.Items[0], items.FirstOrDefault())) return;
        var text = box.Text;
        int s = box.SelectionStart, l = box.SelectionLength;
        box.BeginUpdate();
        box.Items.Clear();
        box.Items.AddRange(items.ToArray());
        box.EndUpdate();
        box.Text = text;
        box.SelectionStart = s;
        box.SelectionLength = l;
    }

    void FindKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key press keeps Enter from reaching the combo box. Ctrl+Alt+Enter
            // replaces all, Alt+Enter selects all matches, Shift+Enter goes back and plain Enter
            // goes forward.
            e.SuppressKeyPress = true;
            if (e.Control && e.Alt) ReplaceAll();
            else if (e.Alt) SelectAllMatches();
            else FindNext(forward: !e.Shift);
        }
    }

    void ReplaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            // In the replace box, plain Enter replaces the current match.
            if (e.Control && e.Alt) ReplaceAll();
            else ReplaceOne();
        }
    }

    /// <summary>
    /// Runs before the focused child handles the key, so these shortcuts work inside the combo
    /// boxes; flipping a toggle fires CheckedChanged, which saves it and re-searches.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Alt | Keys.C:
                _matchCase.Checked = !_matchCase.Checked;
                return true;
            case Keys.Alt | Keys.W:
                _wholeWord.Checked = !_wholeWord.Checked;
                return true;
            case Keys.Alt | Keys.R:
                _regex.Checked = !_regex.Checked;
                return true;
            case Keys.Control | Keys.Alt | Keys.Enter:
                ReplaceAll();
                return true;
            // Tab jumps to the replace box only while that row is visible; otherwise normal tab
            // handling applies.
            case Keys.Tab when _find.Focused && _replaceRow.Visible:
                _replace.Focus();
                return true;
            case Keys.Shift | Keys.Tab when _replace.Focused:
                _find.Focus();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
