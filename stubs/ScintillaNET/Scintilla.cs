// Stand-in for Scintilla5.NET's Scintilla control. The real one wraps Scintilla's native Windows
// DLLs, which Mono cannot load, so this one is a multi-line TextBox (which Mono shows, scrolls and
// types into) with Scintilla's document model computed for real on top: positions are character
// indexes into Text, and undo, markers, search and key handling are this class's own.
using System.Text.RegularExpressions;

namespace ScintillaNET;

public class Scintilla : TextBox
{
    public const int InvalidPosition = -1;

    /// <summary>One text change: at Pos, Old was replaced by New.</summary>
    private sealed class Change(int pos, string old, string @new)
    {
        public int Pos { get; } = pos;
        public string Old { get; } = old;
        public string New { get; } = @new;
    }

    private string _text = "";
    private readonly LineCollection _lines;
    // Each undo step is the list of changes it made, in order.
    private readonly List<List<Change>> _undo = new(), _redo = new();
    private int _groupDepth;
    private bool _groupStarted;
    private bool _restoring;
    private bool _typing;
    private bool _coalesce;
    private bool _hasLoneCr;
    // Where the last typed insertion ended and where the last backspace deleted from; typing
    // continuing there joins the same undo step, as Scintilla does. -1 once anything else happens.
    private int _typedEnd = -1, _backspaceAt = -1;
    private string _savedText = "";
    private bool _modified;
    // The TextBox cannot put its caret before the anchor, so the pair set last is remembered.
    private int _caret, _anchor;
    private bool _userMoved;
    // What Mono reported after this class last selected, to tell a user's move from Mono's own
    // miscount of a selection spanning line ends.
    private int _monoStart, _monoLength;
    private int _holdUpdates;
    private UpdateChange _pendingUpdate;
    private readonly HashSet<Keys> _clearedKeys = new();
    private Match? _lastMatch;
    private Regex? _regex;
    private int _zoom;

    public Scintilla()
    {
        _lines = new LineCollection(this);
        Multiline = true;
        AcceptsTab = true;
        AcceptsReturn = true;
        ScrollBars = ScrollBars.Both;
        WordWrap = false;
        HideSelection = false;
        MaxLength = int.MaxValue;
    }

    internal string Current => _text;

    // ------------------------------------------------------------------ plain stand-ins

    public new BorderStyle BorderStyle
    {
        get => (BorderStyle)base.BorderStyle;
        set => base.BorderStyle = (System.Windows.Forms.BorderStyle)value;
    }
    public Technology Technology { get; set; }
    public FontQuality FontQuality { get; set; }
    public bool MultipleSelection { get; set; }
    public bool AdditionalSelectionTyping { get; set; }
    public MultiPaste MultiPaste { get; set; }
    public VirtualSpace VirtualSpaceOptions { get; set; }
    public bool MouseSelectionRectangularSwitch { get; set; }
    public bool ScrollWidthTracking { get; set; }
    public int ScrollWidth { get; set; }
    public bool EndAtLastLine { get; set; }
    public WrapVisualFlags WrapVisualFlags { get; set; }
    public bool BackspaceUnindents { get; set; }
    public bool TabIndents { get; set; }
    public bool PasteConvertEndings { get; set; }
    public IdleStyling IdleStyling { get; set; }
    public AutomaticFold AutomaticFold { get; set; }
    public ChangeHistory ChangeHistory { get; set; }
    public string LexerName { get; set; } = "";
    public WhitespaceMode ViewWhitespace { get; set; }
    public bool ViewEol { get; set; }
    public EdgeMode EdgeMode { get; set; }
    public int EdgeColumn { get; set; }
    public Color EdgeColor { get; set; }
    public Color CaretForeColor { get; set; }
    public Color CaretLineBackColor { get; set; }
    public Color SelectionBackColor { get; set; }
    public Color SelectionInactiveBackColor { get; set; }
    public Color SelectionAdditionalBackColor { get; set; }
    public Color WhitespaceTextColor { get; set; }
    public int IndicatorCurrent { get; set; }
    public HolderCollection<Margin> Margins { get; } = new();
    public HolderCollection<Marker> Markers { get; } = new();
    public HolderCollection<Indicator> Indicators { get; } = new();

    // Scintilla's own editing menu, through this class's commands: Mono's TextBox menu would act on
    // Mono's undo history and clipboard handling instead.
    public void UsePopup(bool enablePopup) => ContextMenu = enablePopup ? new ContextMenu(new[]
    {
        new MenuItem("Undo", (_, _) => Undo()), new MenuItem("Redo", (_, _) => Redo()), new MenuItem("-"),
        new MenuItem("Cut", (_, _) => Cut()), new MenuItem("Copy", (_, _) => Copy()),
        new MenuItem("Paste", (_, _) => Paste()), new MenuItem("Delete", (_, _) => Clear()), new MenuItem("-"),
        new MenuItem("Select All", (_, _) => SelectAll()),
    }) : null;
    public void IndicatorFillRange(int position, int length) { }
    public void IndicatorClearRange(int position, int length) { }
    public void SetKeywords(int set, string keywords) { }
    public void SetProperty(string name, string value) { }
    public void Colorize(int startPosition, int endPosition) { }
    public void FoldAll(FoldAction action) { }
    public void BraceHighlight(int position1, int position2) { }
    public void BraceBadLight(int position) { }
    public void SetFoldMarginColor(bool use, Color color) { }
    public void SetFoldMarginHighlightColor(bool use, Color color) { }

    // No margin is drawn, so nobody can click one.
    public event EventHandler<MarginClickEventArgs>? MarginClick { add { } remove { } }

    // ------------------------------------------------------------------ events

    public event EventHandler<CharAddedEventArgs>? CharAdded;
    public event EventHandler<UpdateUIEventArgs>? UpdateUI;
    public event EventHandler? ZoomChanged;
    public event EventHandler? SavePointLeft;
    public event EventHandler? SavePointReached;

    private void RaiseUpdateUI(UpdateChange change)
    {
        _pendingUpdate |= change;
        if (_holdUpdates > 0 || _groupDepth > 0 || _pendingUpdate == 0) return;
        var c = _pendingUpdate;
        _pendingUpdate = 0;
        // Real Scintilla raises UpdateUI later, when it paints, so a handler's searches never
        // disturb a caller's search loop; here it is raised at once, so the search state is put
        // back afterwards.
        int ts = TargetStart, te = TargetEnd;
        var flags = SearchFlags;
        var match = _lastMatch;
        UpdateUI?.Invoke(this, new UpdateUIEventArgs(c));
        TargetStart = ts; TargetEnd = te; SearchFlags = flags; _lastMatch = match;
    }

    private void Release()
    {
        _holdUpdates--;
        RaiseUpdateUI(0);
    }

    // ------------------------------------------------------------------ text and changes

    public override string Text
    {
        get => base.Text;
        set
        {
            if (ReadOnly) return;
            base.Text = value ?? "";
            SetSel(0, 0);
        }
    }

    public new int TextLength => _text.Length;

    public new LineCollection Lines => _lines;

    protected override void OnTextChanged(EventArgs e)
    {
        // Every change arrives here: this class's edits, and the TextBox's own (Delete, paste).
        string now = base.Text;
        if (_lines != null && now != _text) Changed(now);
        base.OnTextChanged(e);
    }

    private void Changed(string now)
    {
        string old = _text;
        int min = Math.Min(old.Length, now.Length), p = 0, s = 0;
        while (p < min && old[p] == now[p]) p++;
        while (s < min - p && old[old.Length - 1 - s] == now[now.Length - 1 - s]) s++;
        var change = new Change(p, old.Substring(p, old.Length - s - p), now.Substring(p, now.Length - s - p));

        if (!_restoring)
        {
            bool newStep = !_coalesce && !(_groupDepth > 0 && _groupStarted) || _undo.Count == 0;
            if (newStep) _undo.Add(new List<Change>());
            var step = _undo[_undo.Count - 1];
            var last = step.Count > 0 ? step[step.Count - 1] : null;
            // Typing and backspacing in a row are kept as one change, so undo replays one edit.
            if (_coalesce && last != null && change.Old.Length == 0 && last.Pos + last.New.Length == change.Pos)
                step[step.Count - 1] = new Change(last.Pos, last.Old, last.New + change.New);
            else if (_coalesce && last != null && change.New.Length == 0 && last.New.Length == 0 && change.Pos + change.Old.Length == last.Pos)
                step[step.Count - 1] = new Change(change.Pos, change.Old + last.Old, "");
            else
                step.Add(change);
            _groupStarted = _groupDepth > 0;
            _redo.Clear();
        }
        if (!_typing) _typedEnd = _backspaceAt = -1;
        _text = now;
        _hasLoneCr = HasLoneCr(now, 0, now.Length);
        _caret = Math.Min(_caret, now.Length);
        _anchor = Math.Min(_anchor, now.Length);
        _lines.Changed(old, p);
        Selections.Count = 1;
        CheckSavePoint();
        RaiseUpdateUI(UpdateChange.Content);
    }

    /// <summary>
    /// The one edit path: replaces a range, keeping the caret and anchor on their characters
    /// (or putting both at <paramref name="caret"/> when it is given).
    /// </summary>
    internal void ReplaceRange(int start, int length, string text, int caret = -1, int anchor = -1)
    {
        if (ReadOnly) return;
        start = Clamp(start, 0, _text.Length);
        length = Clamp(length, 0, _text.Length - start);
        int delta = text.Length - length;
        int Map(int q) => q <= start ? q : q >= start + length ? q + delta : start;
        if (caret < 0)
        {
            caret = Map(CurrentPosition);
            anchor = Map(AnchorPosition);
        }
        else if (anchor < 0)
        {
            anchor = caret;
        }
        // Mono's TextBox maps indexes wrongly once a CR stands alone as a line end; then (and for
        // an edit that would make one) the whole text is set, slow on big files, keeping the
        // scroll position.
        bool direct = !_hasLoneCr && !(start > 0 && _text[start - 1] == '\r') && !HasLoneCr(text, 0, text.Length)
            && !(start + length < _text.Length && _text[start + length] == '\n' && start + length > 0 && _text[start + length - 1] == '\r');
        int firstLine = direct ? 0 : FirstVisibleLine;
        _holdUpdates++;
        try
        {
            if (direct)
            {
                base.Select(start, 0);
                base.Select(start, length);
                base.SelectedText = text;
            }
            else
            {
                base.Text = _text.Substring(0, start) + text + _text.Substring(start + length);
            }
            SetSel(caret, anchor);
            if (!direct) FirstVisibleLine = firstLine;
        }
        finally { Release(); }
    }

    // A CR in [from, to) not followed by an LF inside the range.
    private static bool HasLoneCr(string s, int from, int to)
    {
        for (int i = from; i < to; i++)
            if (s[i] == '\r' && (i + 1 >= to || s[i + 1] != '\n')) return true;
        return false;
    }

    public void InsertText(int position, string text) =>
        ReplaceRange(position < 0 ? CurrentPosition : position, 0, text);

    public new void AppendText(string text) => ReplaceRange(_text.Length, 0, text);

    public void ReplaceSelection(string text)
    {
        int start = SelectionStart;
        ReplaceRange(start, SelectionEnd - start, text, start + text.Length);
    }

    public string GetTextRange(int position, int length)
    {
        position = Clamp(position, 0, _text.Length);
        return _text.Substring(position, Clamp(length, 0, _text.Length - position));
    }

    public int GetCharAt(int position) => position >= 0 && position < _text.Length ? _text[position] : 0;

    /// <summary>Deletes the selection, or the character after the caret, like the Delete key.</summary>
    public new void Clear()
    {
        int start = SelectionStart, end = SelectionEnd;
        if (start == end && end < _text.Length)
            end += _text[end] == '\r' && end + 1 < _text.Length && _text[end + 1] == '\n' ? 2 : 1;
        ReplaceRange(start, end - start, "", start);
    }

    // Mono's own cut and paste go wrong across line ends, so the clipboard is used directly.
    public new void Copy()
    {
        if (SelectionEnd > SelectionStart) Clipboard.SetText(SelectedText);
    }

    public new void Cut()
    {
        if (ReadOnly) return;
        Copy();
        ReplaceSelection("");
    }

    public new void Paste()
    {
        if (Clipboard.ContainsText()) ReplaceSelection(Clipboard.GetText());
    }

    // ------------------------------------------------------------------ undo and save point

    public new void Undo() => Replay(_undo, _redo, backward: true);

    public void Redo() => Replay(_redo, _undo, backward: false);

    private void Replay(List<List<Change>> from, List<List<Change>> to, bool backward)
    {
        if (ReadOnly || from.Count == 0) return;
        var step = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        _restoring = true;
        _holdUpdates++;
        try
        {
            for (int i = 0; i < step.Count; i++)
            {
                var c = step[backward ? step.Count - 1 - i : i];
                string remove = backward ? c.New : c.Old, insert = backward ? c.Old : c.New;
                ReplaceRange(c.Pos, remove.Length, insert, c.Pos + insert.Length);
            }
        }
        finally
        {
            _restoring = false;
            Release();
        }
        to.Add(step);
        ScrollToCaret();
    }

    public void BeginUndoAction()
    {
        if (_groupDepth++ == 0) _groupStarted = false;
    }

    public void EndUndoAction()
    {
        if (_groupDepth == 0) return;
        _groupDepth--;
        RaiseUpdateUI(0);
    }

    public void EmptyUndoBuffer()
    {
        _undo.Clear();
        _redo.Clear();
        _typedEnd = _backspaceAt = -1;
    }

    public void SetSavePoint()
    {
        // Typing after a save starts a new undo step, so undo can stop at the save point.
        _typedEnd = _backspaceAt = -1;
        _savedText = _text;
        CheckSavePoint();
    }

    public new bool Modified => _modified;

    private void CheckSavePoint()
    {
        bool modified = _text != _savedText;
        if (modified == _modified) return;
        _modified = modified;
        (modified ? SavePointLeft : SavePointReached)?.Invoke(this, EventArgs.Empty);
    }

    // ------------------------------------------------------------------ caret and selection

    public SelectionCollection Selections { get; } = new();

    public new int SelectionStart => Math.Min(CurrentPosition, _anchor);

    public int SelectionEnd => Math.Max(CurrentPosition, _anchor);

    public override string SelectedText
    {
        get => _text.Substring(SelectionStart, SelectionEnd - SelectionStart);
        set => ReplaceSelection(value ?? "");
    }

    public int CurrentPosition
    {
        get { SyncSelection(); return _caret; }
    }

    private int AnchorPosition
    {
        get { SyncSelection(); return _anchor; }
    }

    /// <summary>
    /// The remembered caret and anchor are the selection, except after the user moved it with
    /// the mouse or keys: Mono's SelectionLength miscounts line ends, so its selection is read
    /// then, as its start and its selected text.
    /// </summary>
    private void SyncSelection()
    {
        if (!_userMoved) return;
        _userMoved = false;
        int s = Clamp(base.SelectionStart, 0, _text.Length);
        int e = Clamp(s + base.SelectedText.Length, s, _text.Length);
        if (s == _monoStart && e - s == _monoLength) return;
        _monoStart = s;
        _monoLength = e - s;
        if (Math.Min(_caret, _anchor) != s || Math.Max(_caret, _anchor) != e)
        {
            _anchor = s;
            _caret = e;
        }
    }

    // Mono's Select first moves the selection's end by the previous selection's length, which
    // goes wrong across line ends; an empty selection first avoids that.
    private void MonoSelect(int start, int length)
    {
        base.Select(start, 0);
        base.Select(start, length);
        _monoStart = base.SelectionStart;
        _monoLength = base.SelectedText.Length;
    }

    private void SetSel(int caret, int anchor)
    {
        caret = Clamp(caret, 0, _text.Length);
        anchor = Clamp(anchor, 0, _text.Length);
        MonoSelect(Math.Min(caret, anchor), Math.Abs(caret - anchor));
        _userMoved = false;
        _caret = caret;
        _anchor = anchor;
        RaiseUpdateUI(UpdateChange.Selection);
    }

    public void SetSelection(int caret, int anchor)
    {
        Selections.Count = 1;
        _typedEnd = _backspaceAt = -1;
        SetSel(caret, anchor);
    }

    public void AddSelection(int caret, int anchor)
    {
        Selections.Count++;
        RaiseUpdateUI(UpdateChange.Selection);
    }

    public void GotoPosition(int position)
    {
        SetSelection(position, position);
        ScrollToCaret();
    }

    public new void SelectAll() => SetSelection(_text.Length, 0);

    public int CurrentLine => LineFromPosition(CurrentPosition);

    public int LineFromPosition(int position) => _lines.FromPosition(Clamp(position, 0, _text.Length));

    public int GetColumn(int position)
    {
        position = Clamp(position, 0, _text.Length);
        int col = 0, width = Math.Max(1, TabWidth);
        for (int i = _lines.Start(LineFromPosition(position)); i < position; i++)
            col = _text[i] == '\t' ? (col / width + 1) * width : col + 1;
        return col;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    public int WordStartPosition(int position, bool onlyWordCharacters)
    {
        position = Clamp(position, 0, _text.Length);
        while (position > 0 && IsWordChar(_text[position - 1])) position--;
        return position;
    }

    public int WordEndPosition(int position, bool onlyWordCharacters)
    {
        position = Clamp(position, 0, _text.Length);
        while (position < _text.Length && IsWordChar(_text[position])) position++;
        return position;
    }

    public int BraceMatch(int position)
    {
        const string braces = "()[]{}<>";
        int kind = position >= 0 && position < _text.Length ? braces.IndexOf(_text[position]) : -1;
        if (kind < 0) return InvalidPosition;
        char self = braces[kind], mate = braces[kind ^ 1];
        int step = kind % 2 == 0 ? 1 : -1, depth = 0;
        for (int i = position; i >= 0 && i < _text.Length; i += step)
        {
            if (_text[i] == self) depth++;
            else if (_text[i] == mate && --depth == 0) return i;
        }
        return InvalidPosition;
    }

    // Mono reports positions with the scroll offset added instead of subtracted, so only its size
    // is used.
    public int FirstVisibleLine
    {
        get => Clamp((Math.Abs(GetPositionFromCharIndex(0).Y) + LineHeight / 2) / LineHeight, 0, _lines.Count - 1);
        set
        {
            // Scrolling to the end first makes the TextBox scroll back up until the line is at the top.
            ScrollBetween(_text.Length, _lines.Start(Clamp(value, 0, _lines.Count - 1)));
        }
    }

    private int LineHeight
    {
        get
        {
            int h = _lines.Count > 1 ? GetPositionFromCharIndex(_lines.Start(1)).Y - GetPositionFromCharIndex(0).Y : 0;
            return h > 0 ? h : Math.Max(1, Font.Height);
        }
    }

    public int LinesOnScreen => Math.Max(1, ClientSize.Height / LineHeight);

    public void ScrollRange(int start, int end) => ScrollBetween(end, start);

    // Brings first one position and then the other into view, the last one winning. Mono's
    // Select scrolls to the caret, so the TextBox's selection is put back only when it is in
    // view; otherwise its caret stays on the scrolled-to line while CurrentPosition keeps the
    // real one (Scintilla's caret also stays put, out of view, when it scrolls).
    private void ScrollBetween(int first, int then)
    {
        int start = SelectionStart, end = SelectionEnd;
        MonoSelect(Clamp(first, 0, _text.Length), 0);
        ScrollToCaret();
        MonoSelect(Clamp(then, 0, _text.Length), 0);
        ScrollToCaret();
        int top = FirstVisibleLine, line = LineFromPosition(end);
        if (line >= top && line < top + LinesOnScreen) MonoSelect(start, end - start);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        RaiseUpdateUI(UpdateChange.Selection);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is not (Keys.ShiftKey or Keys.ControlKey or Keys.Menu)) Selections.Count = 1;
        _userMoved = true;
        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Selections.Count = 1;
        _typedEnd = _backspaceAt = -1;
        _userMoved = true;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.None) _userMoved = true;
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _userMoved = true;
        base.OnMouseUp(e);
        RaiseUpdateUI(UpdateChange.Selection);
    }

    // ------------------------------------------------------------------ typing and keys

    public bool Overtype { get; set; }
    public int TabWidth { get; set; } = 8;
    public int IndentWidth { get; set; }
    public bool UseTabs { get; set; } = true;
    public Eol EolMode { get; set; } = Eol.CrLf;

    private string EolString => EolMode switch { Eol.Lf => "\n", Eol.Cr => "\r", _ => "\r\n" };

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled) return;
        // Every character is inserted here, so the TextBox must not insert it again.
        e.Handled = true;
        char c = e.KeyChar;
        if (ReadOnly) return;
        if (c == '\b') { Backspace(); return; }
        if (c == '\t') { TabKey(back: false); return; }
        if (c < 32 && c is not ('\r' or '\n') || c == 127) return;

        string s = c is '\r' or '\n' ? EolString : c.ToString();
        int start = SelectionStart, length = SelectionEnd - start;
        if (length == 0 && Overtype && s.Length == 1 && start < _text.Length && _text[start] is not ('\r' or '\n'))
            length = 1;
        Type(start, length, s, start == _typedEnd);
        _typedEnd = start + s.Length;
        foreach (char ch in s) CharAdded?.Invoke(this, new CharAddedEventArgs(ch));
    }

    private void Type(int start, int length, string text, bool coalesce)
    {
        _typing = true;
        _coalesce = coalesce && _groupDepth == 0;
        try
        {
            ReplaceRange(start, length, text, start + text.Length);
            ScrollToCaret();
        }
        finally { _typing = _coalesce = false; }
    }

    private void Backspace()
    {
        int start = SelectionStart, end = SelectionEnd;
        if (start == end)
        {
            if (start == 0) return;
            start -= start >= 2 && _text[start - 1] == '\n' && _text[start - 2] == '\r' ? 2 : 1;
        }
        Type(start, end - start, "", end == _backspaceAt);
        _backspaceAt = start;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!_clearedKeys.Contains(keyData))
        {
            switch (keyData)
            {
                case Keys.Control | Keys.Z: Undo(); return true;
                case Keys.Control | Keys.Y: Redo(); return true;
                case Keys.Tab: TabKey(back: false); return true;
                case Keys.Shift | Keys.Tab: TabKey(back: true); return true;
                case Keys.Insert: Overtype = !Overtype; return true;
                // Mono's own handling of these goes wrong across line ends.
                case Keys.Delete: Clear(); return true;
                case Keys.Control | Keys.A: SelectAll(); return true;
                case Keys.Control | Keys.C or Keys.Control | Keys.Insert: Copy(); return true;
                case Keys.Control | Keys.X or Keys.Shift | Keys.Delete: Cut(); return true;
                case Keys.Control | Keys.V or Keys.Shift | Keys.Insert: Paste(); return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public void ClearCmdKey(Keys keyDefinition) => _clearedKeys.Add(keyDefinition);

    private void TabKey(bool back)
    {
        if (ReadOnly) return;
        int start = SelectionStart, end = SelectionEnd;
        int a = LineFromPosition(start), b = LineFromPosition(end);
        if (a == b && !back)
        {
            int width = Math.Max(1, TabWidth);
            Type(start, end - start, UseTabs ? "\t" : new string(' ', width - GetColumn(start) % width), false);
            return;
        }
        // A selection ending at the start of a line does not take that line along.
        if (b > a && _lines.Start(b) == end) b--;
        int size = IndentWidth > 0 ? IndentWidth : Math.Max(1, TabWidth);
        BeginUndoAction();
        try
        {
            for (int i = a; i <= b; i++)
            {
                var line = _lines[i];
                int ind = line.Indentation;
                line.Indentation = back ? Math.Max(0, ind % size != 0 ? ind - ind % size : ind - size) : (ind / size + 1) * size;
            }
        }
        finally { EndUndoAction(); }
    }

    // ------------------------------------------------------------------ line commands

    public void ConvertEols(Eol eolMode)
    {
        string eol = eolMode switch { Eol.Lf => "\n", Eol.Cr => "\r", _ => "\r\n" };
        string converted = Regex.Replace(_text, "\r\n|\r|\n", eol);
        if (converted == _text) return;
        // Caret and anchor keep their line and column, as the line ends change length.
        int caretLine = CurrentLine, caretCol = CurrentPosition - _lines.Start(caretLine);
        int anchorLine = LineFromPosition(AnchorPosition), anchorCol = AnchorPosition - _lines.Start(anchorLine);
        caretCol = Math.Min(caretCol, _lines.ContentEnd(caretLine) - _lines.Start(caretLine));
        anchorCol = Math.Min(anchorCol, _lines.ContentEnd(anchorLine) - _lines.Start(anchorLine));
        _holdUpdates++;
        try
        {
            ReplaceRange(0, _text.Length, converted, 0);
            SetSel(_lines.Start(caretLine) + caretCol, _lines.Start(anchorLine) + anchorCol);
        }
        finally { Release(); }
    }

    public void ExecuteCmd(Command command)
    {
        if (ReadOnly) return;
        switch (command)
        {
            case Command.SelectionDuplicate:
                int start = SelectionStart, end = SelectionEnd;
                if (start != end)
                {
                    ReplaceRange(end, 0, _text.Substring(start, end - start));
                }
                else
                {
                    int line = CurrentLine, contentEnd = _lines.ContentEnd(line);
                    ReplaceRange(contentEnd, 0, EolString + GetTextRange(_lines.Start(line), contentEnd - _lines.Start(line)));
                }
                break;
            case Command.LineDelete:
                var current = _lines[CurrentLine];
                ReplaceRange(current.Position, current.Length, "");
                break;
            case Command.MoveSelectedLinesUp:
                MoveSelectedLines(up: true);
                break;
            case Command.MoveSelectedLinesDown:
                MoveSelectedLines(up: false);
                break;
        }
    }

    private void MoveSelectedLines(bool up)
    {
        int a = LineFromPosition(SelectionStart), b = LineFromPosition(SelectionEnd);
        if (b > a && _lines.Start(b) == SelectionEnd) b--;
        int first = up ? a - 1 : a, last = up ? b : b + 1;
        if (first < 0 || last >= _lines.Count) return;
        // The lines' texts swap places while the line ends stay where they were, so a last line
        // without a line end still has none afterwards.
        var texts = new List<string>();
        var eols = new List<string>();
        for (int i = first; i <= last; i++)
        {
            int s = _lines.Start(i), c = _lines.ContentEnd(i);
            texts.Add(_text.Substring(s, c - s));
            eols.Add(_text.Substring(c, _lines.End(i) - c));
        }
        int shift;
        if (up)
        {
            shift = -(texts[0].Length + eols[0].Length);
            texts.Add(texts[0]);
            texts.RemoveAt(0);
        }
        else
        {
            shift = texts[texts.Count - 1].Length + eols[0].Length;
            texts.Insert(0, texts[texts.Count - 1]);
            texts.RemoveAt(texts.Count - 1);
        }
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < texts.Count; i++) sb.Append(texts[i]).Append(eols[i]);
        int regionStart = _lines.Start(first);
        ReplaceRange(regionStart, _lines.End(last) - regionStart, sb.ToString(),
            CurrentPosition + shift, AnchorPosition + shift);
    }

    /// <summary>Removes the marker from every line; -1 removes every marker.</summary>
    public void MarkerDeleteAll(int marker) => _lines.DeleteAll(marker < 0 ? uint.MaxValue : 1u << marker);

    // ------------------------------------------------------------------ search

    public SearchFlags SearchFlags { get; set; }
    public int TargetStart { get; set; }
    public int TargetEnd { get; set; }

    /// <summary>
    /// Finds the first match inside the target, or the last one when TargetStart is past
    /// TargetEnd; on success the target becomes the match.
    /// </summary>
    public int SearchInTarget(string text)
    {
        bool backward = TargetStart > TargetEnd;
        int lo = Clamp(Math.Min(TargetStart, TargetEnd), 0, _text.Length);
        int hi = Clamp(Math.Max(TargetStart, TargetEnd), 0, _text.Length);
        int foundAt = -1, foundEnd = -1;
        if ((SearchFlags & SearchFlags.RegExp) != 0)
        {
            var options = RegexOptions.Multiline | ((SearchFlags & SearchFlags.MatchCase) != 0 ? 0 : RegexOptions.IgnoreCase);
            if (_regex == null || _regex.ToString() != text || _regex.Options != options) _regex = new Regex(text, options);
            for (var m = _regex.Match(_text, lo); m.Success && m.Index <= hi; m = m.NextMatch())
            {
                if (m.Index + m.Length > hi) break;
                _lastMatch = m;
                foundAt = m.Index;
                foundEnd = m.Index + m.Length;
                if (!backward) break;
            }
        }
        else if (text.Length > 0)
        {
            var comparison = (SearchFlags & SearchFlags.MatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool wholeWord = (SearchFlags & SearchFlags.WholeWord) != 0;
            for (int i = _text.IndexOf(text, lo, comparison); i >= 0 && i + text.Length <= hi; i = _text.IndexOf(text, i + 1, comparison))
            {
                if (wholeWord && !(IsWordBoundary(i) && IsWordBoundary(i + text.Length))) continue;
                foundAt = i;
                foundEnd = i + text.Length;
                if (!backward) break;
            }
        }
        if (foundAt < 0) return -1;
        TargetStart = foundAt;
        TargetEnd = foundEnd;
        return foundAt;
    }

    // Not between two word characters.
    private bool IsWordBoundary(int pos) =>
        pos <= 0 || pos >= _text.Length || !(IsWordChar(_text[pos - 1]) && IsWordChar(_text[pos]));

    public int ReplaceTarget(string text)
    {
        int start = Math.Min(TargetStart, TargetEnd);
        ReplaceRange(start, Math.Abs(TargetEnd - TargetStart), text);
        TargetStart = start;
        TargetEnd = start + text.Length;
        return text.Length;
    }

    /// <summary>Like ReplaceTarget, with \0 to \9 standing for the last regex match's groups.</summary>
    public int ReplaceTargetRe(string text)
    {
        var match = _lastMatch;
        string expanded = Regex.Replace(text, @"\\(\d)", m =>
            match == null ? "" : match.Groups[m.Groups[1].Value[0] - '0'].Value);
        return ReplaceTarget(expanded);
    }

    // ------------------------------------------------------------------ styles and zoom

    public HolderCollection<Style> Styles { get; } = new();

    public void StyleClearAll()
    {
        var def = Styles[Style.Default];
        foreach (var style in Styles.Items.Values)
            if (style != def) style.CopyFrom(def);
        ApplyDefaultStyle();
    }

    public WrapMode WrapMode
    {
        get => WordWrap ? WrapMode.Word : WrapMode.None;
        set => WordWrap = value == WrapMode.Word;
    }

    public int Zoom
    {
        get => _zoom;
        set
        {
            if (value == _zoom) return;
            _zoom = value;
            ApplyDefaultStyle();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ZoomIn() { if (_zoom < 20) Zoom = _zoom + 1; }

    public void ZoomOut() { if (_zoom > -10) Zoom = _zoom - 1; }

    public int TextWidth(int style, string text)
    {
        using var font = FontOf(Styles[style]);
        return TextRenderer.MeasureText(text, font).Width;
    }

    // The TextBox has one font and one pair of colours: the default style's.
    private void ApplyDefaultStyle()
    {
        var def = Styles[Style.Default];
        Font = FontOf(def);
        // Mono shrinks a TextBox to one line's height on a font change; the parent's layout
        // gives it back its docked size.
        Parent?.PerformLayout();
        BackColor = def.BackColor;
        ForeColor = def.ForeColor;
    }

    private Font FontOf(Style s)
    {
        var fs = (s.Bold || s.Weight >= 600 ? FontStyle.Bold : FontStyle.Regular) | (s.Italic ? FontStyle.Italic : 0);
        return new Font(s.Font, Math.Max(1f, s.SizeF + _zoom), fs);
    }

    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
}
