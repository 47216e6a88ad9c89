/*
 * Drives the View and Window features of the main window. These include the toolbar and panel
 * toggles, the document selector's filter, keys and mouse, menu toggles saved to the settings
 * file, the font dialog and themes, language detection and choice, zoom across tabs, and the tab
 * strip's mouse handling. Mouse and key events go straight to the controls' protected handlers
 * through Ui.Call and Ui.Key, with tab positions computed the way the strip lays them out.
 * Settings are checked by rereading settings.json after each change.
 */
using System.Text.Json;

namespace BriviNix.Tests;

public class ViewTests
{
    [Fact]
    public void ToolbarDocumentSelectorAndPanels()
    {
        // Each file gets its own random folder and holds its own name as its text.
        var paths = new[] { "alpha.txt", "beta.cs", "gamma.md" }.Select(n => Ui.TempFile(n, n)).ToArray();
        var form = Ui.Open(paths);
        try
        {
            // MenuStrip and StatusStrip derive from ToolStrip, so matching the exact type picks
            // out the toolbar alone.
            var toolbar = Ui.Run(() => Ui.All<ToolStrip>(form).Single(t => t.GetType() == typeof(ToolStrip)));
            Ui.Click(form, "View", "Toolbar");
            Assert.False(Ui.Run(() => toolbar.Visible));
            Ui.Click(form, "View", "Toolbar");
            Assert.True(Ui.Run(() => toolbar.Visible));

            var docs = Ui.Run(() => Ui.Find<DocumentSelector>(form));
            var filter = Ui.Run(() => Ui.Find<TextBox>(docs));
            var list = Ui.Run(() => Ui.Find<ListBox>(docs));
            // The filter matches the whole path, folder names too.
            Ui.Run(() => filter.Text = Path.GetFileName(Path.GetDirectoryName(paths[2])));
            Assert.Equal(1, Ui.Run(() => list.Items.Count));
            // Upper case still finds beta.cs, so the filter ignores case.
            Ui.Run(() => filter.Text = "BETA");
            Assert.Equal(1, Ui.Run(() => list.Items.Count));
            // Enter switches to the single listed document.
            Ui.Call(filter, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Assert.Equal(paths[1], Ui.Current(form).FilePath);
            // Escape clears the filter and brings back the full list of three.
            Ui.Call(filter, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(3, Ui.Run(() => list.Items.Count));

            // Delete closes beta, the document Enter just chose.
            Ui.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Equal(new[] { paths[0], paths[2] }, Paths(form));
            ListMouse(list, MouseButtons.Middle, 0);
            Assert.Equal(new[] { paths[2] }, Paths(form));
            // A right-click opens the row's context menu; its Close closes gamma, and closing the
            // last document leaves one untitled tab with no path.
            ListMouse(list, MouseButtons.Right, 0);
            Ui.Run(() =>
            {
                var menu = Ui.ShownMenu();
                menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Close").PerformClick();
                // The menu is closed by hand so that a later ShownMenu call does not find it still
                // visible.
                menu.Close();
            });
            Assert.Equal(new string?[] { null }, Paths(form));

            var results = Ui.Run(() => Ui.Find<FindResultsPanel>(form));
            // Each panel hides on the first click and shows again on the second.
            foreach (var (item, panel) in new (string, Control)[] { ("Document Selector", docs), ("Search Results", results) })
            {
                Ui.Click(form, "View", item);
                Assert.False(Ui.Run(() => panel.Visible));
                Ui.Click(form, "View", item);
                Assert.True(Ui.Run(() => panel.Visible));
            }
            // With the selector hidden, Go to Document List brings it back.
            Ui.Click(form, "View", "Document Selector");
            Ui.Click(form, "View", "Go to Document List");
            Assert.True(Ui.Run(() => docs.Visible));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TogglesFontAndTheme()
    {
        var form = Ui.Open(Ui.TempFile("a.txt", "some text"));
        try
        {
            // Each menu caption is paired with the settings.json property it writes.
            var toggles = new[]
            {
                ("Word Wrap", "WordWrap"), ("Line Numbers", "ShowLineNumbers"), ("Show Whitespace", "ShowWhitespace"),
                ("Show Line Endings", "ShowEol"), ("Highlight Current Line", "HighlightCurrentLine"), ("Change Bar", "ShowChangeHistory"),
            };
            foreach (var (item, setting) in toggles)
            {
                var before = Ui.Run(() => Ui.Menu(form, "View", item).Checked);
                Ui.Click(form, "View", item);
                Assert.Equal(!before, Ui.Run(() => Ui.Menu(form, "View", item).Checked));
                // The file is read right after the click, so each toggle is saved at once.
                Assert.Equal(!before, Setting(setting).GetBoolean());
            }
            // Word wrap starts off, so its single toggle leaves the editor wrapping.
            Assert.True(Ui.Run(() => Ui.Current(form).Editor.WordWrap));

            // Mono shows its own FontDialog; the size list is the one showing a number.
            var seen = Ui.Answering(() => Ui.Menu(form, "View", "Font...").PerformClick(), f =>
            {
                var sizes = Ui.Find<ListBox>(f, l => float.TryParse(l.Text, out _));
                sizes.SelectedIndex = sizes.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == "16");
                Ui.Click("OK")(f);
            });
            Assert.Single(seen);
            // The chosen size is both saved and applied to the open editor.
            Assert.Equal(16f, Setting("FontSize").GetSingle());
            Assert.Equal(16f, Ui.Run(() => Ui.Current(form).Editor.Font.Size));

            Ui.Click(form, "View", "Theme", "Dark");
            // Brightness below 0.5 means a dark background; the Light theme brings it back above
            // 0.5.
            Assert.True(Ui.Run(() => Ui.Current(form).Editor.BackColor.GetBrightness()) < 0.5);
            Ui.Click(form, "View", "Theme", "Light");
            Assert.True(Ui.Run(() => Ui.Current(form).Editor.BackColor.GetBrightness()) > 0.5);
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void SyntaxHighlightingDetectedAndChosen()
    {
        // A known file name wins over the extension, extensions ignore case, unknown is Plain Text.
        var files = new[] { ("s.py", "Python"), ("Makefile", "Makefile"), ("B.CS", "C#"), ("n.xyz", "Plain Text") };
        var form = Ui.Open(files.Select(f => Ui.TempFile(f.Item1, "")).ToArray());
        try
        {
            for (var i = 0; i < files.Length; i++)
            {
                // Keys.D1 + i gives D1 to D4, so Alt with that digit selects tab i + 1.
                Ui.Key(form, Keys.Alt | (Keys.D1 + i));
                Assert.Equal(files[i].Item2, Language(form).Text);
            }
            // A menu choice overrides the detected language, and the status item shows it.
            Ui.Click(form, "View", "Syntax Highlighting", "Go");
            Assert.Equal("Go", Language(form).Text);
            // The status button's drop-down is a second way to choose, and the menu's check mark
            // follows it.
            Ui.Run(() => ((ToolStripDropDownButton)Language(form)).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "JSON").PerformClick());
            Assert.Equal("JSON", Language(form).Text);
            Assert.True(Ui.Run(() => Ui.Menu(form, "View", "Syntax Highlighting", "JSON").Checked));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void ZoomIsSharedByEveryTab()
    {
        var form = Ui.Open(Ui.TempFile("a.txt", "a"), Ui.TempFile("b.txt", "b"));
        try
        {
            Ui.Click(form, "View", "Zoom In");
            // Ctrl+Add is a second zoom step, the same as the menu item.
            Ui.Key(form, Keys.Control | Keys.Add);
            // The default 11 pt plus 2 is 13 / 11 of the base size.
            Assert.Equal("118%", Zoom(form));
            // Switching tabs keeps the zoom, so it is one value for the whole window, not one per
            // editor.
            Ui.Key(form, Keys.Alt | Keys.D1);
            Assert.Equal("118%", Zoom(form));
            // A new document also opens at the current zoom.
            Ui.Click(form, "File", "New");
            Assert.Equal("118%", Zoom(form));
            Ui.Click(form, "View", "Zoom Out");
            // One step back leaves 12 / 11 of the base size, which shows as 109%.
            Assert.Equal("109%", Zoom(form));
            Ui.Click(form, "View", "Reset Zoom");
            Assert.Equal("100%", Zoom(form));
            // The reset also holds on the other tab.
            Ui.Key(form, Keys.Alt | Keys.D2);
            Assert.Equal("100%", Zoom(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TabStripAndWindowMenu()
    {
        var paths = new[] { "a.txt", "b.txt", "c.txt" }.Select(n => Ui.TempFile(n, n)).ToArray();
        var form = Ui.Open(paths);
        try
        {
            var tabs = Ui.Tabs(form);
            // Key returns true when the control handles the key; here Ctrl+Tab lands on the first
            // tab.
            Assert.True(Ui.Key(form, Keys.Control | Keys.Tab));
            Assert.Same(tabs[0], Ui.Current(form));
            Ui.Click(form, "Window", "Next Document");
            Assert.Same(tabs[1], Ui.Current(form));
            // Previous goes back to the first tab, and Ctrl+Shift+Tab then wraps round to the
            // last.
            Ui.Click(form, "Window", "Previous Document");
            Ui.Key(form, Keys.Control | Keys.Shift | Keys.Tab);
            Assert.Same(tabs[2], Ui.Current(form));
            Ui.Key(form, Keys.Alt | Keys.D2);
            Assert.Same(tabs[1], Ui.Current(form));
            // Window menu entries show the 1-based number, two spaces, then the full path.
            Ui.Click(form, "Window", "1  " + paths[0]);
            Assert.Same(tabs[0], Ui.Current(form));
            // A number past the last tab is swallowed and changes nothing.
            Assert.True(Ui.Key(form, Keys.Alt | Keys.D9));
            Assert.Same(tabs[0], Ui.Current(form));

            var strip = Ui.Run(() => Ui.Find<TabStrip>(form));
            // A plain click selects the tab and leaves the tab order unchanged.
            Click(strip, MouseButtons.Left, Mid(strip, 1));
            Assert.Same(tabs[1], Ui.Current(form));
            Assert.Equal(tabs, Ui.Tabs(form));
            // Dragging the first tab from its middle to the third tab's middle moves it to the
            // end.
            Mouse(strip, "OnMouseDown", MouseButtons.Left, Mid(strip, 0));
            Mouse(strip, "OnMouseMove", MouseButtons.Left, Mid(strip, 2));
            Mouse(strip, "OnMouseUp", MouseButtons.Left, Mid(strip, 2));
            Assert.Equal(new[] { tabs[1], tabs[2], tabs[0] }, Ui.Tabs(form));
            // The close box of the tab at position 0 spans from 24 to 8 pixels before the next tab
            // starts, so 12 pixels before lands inside it and closes that tab, which is tabs[1]
            // after the drag.
            Click(strip, MouseButtons.Left, Left(strip, 1) - 12);
            Assert.Equal(new[] { tabs[2], tabs[0] }, Ui.Tabs(form));
            // A middle click anywhere on a tab closes it.
            Click(strip, MouseButtons.Middle, Mid(strip, 0));
            Assert.Equal(new[] { tabs[0] }, Ui.Tabs(form));
            // With one tab left, a click 14 pixels past its end adds an Untitled tab and makes it
            // current.
            Click(strip, MouseButtons.Left, Left(strip, 1) + 14);
            Assert.Equal(2, Ui.Tabs(form).Count);
            Assert.StartsWith("Untitled", Ui.Current(form).DisplayName);
            // Double-clicking the empty strip 40 pixels past the last tab adds another new
            // document.
            Mouse(strip, "OnMouseDoubleClick", MouseButtons.Left, Left(strip, 2) + 40);
            Assert.Equal(3, Ui.Tabs(form).Count);
        }
        finally { Ui.Dispose(form); }
    }

    /// <summary>
    /// Parses settings.json afresh on each call, so it returns what is saved at that moment; a
    /// missing property throws.
    /// </summary>
    private static JsonElement Setting(string name) =>
        JsonDocument.Parse(File.ReadAllText(Ui.SettingsFile)).RootElement.GetProperty(name);

    /// <summary>
    /// Untitled tabs give null.
    /// </summary>
    private static string?[] Paths(MainForm form) => Ui.Tabs(form).Select(t => t.FilePath).ToArray();

    /// <summary>
    /// The language item is found by its fixed tooltip, since its text is the language name.
    /// </summary>
    private static ToolStripItem Language(MainForm form) => Ui.Status(form, i => i.ToolTipText == "Syntax highlighting language");

    /// <summary>
    /// Takes the first status item whose text ends in %.
    /// </summary>
    private static string Zoom(MainForm form) => Ui.Status(form, i => i.Text.EndsWith("%")).Text;

    private static void ListMouse(ListBox list, MouseButtons button, int row) => Ui.Run(() =>
    {
        // Presses 5 pixels into the row at half its height, so the press falls inside that row's
        // rectangle.
        var r = list.GetItemRectangle(row);
        Ui.Call(list, "OnMouseDown", new MouseEventArgs(button, 1, r.X + 5, r.Y + r.Height / 2, 0));
    });

    // Where tab i starts, laid out as TabStrip does: pad, caption, close box, pad.
    private static int Left(TabStrip strip, int i) => Ui.Run(() => strip.Parent!.Controls.OfType<HeaderlessTabControl>().Single()
        .TabPages.Cast<TabPage>().Take(i)
        .Sum(t => 8 + TextRenderer.MeasureText(t.Text.Trim(), strip.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 16 + 8));

    /// <summary>
    /// For a caption w pixels wide, a tab spans 8 + w + 16 + 8, so its middle is 16 + w/2 from its
    /// start; minus 8 gives 8 + w/2, the caption's centre, clear of the close box.
    /// </summary>
    private static int Mid(TabStrip strip, int i) => (Left(strip, i) + Left(strip, i + 1)) / 2 - 8;

    /// <summary>
    /// The event is placed halfway down the strip at the given x.
    /// </summary>
    private static void Mouse(TabStrip strip, string method, MouseButtons button, int x) =>
        Ui.Call(strip, method, new MouseEventArgs(button, 1, x, strip.Height / 2, 0));

    /// <summary>
    /// Down then up at the same x with no move in between, so the strip treats it as a click, not a
    /// drag.
    /// </summary>
    private static void Click(TabStrip strip, MouseButtons button, int x)
    {
        Mouse(strip, "OnMouseDown", button, x);
        Mouse(strip, "OnMouseUp", button, x);
    }
}
