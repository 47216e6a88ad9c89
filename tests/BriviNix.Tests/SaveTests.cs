/*
 * Checks how the editor writes files: byte-for-byte round trips in several encodings and line
 * endings, saving and reopening in a chosen encoding, revert and Save All, the question about
 * characters an encoding cannot hold, trimming on save, and Save a Copy As. Files are made with
 * Ui.TempFile and compared as raw bytes, so any preamble, line ending or substituted character
 * shows up exactly. OpenWith writes settings.json before the window loads, and the tests that use
 * it delete that file afterwards. EncodingRules calls TextEncodings directly, without a window.
 */
using System.Text;

namespace BriviNix.Tests;

public class SaveTests
{
    // Ui.Open deletes settings.json; these tests need theirs in place when the form loads it.
    private static MainForm OpenWith(string settings, params string[] paths)
    {
        File.WriteAllText(Ui.SettingsFile, settings);
        return Ui.Show(paths);
    }

    /// <summary>
    /// Activates the tab holding that path; First throws if no such tab is open.
    /// </summary>
    private static void Select(MainForm form, string path) =>
        Ui.Run(() => Ui.Find<HeaderlessTabControl>(form).SelectedTab = Ui.Tabs(form).First(t => t.FilePath == path));

    private static string Text(MainForm form) => Ui.Run(() => Ui.Current(form).Editor.Text);

    /// <summary>
    /// Splits the status bar into its fields, so Contains matches a whole field such as an encoding
    /// name.
    /// </summary>
    private static string[] Status(MainForm form) => Ui.StatusText(form).Split([" | "], StringSplitOptions.None);

    private static Encoding Cp(int codePage) => Encoding.GetEncoding(codePage);

    [Fact]
    public void SaveKeepsBytesEncodingAndLineEndings()
    {
        // Each case pairs an encoding, named as the status bar shows it, with a line ending. The
        // Cyrillic text makes the difference between encodings visible in the bytes.
        var cases = new (string Name, Encoding Enc, string Eol)[]
        {
            ("UTF-8", new UTF8Encoding(false), "\n"),
            ("UTF-8 with BOM", new UTF8Encoding(true), "\r\n"),
            ("UTF-16 LE", new UnicodeEncoding(false, true), "\n"),
            ("UTF-16 BE", new UnicodeEncoding(true, true), "\r\n"),
            ("Windows-1251", Cp(1251), "\n"),
        };
        string Content(string eol) => "Привет" + eol + "мир" + eol;
        var paths = cases.Select(c => Ui.TempFile("f.txt", Content(c.Eol), c.Enc)).ToArray();
        // With Windows-1251 as the fallback, the file that has no preamble and is not valid UTF-8
        // is read in that code page, so its status shows Windows-1251.
        var form = OpenWith("{\"FallbackEncoding\": \"Windows-1251\"}", paths);
        try
        {
            for (int i = 0; i < cases.Length; i++)
            {
                var (name, enc, eol) = cases[i];
                var original = File.ReadAllBytes(paths[i]);
                Select(form, paths[i]);
                Assert.Contains(name, Status(form));
                Ui.Click(form, "File", "Save");
                // Saving without edits must reproduce the original bytes, preamble included.
                Assert.Equal(original, File.ReadAllBytes(paths[i]));
                // Types x and Enter at the start. Enter inserts the file's own line ending, so the
                // expected bytes are the preamble, then x, the line ending and the old content.
                // For UTF-16 BE with \r\n that means FE FF followed by big-endian 'x', CR and LF.
                Ui.Type(Ui.Current(form), "x\r");
                Ui.Click(form, "File", "Save");
                Assert.Equal([.. enc.GetPreamble(), .. enc.GetBytes("x" + eol + Content(eol))], File.ReadAllBytes(paths[i]));
                Assert.Contains(name, Status(form));
            }
        }
        finally
        {
            Ui.Dispose(form);
            File.Delete(Ui.SettingsFile);
        }
    }

    [Fact]
    public void SaveWithEncodingReopenRevertAndSaveAll()
    {
        var a = Ui.TempFile("a.txt", "Привет\n");
        var b = Ui.TempFile("b.txt", "b\n");
        var form = Ui.Open(a, b);
        try
        {
            Select(form, a);
            Ui.Click(form, "File", "Save with Encoding", "Other", "Cyrillic", "Windows-1251");
            // Save with Encoding writes the file at once in the chosen code page.
            Assert.Equal(Cp(1251).GetBytes("Привет\n"), File.ReadAllBytes(a));

            // The status bar's encoding button carries the same menu, and choosing KOI8-R there
            // saves the file again in KOI8-R.
            var button = (ToolStripDropDownButton)Ui.Status(form, i => i.Text == "Windows-1251");
            Ui.Run(() => button.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Other")
                .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Cyrillic")
                .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "KOI8-R").PerformClick());
            var koi = Cp(20866).GetBytes("Привет\n");
            Assert.Equal(koi, File.ReadAllBytes(a));
            Assert.Contains("KOI8-R", Status(form));

            Ui.Click(form, "File", "Reopen with Encoding", "Other", "Cyrillic", "Windows-1251");
            // Reopen does not convert anything: it rereads the KOI8-R bytes as Windows-1251, so
            // the editor shows that decoding while the file stays untouched.
            var reread = Cp(1251).GetString(koi);
            Assert.Equal(reread, Text(form));
            Assert.Contains("Windows-1251", Status(form));

            Ui.Type(Ui.Current(form), "zz");
            // Revert asks before discarding; OK brings back the reread text without writing the
            // file.
            var seen = Ui.Answering(() => Ui.Menu(form, "File", "Revert to Saved").PerformClick(), Ui.Click("OK"));
            Assert.Contains("Discard all changes", Assert.Single(seen));
            Assert.Equal(reread, Text(form));
            Assert.Equal(koi, File.ReadAllBytes(a));

            Ui.Type(Ui.Current(form), "1");
            var edited = Text(form);
            Select(form, b);
            Ui.Type(Ui.Current(form), "2");
            Ui.Click(form, "File", "Save All");
            // Save All writes both tabs: a in the encoding it was last reopened with, and b with
            // the 2 typed at its start.
            Assert.Equal(Cp(1251).GetBytes(edited), File.ReadAllBytes(a));
            Assert.Equal("2b\n", File.ReadAllText(b));
            Assert.DoesNotContain(Ui.Tabs(form), t => t.IsModified);
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void UnencodableCharacterAsks()
    {
        // The euro sign has no KOI8-R byte, and the question names it by its code point, U+20AC.
        var path = Ui.TempFile("p.txt", "Цена 5€\n");
        var utf8 = File.ReadAllBytes(path);
        var form = Ui.Open(path);
        try
        {
            List<string> SaveAsKoi(string answer) => Ui.Answering(
                () => Ui.Menu(form, "File", "Save with Encoding", "Other", "Cyrillic", "KOI8-R").PerformClick(), Ui.Click(answer));

            // Cancel keeps the file's UTF-8 bytes and its encoding.
            Assert.Contains("U+20AC", Assert.Single(SaveAsKoi("Cancel")));
            Assert.Equal(utf8, File.ReadAllBytes(path));
            Assert.Contains("UTF-8", Status(form));

            // No saves anyway, puts ? where the euro sign was, and switches the tab to KOI8-R.
            Assert.Single(SaveAsKoi("No"));
            Assert.Equal(Cp(20866).GetBytes("Цена 5?\n"), File.ReadAllBytes(path));
            Assert.Contains("KOI8-R", Status(form));

            // The editor still holds the euro sign, so a plain Save asks again; Yes writes UTF-8
            // and gets the original bytes back.
            var seen = Ui.Answering(() => Ui.Menu(form, "File", "Save").PerformClick(), Ui.Click("Yes"));
            Assert.Contains("U+20AC", Assert.Single(seen));
            Assert.Equal(utf8, File.ReadAllBytes(path));
            Assert.Contains("UTF-8", Status(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TrimsAddsFinalNewlineAndLeavesNoTempFile()
    {
        // The trailing spaces and the tab are trimmed and a newline is added, so "a  \nb\t"
        // becomes "a\nb\n".
        var path = Ui.TempFile("t.txt", "a  \nb\t");
        var form = OpenWith("{\"TrimOnSave\": true, \"FinalNewlineOnSave\": true}", path);
        try
        {
            Ui.Click(form, "File", "Save");
            Assert.Equal("a\nb\n", File.ReadAllText(path));
            // Saving again must not add a second newline.
            Ui.Click(form, "File", "Save");
            Assert.Equal("a\nb\n", File.ReadAllText(path));
            // Only the saved file remains in its folder, so writing leaves no temporary file
            // behind.
            Assert.Equal([path], Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally
        {
            Ui.Dispose(form);
            File.Delete(Ui.SettingsFile);
        }
    }

    [Fact]
    public void SaveACopyAsWritesTheCopyOnly()
    {
        var path = Ui.TempFile("c.txt", "c\n", new UnicodeEncoding(false, true));
        var copy = Path.Combine(Path.GetDirectoryName(path)!, "copy.txt");
        var form = Ui.Open(path);
        try
        {
            Ui.Type(Ui.Current(form), "new ");
            // Mono's save dialog is a managed form: type the name over the suggested one and click Save.
            var seen = Ui.Answering(() => Ui.Menu(form, "File", "Save a Copy As...").PerformClick(), f =>
            {
                // The file name box starts out holding c.txt; typing the full path over it puts
                // the copy next to the original.
                Ui.Find<ComboBox>(f, c => c.Text == "c.txt").Text = copy;
                Ui.Click("Save")(f);
            });
            Assert.StartsWith("Save a Copy As", Assert.Single(seen));
            // The copy gets the edited text in the tab's UTF-16 LE encoding with its byte order
            // mark, while the original keeps its old bytes.
            Assert.Equal(Encoding.Unicode.GetBytes("\uFEFFnew c\n"), File.ReadAllBytes(copy));
            Assert.Equal(Encoding.Unicode.GetBytes("\uFEFFc\n"), File.ReadAllBytes(path));
            // Writing a copy does not count as saving, so the tab stays modified.
            Assert.True(Ui.Run(() => Ui.Current(form).IsModified));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void EncodingRules()
    {
        var koi = TextEncodings.FromName("KOI8-R", null!);
        // A byte order mark decides the encoding, whatever the fallback is.
        Assert.Equal("UTF-8 with BOM", TextEncodings.Detect([0xEF, 0xBB, 0xBF, 0x41], koi).Name);
        Assert.Equal("UTF-16 LE", TextEncodings.Detect([0xFF, 0xFE, 0x41, 0], koi).Name);
        Assert.Equal("UTF-16 BE", TextEncodings.Detect([0xFE, 0xFF, 0, 0x41], koi).Name);
        // Valid UTF-8 without a mark is read as UTF-8.
        Assert.Equal("UTF-8", TextEncodings.Detect(Encoding.UTF8.GetBytes("Привет"), koi).Name);
        // 0xF0 starts a four-byte UTF-8 sequence but 0xD2 cannot continue it, so detection returns
        // the very fallback instance it was given.
        Assert.Same(koi, TextEncodings.Detect([0xF0, 0xD2, 0x41], koi));

        const string text = "€a€😀ü😀b";
        // Unencodable characters come back once each, in order of first appearance, and an emoji's
        // surrogate pair counts as one entry. The last argument caps the count, so 2 keeps only
        // the first two.
        Assert.Equal(["€", "😀", "ü"], TextEncodings.FindUnencodable(text, koi, 10));
        Assert.Equal(["€", "😀"], TextEncodings.FindUnencodable(text, koi, 2));
        // UTF-16 can encode every character, so nothing is reported.
        Assert.Empty(TextEncodings.FindUnencodable(text, TextEncodings.FromName("UTF-16 BE", null!), 10));

        // Each string holds two breaks of the expected kind and one of another kind; text with no
        // break at all returns the fallback passed in.
        Assert.Equal(LineEnding.CRLF, TextEncodings.DetectLineEnding("a\r\nb\nc\r\n", LineEnding.LF));
        Assert.Equal(LineEnding.LF, TextEncodings.DetectLineEnding("a\nb\rc\n", LineEnding.CRLF));
        Assert.Equal(LineEnding.CR, TextEncodings.DetectLineEnding("a\rb\rc\r\n", LineEnding.LF));
        Assert.Equal(LineEnding.CR, TextEncodings.DetectLineEnding("abc", LineEnding.CR));
    }
}
