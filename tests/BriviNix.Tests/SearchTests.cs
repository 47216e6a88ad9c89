/*
 * Exercises the find bar, replace, Select all matches, find-next-selected, Find in Files, Go to
 * Line, bracket matching and bookmarks on small files whose positions can be counted by hand. Each
 * test opens one temp file and reaches its editor tab through Open. It drives menus or bar
 * controls on the UI thread through Ui.Run, then reads results back as "position:text" selections,
 * the bar's count label or the status bar. The Find in Files test also runs the results panel
 * directly, to check that a second search replaces the first one's output.
 */
namespace BriviNix.Tests;

public class SearchTests
{
    /// <summary>
    /// Opens the text as a file and hands back its tab, so tests can read the editor's selection
    /// directly.
    /// </summary>
    private static MainForm Open(string text, out EditorTab tab)
    {
        var form = Ui.Open(Ui.TempFile("a.txt", text));
        tab = Ui.Current(form);
        return form;
    }

    /// <summary>
    /// Reports the selection as its start and its text, e.g. "4:foo" for the second match below.
    /// </summary>
    private static string Sel(EditorTab tab) => Ui.Run(() => $"{tab.Editor.SelectionStart}:{tab.Editor.SelectedText}");

    // The bar's count label is its one label that is not a caption.
    private static string Count(MainForm form) => Ui.Run(() => Ui.Find<Label>(Ui.Find<FindBar>(form), l => !l.Text.EndsWith(":")).Text);

    /// <summary>
    /// Finds the first control of type T that matches and changes it on the UI thread.
    /// </summary>
    private static void Set<T>(MainForm form, Func<T, bool> match, Action<T> set) where T : Control =>
        Ui.Run(() => set(Ui.Find(form, match)));

    private static void Press(MainForm form, string button) => Set<Button>(form, b => b.Text == button, b => b.PerformClick());

    [Fact]
    public void FindBarFindsStepsWrapsAndToggles()
    {
        // Positions: foo at 0, food at 4, Foo at 9 and, after the newline at 12, foo at 13, so a
        // case-blind search for foo finds four matches.
        var form = Open("foo food Foo\nfoo", out var tab);
        try
        {
            Ui.Click(form, "Search", "Find...");
            var find = Ui.Run(() => Ui.Find<ComboBox>(form));
            // Typing in the find box searches at once and selects the first match.
            Ui.Run(() => find.Text = "foo");
            Assert.Equal("0:foo", Sel(tab));
            Assert.Equal("1 of 4", Count(form));
            Ui.Click(form, "Search", "Find Next");
            Assert.Equal("4:foo", Sel(tab));
            Assert.Equal("2 of 4", Count(form));
            // From 4, Previous goes to 0 and then wraps to the last match at 13, and the count
            // notes the wrap.
            Ui.Click(form, "Search", "Find Previous");
            Ui.Click(form, "Search", "Find Previous");
            Assert.Equal("13:foo", Sel(tab));
            Assert.Equal("4 of 4  (wrapped)", Count(form));
            Ui.Click(form, "Search", "Find Next");
            Assert.Equal("1 of 4  (wrapped)", Count(form));
            // The searched text is added to the box's history.
            Assert.Contains("foo", Ui.Run(() => find.Items.Cast<string>().ToList()));

            // Whole word drops food, which leaves 0, 9 and 13.
            Set<CheckBox>(form, c => c.Text == "W", c => c.Checked = true);
            Assert.Equal("1 of 3", Count(form));
            // Match case then drops Foo. Next from 0 goes to 13, the second of two.
            Set<CheckBox>(form, c => c.Text == "Aa", c => c.Checked = true);
            Ui.Click(form, "Search", "Find Next");
            Assert.Equal("13:foo", Sel(tab));
            Assert.Equal("2 of 2", Count(form));
            // Without regular expressions, o+d is literal and matches nothing.
            Ui.Run(() => find.Text = "o+d");
            Assert.Equal("No results", Count(form));
            // As a pattern, o+d matches "ood" inside food at 5, the only match.
            Set<CheckBox>(form, c => c.Text == ".*", c => c.Checked = true);
            Assert.Equal("5:ood", Sel(tab));
            Assert.Equal("1 of 1", Count(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void ReplaceOneAllAndInSelectionWithGroups()
    {
        // Positions: a1 at 0, a2 at 3, a3 at 6 and a4 at 9.
        var form = Open("a1 a2\na3 a4\n", out var tab);
        try
        {
            Ui.Click(form, "Search", "Replace...");
            Set<CheckBox>(form, c => c.Text == ".*", c => c.Checked = true);
            Ui.Run(() => Ui.Find<ComboBox>(form).Text = @"a(\d)");
            Ui.Run(() => Ui.All<ComboBox>(form).ElementAt(1).Text = "<$1>");
            // Replace turns the selected first match into <1>, which shifts later text by one, and
            // selects the next match, a2, now at 4.
            Press(form, "Replace");
            Assert.Equal("<1> a2\na3 a4\n", Ui.Run(() => tab.Editor.Text));
            Assert.Equal("4:a2", Sel(tab));
            // After that replacement "a3 a4" spans 7 to 12, so this selection covers exactly the
            // second line's two matches.
            Ui.Run(() => tab.Editor.SetSelection(12, 7));
            Set<CheckBox>(form, c => c.Text == "In selection", c => c.Checked = true);
            Press(form, "Replace all");
            Assert.Equal("<1> a2\n<3> <4>\n", Ui.Run(() => tab.Editor.Text));
            // Only the two matches inside the selection change; a2 stays.
            Assert.Equal("Replaced 2", Count(form));
            Set<CheckBox>(form, c => c.Text == "In selection", c => c.Checked = false);
            Press(form, "Replace all");
            // With In selection cleared, Replace all reaches the remaining a2.
            Assert.Equal("<1> <2>\n<3> <4>\n", Ui.Run(() => tab.Editor.Text));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void SelectAllMatchesMakesSeveralSelections()
    {
        var form = Open("x y x y x", out _);
        try
        {
            Ui.Click(form, "Search", "Find...");
            Ui.Run(() => Ui.Find<ComboBox>(form).Text = "x");
            Press(form, "Select all");
            // Three x's give three selections, which the status bar reports.
            Assert.Contains("3 selections", Ui.StatusText(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void FindNextSelectedTakesTheWordUnderTheCaret()
    {
        var form = Open("alpha beta alpha", out var tab);
        try
        {
            // The caret at 2 is inside the first alpha. With nothing selected, the word around the
            // caret is searched for, and its next occurrence starts at 11.
            Ui.Run(() => tab.Editor.GotoPosition(2));
            Ui.Click(form, "Search", "Find Next Selected");
            Assert.Equal("11:alpha", Sel(tab));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void FindInFilesChecksSearchesAndOpensAResult()
    {
        var path = Ui.TempFile("a.txt", "x\n  say needle\nneedle\n");
        var dir = Path.GetDirectoryName(path)!;
        File.WriteAllText(Path.Combine(dir, "b.txt"), "none");
        var form = Ui.Open();
        try
        {
            var stayed = new List<bool>();
            // Fills the dialog, clicks Find and records whether the dialog stayed open, that is,
            // did not close with OK.
            void Try(Form f, string text, string folder, bool regex)
            {
                var boxes = Ui.All<ComboBox>(f).ToList();
                boxes[0].Text = text;
                boxes[1].Text = folder;
                Ui.Find<CheckBox>(f, c => c.Text == "Regular expression").Checked = regex;
                Ui.Click("Find")(f);
                stayed.Add(f.DialogResult != DialogResult.OK);
            }
            // Clicked after the answer returns, so the answering timer is free for the message boxes.
            var seen = Ui.Answering(() => Ui.Menu(form, "Search", "Find in Files...").PerformClick(), f => f.BeginInvoke(() =>
            {
                // Empty text keeps the dialog open without a message. A missing folder and a bad
                // pattern each raise a message box, answered by one of the two OK handlers. Only
                // the last try closes the dialog.
                Try(f, "", dir, false);
                Try(f, "needle", dir + "-missing", false);
                Try(f, "(", dir, true);
                Try(f, "needle", dir, false);
            }), Ui.Click("OK"), Ui.Click("OK"));
            Assert.Equal(new[] { "Find in Files", "That folder does not exist.", "The regular expression is not valid." }, seen);
            Assert.Equal(new[] { true, true, true, false }, stayed);

            var panel = Ui.Run(() => Ui.Find<FindResultsPanel>(form));
            var list = Ui.Run(() => Ui.Find<ListView>(panel));
            var title = Ui.Run(() =>
            {
                var label = Ui.Find<Label>(panel);
                // The search runs in the background; the UI thread pumps messages until the title
                // stops reading Searching, for at most 20 seconds.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (label.Text.StartsWith("Searching") && sw.ElapsedMilliseconds < 20000) Application.DoEvents();
                return label.Text;
            });
            // a.txt holds both matches and b.txt none, and both files count as searched.
            Assert.Equal("“needle”: 2 matches in 1 files (2 searched)", title);
            // The third column shows each matching line without its leading spaces.
            Assert.Equal(new[] { "say needle", "needle" }, Ui.Run(() => Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].SubItems[2].Text).ToArray()));

            Ui.Run(() => list.SelectedIndices.Add(0));
            Ui.Call(list, "OnItemActivate", EventArgs.Empty);
            var tab = Ui.Current(form);
            Assert.Equal(path, tab.FilePath);
            Assert.Equal("8:needle", Sel(tab));
            Assert.Contains("Ln 2,", Ui.StatusText(form));

            // A new search stops the running one, whose matches and title must not reach the new run.
            var many = Path.Combine(dir, "many");
            Directory.CreateDirectory(many);
            for (int i = 0; i < 300; i++) File.WriteAllText(Path.Combine(many, $"{i}.txt"), "needle\n");
            var other = Path.GetDirectoryName(Ui.TempFile("c.txt", "say\n"))!;
            var final = Ui.Run(() =>
            {
                var first = panel.RunAsync(new FindInFilesOptions { Text = "needle", Folder = many }, TextEncodings.Ansi);
                // Blocks the UI thread so the first run holds matches that no tick has shown yet.
                Thread.Sleep(100);
                var second = panel.RunAsync(new FindInFilesOptions { Text = "say", Folder = other }, TextEncodings.Ansi);
                while (!first.IsCompleted || !second.IsCompleted) Application.DoEvents();
                // Both tasks are waited on by pumping messages, so the label and row count read
                // here are final.
                return (Ui.Find<Label>(panel).Text, list.VirtualListSize);
            });
            // Only the second run's single match and its title may show.
            Assert.Equal(("“say”: 1 matches in 1 files (1 searched)", 1), final);
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void GoToLineAndMatchingBracket()
    {
        var form = Open("l1\nl2\na(b[c]d)\n", out _);
        try
        {
            var seen = Ui.Answering(() => Ui.Click(form, "Search", "Go to Line..."), f =>
            {
                Ui.Find<TextBox>(f).Text = "3:2";
                Ui.Click("Go")(f);
            });
            Assert.Equal(new[] { "Go to Line" }, seen);
            Assert.Contains("Ln 3, Col 2", Ui.StatusText(form));
            // The matching ) is at column 8 of a(b[c]d), and going again returns to the (.
            Ui.Click(form, "Search", "Go to Matching Bracket");
            Assert.Contains("Ln 3, Col 8", Ui.StatusText(form));
            Ui.Click(form, "Search", "Go to Matching Bracket");
            Assert.Contains("Ln 3, Col 2", Ui.StatusText(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void BookmarksToggleStepWrapAndClear()
    {
        var form = Open("1\n2\n3\n4\n5\n", out var tab);
        try
        {
            // Each line is a digit plus a newline, so line n starts at position 2n - 2.
            void At(int line) => Ui.Run(() => tab.Editor.GotoPosition(2 * line - 2));
            int Line() => Ui.Run(() => tab.Editor.CurrentLine + 1);
            foreach (var line in new[] { 2, 3, 3, 4 })
            {
                At(line);
                Ui.Click(form, "Search", "Toggle Bookmark");
            }
            At(5);
            var order = new List<int>();
            foreach (var item in new[] { "Next Bookmark", "Next Bookmark", "Previous Bookmark", "Previous Bookmark" })
            {
                Ui.Click(form, "Search", item);
                order.Add(Line());
            }
            Assert.Equal(new[] { 2, 4, 2, 4 }, order);
            Assert.Contains("Ln 4, Col 1", Ui.StatusText(form));
            Ui.Click(form, "Search", "Clear Bookmarks");
            At(1);
            Ui.Click(form, "Search", "Next Bookmark");
            Assert.Equal(1, Line());
        }
        finally { Ui.Dispose(form); }
    }
}
