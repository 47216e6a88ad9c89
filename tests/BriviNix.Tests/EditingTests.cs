/*
 * Tests of the Edit menu and typing on a real file: each opens a temp file in a form, selects with
 * SetSelection(caret, anchor), clicks menu items by path and checks the editor text, selection and
 * status bar. They cover clipboard, undo and delete commands, line commands, comment toggling,
 * case changes, date insertion, auto-indent, tab indenting, overtype and language detection from
 * the file name.
 */
using System.Globalization;

namespace BriviNix.Tests;

public class EditingTests
{
    private static void With(string name, string text, Action<MainForm, EditorTab> work)
    {
        // The file is made fresh on each call, and the form is disposed even when an assertion
        // fails.
        var form = Ui.Open(Ui.TempFile(name, text));
        try { work(form, Ui.Current(form)); }
        finally { Ui.Dispose(form); }
    }

    private static string Text(EditorTab tab) => Ui.Run(() => tab.Editor.Text);

    private static string Selected(EditorTab tab) => Ui.Run(() => tab.Editor.SelectedText);

    /// <summary>
    /// Caret comes first, then anchor: Select(tab, 7, 4) selects positions 4 to 7 with the caret at
    /// the end.
    /// </summary>
    private static void Select(EditorTab tab, int caret, int anchor) => Ui.Run(() => tab.Editor.SetSelection(caret, anchor));

    private static void Edit(MainForm form, params string[] item) => Ui.Click(form, ["Edit", .. item]);

    private static string Status(MainForm form, Func<ToolStripItem, bool> match) => Ui.Status(form, match).Text;

    [Fact]
    public void UndoRedoClipboardDeleteAndSelectAll()
    {
        With("a.txt", "one two three", (form, tab) =>
        {
            // Positions 4 to 7 are "two"; cutting it leaves the two spaces around it.
            Select(tab, 7, 4);
            Edit(form, "Cut");
            Assert.Equal("one  three", Text(tab));
            Select(tab, 3, 0);
            Edit(form, "Copy");
            Assert.Equal("one  three", Text(tab));
            // An empty selection at 10, the end of the text, so Paste appends the copied "one".
            Select(tab, 10, 10);
            Edit(form, "Paste");
            Assert.Equal("one  threeone", Text(tab));
            Edit(form, "Undo");
            Assert.Equal("one  three", Text(tab));
            Edit(form, "Redo");
            Assert.Equal("one  threeone", Text(tab));
            // Removes one of the two spaces; Select All then selects all 12 characters, which the
            // status bar reports.
            Select(tab, 4, 3);
            Edit(form, "Delete");
            Assert.Equal("one threeone", Text(tab));
            Edit(form, "Select All");
            Assert.Equal("one threeone", Selected(tab));
            Assert.Contains("Sel 12", Ui.StatusText(form));
        });
    }

    [Fact]
    public void LineCommands()
    {
        With("a.txt", "one\ntwo\nthree\n", (form, tab) =>
        {
            // Selects "tw": duplicating a selection inserts its copy right after it, not as a new
            // line.
            Select(tab, 6, 4);
            Edit(form, "Duplicate Line / Selection");
            Assert.Equal("one\ntwtwo\nthree\n", Text(tab));
            // Position 12 is inside "three" with nothing selected, so the whole line is
            // duplicated.
            Select(tab, 12, 12);
            Edit(form, "Duplicate Line / Selection");
            Assert.Equal("one\ntwtwo\nthree\nthree\n", Text(tab));
            Select(tab, 1, 1);
            Edit(form, "Delete Line");
            Assert.Equal("twtwo\nthree\nthree\n", Text(tab));
            Edit(form, "Move Line Down");
            Assert.Equal("three\ntwtwo\nthree\n", Text(tab));
            Assert.Equal("Ln 2, Col 1", Status(form, i => i.Text.StartsWith("Ln ")));
            // Position 17 is the end of the third line, the second "three", which moves up above
            // "twtwo".
            Select(tab, 17, 17);
            Edit(form, "Move Line Up");
            Assert.Equal("three\nthree\ntwtwo\n", Text(tab));
            Ui.Run(() => tab.Editor.Text = "a  \n   b\n\tc\nd\n");
            // The selection 0 to 10 touches the lines a, b and c; joining trims the whitespace
            // around each break down to one space, and a second run also joins "d", as the result
            // shows.
            Select(tab, 10, 0);
            Edit(form, "Join Lines");
            Assert.Equal("a b c\nd\n", Text(tab));
            Edit(form, "Join Lines");
            Assert.Equal("a b c d\n", Text(tab));
        });
    }

    [Fact]
    public void ToggleCommentLinesAndBlock()
    {
        const string code = "class A\n{\n    int x;\n\n        int y;\n}\n";
        With("a.cs", code, (form, tab) =>
        {
            // Ends at the start of "}", which must be left alone.
            Select(tab, code.IndexOf('}'), code.IndexOf("    int"));
            Edit(form, "Toggle Comment");
            // Lines are marked at the smallest indent among the selected lines, four spaces, so
            // the deeper line keeps its extra spaces after the marker; the blank line is left as
            // it is.
            const string commented = "class A\n{\n    // int x;\n\n    //     int y;\n}\n";
            Assert.Equal(commented, Text(tab));
            // One undo removes all the markers, so the toggle is a single undo step.
            Edit(form, "Undo");
            Assert.Equal(code, Text(tab));
            Edit(form, "Redo");
            Assert.Equal(commented, Text(tab));
            // Every selected non-blank line is now commented, so the toggle removes the markers
            // instead.
            Select(tab, commented.IndexOf('}'), commented.IndexOf("    //"));
            Edit(form, "Toggle Comment");
            Assert.Equal(code, Text(tab));
        });
        // HTML has no line comment, so the selection is wrapped in one block comment and a second
        // toggle unwraps it.
        With("a.html", "<p>hi</p>\n", (form, tab) =>
        {
            Select(tab, 9, 0);
            Edit(form, "Toggle Comment");
            Assert.Equal("<!-- <p>hi</p> -->\n", Text(tab));
            Edit(form, "Toggle Comment");
            Assert.Equal("<p>hi</p>\n", Text(tab));
        });
    }

    [Fact]
    public void ChangeCase()
    {
        With("a.txt", "hello wORLD. foo\nbar", (form, tab) =>
        {
            Edit(form, "Select All");
            // Each case runs on the previous result with the whole text still selected; Sentence
            // case capitalizes after ". " and at the line start, and the selection must survive
            // each change.
            foreach (var (item, expected) in new[]
            {
                ("UPPERCASE", "HELLO WORLD. FOO\nBAR"),
                ("lowercase", "hello world. foo\nbar"),
                ("Title Case", "Hello World. Foo\nBar"),
                ("Sentence case", "Hello world. Foo\nBar"),
                ("iNVERT cASE", "hELLO WORLD. fOO\nbAR"),
            })
            {
                Edit(form, "Change Case", item);
                Assert.Equal(expected, Text(tab));
                Assert.Equal(expected, Selected(tab));
            }
            // With no selection the command works on the word under the caret, position 8 inside
            // "WORLD", and leaves that word selected.
            Select(tab, 8, 8);
            Edit(form, "Change Case", "lowercase");
            Assert.Equal("hELLO world. fOO\nbAR", Text(tab));
            Assert.Equal("world", Selected(tab));
        });
    }

    [Fact]
    public void InsertDateTime()
    {
        With("a.txt", "at ", (form, tab) =>
        {
            Select(tab, 3, 3);
            // The time is read before and after, so the test holds if the minute turns over during
            // the insert.
            string before = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
            Edit(form, "Insert Date/Time");
            string after = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
            Assert.Contains(Text(tab), new[] { "at " + before, "at " + after });
        });
    }

    [Fact]
    public void AutoIndentTabsAndOvertype()
    {
        // A lone CR ends a line only in a CR file.
        foreach (var eol in new[] { "\r", "\r\n", "\n" })
            With("a.txt", $"a{eol}  b{eol}", (form, tab) =>
            {
                // eol.Length + 4 is the end of "  b", e.g. 5 with "\n"; Enter there must add the
                // file's own line end and repeat the two-space indent.
                Select(tab, eol.Length + 4, eol.Length + 4);
                Ui.Type(tab, "\r");
                Assert.Equal($"a{eol}  b{eol}  {eol}", Text(tab));
                Assert.Equal("Ln 3, Col 3", Status(form, i => i.Text.StartsWith("Ln ")));
            });
        With("a.txt", "a\n  b\n", (form, tab) =>
        {
            // Selects both lines; Tab indents each to the next 4-column stop (4 spaces for "a", 2
            // more for "  b") and Shift+Tab takes each back to column 1.
            Select(tab, 5, 0);
            Ui.Key(tab.Editor, Keys.Tab);
            Assert.Equal("    a\n    b\n", Text(tab));
            Ui.Key(tab.Editor, Keys.Shift | Keys.Tab);
            Assert.Equal("a\nb\n", Text(tab));

            Func<ToolStripItem, bool> ins = i => i.Text is "INS" or "OVR";
            Assert.Equal("INS", Status(form, ins));
            // Insert toggles to overtype, where X replaces "a", then back to insert, where Y goes
            // in before X.
            foreach (var (mode, typed, result) in new[] { ("OVR", "X", "X\nb\n"), ("INS", "Y", "YX\nb\n") })
            {
                Ui.Key(tab.Editor, Keys.Insert);
                // The status bar follows the key's release, as the window would send it.
                Ui.Call(tab.Editor, "OnKeyUp", new KeyEventArgs(Keys.Insert));
                Assert.Equal(mode, Status(form, ins));
                Select(tab, 0, 0);
                Ui.Type(tab, typed);
                Assert.Equal(result, Text(tab));
            }
        });
    }

    [Fact]
    public void LanguageFromFileName()
    {
        // Makefile is known by its whole name, extensions match regardless of case, and an unknown
        // or missing extension gives Plain Text; the language shows in the status bar's drop-down
        // button.
        foreach (var (name, language) in new[] { ("Makefile", "Makefile"), ("B.CS", "C#"), ("x.zzz", "Plain Text"), ("README", "Plain Text") })
            With(name, "x\n", (form, _) => Assert.Equal(language, Status(form, i => i is ToolStripDropDownButton)));
    }
}
