/*
 * Wraps one Scintilla editing control in a tab page and keeps the document's file state (path,
 * encoding, line ending, write time, read-only flag and language) beside it. The constructor
 * builds and configures the control, then wires Scintilla events so that save-point changes, typed
 * characters, UI updates and margin clicks drive the tab title, auto-indent, highlighting and
 * bookmarks. ApplySettings and ApplyLanguage both finish in ApplyStyles, which reads the current
 * settings and Language together, so whichever runs later restyles from both. Load and Save move
 * bytes through TextEncodings and reset the save point, and state changes are announced through
 * StateChanged.
 */
using System.Text;
using ScintillaNET;

namespace BriviNix;

/// <summary>One open document: its own Scintilla control plus file metadata.</summary>
public sealed class EditorTab : TabPage
{
    public Scintilla Editor { get; }

    // margins
    private const int MarginLineNumbers = 0;
    /// <summary>
    /// These are Scintilla margin indexes 0 to 3; every margin lookup and the MarginClick checks
    /// below compare against them.
    /// </summary>
    private const int MarginBookmarks = 1;
    private const int MarginHistory = 2;
    private const int MarginFold = 3;
    /// <summary>
    /// The mask has only bit 2 set (value 4), so MarkerGet, MarkerNext and the bookmark margin see
    /// only this marker.
    /// </summary>
    public const int BookmarkMarker = 2;
    public const uint BookmarkMask = 1u << BookmarkMarker;

    // change-history markers
    private const int HistoryRevertedToOrigin = 21;
    /// <summary>
    /// These are the marker numbers Scintilla itself uses for change-history markers, so
    /// configuring these slots controls how history is drawn.
    /// </summary>
    private const int HistorySaved = 22;
    private const int HistoryModified = 23;
    private const int HistoryRevertedToModified = 24;
    /// <summary>
    /// Only bits 21 through 24 are set, one per history marker, so the history margin draws nothing
    /// else.
    /// </summary>
    private const uint HistoryMask = 0x01E00000;

    public string? FilePath { get; private set; }
    public bool Untitled => FilePath is null;
    public FileEncoding Encoding { get; set; }
    public LineEnding LineEnding { get; private set; }
    public bool IsModified => Editor.Modified;
    /// <summary>
    /// This is true only with no path, no unsaved change and no text at all; an untitled tab whose
    /// edits were undone back to the save point counts as pristine again.
    /// </summary>
    public bool IsPristine => Untitled && !Editor.Modified && Editor.TextLength == 0;
    public DateTime LastWriteTimeUtc { get; set; }
    public bool ReadOnlyFile { get; private set; }
    public string DisplayName { get; private set; }
    public Language Language { get; private set; } = Languages.PlainText;

    // 'Untitled 1 •'
    private static int _untitledCounter;

    public event EventHandler? StateChanged;

    private AppSettings _settings;

    public EditorTab(AppSettings settings)
    {
        _settings = settings;
        // The pre-increment makes the first tab "Untitled 1".
        DisplayName = "Untitled " + (++_untitledCounter);
        // UTF-8 is passed as the fallback for when the configured encoding name cannot be
        // resolved.
        Encoding = TextEncodings.FromName(settings.DefaultEncoding, TextEncodings.Utf8);
        LineEnding = settings.DefaultLineEnding;

        Editor = new Scintilla
        {
            Dock = DockStyle.Fill,
            BorderStyle = ScintillaNET.BorderStyle.None,
            Technology = Technology.DirectWrite,
            FontQuality = FontQuality.LcdOptimized,
            MultipleSelection = true,
            AdditionalSelectionTyping = true,
            MultiPaste = MultiPaste.Each,
            VirtualSpaceOptions = VirtualSpace.RectangleSelection,
            MouseSelectionRectangularSwitch = true,
            ScrollWidthTracking = true,
            ScrollWidth = 1,
            EndAtLastLine = false,
            WrapVisualFlags = WrapVisualFlags.End,
            BackspaceUnindents = true,
            TabIndents = true,
            PasteConvertEndings = true,
            IdleStyling = IdleStyling.ToVisible
        };
        // This turns on Scintilla's built-in right-click menu.
        Editor.UsePopup(true);
        Controls.Add(Editor);

        ConfigureMarginsAndMarkers();
        ConfigureKeys();
        SetEolMode(LineEnding);

        // Scintilla raises these two events when edits, undo or redo cross the save point, so the
        // title's modified bullet follows Editor.Modified.
        Editor.SavePointReached += (_, _) => RaiseStateChanged();
        Editor.SavePointLeft += (_, _) => RaiseStateChanged();
        Editor.CharAdded += OnCharAdded;
        Editor.KeyPress += (_, e) =>
        {
            // swallow stray control characters so they are not inserted as text
            if (e.KeyChar < 32 && e.KeyChar is not ('\b' or '\t' or '\n' or '\r' or (char)27)) e.Handled = true;
        };
        Editor.UpdateUI += OnUpdateUI;
        Editor.MarginClick += OnMarginClick;
        // Recomputing on every text change lets the line-number margin widen when the line count
        // gains a digit.
        Editor.TextChanged += (_, _) => UpdateLineNumberWidth();

        ApplySettings(settings);
        ApplyLanguage(Languages.PlainText);
        // Change history is switched on after setup, while the new document is still empty and has
        // no undo history.
        EnableChangeHistory();
        UpdateTitle();
    }

    private void RaiseStateChanged()
    {
        UpdateTitle();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateTitle()
    {
        // For example, a modified "notes.txt" gets the title "notes.txt •" followed by six spaces;
        // the spaces are appended in every case.
        Text = DisplayName + (IsModified ? " •" : "") + "      ";
        // Untitled tabs have no path, so their tooltip falls back to the display name.
        ToolTipText = FilePath ?? DisplayName;
    }

    // ------------------------------------------------------------------ setup

    private void ConfigureMarginsAndMarkers()
    {
        // line numbers
        Editor.Margins[MarginLineNumbers].Type = MarginType.Number;
        // Being sensitive makes clicks here raise MarginClick, which OnMarginClick uses for line
        // selection and Ctrl+click bookmarks; mask 0 keeps markers out of this margin.
        Editor.Margins[MarginLineNumbers].Sensitive = true;
        Editor.Margins[MarginLineNumbers].Mask = 0;

        // bookmarks (its own column, toggled by margin click)
        Editor.Margins[MarginBookmarks].Type = MarginType.Symbol;
        Editor.Margins[MarginBookmarks].Mask = BookmarkMask;
        Editor.Margins[MarginBookmarks].Sensitive = true;
        Editor.Margins[MarginBookmarks].Width = 16;
        Editor.Margins[MarginBookmarks].Cursor = MarginCursor.Arrow;
        Editor.Markers[BookmarkMarker].Symbol = MarkerSymbol.Bookmark;

        // change history (VSCode-style modified / saved markers)
        Editor.Margins[MarginHistory].Type = MarginType.Symbol;
        Editor.Margins[MarginHistory].Mask = HistoryMask;
        // This width is only the initial value; ApplySettings sets it to 4 or 0 from
        // ShowChangeHistory.
        Editor.Margins[MarginHistory].Width = 4;
        int[] historyMarkers = { HistoryModified, HistorySaved, HistoryRevertedToModified, HistoryRevertedToOrigin };
        // All four history markers are drawn as full rectangles; their colours are assigned in
        // ApplyStyles.
        foreach (var m in historyMarkers) Editor.Markers[m].Symbol = MarkerSymbol.FullRect;

        // folding
        Editor.Margins[MarginFold].Type = MarginType.Symbol;
        Editor.Margins[MarginFold].Mask = Marker.FolderMarkerMask;
        Editor.Margins[MarginFold].Sensitive = true;
        // The fold margin starts hidden; ApplyLanguage widens it to 14 only for languages that
        // fold.
        Editor.Margins[MarginFold].Width = 0;

        Editor.Markers[Marker.Folder].Symbol = MarkerSymbol.BoxPlus;
        Editor.Markers[Marker.FolderOpen].Symbol = MarkerSymbol.BoxMinus;
        Editor.Markers[Marker.FolderSub].Symbol = MarkerSymbol.VLine;
        Editor.Markers[Marker.FolderTail].Symbol = MarkerSymbol.LCorner;
        Editor.Markers[Marker.FolderEnd].Symbol = MarkerSymbol.BoxPlusConnected;
        Editor.Markers[Marker.FolderOpenMid].Symbol = MarkerSymbol.BoxMinusConnected;
        Editor.Markers[Marker.FolderMidTail].Symbol = MarkerSymbol.TCorner;

        // With these flags Scintilla shows fold markers, toggles folds on click and re-expands on
        // change by itself, so OnMarginClick needs no fold handling.
        Editor.AutomaticFold = AutomaticFold.Show | AutomaticFold.Click | AutomaticFold.Change;

        // indicators
        Editor.Indicators[FindIndicator].Style = IndicatorStyle.FullBox;
        Editor.Indicators[FindIndicator].Under = true;
        Editor.Indicators[FindIndicator].Alpha = 110;
        Editor.Indicators[FindIndicator].OutlineAlpha = 200;

        Editor.Indicators[WordIndicator].Style = IndicatorStyle.RoundBox;
        Editor.Indicators[WordIndicator].Under = true;
        Editor.Indicators[WordIndicator].Alpha = 60;
        Editor.Indicators[WordIndicator].OutlineAlpha = 140;
    }

    public const int FindIndicator = 8;
    public const int WordIndicator = 9;

    private void ConfigureKeys()
    {
        // leave standard welbevio shortcuts unbound in scintilla so the menu handles them
        Keys[] free =
        {
            Keys.Control | Keys.D, Keys.Control | Keys.L, Keys.Control | Keys.Shift | Keys.L, Keys.Control | Keys.T,
            Keys.Control | Keys.U, Keys.Control | Keys.Shift | Keys.U, Keys.Control | Keys.OemQuestion, Keys.Control | Keys.OemPipe,
            Keys.Control | Keys.Shift | Keys.OemPipe, Keys.Control | Keys.Shift | Keys.OemQuestion, Keys.Control | Keys.Add, Keys.Control | Keys.Subtract,
            Keys.Control | Keys.Divide
        };
        // Clearing a binding stops Scintilla from consuming the chord, so it reaches the form's
        // menu shortcuts.
        foreach (var k in free) Editor.ClearCmdKey(k);
    }

    public void ApplySettings(AppSettings s)
    {
        _settings = s;
        Editor.TabWidth = s.TabWidth;
        // An indent width of 0 makes Scintilla use the tab width as the indent size.
        Editor.IndentWidth = 0;
        Editor.UseTabs = !s.UseSpaces;
        Editor.WrapMode = s.WordWrap ? WrapMode.Word : WrapMode.None;
        Editor.ViewWhitespace = s.ShowWhitespace ? WhitespaceMode.VisibleAlways : WhitespaceMode.Invisible;
        Editor.ViewEol = s.ShowEol;
        // A column of 0 or less turns the edge line off, though the column value is still stored.
        Editor.EdgeMode = s.EdgeColumn > 0 ? EdgeMode.Line : EdgeMode.None;
        Editor.EdgeColumn = s.EdgeColumn;
        // Hiding change history only sets the margin width to 0; tracking stays on.
        Editor.Margins[MarginHistory].Width = s.ShowChangeHistory ? 4 : 0;
        Editor.Zoom = s.Zoom;
        UpdateLineNumberWidth();
        ApplyStyles();
    }

    public void ApplyLanguage(Language lang)
    {
        Language = lang;
        // Language is assigned before ApplyStyles because ApplyStyles reads Language.Styles and
        // Language.Lexer.
        Editor.LexerName = lang.Lexer;
        foreach (var (set, words) in lang.Keywords)
        {
            Editor.SetKeywords(set, words);
        }
        foreach (var (k, v) in lang.Properties) Editor.SetProperty(k, v);
        // These fold properties are set after the language's own properties, so they override any
        // value the language supplied for the same keys.
        Editor.SetProperty("fold", lang.Folding ? "1" : "0");
        Editor.SetProperty("fold.compact", "0");
        Editor.SetProperty("fold.comment", "1");
        Editor.SetProperty("fold.preprocessor", "1");
        Editor.Margins[MarginFold].Width = lang.Folding ? 14 : 0;
        ApplyStyles();
        // Colorize over 0 to -1 restyles the whole document with the new lexer instead of waiting
        // for idle styling.
        Editor.Colorize(0, -1);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyStyles()
    {
        var p = Palette.For(_settings.Theme);

        var def = Editor.Styles[Style.Default];
        def.Font = _settings.FontName;
        def.SizeF = _settings.FontSize;
        def.BackColor = p.Back;
        def.ForeColor = p.Fore;
        def.Bold = false;
        def.Weight = (int)_settings.FontWeight;
        def.Italic = false;
        // StyleClearAll copies the Default style into every style, so it must come after Default
        // is set up and before any token or special style, or those would be overwritten.
        Editor.StyleClearAll();

        foreach (var (style, tok) in Language.Styles)
        {
            // Token kinds the palette has no colour for keep the default foreground from
            // StyleClearAll.
            if (p.Tokens.TryGetValue(tok, out var color))
            {
                Editor.Styles[style].ForeColor = color;
                Editor.Styles[style].Bold = p.Bold.Contains(tok);
                // Italic is used only for comment tokens, and only under the markdown lexer.
                Editor.Styles[style].Italic = tok == Tok.Comment && Language.Lexer == "markdown";
            }
        }

        var ln = Editor.Styles[Style.LineNumber];
        ln.BackColor = p.LineNumberBack;
        ln.ForeColor = p.LineNumberFore;
        // Line numbers are one point smaller than the text, with a floor of 7: size 10 gives 9,
        // size 7 stays 7.
        ln.SizeF = Math.Max(7, _settings.FontSize - 1);

        Editor.Styles[Style.BraceLight].BackColor = p.BraceMatch;
        Editor.Styles[Style.BraceLight].ForeColor = p.Fore;
        Editor.Styles[Style.BraceLight].Bold = true;
        Editor.Styles[Style.BraceBad].BackColor = p.BraceBad;

        Editor.Styles[Style.IndentGuide].ForeColor = p.Whitespace;

        Editor.CaretForeColor = p.Caret;
        // With current-line highlighting off, the same colour with alpha 0 is used, so the caret
        // line becomes transparent.
        Editor.CaretLineBackColor = _settings.HighlightCurrentLine ? p.CaretLine : Color.FromArgb(0, p.CaretLine);
        Editor.SelectionBackColor = p.Selection;
        // Inactive selection moves 55 % of the way toward the background and extra carets'
        // selections 75 %, so both look paler than the main selection.
        Editor.SelectionInactiveBackColor = Blend(p.Selection, p.Back, 0.55);
        Editor.SelectionAdditionalBackColor = Blend(p.Selection, p.Back, 0.75);
        Editor.WhitespaceTextColor = p.Whitespace;
        Editor.EdgeColor = p.Edge;
        Editor.SetFoldMarginColor(true, p.FoldMarginBack);
        Editor.SetFoldMarginHighlightColor(true, p.FoldMarginBack);
        Editor.Margins[MarginBookmarks].BackColor = p.LineNumberBack;

        // This loop covers every fold marker from FolderEnd to FolderOpen, which in Scintilla are
        // the consecutive numbers 25 to 31.
        for (int m = Marker.FolderEnd; m <= Marker.FolderOpen; m++)
        {
            Editor.Markers[m].SetForeColor(p.FoldMarkerFore);
            Editor.Markers[m].SetBackColor(p.FoldMarkerBack);
        }

        Editor.Markers[BookmarkMarker].SetBackColor(p.Bookmark);
        Editor.Markers[BookmarkMarker].SetForeColor(p.Bookmark);

        // change history: the same amber / green split regardless of theme
        var modified = Color.FromArgb(0xF5, 0x9E, 0x0B);
        var saved = Color.FromArgb(0x2E, 0xA0, 0x43);
        SetMarkerColor(HistoryModified, modified);
        SetMarkerColor(HistoryRevertedToModified, modified);
        SetMarkerColor(HistorySaved, saved);
        SetMarkerColor(HistoryRevertedToOrigin, Color.FromArgb(0x60, 0x9E, 0xE0));

        Editor.Indicators[FindIndicator].ForeColor = p.FindHighlight;
        Editor.Indicators[WordIndicator].ForeColor = p.WordHighlight;

        // This sets the WinForms control's own back colour, apart from the Scintilla styles.
        Editor.BackColor = p.Back;
    }

    private void SetMarkerColor(int marker, Color c)
    {
        Editor.Markers[marker].SetBackColor(c);
        Editor.Markers[marker].SetForeColor(c);
    }

    /// <summary>
    /// The blend is linear, giving a at t = 0 and b at t = 1, with truncation: red 200 toward 40 at
    /// t = 0.55 gives 200 + (−160 × 0.55) = 112.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    public void UpdateLineNumberWidth()
    {
        if (!_settings.ShowLineNumbers)
        {
            Editor.Margins[MarginLineNumbers].Width = 0;
            return;
        }
        // At least 3 digits are assumed, plus one spare: 12,345 lines measures "999999", and any
        // count under 1,000 measures "9999".
        int digits = Math.Max(3, Editor.Lines.Count.ToString().Length);
        int w = Editor.TextWidth(Style.LineNumber, new string('9', digits + 1));
        // The width is assigned only when it differs, because this runs on every text change.
        if (Editor.Margins[MarginLineNumbers].Width != w)
            Editor.Margins[MarginLineNumbers].Width = w;
    }

    private void EnableChangeHistory()
    {
        // Turning history off and then on again discards earlier history, so the markers start
        // from the text as it is now.
        Editor.ChangeHistory = ChangeHistory.Disabled;
        Editor.ChangeHistory = ChangeHistory.Enabled | ChangeHistory.Markers;
    }

    // ---------------------------------------------------------------- editing

    /// <summary>Loads file into this tab. Encoding/EOL are detected unless <paramref name="forcedEncoding"/> is set.</summary>
    public void Load(string path, FileEncoding? forcedEncoding = null)
    {
        byte[] bytes = File.ReadAllBytes(path);
        var fallback = TextEncodings.FromName(_settings.FallbackEncoding, TextEncodings.Ansi);
        var enc = forcedEncoding ?? TextEncodings.Detect(bytes, fallback);
        string text = TextEncodings.Decode(bytes, enc);

        // The read-only flag is saved and restored because Scintilla refuses text changes while
        // ReadOnly is set.
        bool ro = Editor.ReadOnly;
        Editor.ReadOnly = false;
        // With history off, the undo buffer emptied and the save point set, the loaded text
        // becomes the baseline: undo cannot return to the old content, IsModified is false and no
        // change markers show.
        Editor.ChangeHistory = ChangeHistory.Disabled;
        Editor.Text = text;
        Editor.EmptyUndoBuffer();
        Editor.SetSavePoint();
        Editor.ReadOnly = ro;
        EnableChangeHistory();

        Encoding = enc;
        // Detection falls back to the default line ending; SetEolMode only sets the mode for new
        // lines and leaves the loaded endings as they are.
        SetEolMode(TextEncodings.DetectLineEnding(text, _settings.DefaultLineEnding));
        SetPath(path);

        var fi = new FileInfo(path);
        LastWriteTimeUtc = fi.LastWriteTimeUtc;
        // ReadOnlyFile mirrors the file's attribute and is separate from the editor's ReadOnly
        // property.
        ReadOnlyFile = fi.IsReadOnly;

        ApplyLanguage(Languages.ForFile(path));
        UpdateLineNumberWidth();
        RaiseStateChanged();
    }

    public void Save(string path)
    {
        // Trimming and the final newline edit the buffer itself before encoding, so they become
        // undoable edits and are part of the saved bytes.
        if (_settings.TrimOnSave) TrimTrailingWhitespace();
        if (_settings.FinalNewlineOnSave && Editor.TextLength > 0)
        {
            // A newline is added only when the last line has text: "a\nb" gains the EOL string,
            // while "a\n" ends in an empty line and is left alone.
            var last = Editor.Lines[Editor.Lines.Count - 1];
            if (last.Length > 0) Editor.AppendText(EolString);
        }

        byte[] bytes = TextEncodings.Encode(Editor.Text, Encoding);

        // atomic write: write to temp in the same dir, then swap
        string dir = Path.GetDirectoryName(path)!;
        // The temp file is placed in the target's directory so the swap stays on one volume; its
        // name starts with a dot and ends with a fixed suffix.
        string tmp = Path.Combine(dir, "." + Path.GetFileName(path) + ".welbevio-tmp");
        try
        {
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path))
            {
                // Attributes are read before File.Replace and written back after it, so the
                // replaced file keeps its original attributes.
                var attrs = File.GetAttributes(path);
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
                File.SetAttributes(path, attrs);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // On these errors the temp file is removed, ignoring failures, and the bytes are
            // written straight to the target; if that write throws too, the exception escapes and
            // the save point is not set.
            try { File.Delete(tmp); } catch { /* ignore */ }
            File.WriteAllBytes(path, bytes);
        }

        // Setting the save point raises SavePointReached, which clears the title's modified
        // bullet.
        Editor.SetSavePoint();
        // The comparison ignores case, so a rename that only changes case keeps the current
        // language; an untitled tab has a null FilePath and always counts as changed.
        bool pathChanged = !string.Equals(path, FilePath, StringComparison.OrdinalIgnoreCase);
        SetPath(path);
        LastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
        ReadOnlyFile = false;
        if (pathChanged) ApplyLanguage(Languages.ForFile(path));
        RaiseStateChanged();
    }

    private void SetPath(string? path)
    {
        FilePath = path;
        DisplayName = Path.GetFileName(path)!;
        UpdateTitle();
    }

    /// <summary>
    /// Any value other than LF or CR maps to CRLF, matching the fallback in SetEolMode.
    /// </summary>
    public string EolString => LineEnding switch
    {
        LineEnding.LF => "\n",
        LineEnding.CR => "\r",
        _ => "\r\n"
    };

    public void SetEolMode(LineEnding le)
    {
        LineEnding = le;
        Editor.EolMode = le switch
        {
            LineEnding.LF => Eol.Lf,
            LineEnding.CR => Eol.Cr,
            _ => Eol.CrLf
        };
        // This raises StateChanged directly and leaves the tab title as it is.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ConvertLineEndings(LineEnding le)
    {
        SetEolMode(le);
        // SetEolMode runs first so that EolMode already holds the new mode when every existing
        // line ending is rewritten.
        Editor.ConvertEols(Editor.EolMode);
    }

    public void TrimTrailingWhitespace()
    {
        // Wrapping the loop in one undo action lets a single undo restore every trimmed line.
        Editor.BeginUndoAction();
        try
        {
            for (int i = 0; i < Editor.Lines.Count; i++)
            {
                var line = Editor.Lines[i];
                int start = line.Position, end = line.EndPosition;
                string t = Editor.GetTextRange(start, end - start);
                // For the line "ab \t\r\n", t has length 6, noEol is 4 and trimmed is 2, so the
                // range start+2 to start+4 is deleted.
                int noEol = t.TrimEnd('\r', '\n').Length;
                int trimmed = t[..noEol].TrimEnd(' ', '\t').Length;
                if (trimmed < noEol)
                {
                    // Line endings are kept, so the line count stays the same, and each line's
                    // position is read fresh after earlier deletions.
                    Editor.TargetStart = start + trimmed;
                    Editor.TargetEnd = start + noEol;
                    Editor.ReplaceTarget("");
                }
            }
        }
        finally
        {
            Editor.EndUndoAction();
        }
    }

    public void ToggleBookmark(int line)
    {
        var ln = Editor.Lines[line];
        if ((ln.MarkerGet() & BookmarkMask) != 0)
            ln.MarkerDelete(BookmarkMarker);
        else
            ln.MarkerAdd(BookmarkMarker);
    }

    public void GotoNextBookmark(bool forward)
    {
        int from = Editor.CurrentLine;
        int found;
        if (forward)
        {
            found = Editor.Lines[Math.Min(from + 1, Editor.Lines.Count - 1)].MarkerNext(BookmarkMask);
            if (found < 0 || found <= from) found = Editor.Lines[0].MarkerNext(BookmarkMask);
        }
        else
        {
            found = from > 0 ? Editor.Lines[from - 1].MarkerPrevious(BookmarkMask) : -1;
            if (found < 0) found = Editor.Lines[Editor.Lines.Count - 1].MarkerPrevious(BookmarkMask);
        }
        if (found >= 0) GoToLine(found);
    }

    /// <summary>Zero-based line, optional column.</summary>
    public void GoToLine(int line, int column = 0)
    {
        // Out-of-range lines are clamped to the first or last line, and the column is capped at
        // the line's EndPosition.
        line = Math.Clamp(line, 0, Editor.Lines.Count - 1);
        Editor.Lines[line].EnsureVisible();
        int pos = Math.Min(Editor.Lines[line].Position + column, Editor.Lines[line].EndPosition);
        Editor.GotoPosition(pos);
        CenterCaret();
    }

    public void CenterCaret()
    {
        int line = Editor.CurrentLine;
        // DisplayIndex counts wrapped and folded lines, so the caret line lands mid-screen; near
        // the top the value clamps to 0.
        Editor.FirstVisibleLine = Math.Max(0, Editor.Lines[line].DisplayIndex - Editor.LinesOnScreen / 2);
    }

    private void OnCharAdded(object? sender, CharAddedEventArgs e)
    {
        if (!_settings.AutoIndent) return;
        // Indentation copies only after LF, or after CR in CR-only mode; in CRLF mode the CR is
        // ignored and the LF that follows triggers it.
        if (e.Char != '\n' && !(e.Char == '\r' && LineEnding == LineEnding.CR)) return;
        // With several carets, only the main one would move, so auto-indent is skipped.
        if (Editor.Selections.Count > 1) return;
        int line = Editor.CurrentLine;
        if (line == 0) return;
        int prev = Editor.Lines[line - 1].Indentation;
        if (prev > 0)
        {
            // The new line takes the previous line's indentation width, and the caret jumps past
            // that indentation.
            Editor.Lines[line].Indentation = prev;
            Editor.GotoPosition(Editor.Lines[line].IndentPosition);
        }
    }

    private static bool IsBrace(int c) =>
        c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}';

    private void OnMarginClick(object? sender, MarginClickEventArgs e)
    {
        // bookmark margin, or ctrl+click on the line numbers, toggles a bookmark
        if (e.Margin == MarginBookmarks || e.Margin == MarginLineNumbers && (e.Modifiers & Keys.Control) == Keys.Control)
        {
            ToggleBookmark(Editor.LineFromPosition(e.Position));
            return;
        }
        if (e.Margin == MarginLineNumbers)
        {
            var ln = Editor.Lines[Editor.LineFromPosition(e.Position)];
            // A plain click on a line number selects the whole line, anchored at its start with
            // the caret at its end.
            Editor.SetSelection(ln.EndPosition, ln.Position);
        }
    }

    private void OnUpdateUI(object? sender, UpdateUIEventArgs e)
    {
        // Scroll-only updates are ignored, so highlighting and StateChanged run only for selection
        // or content changes.
        if ((e.Change & (UpdateChange.Selection | UpdateChange.Content)) == 0) return;
        HighlightBraces();
        HighlightSelectedWord();
        StateChanged?.Invoke(this, EventArgs.Empty);   // caret position etc.
    }

    /// <summary>
    /// The last highlighted pair is cached so an unchanged pair is not redrawn on every update.
    /// </summary>
    private int _lastBraceA = -1, _lastBraceB = -1;

    private void HighlightBraces()
    {
        int pos = Editor.CurrentPosition;
        int a = -1;
        // A brace just before the caret takes priority over one just after it.
        if (pos > 0 && IsBrace(Editor.GetCharAt(pos - 1))) a = pos - 1;
        else if (IsBrace(Editor.GetCharAt(pos))) a = pos;

        // In plain text, angle brackets are not treated as braces.
        var skip = a < 0 || (Language == Languages.PlainText && Editor.GetCharAt(a) is '<' or '>');
        if (skip)
        {
            if (_lastBraceA != -1)
            {
                Editor.BraceHighlight(Scintilla.InvalidPosition, Scintilla.InvalidPosition);
                _lastBraceA = _lastBraceB = -1;
            }
            return;
        }
        int b = Editor.BraceMatch(a);
        if (a == _lastBraceA && b == _lastBraceB) return;
        _lastBraceA = a; _lastBraceB = b;
        // When there is no matching brace, the lone brace gets the bad-brace style.
        if (b == Scintilla.InvalidPosition)
            Editor.BraceBadLight(a);
        else
            Editor.BraceHighlight(a, b);
    }

    private string _lastHighlightedWord = "";

    private void HighlightSelectedWord()
    {
        string word = "";
        int selStart = Editor.SelectionStart, selEnd = Editor.SelectionEnd;
        // A selection counts only when it is single, non-empty, under 200 characters and spans
        // exactly one word.
        if (Editor.Selections.Count == 1 && selEnd > selStart && selEnd - selStart < 200)
        {
            int ws = Editor.WordStartPosition(selStart, true);
            int we = Editor.WordEndPosition(selStart, true);
            if (ws == selStart && we == selEnd)
                word = Editor.SelectedText;
        }
        if (word == _lastHighlightedWord) return;
        _lastHighlightedWord = word;

        Editor.IndicatorCurrent = WordIndicator;
        // Old highlights are cleared before the early exit, so deselecting removes them; documents
        // over 5,000,000 characters are not searched.
        Editor.IndicatorClearRange(0, Editor.TextLength);
        if (word.Length == 0 || Editor.TextLength > 5_000_000) return;

        Editor.TargetStart = 0;
        Editor.TargetEnd = Editor.TextLength;
        Editor.SearchFlags = SearchFlags.MatchCase | SearchFlags.WholeWord;
        int guard = 0;
        // Matches are case-sensitive whole words, and the loop stops after about 5,000 hits; the
        // selection itself is skipped, and each new search resumes at the end of the last match.
        while (Editor.SearchInTarget(word) != -1 && guard++ < 5000)
        {
            if (Editor.TargetStart != selStart)
                Editor.IndicatorFillRange(Editor.TargetStart, Editor.TargetEnd - Editor.TargetStart);
            Editor.TargetStart = Editor.TargetEnd;
            Editor.TargetEnd = Editor.TextLength;
        }
    }
}
