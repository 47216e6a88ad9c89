/*
 * Exercises the Tools menu of the main window end to end on the shared UI thread. It covers
 * sorting and line clean-up on the whole text or on a selection, whitespace and tab conversion,
 * line-ending conversion from both the menu and the status bar, the statistics dialog, the
 * Explorer context-menu registry entry, and the Preferences dialog. Each test opens a fresh window
 * with a clean settings file through Ui.Open and disposes it in finally.
 */
using System.ComponentModel;
using Microsoft.Win32;

namespace BriviNix.Tests;

public class ToolsTests
{
    /// <summary>
    /// Per-user shell verb for every file type; the Explorer test checks that it is absent at the
    /// start and removes it afterwards.
    /// </summary>
    private const string ExplorerKey = @"Software\Classes\*\shell\BriviNix";

    // Sets the text with the given selection, runs a Tools menu item and returns the text.
    private static string Apply(MainForm form, string text, int anchor, int caret, params string[] path) => Ui.Run(() =>
    {
        var ed = Ui.Current(form).Editor;
        ed.Text = text;
        // SetSelection receives caret first and anchor second; callers passing 0, 0 select
        // nothing, so the command acts on the whole document.
        ed.SetSelection(caret, anchor);
        // "Tools" is put in front of the path, so callers give only the submenu captions.
        Ui.Menu(form, ["Tools", .. path]).PerformClick();
        return ed.Text;
    });

    [Fact]
    public void SortsAndRemovesLinesOfDocumentAndSelection()
    {
        // The file's CRLF line ending becomes the document's, so every result comes back with CRLF
        // even though the test text uses LF.
        var form = Ui.Open(Ui.TempFile("a.txt", "\r\n"));
        try
        {
            const string text = "B\n10\n\nb\n2\na\nb\n";
            // Traced on B, 10, blank, b, 2, a, b: Ascending compares as text, so 10 precedes 2 and
            // b precedes B; ignore case keeps B ahead of the b lines as they stood; Numeric puts 2
            // and 10 first and the rest ascending; By length keeps the original order among equal
            // lengths; the final newline is not a line of its own, so one trailing newline
            // survives every sort.
            foreach (var (item, expected) in new[]
            {
                ("Ascending", "\n10\n2\na\nb\nb\nB\n"),
                ("Descending", "B\nb\nb\na\n2\n10\n\n"),
                ("Ascending, ignore case", "\n10\n2\na\nB\nb\nb\n"),
                ("Numeric", "2\n10\n\na\nb\nb\nB\n"),
                ("By length", "\nB\nb\n2\na\nb\n10\n"),
                ("Reverse order", "b\na\n2\nb\n\n10\nB\n"),
            })
                Assert.Equal(expected.Replace("\n", "\r\n"), Apply(form, text, 0, 0, "Sort Lines", item));
            // Only later copies go: the second b is dropped while B and b both stay, so the
            // comparison is case-sensitive.
            Assert.Equal("B\r\n10\r\n\r\nb\r\n2\r\na\r\n", Apply(form, text, 0, 0, "Remove Duplicate Lines"));
            Assert.Equal("B\r\n10\r\nb\r\n2\r\na\r\nb\r\n", Apply(form, text, 0, 0, "Remove Blank Lines"));
            // Without a trailing newline none is added; the two lines just swap.
            Assert.Equal("a\r\nb", Apply(form, "b\na", 0, 0, "Sort Lines", "Ascending"));

            // Lines 2-4 are selected up to the start of line 5, which stays out of the sort.
            string file = "z\r\n10\r\n-1.5 x\r\n2.5\r\n0\r\n";
            Assert.Equal("z\r\n-1.5 x\r\n2.5\r\n10\r\n0\r\n", Apply(form, file, 3, 20, "Sort Lines", "Numeric"));
            Assert.Equal("z\r\n10\r\n-1.5 x\r\n\r\n", Apply(form, "z\r\n10\r\n-1.5 x\r\n\r\n\r\n", 3, 17, "Remove Blank Lines"));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TrimsAndConvertsTabsAtTabStops()
    {
        // Three LF lines: a space and a tab after x, a tab inside a line, and a mix of spaces and
        // a tab before d.
        var form = Ui.Open(Ui.TempFile("a.txt", "x \t\nab\tc\n \t  d\n"));
        try
        {
            string Text() => Ui.Run(() => Ui.Current(form).Editor.Text);
            // Only line ends are trimmed; the tab inside ab\tc and the leading mix stay.
            Ui.Click(form, "Tools", "Trim Trailing Whitespace");
            Assert.Equal("x\nab\tc\n \t  d\n", Text());
            // The expected text implies tab stops every four columns: the space and tab before d
            // reach column 4 and become one tab, while the two spaces after it stop short of
            // column 8 and stay.
            Ui.Click(form, "Tools", "Convert Leading Spaces to Tabs");
            Assert.Equal("x\nab\tc\n\t  d\n", Text());
            // Tabs expand to the next stop by column: after ab the tab fills columns 2 and 3 with
            // two spaces, and the leading tab gives four spaces plus the two already there, six in
            // all.
            Ui.Click(form, "Tools", "Convert Tabs to Spaces");
            Assert.Equal("x\nab  c\n      d\n", Text());
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void ConvertsLineEndingsFromMenuAndStatusBar()
    {
        var path = Ui.TempFile("a.txt", "a\nb\n");
        var form = Ui.Open(path);
        try
        {
            // The status-bar button is found by its tooltip prefix, not by its text, because its
            // text changes with the line ending.
            var button = (ToolStripDropDownButton)Ui.Status(form, i => i.ToolTipText?.StartsWith("Line endings") == true);
            Ui.Click(form, "Tools", "Line Endings", "Windows (CRLF)");
            Assert.Equal("a\r\nb\r\n", Ui.Run(() => Ui.Current(form).Editor.Text));
            Assert.Equal("CRLF", Ui.Run(() => button.Text));
            // The button's drop-down converts the text just as the menu does, and the button
            // caption follows.
            Ui.Run(() => button.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Classic Mac (CR)").PerformClick());
            Assert.Equal("CR", Ui.Run(() => button.Text));
            Ui.Click(form, "File", "Save");
            // Save writes the converted CR endings, not the LF the file was read with.
            Assert.Equal("a\rb\r", File.ReadAllText(path));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void ShowsStatisticsOfDocumentAndSelection()
    {
        var form = Ui.Open(Ui.TempFile("a.txt", "one twö\nthree\n"));
        try
        {
            var seen = Ui.Answering(() => Ui.Menu(form, "Tools", "Word Count / Statistics...").PerformClick(), Ui.Click("OK"));
            // "one twö", "three" and the empty line after the final newline make 3 lines; 7 + 1 +
            // 5 + 1 = 14 characters, 11 of them non-whitespace; ö takes two bytes in UTF-8, so the
            // size is 15 bytes.
            Assert.StartsWith("Document statistics\n\nLines:\t\t3\nWords:\t\t3\nCharacters:\t14\nNon-whitespace:\t11\nSize on disk:\t15 bytes (UTF-8)", seen.Single());
            // Offsets 4 to 11 cover "twö\nthr": 7 characters over 2 lines, 6 of them
            // non-whitespace.
            Ui.Run(() => Ui.Current(form).Editor.SetSelection(11, 4));
            // Line endings keep the selection; a CR file's selected lines count the same.
            foreach (var eol in new[] { "Unix / macOS (LF)", "Classic Mac (CR)" })
            {
                Ui.Click(form, "Tools", "Line Endings", eol);
                seen = Ui.Answering(() => Ui.Menu(form, "Tools", "Word Count / Statistics...").PerformClick(), Ui.Click("OK"));
                Assert.StartsWith("Selection statistics\n\nLines:\t\t2\nWords:\t\t2\nCharacters:\t7\nNon-whitespace:\t6\n", seen.Single());
            }
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TogglesExplorerMenuEntry()
    {
        var reg = Registry.CurrentUser;
        // Records whether the per-user * class key existed, so cleanup removes only what this test
        // could have created.
        bool hadStar = reg.OpenSubKey(@"Software\Classes\*") != null;
        var form = Ui.Open();
        try
        {
            // The toggle is checked going from off to on, so the entry must not exist yet.
            Assert.Null(reg.OpenSubKey(ExplorerKey));
            // The 0.1 entry is replaced, not kept beside the new one.
            reg.CreateSubKey(@"Software\Classes\*\shell\Scribe")!.Dispose();
            var item = Ui.Run(() => Ui.Menu(form, "Tools", "Add \"Edit with BriviNix\" to Explorer Menu"));
            Ui.Run(item.PerformClick);
            using (var key = reg.OpenSubKey(ExplorerKey + @"\command"))
                Assert.Matches("^\".+\" \"%1\"$", (string)key!.GetValue("")!);
            // Adding the entry also deletes the Scribe verb created just above.
            Assert.Null(reg.OpenSubKey(@"Software\Classes\*\shell\Scribe"));
            Assert.True(Ui.Run(() => item.Checked));
            Ui.Run(item.PerformClick);
            Assert.Null(reg.OpenSubKey(ExplorerKey));
            Assert.False(Ui.Run(() => item.Checked));
        }
        finally
        {
            Ui.Dispose(form);
            // Passing false means a missing key raises no error; the whole * tree is deleted only
            // when it did not exist before the test.
            reg.DeleteSubKeyTree(hadStar ? ExplorerKey : @"Software\Classes\*", false);
        }
    }

    [Fact]
    public void PreferencesApplyToAllTabsAndSave()
    {
        var form = Ui.Open(Ui.TempFile("a.txt", "a"), Ui.TempFile("b.txt", "b"));
        try
        {
            var settings = Ui.SettingsFile;
            var offered = new List<string>();
            // Opens Preferences and expects exactly one dialog. It collects the choices offered by
            // both encoding properties, applies the change to the object the grid shows, then
            // clicks the given button.
            void Prefs(Action<AppSettings> change, string button) => Assert.Single(Ui.Answering(
                () => Ui.Menu(form, "Tools", "Preferences...").PerformClick(), dialog =>
                {
                    var s = (AppSettings)Ui.Find<PropertyGrid>(dialog).SelectedObject;
                    foreach (var name in new[] { "DefaultEncoding", "FallbackEncoding" })
                        offered.AddRange(TypeDescriptor.GetProperties(s)[name].Converter.GetStandardValues().Cast<string>());
                    change(s);
                    Ui.Click(button)(dialog);
                }));

            Prefs(s => { s.TabWidth = 2; s.Theme = EditorTheme.Dark; s.CheckForUpdates = false; }, "OK");
            foreach (var tab in Ui.Tabs(form))
            {
                Assert.Equal(2, Ui.Run(() => tab.Editor.TabWidth));
                Assert.Equal(Palette.For(EditorTheme.Dark).Back, Ui.Run(() => tab.Editor.BackColor));
            }
            var names = TextEncodings.All.Select(e => e.Name).ToList();
            // Only the first dialog has run at this point, so the collected names are the full
            // encoding list once for each of the two properties.
            Assert.Equal(names.Concat(names), offered);
            var json = File.ReadAllText(settings);
            // The comma in each expected line assumes indented JSON with another property
            // following each of these.
            Assert.Contains("\"TabWidth\": 2,", json);
            Assert.Contains("\"Theme\": \"Dark\",", json);
            Assert.Contains("\"CheckForUpdates\": false,", json);

            // The change is made on the grid's object, but Cancel drops it: the width stays 2 and
            // the file is unchanged byte for byte.
            Prefs(s => s.TabWidth = 8, "Cancel");
            Assert.Equal(2, Ui.Run(() => Ui.Current(form).Editor.TabWidth));
            Assert.Equal(json, File.ReadAllText(settings));

            // The tab conversions divide by the width, so 0 must not get through.
            Prefs(s => s.TabWidth = 0, "OK");
            // A width of 0 comes out as 1.
            Assert.Equal(1, Ui.Run(() => Ui.Current(form).Editor.TabWidth));
        }
        finally { Ui.Dispose(form); }
    }
}
