/*
 * Main editor window: each open document is an EditorTab page in a headerless tab control. The
 * custom tab strip and the document selector list both read that same page collection through
 * callbacks, and the window also hosts a find bar, a find-in-files results pane and a
 * licence/update banner. The constructor builds the menus, toolbar and status bar and wires
 * events, OnLoad restores the session and opens startup files, and OnFormClosing confirms unsaved
 * tabs and then persists session and settings. Save, Save As, Save All, save-with-encoding and
 * Save a Copy all pass through EnsureCanSave, which asks the licence manager whether saving is
 * allowed. Status, title, strip and list refresh from tab StateChanged events, from active-tab
 * changes and from setting toggles, and activating the window re-checks open files for changes on
 * disk.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ScintillaNET;
using BriviNix.Licensing;

namespace BriviNix;

/// <summary>
/// One AppSettings instance is loaded in the constructor and shared with every tab, the find bar
/// and the dialogs. Changes made through ToggleSetting or ShowPreferences reach all of them before
/// ApplySettingsToAll saves.
/// </summary>
public sealed class MainForm : Form
{
    private const string AppName = "BriviNix";
    /// <summary>
    /// Per-user registry key under Classes\*\shell. Its presence means the Explorer right-click
    /// command is installed, and UpdateExplorerItem reads it to set the Tools menu tick.
    /// </summary>
    private const string ExplorerKey = @"Software\Classes\*\shell\BriviNix";
    /// <summary>
    /// ToggleExplorerIntegration deletes this key just before it creates ExplorerKey, so only one
    /// Explorer command remains.
    /// </summary>
    private const string LegacyExplorerKey = @"Software\Classes\*\shell\Scribe"; // 0.1

    private readonly AppSettings _settings;
    private readonly string[] _startupFiles;
    private readonly string? _activationKey;
    private readonly MenuStrip _menu = new();
    private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(20, 20) };
    private readonly StatusStrip _status = new();
    /// <summary>
    /// The tab control paints no headers of its own; _strip draws the tabs. TabPages order is the
    /// single tab order used by the strip, the document list, the Window menu and Alt+1..9.
    /// </summary>
    private readonly HeaderlessTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabStrip _strip;
    /// <summary>
    /// Separates the editor area (Panel1) from the find-in-files results (Panel2). The results
    /// panel starts collapsed and keeps its height when the window is resized.
    /// </summary>
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true, FixedPanel = FixedPanel.Panel2 };
    /// <summary>
    /// The left panel holds the document selector and keeps its width when the window is resized;
    /// it is never narrower than 120 px.
    /// </summary>
    private readonly SplitContainer _docSplit = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 120 };
    private readonly DocumentSelector _docs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Stays true while a document-list rebuild is posted through BeginInvoke. A burst of
    /// ControlAdded/ControlRemoved events therefore causes only one rebuild.
    /// </summary>
    private bool _docRefreshPending;
    private readonly FindBar _findBar;
    private readonly FindResultsPanel _results = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _msgLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _posLabel = new() { AutoSize = true };
    private readonly ToolStripStatusLabel _selLabel = new() { AutoSize = true };
    private readonly ToolStripDropDownButton _langButton = new() { ShowDropDownArrow = false, ToolTipText = "Syntax highlighting language" };
    private readonly ToolStripDropDownButton _encButton = new() { ShowDropDownArrow = false, ToolTipText = "File encoding - click to change" };
    private readonly ToolStripDropDownButton _eolButton = new() { ShowDropDownArrow = false, ToolTipText = "Line endings - click to convert" };
    private readonly ToolStripStatusLabel _insLabel = new() { AutoSize = true, ToolTipText = "Insert / Overwrite (Insert key)" };
    private readonly ToolStripStatusLabel _zoomLabel = new() { AutoSize = true, ToolTipText = "Zoom (Ctrl+mouse wheel)" };
    /// <summary>
    /// These menu fields are assigned in BuildMenu, which the constructor calls before anything
    /// reads them.
    /// </summary>
    private ToolStripMenuItem _recentMenu = null!, _windowMenu = null!;
    private ToolStripMenuItem _languageMenu = null!, _themeMenu = null!;
    private ToolStripMenuItem _wrapItem = null!, _lineNumItem = null!, _wsItem = null!, _eolItem = null!, _curLineItem = null!, _changeBarItem = null!, _toolbarItem = null!, _readOnlyItem = null!, _explorerItem = null!, _docsItem = null!, _resultsItem = null!;
    private ToolStripButton _wrapButton = null!, _wsButton = null!, _docsButton = null!, _resultsButton = null!;
    private readonly System.Drawing.Printing.PageSettings _pageSettings = new();
    /// <summary>
    /// Re-entrancy guard. CheckExternalChanges shows message boxes, and the form's Activated event,
    /// which posts another check, can fire again while one is open.
    /// </summary>
    private bool _checkingExternal;
    /// <summary>
    /// Guard for SyncZoom. Setting Zoom on the other editors raises their ZoomChanged, which would
    /// otherwise call SyncZoom again for each of them.
    /// </summary>
    private bool _syncingZoom;
    private EditorTab? _hookedTab;

    // Licensing
    private readonly LicenseManager _license = new(AppSettings.Folder, useDpapi: !AppSettings.IsCustomFolder);
    private readonly ToolStripStatusLabel _licenseLabel = new() { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline, ToolTipText = "Licence details" };
    /// <summary>
    /// Banner above the editor. UpdateLicenseUi fills it either with a saving-disabled notice or
    /// with an update offer, and hides it when neither applies.
    /// </summary>
    private readonly Panel _banner = new() { Dock = DockStyle.Top, Height = 38, Visible = false, Padding = new Padding(10, 0, 6, 0) };
    private readonly Label _bannerText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly FlowLayoutPanel _bannerButtons = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 5, 0, 0) };
    /// <summary>
    /// Latest result of CheckForUpdatesAsync. A null value after a completed check means no newer
    /// version was reported.
    /// </summary>
    private UpdateInfo? _availableUpdate;
    /// <summary>
    /// Set by the banner's "Not now" button. Each completed update check resets it to false, so a
    /// later check can show the banner again.
    /// </summary>
    private bool _updateDismissed;

    public MainForm(string[] startupFiles, string? activationKey = null)
    {
        // Settings are loaded first because the find bar, the strip and the window-bounds code
        // below read them.
        _settings = AppSettings.Load();
        _startupFiles = startupFiles;
        _activationKey = activationKey;
        // The find bar and the strip receive lambdas instead of a tab, so they always act on
        // whichever tab is selected at the moment of use.
        _findBar = new FindBar(_settings, () => Current) { Visible = false };
        _strip = new TabStrip(() => AllTabs.ToList(), () => Current) { Dark = _settings.Theme == EditorTheme.Dark };

        Text = AppName;
        // Uses the executable's own icon, falling back to the generic application icon when
        // extraction returns null.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        Font = SystemFonts.MessageBoxFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = false;
        AllowDrop = true;
        MinimumSize = new Size(500, 300);
        // Runs before the controls are added, so the form already has its saved size and position
        // when layout starts.
        RestoreWindowBounds();
        BuildLicensing();
        BuildMenu();
        BuildToolbar();
        BuildStatusBar();

        // Docked children are laid out starting from the last one added, so _banner is placed
        // before _strip and _findBar. _tabs, added first, fills whatever space remains.
        var docHost = new Panel { Dock = DockStyle.Fill };
        docHost.Controls.Add(_tabs);
        docHost.Controls.Add(_findBar);
        docHost.Controls.Add(_strip);
        docHost.Controls.Add(_banner);
        _split.Panel1.Controls.Add(docHost);
        _split.Panel2.Controls.Add(_results);
        _docSplit.Panel1.Controls.Add(_docs);
        _docSplit.Panel2.Controls.Add(_split);

        // The same rule applies to the form: _status and _menu, added last, claim their edges
        // first, then the toolbar, and _docSplit fills the rest.
        Controls.Add(_docSplit);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(_status);
        MainMenuStrip = _menu;
        _toolbar.Visible = _settings.ShowToolbar;

        // Strip actions only change _tabs. The resulting SelectedIndexChanged then runs
        // OnActiveTabChanged, so every activation path ends up in one place.
        _strip.TabActivated += t => _tabs.SelectedTab = t;
        _strip.TabCloseRequested += t => CloseTab(t);
        _strip.TabContextMenuRequested += (t, p) => ShowTabContextMenu(t, _strip, p);
        _strip.TabMoved += MoveTab;
        _strip.NewTabRequested += (_, _) => NewDocument();
        _strip.AllowDrop = true;
        _strip.DragEnter += OnDragEnter;
        _strip.DragDrop += OnDragDrop;
        // All selection changes, whether from the strip, the list, menus or keys, reach
        // OnActiveTabChanged through this one handler.
        _tabs.SelectedIndexChanged += (_, _) => OnActiveTabChanged();
        _tabs.AllowDrop = true;
        // Drag handlers are attached to the form, the strip, the tab control and, in CreateTab,
        // every editor, because a drop is delivered to whichever control is under the cursor.
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
        _tabs.DragEnter += OnDragEnter;
        _tabs.DragDrop += OnDragDrop;
        _findBar.Closed += (_, _) => Current?.Editor.Focus();
        _results.MatchActivated += OpenMatch;
        _results.CloseRequested += (_, _) => SetResultsVisible(false);
        _docs.DocumentActivated += t => _tabs.SelectedTab = t;
        _docs.CloseDocumentRequested += t => CloseTab(t);
        _docs.ContextMenuRequested += (t, c, p) => ShowTabContextMenu(t, c, p);
        _docs.HideRequested += (_, _) => SetDocSelectorVisible(false);
        // Tab additions and removals from any source schedule a single deferred refresh of the
        // document selector.
        _tabs.ControlAdded += (_, _) => QueueDocListRefresh();
        _tabs.ControlRemoved += (_, _) => QueueDocListRefresh();
        // The check is posted so that it runs after activation completes rather than inside the
        // Activated event itself.
        Activated += (_, _) => BeginInvoke(CheckExternalChanges);
    }

    /// <summary>
    /// Null when no page is selected; every command that uses Current tolerates null.
    /// </summary>
    private EditorTab? Current => _tabs.SelectedTab as EditorTab;
    /// <summary>
    /// Casts every page to EditorTab. In this class only CreateTab adds new pages, and MoveTab
    /// re-inserts existing ones.
    /// </summary>
    private IEnumerable<EditorTab> AllTabs => _tabs.TabPages.Cast<EditorTab>();

    // ------------------------------------------------------------------ startup

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Session files that no longer exist are skipped. quiet: true suppresses the create-file
        // prompt, the large-file prompt and error boxes.
        if (_settings.RestoreSession)
        {
            foreach (var sf in _settings.Session)
            {
                if (!File.Exists(sf.Path)) continue;
                // The encoding is looked up by name. An unknown or missing name yields null, which
                // leaves the encoding choice to tab.Load.
                var enc = sf.Encoding == null ? null : TextEncodings.All.FirstOrDefault(x => x.Name == sf.Encoding);
                var tab = OpenFile(sf.Path, enc, quiet: true);
                if (tab != null)
                {
                    // The caret is clamped because the file may have shrunk since the session was
                    // saved; for example, a saved caret of 500 in a 300-character file moves to
                    // 300.
                    tab.Editor.GotoPosition(Math.Min(sf.Caret, tab.Editor.TextLength));
                    tab.Editor.FirstVisibleLine = sf.FirstLine;
                }
            }
            // The saved index is range-checked because skipped or failed files can leave fewer
            // tabs than were saved.
            if (_settings.SessionActiveIndex >= 0 && _settings.SessionActiveIndex < _tabs.TabCount)
                _tabs.SelectedIndex = _settings.SessionActiveIndex;
        }
        // Command-line files open after the session, so the last one ends up selected. A path that
        // is already open simply activates its tab.
        foreach (var f in _startupFiles)
            OpenFile(f);
        // Guarantees at least one tab after startup, even with no session and no arguments.
        if (_tabs.TabCount == 0)
            NewDocument();
        OnActiveTabChanged();
        UpdateExplorerItem();
        _docs.SetDocuments(AllTabs, Current);
        // Forces layout so the split containers have their real sizes before splitter distances
        // are computed from them.
        PerformLayout();
        // rememberSize is false because the panels' current sizes are layout defaults, which must
        // not overwrite the saved widths and heights.
        SetDocSelectorVisible(_settings.ShowDocumentSelector, false);
        SetResultsVisible(_settings.ShowResults, false);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus is set here rather than in OnLoad because the window must be visible to take
        // focus.
        Current?.Editor.Focus();
        UpdateLicenseUi();
        // An activation key passed at launch is handled after the window is shown, so its message
        // boxes have a visible owner.
        if (_activationKey != null)
            BeginInvoke(() => ActivateFromLink(_activationKey));
        // Not awaited. The method catches its own network, timeout and JSON errors, and an
        // automatic check returns early when disabled or recent.
        CheckForUpdatesAsync(manual: false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Each modified tab is selected before its prompt so the user sees which document is
        // meant. One Cancel stops the close and leaves later tabs untouched.
        base.OnFormClosing(e);
        foreach (var tab in AllTabs.ToList())
        {
            if (!tab.IsModified) continue;
            _tabs.SelectedTab = tab;
            if (!ConfirmDiscard(tab))
            {
                e.Cancel = true;
                return;
            }
        }
        // Stops any running find-in-files search before the settings are written.
        _results.Cancel();
        SaveSessionAndSettings();
    }

    private void SaveSessionAndSettings()
    {
        // Only tabs with a file path are stored, so untitled documents are not part of a restored
        // session.
        _settings.Session = AllTabs.Where(t => t.FilePath != null)
            .Select(t => new AppSettings.SessionFile
            {
                Path = t.FilePath,
                Caret = t.Editor.CurrentPosition,
                FirstLine = t.Editor.FirstVisibleLine,
                Encoding = t.Encoding.Name,
            }).ToList();
        var cur = Current;
        // The index counts only tabs that have a path, matching the Session list. An untitled
        // current tab stores 0.
        _settings.SessionActiveIndex = cur?.FilePath == null ? 0 : AllTabs.Where(t => t.FilePath != null).ToList().IndexOf(cur);
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // When the window is maximized or minimized, RestoreBounds holds the normal-state
        // rectangle, and that is the one worth restoring next time.
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowBounds = new[] { r.X, r.Y, r.Width, r.Height };
        _settings.ShowToolbar = _toolbar.Visible;
        // Panel sizes are captured only while the panels are visible. A collapsed panel keeps the
        // value saved when it was hidden.
        if (!_docSplit.Panel1Collapsed)
            _settings.DocumentSelectorWidth = _docSplit.SplitterDistance;
        if (!_split.Panel2Collapsed)
            _settings.ResultsHeight = _split.Height - _split.SplitterDistance;
        _settings.Save();
    }

    private void RestoreWindowBounds()
    {
        var b = _settings.WindowBounds;
        // Saved bounds are used only when there are four values, with width over 200 and height
        // over 150. A valid rectangle touching no screen's working area is ignored and leaves the
        // form's defaults; a missing or invalid one gives 1100×750 centered.
        if (b is { Length: 4 } && b[2] > 200 && b[3] > 150)
        {
            var rect = new Rectangle(b[0], b[1], b[2], b[3]);
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = rect;
            }
        }
        else
        {
            Size = new Size(1100, 750);
            StartPosition = FormStartPosition.CenterScreen;
        }
        // Maximized state is applied after the bounds, so the normal-state rectangle stays
        // available in RestoreBounds.
        if (_settings.WindowMaximized)
            WindowState = FormWindowState.Maximized;
    }

    /// <summary>Called by the single-instance pipe when the app is launched again with files.</summary>
    public void OpenFromOtherInstance(string[] files)
    {
        // Each file goes through OpenFile, so files that are already open are only activated.
        foreach (var f in files)
            OpenFile(f);
        // The window is brought back from minimized before Activate so the user can see it.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    // ------------------------------------------------------------------ menu

    private static ToolStripMenuItem Item(string text, EventHandler? click, Keys keys = Keys.None, string? display = null)
    {
        // Each argument is optional. display only changes the shortcut text, which lets items show
        // keys that are handled elsewhere (the editor's own Ctrl+Z) or have no readable name (Oem2
        // shown as "Ctrl+/").
        var it = new ToolStripMenuItem(text);
        if (click != null) it.Click += click;
        if (keys != Keys.None) it.ShortcutKeys = keys;
        if (display != null) it.ShortcutKeyDisplayString = display;
        return it;
    }

    private static ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
    {
        var m = new ToolStripMenuItem(text);
        m.DropDownItems.AddRange(items);
        return m;
    }

    private static ToolStripSeparator Sep() => new();

    private void BuildMenu()
    {
        // The Recent and Window menus are rebuilt on every opening because their contents change.
        // They are also filled once here so they are not empty before they are first opened.
        _recentMenu = Menu("Recent &Files");
        _recentMenu.DropDownOpening += (_, _) => FillRecentMenu();
        FillRecentMenu();

        // Two menus are built from the same encoding list, one reloading the file from disk and
        // one re-saving it.
        var reopenMenu = Menu("Reopen with &Encoding");
        FillEncodingMenu(reopenMenu, enc => ReopenWithEncoding(enc));
        var saveAsEncMenu = Menu("Save with Enco&ding");
        FillEncodingMenu(saveAsEncMenu, enc => SaveWithEncoding(enc));

        _readOnlyItem = Item("Read-Only &Mode", (_, _) => ToggleReadOnly());

        // Items that have ShortcutKeys are triggered by the menu strip even while the menu is
        // closed.
        var file = Menu("&File",
            Item("&New", (_, _) => NewDocument(), Keys.Control | Keys.N),
            Item("&Open...", (_, _) => OpenDialog(), Keys.Control | Keys.O),
            _recentMenu,
            Item("&Revert to Saved", (_, _) => Revert()),
            reopenMenu,
            Sep(),
            Item("&Save", (_, _) => Save(Current), Keys.Control | Keys.S),
            Item("Save &As...", (_, _) => SaveAs(Current), Keys.Control | Keys.Shift | Keys.S),
            saveAsEncMenu,
            Item("Save a Cop&y As...", (_, _) => SaveCopy()),
            Item("Save A&ll", (_, _) => SaveAll(), Keys.Control | Keys.Alt | Keys.S),
            Sep(),
            Item("&Close", (_, _) => CloseTab(Current), Keys.Control | Keys.W),
            Item("Close All", (_, _) => CloseAll(null), Keys.Control | Keys.Shift | Keys.W),
            Sep(),
            Item("Page Set&up...", (_, _) => PageSetup()),
            Item("Print Pre&view...", (_, _) => Print(preview: true)),
            Item("&Print...", (_, _) => Print(false), Keys.Control | Keys.P),
            Sep(),
            _readOnlyItem,
            Item("Open Contain&ing Folder", (_, _) => OpenContainingFolder(Current)),
            Item("Copy Full Pa&th", (_, _) => CopyPath(Current)),
            Sep(),
            Item("E&xit", (_, _) => Close(), Keys.Alt | Keys.F4));

        // Edit items set only a display string, not ShortcutKeys, so Ctrl+Z, Ctrl+C and similar
        // keys reach the Scintilla editor's own bindings.
        var edit = Menu("&Edit",
            Item("&Undo", (_, _) => Current?.Editor.Undo(), display: "Ctrl+Z"),
            Item("&Redo", (_, _) => Current?.Editor.Redo(), display: "Ctrl+Y"),
            Sep(),
            Item("Cu&t", (_, _) => Current?.Editor.Cut(), display: "Ctrl+X"),
            Item("&Copy", (_, _) => Current?.Editor.Copy(), display: "Ctrl+C"),
            Item("&Paste", (_, _) => Current?.Editor.Paste(), display: "Ctrl+V"),
            Item("&Delete", (_, _) => Current?.Editor.Clear(), display: "Del"),
            Item("Select &All", (_, _) => Current?.Editor.SelectAll(), display: "Ctrl+A"),
            Sep(),
            Item("Duplicat&e Line / Selection", (_, _) => Exec(Command.SelectionDuplicate), Keys.Control | Keys.D),
            Item("Delete &Line", (_, _) => Exec(Command.LineDelete), Keys.Control | Keys.Shift | Keys.K),
            Item("Move Line Up", (_, _) => Exec(Command.MoveSelectedLinesUp), Keys.Alt | Keys.Up),
            Item("Move Line Down", (_, _) => Exec(Command.MoveSelectedLinesDown), Keys.Alt | Keys.Down),
            Item("&Join Lines", (_, _) => JoinLines(), Keys.Control | Keys.J),
            Item("Toggle C&omment", (_, _) => ToggleComment(), Keys.Control | Keys.Oem2, "Ctrl+/"),
            Sep(),
            Menu("Change Ca&se",
                Item("&UPPERCASE", (_, _) => TransformSelection(s => s.ToUpper(CultureInfo.CurrentCulture)), Keys.Control | Keys.Shift | Keys.U),
                Item("&lowercase", (_, _) => TransformSelection(s => s.ToLower(CultureInfo.CurrentCulture)), Keys.Control | Keys.U),
                Item("&Title Case", (_, _) => TransformSelection(s => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower(CultureInfo.CurrentCulture)))),
                Item("&Sentence case", (_, _) => TransformSelection(SentenceCase)),
                Item("&iNVERT cASE", (_, _) => TransformSelection(InvertCase))),
            Item("Insert Date/Ti&me", (_, _) => Current?.Editor.ReplaceSelection(DateTime.Now.ToString("g", CultureInfo.CurrentCulture)), Keys.Alt | Keys.Shift | Keys.D));

        var search = Menu("&Search",
            Item("&Find...", (_, _) => _findBar.ShowFind(false), Keys.Control | Keys.F, display: "Ctrl+F / F5"),
            Item("&Replace...", (_, _) => _findBar.ShowFind(true), Keys.Control | Keys.H, display: "Ctrl+H / F8"),
            Item("Find &Next", (_, _) => _findBar.FindNext(true), Keys.F3),
            Item("Find &Previous", (_, _) => _findBar.FindNext(false), Keys.Shift | Keys.F3),
            Item("Find Next &Selected", (_, _) => FindSelected(true), Keys.Control | Keys.F3),
            Item("Find &in Files...", (_, _) => ShowFindInFiles(), Keys.Control | Keys.Shift | Keys.F),
            Sep(),
            Item("&Go to Line...", (_, _) => GoToLine(), Keys.Control | Keys.G),
            Item("Go to &Matching Bracket", (_, _) => GoToMatchingBrace(), Keys.Control | Keys.M),
            Sep(),
            Item("Toggle &Bookmark", (_, _) => Current?.ToggleBookmark(Current.Editor.CurrentLine), Keys.Control | Keys.F2),
            Item("Next Bookmar&k", (_, _) => Current?.GotoNextBookmark(true), Keys.F2),
            Item("Previous Bookm&ark", (_, _) => Current?.GotoNextBookmark(false), Keys.Shift | Keys.F2),
            Item("&Clear Bookmarks", (_, _) => Current?.Editor.MarkerDeleteAll(EditorTab.BookmarkMarker), Keys.Control | Keys.Shift | Keys.F2));

        // Toggles visibility directly. SaveSessionAndSettings later copies _toolbar.Visible into
        // the settings.
        _toolbarItem = Item("Tool&bar", (_, _) => { _toolbar.Visible = !_toolbar.Visible; _toolbarItem.Checked = _toolbar.Visible; });
        _toolbarItem.Checked = _settings.ShowToolbar;
        // Each view toggle flips one setting, then ApplySettingsToAll pushes it into every tab and
        // saves. The check marks are refreshed by UpdateViewMenu when View opens.
        _wrapItem = Item("&Word Wrap", (_, _) => ToggleSetting(s => s.WordWrap = !s.WordWrap), Keys.Alt | Keys.Z);
        _lineNumItem = Item("&Line Numbers", (_, _) => ToggleSetting(s => s.ShowLineNumbers = !s.ShowLineNumbers));
        _wsItem = Item("Show W&hitespace", (_, _) => ToggleSetting(s => s.ShowWhitespace = !s.ShowWhitespace));
        _eolItem = Item("Show Line &Endings", (_, _) => ToggleSetting(s => s.ShowEol = !s.ShowEol));
        _curLineItem = Item("Highlight &Current Line", (_, _) => ToggleSetting(s => s.HighlightCurrentLine = !s.HighlightCurrentLine));
        _changeBarItem = Item("Chan&ge Bar", (_, _) => ToggleSetting(s => s.ShowChangeHistory = !s.ShowChangeHistory));
        // Theme items set the value rather than toggle it. UpdateViewMenu expects Light at index 0
        // and Dark at index 1.
        _themeMenu = Menu("&Theme",
            Item("&Light", (_, _) => ToggleSetting(s => s.Theme = EditorTheme.Light)),
            Item("&Dark", (_, _) => ToggleSetting(s => s.Theme = EditorTheme.Dark)));
        _languageMenu = Menu("&Syntax Highlighting");
        foreach (var lang in Languages.All)
        {
            // foreach gives each iteration its own lang variable, so every item applies its own
            // language.
            _languageMenu.DropDownItems.Add(Item(lang.Name, (_, _) => Current?.ApplyLanguage(lang)));
        }

        var view = Menu("&View",
            _toolbarItem,
            _docsItem = Item("&Document Selector", (_, _) => SetDocSelectorVisible(_docSplit.Panel1Collapsed), Keys.Control | Keys.Shift | Keys.D),
            _resultsItem = Item("Search &Results", (_, _) => SetResultsVisible(_split.Panel2Collapsed), Keys.Control | Keys.Shift | Keys.R),
            Item("Go to Document &List", (_, _) => { SetDocSelectorVisible(true); BeginInvoke(_docs.FocusFilter); }, Keys.Control | Keys.Shift | Keys.O),
            Sep(),
            _wrapItem, _lineNumItem, _wsItem, _eolItem, _curLineItem, _changeBarItem,
            Item("&Font...", (_, _) => ChooseFont()),
            Sep(),
            _languageMenu,
            _themeMenu,
            Sep(),
            Item("Zoom &In", (_, _) => Current?.Editor.ZoomIn(), Keys.Control | Keys.Oemplus, "Ctrl++"),
            Item("Zoom &Out", (_, _) => Current?.Editor.ZoomOut(), Keys.Control | Keys.OemMinus, "Ctrl+-"),
            Item("&Reset Zoom", (_, _) => { if (Current != null) Current.Editor.Zoom = 0; }, Keys.Control | Keys.D0, "Ctrl+0"),
            Sep(),
            Item("&Fold All", (_, _) => Current?.Editor.FoldAll(FoldAction.Contract)),
            Item("&Unfold All", (_, _) => Current?.Editor.FoldAll(FoldAction.Expand)));
        // Check marks are set when the menu opens rather than on every setting change.
        view.DropDownOpening += (_, _) => UpdateViewMenu();

        var lineEndings = Menu("&Line Endings",
            Item("Windows (CRLF)", (_, _) => ConvertEol(LineEnding.CRLF)),
            Item("Unix / macOS (LF)", (_, _) => ConvertEol(LineEnding.LF)),
            Item("Classic Mac (CR)", (_, _) => ConvertEol(LineEnding.CR)));
        // CheckEolItems relies on these three items being in CRLF, LF, CR order.
        lineEndings.DropDownOpening += (_, _) => CheckEolItems(lineEndings.DropDownItems);

        var tools = Menu("&Tools",
            Menu("&Sort Lines",
                Item("&Ascending", (_, _) => TransformLines(l => l.OrderBy(x => x, StringComparer.CurrentCulture))),
                Item("&Descending", (_, _) => TransformLines(l => l.OrderByDescending(x => x, StringComparer.CurrentCulture))),
                Item("Ascending, &ignore case", (_, _) => TransformLines(l => l.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))),
                Item("&Numeric", (_, _) => TransformLines(l => l.OrderBy(LeadingNumber).ThenBy(x => x, StringComparer.CurrentCulture))),
                Item("By &length", (_, _) => TransformLines(l => l.OrderBy(x => x.Length))),
                Item("&Reverse order", (_, _) => TransformLines(l => l.Reverse()))),
            Item("Remove &Duplicate Lines", (_, _) => TransformLines(l => l.Distinct())),
            Item("Remove &Blank Lines", (_, _) => TransformLines(l => l.Where(x => x.Trim().Length > 0))),
            Item("&Trim Trailing Whitespace", (_, _) => Current?.TrimTrailingWhitespace()),
            Item("Convert Tabs to Spa&ces", (_, _) => TabsToSpaces()),
            Item("Convert Leading Spaces to T&abs", (_, _) => LeadingSpacesToTabs()),
            lineEndings,
            Sep(),
            Item("&Word Count / Statistics...", (_, _) => ShowStatistics()),
            Sep(),
            _explorerItem = Item("Add \"Edit with BriviNix\" to Explorer &Menu", (_, _) => ToggleExplorerIntegration()),
            Item("&Preferences...", (_, _) => ShowPreferences(), Keys.Control | Keys.Oemcomma, "Ctrl+,"));

        _windowMenu = Menu("&Window");
        _windowMenu.DropDownOpening += (_, _) => FillWindowMenu();
        FillWindowMenu();

        var help = Menu("&Help",
            Item("&Keyboard Shortcuts", (_, _) => ShowShortcuts(), Keys.F1),
            Sep());
        // The licence and update items are placed between the shortcut item and About, separated
        // by separators.
        help.DropDownItems.AddRange(LicenseMenuItems());
        help.DropDownItems.Add(Sep());
        help.DropDownItems.Add(Item("&About BriviNix", (_, _) => ShowAbout()));

        _menu.Items.AddRange(new ToolStripItem[] { file, edit, search, view, tools, _windowMenu, help });
    }

    private void FillEncodingMenu(ToolStripMenuItem menu, Action<FileEncoding> action)
    {
        // Common encodings go at the top level; the rest are grouped by their Group name under
        // "Other".
        foreach (var enc in TextEncodings.Common)
        {
            menu.DropDownItems.Add(Item(enc.Name, (_, _) => action(enc)));
        }
        var other = Menu("Other");
        foreach (var group in TextEncodings.Other.GroupBy(x => x.Group))
        {
            var groupMenu = Menu(group.Key);
            foreach (var enc in group)
            {
                groupMenu.DropDownItems.Add(Item(enc.Name, (_, _) => action(enc)));
            }
            other.DropDownItems.Add(groupMenu);
        }
        menu.DropDownItems.Add(Sep());
        menu.DropDownItems.Add(other);
        menu.DropDownOpening += (_, _) =>
        {
            // Only top-level items are checked here; entries inside "Other" and its groups are not
            // visited. An item is ticked when its text equals the current tab's encoding name.
            foreach (var item in menu.DropDownItems.OfType<ToolStripMenuItem>())
                item.Checked = Current != null && item.Text == Current.Encoding.Name;
        };
    }

    private void FillRecentMenu()
    {
        // The first nine paths get &1..&9 mnemonics and later ones are space-padded to align.
        // Ampersands are doubled so they show literally; for example, entry 2 "C:\R&D\a.txt"
        // becomes "&2  C:\R&&D\a.txt".
        _recentMenu.DropDownItems.Clear();
        int n = 1;
        foreach (var path in _settings.RecentFiles)
        {
            string label = (n <= 9 ? "&" + n + "  " : "    ") + path.Replace("&", "&&");
            _recentMenu.DropDownItems.Add(Item(label, (_, _) => OpenFile(path)));
            n++;
        }
        if (_settings.RecentFiles.Count == 0)
        {
            _recentMenu.DropDownItems.Add(new ToolStripMenuItem("(empty)") { Enabled = false });
        }
        else
        {
            _recentMenu.DropDownItems.Add(Sep());
            // Clearing empties the settings list; the menu itself is rebuilt the next time it
            // opens.
            _recentMenu.DropDownItems.Add(Item("Clear List", (_, _) => _settings.RecentFiles.Clear()));
        }
    }

    private void FillWindowMenu()
    {
        _windowMenu.DropDownItems.Clear();
        _windowMenu.DropDownItems.Add(Item("&Next Document", (_, _) => CycleTab(1), display: "Ctrl+Tab"));
        _windowMenu.DropDownItems.Add(Item("&Previous Document", (_, _) => CycleTab(-1), display: "Ctrl+Shift+Tab"));
        _windowMenu.DropDownItems.Add(Sep());
        int n = 1;
        foreach (var tab in AllTabs)
        {
            // Rebuilt on every opening, in tab order. "Alt+n" is display text only, since
            // ProcessCmdKey handles Alt+1..9, and modified documents get a trailing bullet.
            var item = Item((n <= 9 ? "&" + n + "  " : "    ") + (tab.FilePath ?? tab.DisplayName).Replace("&", "&&") + (tab.IsModified ? " •" : ""),
                (_, _) => _tabs.SelectedTab = tab);
            if (n <= 9) item.ShortcutKeyDisplayString = "Alt+" + n;
            item.Checked = tab == Current;
            _windowMenu.DropDownItems.Add(item);
            n++;
        }
    }

    private void UpdateViewMenu()
    {
        _wrapItem.Checked = _settings.WordWrap;
        _lineNumItem.Checked = _settings.ShowLineNumbers;
        _wsItem.Checked = _settings.ShowWhitespace;
        _eolItem.Checked = _settings.ShowEol;
        _curLineItem.Checked = _settings.HighlightCurrentLine;
        _changeBarItem.Checked = _settings.ShowChangeHistory;
        _toolbarItem.Checked = _toolbar.Visible;
        ((ToolStripMenuItem)_themeMenu.DropDownItems[0]).Checked = _settings.Theme == EditorTheme.Light;
        ((ToolStripMenuItem)_themeMenu.DropDownItems[1]).Checked = _settings.Theme == EditorTheme.Dark;
        // Languages are matched by display name. With no tab, nothing is checked.
        foreach (ToolStripMenuItem item in _languageMenu.DropDownItems)
            item.Checked = item.Text == Current?.Language.Name;
    }

    private void CheckEolItems(ToolStripItemCollection items)
    {
        // With no current tab, le is null and all three items end up unchecked.
        var le = Current?.LineEnding;
        ((ToolStripMenuItem)items[0]).Checked = le == LineEnding.CRLF;
        ((ToolStripMenuItem)items[1]).Checked = le == LineEnding.LF;
        ((ToolStripMenuItem)items[2]).Checked = le == LineEnding.CR;
    }

    // ----------------------------------------------------------- toolbar / status

    private ToolStripButton ToolButton(char glyph, string tip, EventHandler click)
    {
        // Each button shows a single character in an icon font instead of an image, so the toolbar
        // needs no image resources.
        var b = new ToolStripButton(glyph.ToString())
        {
            Font = new Font("Segoe MDL2 Assets", 11f),
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Padding = new Padding(4, 2, 4, 2),
        };
        b.Click += click;
        return b;
    }

    private void BuildToolbar()
    {
        // The wrap, whitespace, selector and results buttons are kept in fields so their Checked
        // state can follow the settings and the panel visibility.
        _wrapButton = ToolButton('\uE751', "Word wrap (Alt+Z)", (_, _) => ToggleSetting(s => s.WordWrap = !s.WordWrap));
        _wsButton = ToolButton('¶', "Show whitespace", (_, _) => ToggleSetting(s => s.ShowWhitespace = !s.ShowWhitespace));
        // This button shows a pilcrow from a regular text font, so it overrides the icon font set
        // by ToolButton.
        _wsButton.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _docsButton = ToolButton('\uE8A0', "Show/hide document selector (Ctrl+Shift+D)", (_, _) => SetDocSelectorVisible(_docSplit.Panel1Collapsed));
        _resultsButton = ToolButton('\uE8BC', "Show/hide search results (Ctrl+Shift+R)", (_, _) => SetResultsVisible(_split.Panel2Collapsed));
        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _docsButton, _resultsButton, new ToolStripSeparator(),
            ToolButton('\uE8A5', "New (Ctrl+N)", (_, _) => NewDocument()),
            ToolButton('\uE8E5', "Open (Ctrl+O)", (_, _) => OpenDialog()),
            ToolButton('\uE74E', "Save (Ctrl+S)", (_, _) => Save(Current)),
            ToolButton('\uE78C', "Save all (Ctrl+Alt+S)", (_, _) => SaveAll()),
            new ToolStripSeparator(),
            ToolButton('\uE749', "Print (Ctrl+P)", (_, _) => Print(false)),
            new ToolStripSeparator(),
            ToolButton('\uE8C6', "Cut (Ctrl+X)", (_, _) => Current?.Editor.Cut()),
            ToolButton('\uE8C8', "Copy (Ctrl+C)", (_, _) => Current?.Editor.Copy()),
            ToolButton('\uE77F', "Paste (Ctrl+V)", (_, _) => Current?.Editor.Paste()),
            new ToolStripSeparator(),
            ToolButton('\uE7A7', "Undo (Ctrl+Z)", (_, _) => Current?.Editor.Undo()),
            ToolButton('\uE7A6', "Redo (Ctrl+Y)", (_, _) => Current?.Editor.Redo()),
            new ToolStripSeparator(),
            ToolButton('\uE721', "Find (Ctrl+F)", (_, _) => _findBar.ShowFind(false)),
            ToolButton('\uE8AB', "Replace (Ctrl+H)", (_, _) => _findBar.ShowFind(true)),
            ToolButton('\uE71D', "Find in files (Ctrl+Shift+F)", (_, _) => ShowFindInFiles()),
            new ToolStripSeparator(),
            _wrapButton, _wsButton,
            new ToolStripSeparator(),
            ToolButton('\uE8A3', "Zoom in (Ctrl++)", (_, _) => Current?.Editor.ZoomIn()),
            ToolButton('\uE71F', "Zoom out (Ctrl+-)", (_, _) => Current?.Editor.ZoomOut()),
        });
    }

    private void BuildStatusBar()
    {
        // The status-bar language drop-down mirrors the View menu and checks the active language
        // when it opens.
        foreach (var lang in Languages.All)
        {
            _langButton.DropDownItems.Add(Item(lang.Name, (_, _) => Current?.ApplyLanguage(lang)));
        }
        _langButton.DropDownOpening += (_, _) =>
        {
            foreach (ToolStripMenuItem item in _langButton.DropDownItems)
                item.Checked = item.Text == Current?.Language.Name;
        };

        // Save-with-encoding: common formats inline so users don't miss the feature.
        _encButton.DropDownItems.Add(new ToolStripLabel("Save with encoding:") { ForeColor = SystemColors.GrayText });
        // Common encodings appear directly under the save label. The rest are reached through
        // "Other", and reopening through its own submenu.
        foreach (var enc in TextEncodings.Common)
        {
            _encButton.DropDownItems.Add(Item(enc.Name, (_, _) => SaveWithEncoding(enc)));
        }
        var otherSave = Menu("Other");
        var otherReopen = Menu("Reopen with Encoding");
        foreach (var enc in TextEncodings.Common)
        {
            otherReopen.DropDownItems.Add(Item(enc.Name, (_, _) => ReopenWithEncoding(enc)));
        }
        otherReopen.DropDownItems.Add(Sep());
        // Each group produces two submenus with identical lists, one wired to save and one to
        // reopen.
        foreach (var group in TextEncodings.Other.GroupBy(x => x.Group))
        {
            var gs = Menu(group.Key);
            var gr = Menu(group.Key);
            foreach (var enc in group)
            {
                gs.DropDownItems.Add(Item(enc.Name, (_, _) => SaveWithEncoding(enc)));
                gr.DropDownItems.Add(Item(enc.Name, (_, _) => ReopenWithEncoding(enc)));
            }
            otherSave.DropDownItems.Add(gs);
            otherReopen.DropDownItems.Add(gr);
        }
        _encButton.DropDownItems.Add(otherSave);
        _encButton.DropDownItems.Add(Sep());
        _encButton.DropDownItems.Add(otherReopen);
        _encButton.DropDownOpening += (_, _) =>
        {
            // Ticks top-level items matching the current encoding. Reopen is disabled for untitled
            // tabs because there is no file on disk to reload.
            foreach (var item in _encButton.DropDownItems.OfType<ToolStripMenuItem>())
                item.Checked = item.Text == Current?.Encoding.Name;
            otherReopen.Enabled = Current?.FilePath != null;
        };

        _eolButton.DropDownItems.Add(Item("Windows (CRLF)", (_, _) => ConvertEol(LineEnding.CRLF)));
        _eolButton.DropDownItems.Add(Item("Unix / macOS (LF)", (_, _) => ConvertEol(LineEnding.LF)));
        _eolButton.DropDownItems.Add(Item("Classic Mac (CR)", (_, _) => ConvertEol(LineEnding.CR)));
        _eolButton.DropDownOpening += (_, _) => CheckEolItems(_eolButton.DropDownItems);

        // Local factory for a 4 px label with an etched left border, used as a divider between
        // status sections.
        ToolStripStatusLabel StatusSep() => new() { BorderSides = ToolStripStatusLabelBorderSides.Left, BorderStyle = Border3DStyle.Etched, AutoSize = false, Width = 4 };
        // _msgLabel springs to take all spare width, which pushes the other items to the right
        // edge.
        _status.Items.AddRange(new ToolStripItem[] { _msgLabel, _licenseLabel, _posLabel, _selLabel, StatusSep(), _langButton, StatusSep(), _encButton, StatusSep(), _eolButton, StatusSep(), _insLabel, StatusSep(), _zoomLabel });
        _status.ShowItemToolTips = true;
    }

    private void UpdateStatus()
    {
        var tab = Current;
        if (tab == null) return;
        var ed = tab.Editor;
        int pos = ed.CurrentPosition;
        int line = ed.LineFromPosition(pos);
        // Scintilla lines and columns are 0-based, so one is added for display.
        _posLabel.Text = $"Ln {line + 1:N0}, Col {ed.GetColumn(pos) + 1:N0}";
        int selLen = Math.Abs(ed.SelectionEnd - ed.SelectionStart);
        if (ed.Selections.Count > 1)
            _selLabel.Text = $"{ed.Selections.Count} selections";
        else if (selLen > 0)
        {
            int lines = ed.LineFromPosition(ed.SelectionEnd) - ed.LineFromPosition(ed.SelectionStart) + 1;
            _selLabel.Text = lines > 1 ? $"Sel {selLen:N0} chars, {lines:N0} lines" : $"Sel {selLen:N0}";
        }
        else
            _selLabel.Text = $"{ed.Lines.Count:N0} lines";
        _langButton.Text = tab.Language.Name;
        _encButton.Text = tab.Encoding.Name;
        _eolButton.Text = tab.LineEnding.ToString();
        _insLabel.Text = ed.Overtype ? "OVR" : "INS";
        // The zoom percentage is relative to the configured font size; see ZoomPercent.
        _zoomLabel.Text = $"{ZoomPercent(ed.Zoom)}%";
        _wrapButton.Checked = _settings.WordWrap;
        _wsButton.Checked = _settings.ShowWhitespace;
        _readOnlyItem.Checked = ed.ReadOnly;
    }

    private int ZoomPercent(int zoom)
    {
        // Scintilla zoom adds points to the font size. For example, 10 pt with zoom 2 gives 12/10
        // = 120%, and zoom −3 gives 70%.
        float cur = _settings.FontSize + zoom;
        return (int)Math.Round(cur / _settings.FontSize * 100);
    }

    private void UpdateTitle()
    {
        var tab = Current;
        if (tab == null) { Text = AppName; return; }
        string name = tab.FilePath ?? tab.DisplayName;
        // For example, "• C:\notes.txt [Read Only] - " followed by AppName for a modified
        // read-only file; untitled tabs show their DisplayName.
        Text = $"{(tab.IsModified ? "• " : "")}{name}{(tab.Editor.ReadOnly ? " [Read Only]" : "")} - {AppName}";
    }

    private void SetMessage(string text) => _msgLabel.Text = text;

    // --------------------------------------------------------------------- tabs

    private EditorTab CreateTab()
    {
        // Every tab gets its state, zoom, Insert-key and drag handlers here, since this is where
        // all new tabs are made.
        var tab = new EditorTab(_settings);
        // lastLabel is captured per tab. It remembers the last path, name, modified and read-only
        // combination that was painted.
        string lastLabel = "";
        tab.StateChanged += (_, _) =>
        {
            // Status and title update on every state change of the active tab. The strip and list
            // repaint only when one of the four labelled values changes, so caret moves do not
            // repaint them.
            if (tab == Current) { UpdateStatus(); UpdateTitle(); }
            string label = $"{tab.FilePath}|{tab.DisplayName}|{tab.IsModified}|{tab.Editor.ReadOnly}";
            if (label == lastLabel) return;
            lastLabel = label;
            _strip.Invalidate();
            _docs.RefreshItems();
        };
        tab.Editor.ZoomChanged += (_, _) => SyncZoom(tab);
        // Insert switches overtype inside the editor without raising StateChanged, so the INS/OVR
        // label is refreshed on key release.
        tab.Editor.KeyUp += (_, e) => { if (e.KeyCode == Keys.Insert) UpdateStatus(); };
        tab.Editor.AllowDrop = true;
        tab.Editor.DragEnter += OnDragEnter;
        tab.Editor.DragDrop += OnDragDrop;
        // Adding the page raises ControlAdded, which queues a document-list refresh.
        _tabs.TabPages.Add(tab);
        return tab;
    }

    private void SyncZoom(EditorTab source)
    {
        // Zoom is shared by all tabs and stored in settings. The flag stops the ZoomChanged raised
        // by each assignment below from re-entering.
        if (_syncingZoom) return;
        _syncingZoom = true;
        _settings.Zoom = source.Editor.Zoom;
        foreach (var t in AllTabs)
            if (t != source) t.Editor.Zoom = _settings.Zoom;
        _syncingZoom = false;
        UpdateStatus();
    }

    private void OnActiveTabChanged()
    {
        var tab = Current;
        if (tab == null) return;
        // Records the newly active tab.
        _hookedTab = tab;
        UpdateStatus();
        UpdateTitle();
        // The find bar re-applies its match highlighting to the newly active editor.
        _findBar.RefreshHighlights();
        _docs.SetCurrent(tab);
        _strip.EnsureActiveVisible();
        // The editor takes focus unless the user is working in the find bar or the document list,
        // so switching tabs from there does not pull the caret away.
        if (!_findBar.ContainsFocus && !_docs.ContainsFocus) tab.Editor.Focus();
        // Every activation of a tab re-checks all open files against their timestamps on disk.
        CheckExternalChanges();
    }

    private void QueueDocListRefresh()
    {
        // The flag stays set until the posted callback runs, so opening ten files posts one
        // rebuild. BeginInvoke needs a window handle, so nothing is queued before one exists;
        // OnLoad rebuilds the list directly.
        if (_docRefreshPending || !IsHandleCreated) return;
        _docRefreshPending = true;
        BeginInvoke(() =>
        {
            _docRefreshPending = false;
            _docs.SetDocuments(AllTabs, Current);
            _strip.Invalidate();
        });
    }

    private void SetDocSelectorVisible(bool visible, bool rememberSize = true)
    {
        // The width is remembered only when a visible panel is being hidden and rememberSize is
        // true.
        if (!visible && rememberSize && !_docSplit.Panel1Collapsed)
            _settings.DocumentSelectorWidth = _docSplit.SplitterDistance;
        _docSplit.Panel1Collapsed = !visible;
        if (visible)
        {
            // The saved width is clamped between 120 and the split's width minus 200, never below
            // 120; for example, a saved 900 in a 700 px split gives 500.
            _docSplit.SplitterDistance = Math.Clamp(_settings.DocumentSelectorWidth, 120, Math.Max(120, _docSplit.Width - 200));
            _docs.SetDocuments(AllTabs, Current);
        }
        _settings.ShowDocumentSelector = visible;
        _docsItem.Checked = _docsButton.Checked = visible;
        if (!visible) Current?.Editor.Focus();
    }

    private void SetResultsVisible(bool visible, bool rememberSize = true)
    {
        if (!visible && rememberSize && !_split.Panel2Collapsed)
            _settings.ResultsHeight = _split.Height - _split.SplitterDistance;
        _split.Panel2Collapsed = !visible;
        // SplitterDistance counts from the top, so a results height h becomes Height − h. With
        // Height 600, a saved 150 gives 450; a saved 700 is clamped to 480, giving 120.
        if (visible) _split.SplitterDistance = Math.Max(80, _split.Height - Math.Clamp(_settings.ResultsHeight, 80, Math.Max(80, _split.Height - 120)));
        _settings.ShowResults = visible;
        _resultsItem.Checked = _resultsButton.Checked = visible;
        if (!visible) Current?.Editor.Focus();
    }

    private void CycleTab(int delta)
    {
        // With fewer than two tabs there is nowhere to move.
        if (_tabs.TabCount < 2) return;
        // Adding TabCount keeps the sum non-negative when delta is −1; for example, index 0 of 4
        // becomes (0 − 1 + 4) % 4 = 3.
        _tabs.SelectedIndex = (_tabs.SelectedIndex + delta + _tabs.TabCount) % _tabs.TabCount;
    }

    private void MoveTab(EditorTab tab, int newIndex)
    {
        _tabs.SuspendLayout();
        // The index is capped at the count after removal, so a target past the end appends the
        // tab.
        _tabs.TabPages.Remove(tab);
        _tabs.TabPages.Insert(Math.Min(newIndex, _tabs.TabCount), tab);
        _tabs.SelectedTab = tab;
        _tabs.ResumeLayout();
        _strip.Invalidate();
    }

    private void ShowTabContextMenu(EditorTab tab, Control host, Point location)
    {
        // A new menu is built for each request, so the items capture this particular tab.
        var menu = new ContextMenuStrip();
        menu.Items.Add(Item("Close", (_, _) => CloseTab(tab)));
        menu.Items.Add(Item("Close Others", (_, _) => CloseAll(tab)));
        menu.Items.Add(Item("Close All", (_, _) => CloseAll(null)));
        menu.Items.Add(Item("Close Tabs to the Right", (_, _) => CloseToRight(tab)));
        menu.Items.Add(Sep());
        menu.Items.Add(Item("Save", (_, _) => Save(tab)));
        menu.Items.Add(Item("Save As...", (_, _) => SaveAs(tab)));
        menu.Items.Add(Sep());
        var copyPath = Item("Copy Full Path", (_, _) => CopyPath(tab));
        var open = Item("Open Containing Folder", (_, _) => OpenContainingFolder(tab));
        // Path-based items are disabled for untitled tabs.
        copyPath.Enabled = open.Enabled = tab.FilePath != null;
        menu.Items.Add(copyPath);
        menu.Items.Add(open);
        // Disposal is posted rather than done inside Closed, so the menu is not disposed while its
        // own event is still running.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(host, location);
    }

    // ------------------------------------------------------------------- files

    private EditorTab NewDocument()
    {
        var tab = CreateTab();
        // Selecting the tab raises SelectedIndexChanged, which runs OnActiveTabChanged.
        _tabs.SelectedTab = tab;
        tab.Editor.Focus();
        return tab;
    }

    private void OpenDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "All files (*.*)|*.*|Text files (*.txt;*.log;*.md;*.csv)|*.txt;*.log;*.md;*.csv|Source code|*.cs;*.c;*.cpp;*.h;*.java;*.js;*.ts;*.py;*.go;*.rs;*.vb;*.ps1;*.bat;*.cmd;*.sh;*.sql|Web files|*.html;*.htm;*.css;*.js;*.json;*.xml;*.svg|Config files|*.ini;*.cfg;*.conf;*.config;*.json;*.yml;*.yaml;*.toml",
            Title = "Open",
        };
        // Start in the current file's folder.
        var dir = Current?.FilePath != null ? Path.GetDirectoryName(Current.FilePath) : null;
        if (dir != null) dlg.InitialDirectory = dir;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Each selected file goes through OpenFile, so already-open files are only activated.
        foreach (var f in dlg.FileNames)
            OpenFile(f);
    }

    /// <summary>Open a file in a new tab (or activate it if already open).</summary>
    public EditorTab? OpenFile(string path, FileEncoding? encoding = null, bool quiet = false)
    {
        // The path is normalized to a full path; one that cannot be normalized returns null
        // without a message.
        try { path = Path.GetFullPath(path); } catch { return null; }
        // Paths are compared case-insensitively, so "a.txt" from the current directory and
        // "C:\Dir\A.TXT" reach the same tab.
        var existing = AllTabs.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            _tabs.SelectedTab = existing;
            return existing;
        }
        // For a missing file, quiet callers get null. Otherwise the user is offered an empty new
        // file, and the open then continues normally.
        if (!File.Exists(path))
        {
            if (quiet) return null;
            var r = MessageBox.Show(this, path + "\n\nThis file does not exist. Create it?",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return null;
            try { File.WriteAllBytes(path, []); }
            catch (Exception ex) { ShowError("Could not create " + path, ex); return null; }
        }
        long len = new FileInfo(path).Length;
        // Files over 512 MiB ask before loading, unless quiet; a 600 MiB file is reported as "600
        // MB".
        if (len > 512L * 1024 * 1024 && !quiet)
        {
            var r = MessageBox.Show(this, $"This file is {len / 1048576:N0} MB. Opening it may take a while and use a lot of memory. Continue?",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return null;
        }

        // Reuse an empty, unmodified document instead of leaving one behind.
        var reuse = Current != null && Current.IsPristine && _tabs.TabCount == 1 ? Current : null;
        // A reused tab is loaded in place; otherwise a new page is added.
        var tab = reuse ?? CreateTab();
        try
        {
            Cursor = Cursors.WaitCursor;
            tab.Load(path, encoding);
            // When tab.Load reports ReadOnlyFile, the editor is made read-only; the editor is
            // never made writable here.
            if (tab.ReadOnlyFile)
                tab.Editor.ReadOnly = true;
        }
        catch (Exception ex)
        {
            // A newly created tab is removed and disposed on failure. A reused tab stays, so the
            // window never becomes empty.
            if (reuse == null) { _tabs.TabPages.Remove(tab); tab.Dispose(); }
            if (!quiet) ShowError("Could not open " + path, ex);
            return null;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        // The recent list is updated only after a successful load.
        _settings.AddRecent(path);
        _tabs.SelectedTab = tab;
        // Called directly because the selected index may not change when a reused tab is loaded.
        OnActiveTabChanged();
        SetMessage($"Opened {Path.GetFileName(path)} ({tab.Encoding.Name}, {tab.LineEnding})");
        return tab;
    }

    private bool Save(EditorTab? tab)
    {
        if (tab == null) return false;
        // Untitled documents fall through to Save As.
        if (tab.FilePath == null) return SaveAs(tab);
        return WriteFile(tab, tab.FilePath);
    }

    private bool SaveAs(EditorTab? tab)
    {
        if (tab == null) return false;
        var path = AskSavePath(tab, "Save As");
        // A cancelled dialog returns false, which callers such as SaveAll and ConfirmDiscard treat
        // as a failed save.
        return path != null && WriteFile(tab, path);
    }

    private string? AskSavePath(EditorTab tab, string title)
    {
        using var dlg = new SaveFileDialog
        {
            Title = title + $"  (encoding: {tab.Encoding.Name}, line endings: {tab.LineEnding})",
            Filter = "All files (*.*)|*.*|Text files (*.txt)|*.txt",
            FileName = tab.FilePath != null ? Path.GetFileName(tab.FilePath) : tab.DisplayName + ".txt",
            OverwritePrompt = true,
        };
        if (tab.FilePath != null)
            dlg.InitialDirectory = Path.GetDirectoryName(tab.FilePath);
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    private bool WriteFile(EditorTab tab, string path)
    {
        // The licence gate comes first, then the encodability check, which may switch the tab to
        // UTF-8 before writing.
        if (!EnsureCanSave()) return false;
        if (!CheckEncodable(tab)) return false;
        try
        {
            // tab.Save writes the file; the recent list, message, title and status are updated
            // only if it succeeds.
            tab.Save(path);
            _settings.AddRecent(path);
            SetMessage($"Saved {Path.GetFileName(path)} as {tab.Encoding.Name}, {tab.LineEnding}");
            UpdateTitle();
            UpdateStatus();
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied offers Save As, and that outcome becomes this call's result.
            if (MessageBox.Show(this, $"Could not save {path}:\n\n{ex.Message}\n\nSave to a different location?",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                return SaveAs(tab);
            return false;
        }
        catch (Exception ex)
        {
            ShowError("Could not save " + path, ex);
            return false;
        }
    }

    private bool CheckEncodable(EditorTab tab)
    {
        // Lists at most 10 characters that the tab's encoding cannot hold.
        var bad = TextEncodings.FindUnencodable(tab.Editor.Text, tab.Encoding, 10);
        if (bad.Count == 0) return true;
        // Single characters are shown with their code point, e.g. "€ (U+20AC)"; entries longer
        // than one char are shown as they are.
        string list = string.Join("  ", bad.Select(ch => ch.Length == 1 ? $"{ch} (U+{(int)ch[0]:X4})" : ch));
        var r = MessageBox.Show(this, "Some characters cannot be stored in " + tab.Encoding.Name +
            $" and would be lost:\n\n{list}\n\n" +
            "Yes = save as UTF-8 instead (recommended)\nNo = save anyway (they become '?')\nCancel = don't save",
            AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        // Yes switches the tab to UTF-8 and continues, No keeps the encoding, and Cancel or
        // closing the box aborts the save.
        if (r == DialogResult.Yes) { tab.Encoding = TextEncodings.Utf8; return true; }
        return r == DialogResult.No;
    }

    private void SaveCopy()
    {
        var tab = Current;
        // Goes through the licence gate but not CheckEncodable. Characters the encoding lacks are
        // written however TextEncodings.Encode handles them.
        if (tab == null || !EnsureCanSave()) return;
        var path = AskSavePath(tab, "Save a Copy As");
        if (path == null) return;
        try
        {
            // Writes the encoded bytes directly; the tab's path, modified flag and recent list
            // stay unchanged.
            File.WriteAllBytes(path, TextEncodings.Encode(tab.Editor.Text, tab.Encoding));
            SetMessage("Saved a copy to " + path);
        }
        catch (Exception ex) { ShowError("Could not save " + path, ex); }
    }

    private void SaveAll()
    {
        foreach (var tab in AllTabs.Where(t => t.IsModified).ToList())
        {
            // An untitled tab is selected first so its Save As dialog refers to the visible
            // document.
            if (tab.FilePath == null) _tabs.SelectedTab = tab;
            // Stops at the first failed or cancelled save, leaving later modified tabs unsaved.
            if (!Save(tab)) break;
        }
    }

    private void SaveWithEncoding(FileEncoding enc)
    {
        var tab = Current;
        if (tab == null) return;
        var old = tab.Encoding;
        // The encoding is set before Save so that Save writes with it, and it is restored if the
        // save fails or is cancelled.
        tab.Encoding = enc;
        // An untitled, unmodified document only records the choice, to be used when it is first
        // saved.
        if (tab.FilePath == null && !tab.IsModified)
        {
            UpdateStatus();
            SetMessage("This document will be saved as " + enc.Name);
            return;
        }
        if (!Save(tab)) tab.Encoding = old;
        UpdateStatus();
    }

    private void ReopenWithEncoding(FileEncoding enc)
    {
        var tab = Current;
        if (tab?.FilePath == null) return;
        // Asks only when there are unsaved changes, since reloading replaces them.
        if (tab.IsModified && MessageBox.Show(this, "Reopening will discard your unsaved changes. Continue?",
            AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        ReloadTab(tab, enc);
    }

    private void Revert()
    {
        var tab = Current;
        if (tab?.FilePath == null) return;
        if (tab.IsModified && MessageBox.Show(this, "Discard all changes and reload the file from disk?",
            AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        // Reloads with the tab's current encoding, discarding edits after confirmation.
        ReloadTab(tab, tab.Encoding);
    }

    private void ReloadTab(EditorTab tab, FileEncoding enc)
    {
        // Caret and scroll position are captured so the reload does not jump to the top.
        int pos = tab.Editor.CurrentPosition;
        int first = tab.Editor.FirstVisibleLine;
        try
        {
            tab.Load(tab.FilePath!, enc);
            // The caret is clamped to the reloaded length in case the file became shorter.
            tab.Editor.GotoPosition(Math.Min(pos, tab.Editor.TextLength));
            tab.Editor.FirstVisibleLine = first;
            SetMessage($"Reloaded {tab.DisplayName} ({tab.Encoding.Name})");
        }
        catch (Exception ex) { ShowError("Could not reload " + tab.FilePath, ex); }
        UpdateStatus();
    }

    /// <summary>True if it is OK to throw this tab's changes away.</summary>
    private bool ConfirmDiscard(EditorTab tab)
    {
        // When saving is blocked, only OK (discard) or Cancel is offered, since "Save" could not
        // succeed.
        if (!tab.IsModified) return true;
        if (!CanSave)
            // Saving is switched off: nothing can be saved.
            return MessageBox.Show(this, (tab.FilePath ?? tab.DisplayName) + " has unsaved changes, but saving is switched off until a licence key is entered.\n\nClose it and lose the changes? (Choose Cancel to copy the text first, or to enter a key from Help > Licence.)",
                AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;

        var r = MessageBox.Show(this, "Save changes to " + (tab.FilePath ?? tab.DisplayName) + "?",
            AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes returns whether the save succeeded, so a cancelled Save As also cancels the close.
        // No discards, and Cancel or closing the box keeps the tab.
        return r switch
        {
            DialogResult.Yes => Save(tab),
            DialogResult.No => true,
            _ => false,
        };
    }

    private bool CloseTab(EditorTab? tab)
    {
        if (tab == null) return false;
        // The tab is selected before its prompt so the user sees which document is meant.
        _tabs.SelectedTab = tab;
        if (!ConfirmDiscard(tab)) return false;
        int i = _tabs.TabPages.IndexOf(tab);
        _tabs.TabPages.Remove(tab);
        tab.Dispose();
        // Closing the last tab opens a fresh untitled one. Otherwise the tab now at the same index
        // is selected, or the last tab if the closed one was last; closing index 2 of 3 selects
        // index 1.
        if (_tabs.TabCount == 0)
            NewDocument();
        else
            _tabs.SelectedIndex = Math.Min(i, _tabs.TabCount - 1);
        // Called explicitly because the selected index may be unchanged after removal (closing
        // index 0 of 3 leaves 0), in which case no change event fires.
        OnActiveTabChanged();
        return true;
    }

    private void CloseAll(EditorTab? except)
    {
        // Works on a snapshot because closing changes TabPages. except is kept, and the first
        // cancelled prompt stops the loop.
        foreach (var t in AllTabs.Where(t => t != except).ToList())
            if (!CloseTab(t)) return;
    }

    private void CloseToRight(EditorTab tab)
    {
        // Everything after this tab's position is closed, in order, stopping at the first cancel.
        int i = _tabs.TabPages.IndexOf(tab);
        foreach (var t in AllTabs.Skip(i + 1).ToList())
            if (!CloseTab(t)) return;
    }

    private void ToggleReadOnly()
    {
        var tab = Current;
        if (tab == null) return;
        // Flips only the editor's ReadOnly flag; the file on disk is not touched.
        tab.Editor.ReadOnly = !tab.Editor.ReadOnly;
        UpdateTitle();
        UpdateStatus();
        _strip.Invalidate();
    }

    private void CopyPath(EditorTab? tab)
    {
        // Does nothing for untitled tabs.
        if (tab?.FilePath != null)
            Clipboard.SetText(tab.FilePath);
    }

    private void OpenContainingFolder(EditorTab? tab)
    {
        if (tab?.FilePath == null) return;
        // explorer.exe with /select opens the folder with the file highlighted. The Process handle
        // is disposed immediately while Explorer keeps running.
        Process.Start("explorer.exe", $"/select,\"{tab.FilePath}\"")?.Dispose();
    }

    /// <summary>Called when the window regains focus: react to documents changed on disk.</summary>
    private void CheckExternalChanges()
    {
        // Skips when a check is already running on this call stack.
        if (_checkingExternal) return;
        _checkingExternal = true;
        try
        {
            foreach (var tab in AllTabs.ToList())
            {
                // Untitled tabs have nothing on disk to compare.
                if (tab.FilePath == null) continue;
                if (!File.Exists(tab.FilePath))
                {
                    // LastWriteTimeUtc is set to DateTime.MinValue once a missing file has been
                    // reported, so the warning appears only once. If the file reappears, its
                    // timestamp differs from MinValue and it takes the changed-file path below.
                    if (tab.LastWriteTimeUtc != DateTime.MinValue)
                    {
                        tab.LastWriteTimeUtc = DateTime.MinValue;
                        _tabs.SelectedTab = tab;
                        MessageBox.Show(this, tab.FilePath + "\n\nThis file has been deleted or moved by another program. Save it to keep it.",
                            AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    continue;
                }
                DateTime t;
                // Files whose timestamp cannot be read are skipped this round.
                try { t = File.GetLastWriteTimeUtc(tab.FilePath); } catch { continue; }
                if (t == tab.LastWriteTimeUtc) continue;
                // The new time is stored before prompting, so answering No does not repeat the
                // question on the next activation.
                tab.LastWriteTimeUtc = t;
                // Unmodified tabs reload silently when AutoReload is on. Otherwise the user is
                // asked, with a warning icon when local edits would be lost.
                if (!tab.IsModified && _settings.AutoReload)
                {
                    ReloadTab(tab, tab.Encoding);
                }
                else
                {
                    _tabs.SelectedTab = tab;
                    string extra = tab.IsModified ? "has been changed by another program, and you have unsaved changes here.\n\nReload it and LOSE your changes?" : "has been changed by another program.\n\nReload it?";
                    if (MessageBox.Show(this, tab.FilePath + "\n\n" + extra, AppName,
                        MessageBoxButtons.YesNo, tab.IsModified ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes)
                        ReloadTab(tab, tab.Encoding);
                }
            }
        }
        finally { _checkingExternal = false; }
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted; other data leaves the effect at None, so the cursor shows
        // that dropping is refused.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files)
        {
            // Directories and paths that no longer exist are filtered out by File.Exists.
            foreach (var f in files.Where(File.Exists))
                OpenFile(f);
            // Brings the window forward after files are dropped from another application.
            Activate();
        }
    }

    private void PageSetup()
    {
        // Edits _pageSettings in place; Print clones it for every job.
        using var dlg = new PageSetupDialog { PageSettings = _pageSettings, EnableMetric = true };
        dlg.ShowDialog(this);
    }

    private void Print(bool preview)
    {
        var tab = Current;
        if (tab == null) return;
        // Prints the editor text with the configured font, tab width and line-number setting. The
        // title is the path, or DisplayName for untitled tabs.
        using var printer = new TextPrinter(tab.Editor.Text, tab.FilePath ?? tab.DisplayName,
            _settings.FontName, _settings.FontSize, _settings.TabWidth, _settings.ShowLineNumbers)
        {
            DefaultPageSettings = (System.Drawing.Printing.PageSettings)_pageSettings.Clone(),
        };
        try
        {
            if (preview)
            {
                using var pv = new PrintPreviewDialog { Document = printer, Width = 900, Height = 1000, UseAntiAlias = true };
                pv.ShowDialog(this);
            }
            else
            {
                using var dlg = new PrintDialog
                {
                    Document = printer,
                    UseEXDialog = true,
                    AllowSomePages = false,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    printer.Print();
            }
        }
        catch (Exception ex) { ShowError("Printing failed", ex); }
    }

    // ----------------------------------------------------------- edit operations

    private void GoToLine()
    {
        var tab = Current;
        if (tab == null) return;
        // The dialog receives the current line and the line count; tab.GoToLine performs the move.
        using var dlg = new GoToLineDialog(tab.Editor.CurrentLine, tab.Editor.Lines.Count);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            tab.GoToLine(dlg.Line, dlg.Column);
        // Focus returns to the editor even when the dialog is cancelled.
        tab.Editor.Focus();
    }

    private void GoToMatchingBrace()
    {
        var ed = Current?.Editor;
        if (ed == null) return;
        int pos = ed.CurrentPosition;
        // BraceMatch returns −1 when the character is not a brace. Retrying one position earlier
        // lets a caret placed just after ')' still find its '('.
        int m = ed.BraceMatch(pos);
        if (m < 0 && pos > 0) m = ed.BraceMatch(--pos);
        if (m >= 0) ed.GotoPosition(m);
    }

    private void FindSelected(bool forward)
    {
        var ed = Current?.Editor;
        if (ed == null) return;
        // If nothing is selected, select the word under the cursor first (Search > Find Selected).
        if (ed.SelectionStart == ed.SelectionEnd)
        {
            // With no selection, the word around the caret is selected, caret at its end. If the
            // caret is not on a word the selection stays empty and the method returns.
            int ws = ed.WordStartPosition(ed.CurrentPosition, true);
            int we = ed.WordEndPosition(ed.CurrentPosition, true);
            ed.SetSelection(we, ws);
        }
        string term = ed.SelectedText;
        if (term.Length == 0) return;
        // Starts from the current selection, so repeated use steps through the following
        // occurrences.
        Search.FindNext(ed, new SearchOptions(term, false, false, false), forward, out _);
    }

    private void ShowFindInFiles()
    {
        string initial = Current?.Editor.SelectedText ?? "";
        // Multi-line selections or ones longer than 200 characters are not used to seed the search
        // box.
        if (initial.Contains('\n') || initial.Length > 200) initial = "";
        string? dir = Current?.FilePath != null ? Path.GetDirectoryName(Current.FilePath) : null;
        using var dlg = new FindInFilesDialog(_settings, initial, dir);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SetResultsVisible(true);
        // The search runs asynchronously in the results panel, decoding files with the fallback
        // encoding from settings, or with ANSI when that name is unknown.
        _results.RunAsync(dlg.Options, TextEncodings.FromName(_settings.FallbackEncoding, TextEncodings.Ansi));
        _results.FocusList();
    }

    private void OpenMatch(FileMatch m)
    {
        // OpenFile opens the file or activates its existing tab; a failed open aborts.
        var tab = OpenFile(m.Path);
        if (tab == null) return;
        tab.GoToLine(m.Line, 0);
        var line = tab.Editor.Lines[m.Line];
        // Column and length are clamped to the line's end, so a match from a file that has since
        // changed selects at most to the end of that line.
        int start = Math.Min(line.Position + m.Column, line.EndPosition);
        // SetSelection takes the caret first, then the anchor, so the caret ends at the match's
        // end.
        tab.Editor.SetSelection(Math.Min(start + m.Length, line.EndPosition), start);
        tab.Editor.Focus();
    }

    /// <summary>
    /// Runs a built-in Scintilla command on the current editor; with no tab, nothing happens.
    /// </summary>
    private void Exec(Command cmd) => Current?.Editor.ExecuteCmd(cmd);

    /// <summary>Range (as [start, end)) covering the selected lines, or the whole document if nothing is selected.</summary>
    private static (int Start, int End) LineRange(Scintilla ed, bool wholeDocIfNoSelection)
    {
        // Lines holding the start and end of the selection.
        int a = ed.LineFromPosition(ed.SelectionStart);
        int b = ed.LineFromPosition(ed.SelectionEnd);
        // With no selection or a one-line selection, the caller may ask for the whole document
        // instead.
        if (a == b && wholeDocIfNoSelection) return (0, ed.TextLength);
        if (b > a && ed.Lines[b].Position == ed.SelectionEnd) b--;
        int end = ed.Lines[b].EndPosition;
        // exclude the final line's own terminator
        string t = ed.GetTextRange(ed.Lines[b].Position, end - ed.Lines[b].Position);
        // For example, a last line "abc\r\n" starting at 100 has EndPosition 105, and trimming two
        // characters gives end 103.
        end -= t.Length - t.TrimEnd('\r', '\n').Length;
        return (ed.Lines[a].Position, end);
    }

    private void TransformLines(Func<IEnumerable<string>, IEnumerable<string>> transform)
    {
        var tab = Current;
        if (tab == null || tab.Editor.ReadOnly) return;
        var ed = tab.Editor;
        var (start, end) = LineRange(ed, true);
        string text = ed.GetTextRange(start, end - start);
        // Only whole-document text that ends with a line break counts as having a trailing
        // terminator.
        bool trailingTerminator = start == 0 && end == ed.TextLength && (text.EndsWith('\n') || text.EndsWith('\r'));
        // Normalizes CRLF and CR to LF before splitting, then joins with the tab's own EOL. For
        // example, "b\na\n" splits to ["b","a",""]; the empty tail is dropped, sorted to "a","b",
        // and rejoined as "a\nb\n", so no blank line moves to the top.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        if (trailingTerminator) lines.RemoveAt(lines.Count - 1);
        string joined = string.Join(tab.EolString, transform(lines));
        if (trailingTerminator) joined += tab.EolString;
        // Unchanged text causes no edit and no undo step.
        if (joined == text) return;
        ed.TargetStart = start;
        ed.TargetEnd = end;
        ed.ReplaceTarget(joined);
        // The replaced block is left selected, with the caret at its end.
        ed.SetSelection(start + joined.Length, start);
    }

    private static double LeadingNumber(string s)
    {
        // Matches optional leading spaces, a sign, digits and an optional fraction, parsed with
        // the invariant culture. "  -3.5 apples" gives −3.5, while "x1" gives double.MaxValue so
        // it sorts last.
        var m = Regex.Match(s, @"^\s*[-+]?\d+(\.\d+)?");
        return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.MaxValue;
    }

    private void TransformSelection(Func<string, string> transform)
    {
        var ed = Current?.Editor;
        if (ed == null || ed.ReadOnly) return;
        if (ed.SelectionStart == ed.SelectionEnd)
        {
            // Like TextPad: with no selection, transform the word under the cursor.
            int ws = ed.WordStartPosition(ed.CurrentPosition, true);
            int we = ed.WordEndPosition(ed.CurrentPosition, true);
            // The caret is not on a word, so there is nothing to transform.
            if (ws == we) return;
            ed.SetSelection(we, ws);
        }
        int start = ed.SelectionStart;
        string result = transform(ed.SelectedText);
        ed.ReplaceSelection(result);
        // The result is reselected using its own length, which can differ from the original in
        // some cultures.
        ed.SetSelection(start + result.Length, start);
    }

    private static string SentenceCase(string s)
    {
        // Everything is lowercased, then the first letter of the text and the first letter after
        // '.', '!', '?' or a newline is uppercased; for example, "hello. WORLD" becomes "Hello.
        // World".
        var chars = s.ToLower(CultureInfo.CurrentCulture).ToCharArray();
        bool start = true;
        for (int i = 0; i < chars.Length; i++)
        {
            if (start && char.IsLetter(chars[i]))
            {
                chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture);
                start = false;
            }
            else if (chars[i] == '\n' || chars[i] is '.' or '!' or '?')
                start = true;
        }
        return new string(chars);
    }

    private static string InvertCase(string s) =>
        new(s.Select(c => char.IsUpper(c) ? char.ToLower(c) : char.ToUpper(c)).ToArray());

    /// <summary>Join the selected lines (or the two lines around the caret) into one, joining with a single space.</summary>
    private void JoinLines()
    {
        var tab = Current;
        if (tab == null || tab.Editor.ReadOnly) return;
        var ed = tab.Editor;
        int a = ed.LineFromPosition(ed.SelectionStart);
        int b = ed.LineFromPosition(ed.SelectionEnd);
        // With no multi-line selection, the caret's line is joined with the next one. On the last
        // line a stays equal to b and nothing happens.
        if (a == b) b = Math.Min(a + 1, ed.Lines.Count - 1);
        if (a == b) return;
        int start = ed.Lines[a].Position;
        int end = ed.Lines[b].EndPosition;
        string text = ed.GetTextRange(start, end - start);
        // The range stops before the final line's terminator, so the joined line keeps its own
        // line break.
        int terminator = text.Length - text.TrimEnd('\r', '\n').Length;
        string body = text[..^terminator];
        // Each line break together with the spaces and tabs around it becomes a single space: "foo
        // \n   bar" becomes "foo bar".
        string joined = Regex.Replace(body, @"[ \t]*(\r\n|\n|\r)[ \t]*", " ");
        ed.TargetStart = start;
        // Replaces only the body, leaving the trailing terminator in place.
        ed.TargetEnd = start + body.Length;
        ed.ReplaceTarget(joined);
    }

    /// <summary>Toggle the line comment (or wrap in a block comment if the language has none).</summary>
    private void ToggleComment()
    {
        var tab = Current;
        if (tab == null || tab.Editor.ReadOnly) return;
        var ed = tab.Editor;
        var lang = tab.Language;

        // Languages without a line comment can only wrap or unwrap a non-empty selection in a
        // block comment.
        if (lang.LineComment == null)
        {
            if (lang.BlockComment is { } bc && ed.SelectionStart != ed.SelectionEnd)
            {
                string s = ed.SelectedText;
                int selStart = ed.SelectionStart;
                // A selection already wrapped in the block markers is unwrapped and trimmed;
                // otherwise the markers are added with a space on each side.
                string wrapped = s.StartsWith(bc.Start) && s.EndsWith(bc.End)
                    ? s[bc.Start.Length..^bc.End.Length].Trim()
                    : bc.Start + " " + s + " " + bc.End;
                ed.ReplaceSelection(wrapped);
                ed.SetSelection(selStart + wrapped.Length, selStart);
            }
            return;
        }

        // bare is the marker without trailing spaces; matching on it also recognizes lines written
        // as "//x" without a space.
        string marker = lang.LineComment, bare = marker.TrimEnd();
        int a = ed.LineFromPosition(ed.SelectionStart);
        int b = ed.LineFromPosition(ed.SelectionEnd);
        // A selection ending at column 0 does not include that line.
        if (b > a && ed.Lines[b].Position == ed.SelectionEnd) b--;

        // Decides between adding and removing. Only when every non-blank line starts with the
        // marker after its indentation are markers removed; blank lines are ignored.
        bool allCommented = true;
        int column = int.MaxValue;
        for (int i = a; i <= b; i++)
        {
            string text = ed.Lines[i].Text.TrimEnd('\r', '\n');
            if (text.Trim().Length == 0) continue;
            string t = text.TrimStart();
            // column becomes the smallest indentation among the non-blank lines.
            column = Math.Min(column, text.Length - t.Length);
            if (!t.StartsWith(bare, StringComparison.OrdinalIgnoreCase)) allCommented = false;
        }
        if (column == int.MaxValue) return; // nothing but blank lines

        // All per-line edits form one undo step.
        ed.BeginUndoAction();
        try
        {
            for (int i = a; i <= b; i++)
            {
                var line = ed.Lines[i];
                string lt = line.Text.TrimEnd('\r', '\n');
                if (lt.Trim().Length == 0) continue;
                if (allCommented)
                {
                    // Removal finds the first occurrence of the bare marker, which is the leading
                    // one since the line starts with it after indentation.
                    int at = lt.IndexOf(bare, StringComparison.OrdinalIgnoreCase);
                    // Removes the full marker (with its trailing space) when present, otherwise
                    // just the bare part.
                    int len = lt.Length > at + marker.Length && lt.Substring(at, marker.Length).Equals(marker, StringComparison.OrdinalIgnoreCase)
                        ? marker.Length : bare.Length;
                    // For a marker with no trailing space, one following space is removed as well,
                    // mirroring the marker + " " inserted when commenting.
                    if (marker == bare && lt.Length > at + len && lt[at + len] == ' ') len++;
                    ed.TargetStart = line.Position + at;
                    ed.TargetEnd = line.Position + at + len;
                    ed.ReplaceTarget("");
                }
                else
                {
                    // Markers are inserted at the shared minimum column so they line up; with
                    // marker "// ", lines "  a" and "    b" become "  // a" and "  //   b".
                    ed.InsertText(line.Position + column, marker == bare ? marker + " " : marker);
                }
            }
        }
        finally { ed.EndUndoAction(); }
    }

    private void TabsToSpaces()
    {
        var tab = Current;
        if (tab == null || tab.Editor.ReadOnly) return;
        // The tab width comes from settings and applies to every line.
        int width = _settings.TabWidth;
        TransformLines(lines => lines.Select(line =>
        {
            if (!line.Contains('\t')) return line;
            var sb = new StringBuilder();
            foreach (char c in line)
            {
                // Each tab pads to the next multiple of the width, counted on the line built so
                // far; with width 4, "ab\tc" becomes "ab  c".
                if (c == '\t') sb.Append(' ', width - sb.Length % width);
                else sb.Append(c);
            }
            return sb.ToString();
        }));
    }

    private void LeadingSpacesToTabs()
    {
        var tab = Current;
        if (tab == null || tab.Editor.ReadOnly) return;
        int width = _settings.TabWidth;
        TransformLines(lines => lines.Select(line =>
        {
            int col = 0, i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t'))
            {
                // Leading spaces and tabs are measured as a visual column, with each tab jumping
                // to the next tab stop.
                col = line[i] == '\t' ? (col / width + 1) * width : col + 1;
                i++;
            }
            if (i == 0) return line;
            // The indentation is rewritten as whole tabs plus leftover spaces; with width 4, six
            // leading spaces become one tab and two spaces.
            return new string('\t', col / width) + new string(' ', col % width) + line[i..];
        }));
    }

    private void ConvertEol(LineEnding le)
    {
        var tab = Current;
        if (tab == null) return;
        // Converts the text in the editor; the file changes only on the next save.
        tab.ConvertLineEndings(le);
        SetMessage($"Line endings converted to {le}. Save to keep the change.");
        UpdateStatus();
    }

    private void ShowStatistics()
    {
        var tab = Current;
        if (tab == null) return;
        var ed = tab.Editor;
        bool selection = ed.SelectionEnd > ed.SelectionStart;
        string text = selection ? ed.SelectedText : ed.Text;
        // Words are counted as runs of non-whitespace characters.
        int words = Regex.Matches(text, @"\S+").Count;
        int chars = text.Length;
        int nonSpace = text.Count(c => !char.IsWhiteSpace(c));
        // For a selection, lines are counted inclusively from the first to the last selected line.
        int lines = selection ? ed.LineFromPosition(ed.SelectionEnd) - ed.LineFromPosition(ed.SelectionStart) + 1 : ed.Lines.Count;
        // The size is the byte count of the text encoded in the tab's current encoding.
        long bytes = TextEncodings.Encode(text, tab.Encoding).Length;
        MessageBox.Show(this, $"{(selection ? "Selection" : "Document")} statistics\n\n" +
            $"Lines:\t\t{lines:N0}\nWords:\t\t{words:N0}\nCharacters:\t{chars:N0}\nNon-whitespace:\t{nonSpace:N0}\n" +
            $"Size on disk:\t{bytes:N0} bytes ({tab.Encoding.Name})",
            "Statistics", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ToggleSetting(Action<AppSettings> change)
    {
        // The lambda changes the shared settings object, then everything is re-applied and saved.
        change(_settings);
        ApplySettingsToAll();
    }

    private void ApplySettingsToAll()
    {
        foreach (var tab in AllTabs)
            tab.ApplySettings(_settings);
        _strip.Dark = _settings.Theme == EditorTheme.Dark;
        UpdateViewMenu();
        UpdateStatus();
        // Settings are written to disk on every change, not only on exit.
        _settings.Save();
    }

    private void ChooseFont()
    {
        using var dlg = new FontDialog
        {
            Font = new Font(_settings.FontName, _settings.FontSize),
            ShowEffects = false,
            AllowVerticalFonts = false,
            FontMustExist = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.FontName = dlg.Font.Name;
        // Sizes are clamped to 5–72 points.
        _settings.FontSize = Math.Clamp(dlg.Font.SizeInPoints, 5f, 72f);
        ApplySettingsToAll();
    }

    private void ShowPreferences()
    {
        using var dlg = new PreferencesDialog(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Settings are copied field by field from the dialog's result; fields not listed here,
        // such as zoom, recent files and window state, stay as they are.
        var s = dlg.Result;
        _settings.FontName = s.FontName;
        _settings.FontSize = Math.Clamp(s.FontSize, 5f, 72f);
        _settings.FontWeight = s.FontWeight;
        // Tab width is clamped to 1–16, font size to 5–72 points, and the edge column to at least
        // 0.
        _settings.TabWidth = Math.Clamp(s.TabWidth, 1, 16);
        _settings.UseSpaces = s.UseSpaces;
        _settings.AutoIndent = s.AutoIndent;
        _settings.WordWrap = s.WordWrap;
        _settings.HighlightCurrentLine = s.HighlightCurrentLine;
        _settings.ShowLineNumbers = s.ShowLineNumbers;
        _settings.ShowWhitespace = s.ShowWhitespace;
        _settings.ShowEol = s.ShowEol;
        _settings.ShowChangeHistory = s.ShowChangeHistory;
        _settings.EdgeColumn = Math.Max(0, s.EdgeColumn);
        _settings.Theme = s.Theme;
        _settings.DefaultEncoding = s.DefaultEncoding;
        _settings.DefaultLineEnding = s.DefaultLineEnding;
        _settings.FallbackEncoding = s.FallbackEncoding;
        _settings.RestoreSession = s.RestoreSession;
        _settings.TrimOnSave = s.TrimOnSave;
        _settings.FinalNewlineOnSave = s.FinalNewlineOnSave;
        _settings.AutoReload = s.AutoReload;
        _settings.CheckForUpdates = s.CheckForUpdates;
        ApplySettingsToAll();
    }

    private void UpdateExplorerItem()
    {
        // Only checks that the key exists, not what it contains.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ExplorerKey);
        _explorerItem.Checked = key != null;
    }

    private void ToggleExplorerIntegration()
    {
        // "Edit with Scribe" (0.1) is replaced by the new command.
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ExplorerKey))
            {
                // When installed, the command key and its subtree are removed.
                if (key != null)
                {
                    key.Dispose();
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ExplorerKey, throwOnMissingSubKey: false);
                    SetMessage("Removed \"Edit with BriviNix\" from the Explorer menu");
                }
                else
                {
                    // 0.1 used the same location - replace it rather than leaving two commands.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(LegacyExplorerKey, throwOnMissingSubKey: false);
                    // Otherwise the legacy key is deleted and a new one is created with the menu
                    // text, the executable's first icon, and a command that passes the clicked
                    // file as a quoted %1.
                    string exe = Environment.ProcessPath!;
                    using var menuKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ExplorerKey)!;
                    menuKey.SetValue("", "Edit with BriviNix");
                    menuKey.SetValue("Icon", $"\"{exe}\",0");
                    using var cmd = menuKey.CreateSubKey("command")!;
                    cmd.SetValue("", $"\"{exe}\" \"%1\"");
                    SetMessage("Added \"Edit with BriviNix\" to the Explorer right-click menu (Windows 11: under \"Show more options\")");
                }
            }
        }
        catch (Exception ex) { ShowError("Could not change the Explorer menu", ex); }
        // The tick is re-read from the registry whether or not the change succeeded.
        UpdateExplorerItem();
    }

    private void ShowShortcuts()
    {
        using var dlg = new Form
        {
            Text = "Keyboard Shortcuts",
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            ClientSize = new Size(720, 640),
            MinimizeBox = false,
        };
        // Fixed reference text in a read-only, monospaced box.
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 10f),
            Text = """
FILE
  Ctrl+N             New document
  Ctrl+O             Open
  Ctrl+S             Save
  Ctrl+Shift+S       Save as
  Ctrl+Alt+S         Save all
  Ctrl+W / Ctrl+F4   Close document
  Ctrl+P             Print
  Ctrl+Tab           Next document (Ctrl+Shift+Tab: previous)
  Alt+1 ... Alt+9    Switch to document 1-9

SEARCH
  Ctrl+F  (or F5)    Find
  Ctrl+H  (or F8)    Replace
  F3 / Shift+F3      Find next / previous
  Ctrl+F3            Find next occurrence of the selected word
  Ctrl+Shift+F       Find in files
  Ctrl+G             Go to line (accepts line:column)
  Ctrl+M             Go to matching bracket
  Ctrl+F2            Toggle bookmark (or click the margin)
  F2 / Shift+F2      Next / previous bookmark
  In the find bar:   Enter = next, Shift+Enter = previous, Alt+Enter = select all matches,
                     Alt+C = match case, Alt+W = whole word, Alt+R = regex, Esc = close

EDITING
  Ctrl+D             Duplicate line or selection
  Ctrl+Shift+K       Delete line
  Alt+Up / Alt+Down  Move line(s) up / down
  Ctrl+J             Join lines
  Ctrl+/             Toggle comment
  Ctrl+U             lowercase      Ctrl+Shift+U  UPPERCASE
  Tab / Shift+Tab    Indent / unindent selected lines
  Alt+Shift+D        Insert date and time
  Alt+drag           Block (column) selection; Alt+Shift+arrows also work
  Ctrl+click         Add another cursor

VIEW
  Alt+Z              Word wrap
  Ctrl+Shift+D       Show / hide the document selector (left)
  Ctrl+Shift+O       Jump to the document list filter box
  Ctrl+Shift+R       Show / hide the search results (bottom)
  Ctrl++ / Ctrl+-    Zoom in / out  (Ctrl+0 resets; Ctrl+mouse wheel works too)
  Ctrl+,             Preferences

""",
            BorderStyle = System.Windows.Forms.BorderStyle.None,
            BackColor = SystemColors.Window,
        };
        dlg.Controls.Add(box);
        // Clears the selection on show so the text does not appear fully selected.
        dlg.Shown += (_, _) => { box.Select(0, 0); };
        dlg.ShowDialog(this);
    }

    private void ShowAbout()
    {
        // The assembly version is shown to three parts.
        var version = typeof(MainForm).Assembly.GetName().Version;
        MessageBox.Show(this,
            $"{AppName} {version?.ToString(3)}\n\n" +
            "A fast, TextPad-style text editor.\n\n" +
            $"Editing component: Scintilla (Scintilla.NET).\nSettings: {AppSettings.Folder}",
            "About BriviNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowError(string title, Exception ex)
        => MessageBox.Show(this, title + "\n\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Runs before the focused control sees the key, so these keys work even while the Scintilla
    /// editor has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handle chords Scintilla owns wherever the focus happens to be.
        switch (keyData)
        {
            // Also handles the Ctrl+Tab and Ctrl+F4 chords that the menus only show as text.
            case Keys.Control | Keys.Tab: CycleTab(1); return true;
            case Keys.Control | Keys.Shift | Keys.Tab: CycleTab(-1); return true;
            case Keys.Control | Keys.F4: CloseTab(Current); return true;
            case Keys.F5: _findBar.ShowFind(false); return true;
            case Keys.F8: _findBar.ShowFind(true); return true;
            // The numeric-keypad plus, minus and 0 are separate key codes from the
            // Oemplus/OemMinus/D0 used by the View menu shortcuts.
            case Keys.Control | Keys.Add: Current?.Editor.ZoomIn(); return true;
            case Keys.Control | Keys.Subtract: Current?.Editor.ZoomOut(); return true;
            case Keys.Control | Keys.NumPad0: if (Current != null) Current.Editor.Zoom = 0; return true;
            case Keys.Escape:
                // Escape closes the find bar only while the editor has focus and holds at most one
                // selection; with several selections, the key goes to the editor.
                if (_findBar.Visible && Current?.Editor.Focused == true && Current.Editor.Selections.Count <= 1)
                {
                    _findBar.Close();
                    return true;
                }
                // Otherwise Escape hides the results pane, provided the editor has focus and the
                // find bar is hidden.
                if (!_split.Panel2Collapsed && Current?.Editor.Focused == true && !_findBar.Visible)
                {
                    SetResultsVisible(false);
                    return true;
                }
                break;
        }
        // Alt+1..9 switch document.
        if ((keyData & Keys.Modifiers) == Keys.Alt)
        {
            var key = keyData & Keys.KeyCode;
            if (key >= Keys.D1 && key <= Keys.D9)
            {
                // Alt+1 selects index 0. Digits beyond the tab count are consumed without
                // switching.
                int i = (int)(key - Keys.D1);
                if (i < _tabs.TabCount) _tabs.SelectedIndex = i;
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // --------------------------------------------------------- license / updates

    private void BuildLicensing()
    {
        // Banner text and buttons are added once; UpdateLicenseUi rebuilds only the buttons.
        _banner.Controls.Add(_bannerText);
        _banner.Controls.Add(_bannerButtons);
        _licenseLabel.Click += (_, _) => ShowLicense();
        // Any licence change, including a key entered in the dialog, refreshes the label and
        // banner.
        _license.Changed += (_, _) => UpdateLicenseUi();
    }

    private ToolStripItem[] LicenseMenuItems() =>
    [
        Item("&Licence...", (_, _) => ShowLicense()),
        Item("&Buy a Licence", (_, _) => LicenseDialog.Open(ProductInfo.PurchaseUrl)),
        Item("Check for &Updates", (_, _) => _ = CheckForUpdatesAsync(manual: true)),
        Item("BriviNix &Website", (_, _) => LicenseDialog.Open(ProductInfo.Website)),
    ];

    /// <summary>Hard gate: when false, every save path is blocked. Re-checked all the time, so it
    /// switches straight back on the moment a key covering this version is installed.</summary>
    private bool CanSave => _license.Status.CanSave;

    private void ShowLicense()
    {
        using var dlg = new LicenseDialog(_license);
        // The UI is refreshed after the dialog in case the licence changed while it was open.
        dlg.ShowDialog(this);
        UpdateLicenseUi();
    }

    /// <summary>False (and a gentle prompt) when this copy can't save. Callers treat that as "save failed".</summary>
    private bool EnsureCanSave()
    {
        // When saving is allowed, no prompt is shown.
        if (CanSave) return true;
        if (MessageBox.Show(this, _license.Status.Detail + "\n\nEnter a licence key now?",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ShowLicense();
        // Re-read after the dialog, so a key entered there lets the current save go ahead.
        return CanSave;
    }

    private void UpdateLicenseUi()
    {
        var status = _license.Status;

        // The status label is hidden when licensed. Its text is red only when saving is blocked.
        _licenseLabel.Text = status.State == LicenseState.Licensed ? "" : status.Summary;
        _licenseLabel.Visible = status.State != LicenseState.Licensed;
        _licenseLabel.ForeColor = status.CanSave ? SystemColors.ControlText : Color.FromArgb(192, 0, 0);

        // Buttons are rebuilt on every call, so old handlers never pile up.
        _bannerButtons.Controls.Clear();
        // Saving switched off: nothing else matters until this is resolved.
        if (!status.CanSave)
        {
            // A blocked save takes priority over any update offer.
            _banner.BackColor = Color.FromArgb(255, 244, 229);
            _bannerText.Text = (status.State == LicenseState.TrialExpired
                    ? "Your free trial has ended. Saving is switched off until you enter a licence key - you can still open, copy and print."
                    : status.Summary + ". Saving is switched off until the licence is renewed.");
            _bannerButtons.Controls.Add(BannerButton("Buy a licence", () => LicenseDialog.Open(ProductInfo.PurchaseUrl)));
            _bannerButtons.Controls.Add(BannerButton("Enter licence key", ShowLicense));
            _banner.Visible = true;
            return;
        }

        // The update offer shows only while one is known and has not been dismissed.
        if (_availableUpdate is { } u && !_updateDismissed)
        {
            _banner.BackColor = Color.FromArgb(229, 241, 251);
            // Counts as not covered only when the licence has an UpdatesUntil date and the update
            // has a later release date; if either is missing it counts as covered.
            bool coveredByLicence = !(status.Info?.UpdatesUntil is { } until && u.Released is { } rel && rel > until);
            _bannerText.Text = $"BriviNix {u.Version.ToString(3)} is available." + (coveredByLicence ? "" : " Your licence doesn't include this version - renew it before updating.") +
                (u.Notes.Length > 0 ? "  " + u.Notes : "");
            // Falls back to the product website when the update has no download URL.
            _bannerButtons.Controls.Add(BannerButton("Download", () => LicenseDialog.Open(u.DownloadUrl.Length > 0 ? u.DownloadUrl : ProductInfo.Website)));
            _bannerButtons.Controls.Add(BannerButton("Not now", () => { _updateDismissed = true; UpdateLicenseUi(); }));
            _banner.Visible = true;
            return;
        }

        // Neither condition applies, so the banner is hidden.
        _banner.Visible = false;
    }

    private static Button BannerButton(string text, Action click)
    {
        // Fixed-height auto-sized button for the banner's right-hand flow panel.
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 27,
            Margin = new Padding(4, 0, 0, 0),
            BackColor = SystemColors.Control,
        };
        b.Click += (_, _) => click();
        return b;
    }


    /// <summary>Another instance (opened by an activation link) wants this one to apply a key.</summary>
    public void ActivateFromLink(string key)
    {
        // The window is restored and activated first so the prompts appear in front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();

        // Validate before asking - a mangled or foreign link should not change anything.
        LicenseInfo link;
        // Check validates the key without changing the stored licence; a LicenseException shows
        // why and nothing else happens.
        try { link = _license.Check(key); }
        catch (LicenseException ex)
        {
            MessageBox.Show(this, "This activation link didn't work:\n\n" + ex.Message,
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Clicking the same link twice (or the download page's own links) is a no-op, not a second activation.
        if (_license.Status.Info?.Serial == link.Serial)
        {
            // A key with the same serial as the current licence changes nothing.
            MessageBox.Show(this, $"{AppName} is already licensed to {link.LicensedTo}.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // When another licence is installed, the prompt says which licensee will be replaced.
        string replacing = _license.Status.Info is { } cur ? $"\n\nThis replaces the current licence for {cur.LicensedTo}." : "";
        if (MessageBox.Show(this, $"Activate {AppName} for {link.LicensedTo} ({link.Seats} user{(link.Seats == 1 ? "" : "s")})?{replacing}",
            AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        try
        {
            // Activate stores the key. Its Changed event refreshes the banner through the handler
            // wired in BuildLicensing.
            _license.Activate(key);
            MessageBox.Show(this, $"Thank you! {AppName} is now licensed to {link.LicensedTo}.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException)
        {
            // Only licence, I/O and access errors are caught here; any other exception propagates.
            ShowError("Could not activate the licence", ex);
        }
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // Does nothing at all when no update feed is configured, even for a manual check.
        if (!UpdateChecker.IsConfigured) return;
        if (!manual)
        {
            if (!_settings.CheckForUpdates) return;
            // Automatic checks need the setting enabled and at least 20 hours since the last
            // successful check; manual checks ignore both.
            if (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(20)) return;
        }

        try
        {
            // Gives the request 20 seconds before it is cancelled.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var update = await UpdateChecker.CheckAsync(ProductInfo.UpdateFeedUrl, ProductInfo.Version, cts.Token);
            // The time is recorded only after a successful check, so failures are retried at the
            // next startup.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            _availableUpdate = update;
            _updateDismissed = false;
            // The continuation resumes on the UI thread's synchronization context, where
            // UpdateLicenseUi updates the banner.
            UpdateLicenseUi();
            // A manual check that finds nothing newer says so; automatic checks stay silent.
            if (manual && update is null)
                MessageBox.Show(this, $"You have the latest version ({ProductInfo.VersionText}).", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Offline or no feed - never worth bothering someone who's writing.
            if (manual)
                MessageBox.Show(this, "Couldn't check for updates:\n\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
