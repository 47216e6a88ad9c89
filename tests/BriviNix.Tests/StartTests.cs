/*
 * Covers how the window starts and what it keeps: files given at start and the missing-file
 * question, the untitled tab, session and settings restore, and settings written back on close. It
 * also covers carrying settings over from an older folder in a separate process, the pipe that
 * hands paths to a running window, dropping files, Recent Files and case-blind duplicate
 * detection. Ui.Open removes settings.json, while Ui.Show keeps it. The session and upgrade tests
 * therefore close one window and then read the saved JSON or load it again. Tests that write
 * settings delete the file afterwards.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace BriviNix.Tests;

public class StartTests
{

    /// <summary>
    /// Tab display names, in tab order.
    /// </summary>
    private static List<string> Names(MainForm form) => Ui.Run(() => Ui.Tabs(form).Select(t => t.DisplayName).ToList());

    private static string Title(MainForm form) => Ui.Run(() => form.Text);

    /// <summary>
    /// Reads one top-level property of the settings file as last written.
    /// </summary>
    private static JsonElement Saved(string name) => JsonDocument.Parse(File.ReadAllText(Ui.SettingsFile)).RootElement.GetProperty(name);

    /// <summary>
    /// Raises the form's drag-drop handler directly with a file list and collects any dialog it
    /// shows.
    /// </summary>
    private static List<string> Drop(MainForm form, params string[] files) => Ui.Answering(() => Ui.Call(form, "OnDragDrop",
        new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));

    [Fact]
    public void StartOpensEachFileInATabAndOffersToCreateAMissingOne()
    {
        var a = Ui.TempFile("a.txt", "alpha");
        var b = Ui.TempFile("b.cs", "beta");
        var missing = Path.Combine(Path.GetDirectoryName(a)!, "new.md");
        MainForm form = null!;
        // Opening runs inside Answering because the missing new.md raises a question at start; Yes
        // creates the file and opens it.
        var seen = Ui.Answering(() => form = Ui.Open(a, b, missing), Ui.Click("Yes"));
        try
        {
            Assert.Contains("does not exist", Assert.Single(seen));
            Assert.True(File.Exists(missing));
            Assert.Equal(["a.txt", "b.cs", "new.md"], Names(form));
            // The document list must show the same tabs in the same order.
            var listed = Ui.Run(() => Ui.Find<ListBox>(Ui.Find<DocumentSelector>(form)).Items.Cast<EditorTab>().Select(t => t.DisplayName));
            Assert.Equal(Names(form), listed);
            // The last file opened is the active one, so the title shows its full path.
            Assert.Equal(missing + " - BriviNix", Title(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void StartWithNoFileOrADeclinedOneShowsOneUntitledTab()
    {
        var missing = Path.Combine(Ui.DataDir, Guid.NewGuid() + ".txt");
        // With no file nothing is asked, so the No handler goes unused; with a missing file, No
        // declines to create it. Either way one untitled tab appears and no file is made.
        foreach (var files in new[] { new string[0], [missing] })
        {
            MainForm form = null!;
            Ui.Answering(() => form = Ui.Open(files), Ui.Click("No"));
            try
            {
                var name = Assert.Single(Names(form));
                Assert.StartsWith("Untitled ", name);
                Assert.Equal(name + " - BriviNix", Title(form));
            }
            finally { Ui.Dispose(form); }
        }
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void SessionRestoresFilesCaretEncodingAndActiveTab()
    {
        string[] paths = [Ui.TempFile("one.txt", "first"), Ui.TempFile("two.txt", "second file"), Ui.TempFile("three.txt", "third")];
        var form = Ui.Open(paths);
        try
        {
            Ui.Run(() => Ui.Find<HeaderlessTabControl>(form).SelectedIndex = 1);
            // The second tab is reopened in the Ansi encoding and its caret set to 7, so that both
            // get stored in the session.
            Ui.Click(form, "File", "Reopen with Encoding", TextEncodings.Ansi.Name);
            Ui.Run(() => Ui.Current(form).Editor.GotoPosition(7));
            // Closing writes the session; any question asked on close is answered No.
            Ui.Answering(() => form.Close(), Ui.Click("No"));
            // The session keeps all three paths in tab order and the index of the active tab.
            Assert.Equal(paths, Saved("Session").EnumerateArray().Select(f => f.GetProperty("Path").GetString()));
            Assert.Equal(1, Saved("SessionActiveIndex").GetInt32());

            // Show keeps the settings file, so the new window restores the session.
            form = Ui.Show();
            Assert.Equal(paths, Ui.Run(() => Ui.Tabs(form).Select(t => t.FilePath)));
            Assert.Equal(paths[1] + " - BriviNix", Title(form));
            // Caret position 7 is column 8, since columns count from 1.
            Assert.Contains("Ln 1, Col 8", Ui.StatusText(form));
            Assert.Contains(TextEncodings.Ansi.Name, Ui.StatusText(form));
        }
        finally { Ui.Dispose(form); File.Delete(Ui.SettingsFile); }
    }

    [Fact]
    public void SettingsFromBeforeVersionTwoAreUpgradedAndWrittenBack()
    {
        // A settings file with no SettingsVersion counts as older than version two.
        File.WriteAllText(Ui.SettingsFile, """{ "FontName": "Consolas", "FontSize": 11 }""");
        var form = Ui.Show();
        try
        {
            Ui.Answering(() => form.Close(), Ui.Click("No"));
            // Closing writes it back marked as version 2, with the font name replaced by the
            // preferred one.
            Assert.Equal(2, Saved("SettingsVersion").GetInt32());
            Assert.Equal(AppSettings.PreferredFont, Saved("FontName").GetString());
        }
        finally { Ui.Dispose(form); File.Delete(Ui.SettingsFile); }
    }

    [Fact]
    public void FirstStartCarriesScribeSettingsOverButKeepsExistingOnes()
    {
        var old = """{ "FontSize": 17 }""";
        foreach (var existing in new[] { "", """{ "FontSize": 9 }""" })
        {
            // Each case gets its own config folder, holding an older Scribe settings file beside a
            // BriviNix folder that is either empty or already has settings.
            var config = Path.Combine(Ui.DataDir, "home-" + Guid.NewGuid().ToString("N")[..8]);
            var folder = Path.Combine(config, "BriviNix");
            Directory.CreateDirectory(Path.Combine(config, "Scribe"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(config, "Scribe", "settings.json"), old);
            if (existing != "") File.WriteAllText(Path.Combine(folder, "settings.json"), existing);
            // Runs the real program under mono with the data-directory override removed, so it has
            // to find its folder under the config home.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "BriviNix.exe")}\"") { UseShellExecute = false };
            info.EnvironmentVariables.Remove("BRIVINIX_DATA_DIR");
            // The child's own pipe and registry stay in the temporary folder too.
            foreach (var name in new[] { "HOME", "XDG_CONFIG_HOME", "TMPDIR" }) info.EnvironmentVariables[name] = config;
            using var child = Process.Start(info)!;
            try
            {
                // The trial record is written just after the settings are loaded.
                for (int i = 0; i < 400 && !File.Exists(Path.Combine(folder, "trial.dat")); i++) Thread.Sleep(50);
                // Without settings of its own, the program copies the older file over unchanged;
                // existing settings are kept as they were.
                Assert.Equal(existing == "" ? old : existing, File.ReadAllText(Path.Combine(folder, "settings.json")));
            }
            finally { if (!child.HasExited) child.Kill(); }
        }
    }

    [Fact]
    public void PathsFromASecondStartOpenInTheRunningWindow()
    {
        var a = Ui.TempFile("sent.txt", "a");
        var b = Ui.TempFile("also.txt", "b");
        var form = Ui.Open();
        try
        {
            // StartPipeServer and TrySendToRunningInstance are non-public statics of Program,
            // reached by reflection.
            var program = typeof(MainForm).Assembly.GetType("BriviNix.Program")!;
            object? Call(string name, object arg) => program.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [arg]);
            // The server is tied to this form and started on the UI thread.
            Ui.Run(() => Call("StartPipeServer", form));
            // Blank and padded entries are dropped or trimmed by the receiver.
            Assert.Equal(true, Call("TrySendToRunningInstance", new List<string> { a, "", " " + b + " " }));
            var seen = Ui.Answering(() =>
            {
                // The paths arrive asynchronously, so messages are pumped until two tabs exist or
                // 10 seconds pass, inside Answering so that any dialog would be caught.
                for (var end = DateTime.Now.AddSeconds(10); Ui.Tabs(form).Count < 2 && DateTime.Now < end; Thread.Sleep(20))
                    Application.DoEvents();
            });
            // No dialog appears, and the tabs follow the sent order with the blank entry gone.
            Assert.Empty(seen);
            Assert.Equal(["sent.txt", "also.txt"], Names(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void NewAndDroppedFilesGetTabsAndAPristineUntitledTabIsReused()
    {
        var a = Ui.TempFile("dropped.txt", "a");
        var b = Ui.TempFile("later.txt", "b");
        var form = Ui.Open();
        try
        {
            // The missing file is skipped without a message, and the dropped file takes over the
            // untouched untitled tab, which leaves one tab.
            Assert.Empty(Drop(form, a, a + ".missing"));
            Assert.Equal(["dropped.txt"], Names(form));
            Ui.Click(form, "File", "New");
            // New adds an untitled tab and makes it active.
            Assert.Equal(2, Names(form).Count);
            Assert.StartsWith("Untitled ", Title(form));
            Drop(form, b);
            // Dropping now adds a third tab instead of replacing the new untitled one, and
            // activates it.
            Assert.Equal(3, Names(form).Count);
            Assert.Equal(b + " - BriviNix", Title(form));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void RecentFilesReopenAndClear()
    {
        var a = Ui.TempFile("first.txt", "a");
        var b = Ui.TempFile("second.txt", "b");
        var form = Ui.Open(a, b);
        try
        {
            // Close removes the active tab, second.txt.
            Ui.Click(form, "File", "Close");
            Assert.Equal(["first.txt"], Names(form));
            var items = Ui.Run(() => Ui.Menu(form, "File", "Recent Files").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList());
            // The most recently closed file comes first; entries are numbered with an ampersand
            // accelerator and two spaces before the path.
            Assert.Equal(["&1  " + b, "&2  " + a], items.Take(2));
            // Choosing the entry reopens second.txt as a new tab.
            Ui.Click(form, "File", "Recent Files", "1  " + b);
            Assert.Equal(["first.txt", "second.txt"], Names(form));
            Ui.Click(form, "File", "Recent Files", "Clear List");
            // Clearing leaves a single "(empty)" placeholder entry.
            Assert.Equal(["(empty)"], Ui.Run(() => Ui.Menu(form, "File", "Recent Files").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void AnOpenFileIsActivatedNotOpenedTwiceWhateverTheCase()
    {
        var a = Ui.TempFile("same.txt", "a");
        MainForm form = null!;
        // The upper-case path matches the open file case-blind, so it activates that tab. No
        // missing-file question is asked, even where the file system treats the upper-case name as
        // a different file.
        var seen = Ui.Answering(() => form = Ui.Open(a, Ui.TempFile("other.txt", "b"), a.ToUpperInvariant()));
        try
        {
            Assert.Empty(seen);
            Assert.Equal(["same.txt", "other.txt"], Names(form));
            // The title keeps the path as it was first opened.
            Assert.Equal(a + " - BriviNix", Title(form));
        }
        finally { Ui.Dispose(form); }
    }
}
