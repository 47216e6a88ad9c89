/*
 * Tests that open files in the main form, drive its menus and answer each message box through
 * Ui.Answering, then check the prompts shown and the tabs, editor text and files left afterwards.
 * They cover the save prompts of the close commands and Exit, and the on-disk change check that
 * runs when the form is activated, with and without the AutoReload setting. They also cover print
 * paging through TextPrinter and the preview dialog, and the read-only, copy-path and open-folder
 * commands. Every test disposes its form in a finally block, and the helpers at the end perform a
 * right click, window activation and printing directly.
 */
using System.Diagnostics;
using System.Drawing.Printing;

namespace BriviNix.Tests;

public class CloseWatchPrintTests
{
    [Fact]
    public void CloseCommandsAskAboutUnsavedChanges()
    {
        string a = Ui.TempFile("a.txt", "a"), b = Ui.TempFile("b.txt", "b"), c = Ui.TempFile("c.txt", "c"), d = Ui.TempFile("d.txt", "d");
        var form = Ui.Open(a, b, c, d);
        try
        {
            var tabs = Ui.Tabs(form);
            // Typing makes a and c modified while b and d stay clean, so only a and c may raise
            // save prompts; TabMenu right-clicks the first tab, so "to the right" means b, c and
            // d, and b closes without asking.
            Ui.Type(tabs[0], "x");
            Ui.Type(tabs[2], "y");
            // Cancel keeps c open and stops the rest, so d stays too.
            var seen = Ui.Answering(() => TabMenu(form, "Close Tabs to the Right"), Ui.Click("Cancel"));
            Assert.Equal(new[] { "Save changes to " + c + "?" }, seen);
            Assert.Equal(new[] { a, c, d }, Paths(form));
            // Close Others from a: c is asked about and No discards its edit, d closes silently,
            // and c's file keeps its old text.
            seen = Ui.Answering(() => TabMenu(form, "Close Others"), Ui.Click("No"));
            Assert.Equal(new[] { "Save changes to " + c + "?" }, seen);
            Assert.Equal(new[] { a }, Paths(form));
            Assert.Equal("c", File.ReadAllText(c));
            // Close All saves a on Yes, so the typed x lands in front of its text on disk; closing
            // the last tab leaves one empty Untitled tab rather than none.
            seen = Ui.Answering(() => Ui.Menu(form, "File", "Close All").PerformClick(), Ui.Click("Yes"));
            Assert.Equal(new[] { "Save changes to " + a + "?" }, seen);
            Assert.Equal("xa", File.ReadAllText(a));
            var last = Ui.Tabs(form).Single();
            Assert.StartsWith("Untitled", Ui.Run(() => last.Text));
            Assert.Equal("", Ui.Run(() => last.Editor.Text));
            Ui.Type(last, "z");
            // An unsaved Untitled tab makes Exit ask too, and Cancel must keep the form open and
            // undisposed.
            seen = Ui.Answering(() => Ui.Menu(form, "File", "Exit").PerformClick(), Ui.Click("Cancel"));
            Assert.StartsWith("Save changes to Untitled", Assert.Single(seen));
            Assert.True(Ui.Run(() => form.Visible && !form.IsDisposed));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void FileChangedOnDiskAsksToReloadAndDeletionIsReportedOnce()
    {
        var path = Ui.TempFile("a.txt", "one");
        var form = Ui.Open(path);
        try
        {
            // Touch writes new text and moves the write time ahead, which the check on the next
            // activation must notice.
            Touch(path, "two");
            var seen = Ui.Answering(() => Activate(form), Ui.Click("Yes"));
            Assert.Equal(path + "\n\nhas been changed by another program.\n\nReload it?", Assert.Single(seen));
            Assert.Equal("two", Ui.Run(() => Ui.Current(form).Editor.Text));
            // After the reload the new write time is the known one, so activating again asks
            // nothing.
            Assert.Empty(Ui.Answering(() => Activate(form)));
            // A deleted file is reported on the first activation after deletion and not again on
            // the next.
            File.Delete(path);
            Assert.Contains("has been deleted or moved", Assert.Single(Ui.Answering(() => Activate(form))));
            Assert.Empty(Ui.Answering(() => Activate(form)));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void AutoReloadReloadsOnlyUnmodifiedFilesWithoutAsking()
    {
        string a = Ui.TempFile("a.txt", "one"), b = Ui.TempFile("b.txt", "one");
        // Written before Ui.Show; the finally block deletes it so later tests start without it.
        File.WriteAllText(Ui.SettingsFile, "{\"AutoReload\": true}");
        var form = Ui.Show(a, b);
        try
        {
            // b gets an unsaved edit and a stays clean: with AutoReload, a reloads without a
            // prompt and only b asks.
            Ui.Type(Ui.Tabs(form)[1], "x");
            Touch(a, "two");
            Touch(b, "two");
            var seen = Ui.Answering(() => Activate(form), Ui.Click("No"));
            Assert.StartsWith(b + "\n\nhas been changed by another program, and you have unsaved changes", Assert.Single(seen));
            Assert.Equal("two", Ui.Run(() => Ui.Tabs(form)[0].Editor.Text));
            Assert.Equal("xone", Ui.Run(() => Ui.Tabs(form)[1].Editor.Text));
            // The change answered No is not asked about again.
            Assert.Empty(Ui.Answering(() => Activate(form)));
        }
        finally { Ui.Dispose(form); File.Delete(Ui.SettingsFile); }
    }

    [Fact]
    public void PrintPreviewPrintsTheDocumentInPages()
    {
        // 300 short lines, enough to need more than one page.
        var path = Ui.TempFile("long.txt", string.Join("\n", Enumerable.Range(1, 300).Select(i => "line " + i)));
        var form = Ui.Open(path);
        try
        {
            string? name = null;
            int pages = 0, again = 0;
            // The answer runs on the preview dialog itself, reads its PrintDocument and closes the
            // dialog with Cancel.
            Ui.Answering(() => Ui.Menu(form, "File", "Print Preview...").PerformClick(), f =>
            {
                var doc = ((PrintPreviewDialog)f).Document;
                // Without a printer Mono's preview says "No printers are installed." at each repaint,
                // and a repaint from closing that box is out of the answers' reach; detached, it stays quiet.
                Ui.Find<PrintPreviewControl>(f).Document = null;
                name = doc.DocumentName;
                // Paging twice checks that OnBeginPrint resets the page state, so a second run
                // counts the same number of pages.
                pages = Pages(doc);
                again = Pages(doc);
                f.DialogResult = DialogResult.Cancel;
            });
            // The document is named after the file's path.
            Assert.Equal(path, name);
            Assert.True(pages > 1, pages + " pages");
            Assert.Equal(pages, again);
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void PagesFollowLineBreaksWrappingAndLineNumbers()
    {
        // 200 short lines fit the default width of 700 unwrapped; the 24-character lines are paged
        // at width 100 below so that they wrap.
        var shortLines = string.Join("\n", Enumerable.Repeat("short", 200));
        var longLines = string.Join("\n", Enumerable.Repeat(new string('x', 24), 200));
        // An empty text still gives one page.
        Assert.Equal(1, Pages("", false));
        int p = Pages(shortLines, false);
        Assert.True(p > 1, p + " pages");
        // CRLF must count as one break, not two, and line numbers must not add pages while no line
        // wraps.
        Assert.Equal(p, Pages(shortLines.Replace("\n", "\r\n"), false));
        Assert.Equal(p, Pages(shortLines, true));
        // At width 100 wrapping adds pages, and the line-number column takes width from the text
        // so more lines wrap and more pages follow.
        int wrapped = Pages(longLines, false, 100), numbered = Pages(longLines, true, 100);
        Assert.True(p < wrapped && wrapped < numbered, $"{p} < {wrapped} < {numbered}");
    }

    [Fact]
    public void ReadOnlyModeCopyFullPathAndContainingFolder()
    {
        var path = Ui.TempFile("my notes.txt", "text");
        // A fake explorer.exe shell script, found first on PATH, writes its arguments one per line
        // to explorer.exe.args; it writes a .tmp file and renames it so the poll below never reads
        // a half-written file.
        var bin = Path.GetDirectoryName(Ui.TempFile("explorer.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n"))!;
        // The script must be executable to be started by name.
        Process.Start("chmod", "+x \"" + bin + "/explorer.exe\"").WaitForExit();
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        var form = Ui.Open(path);
        try
        {
            var tab = Ui.Current(form);
            // Read-only mode shows in the title and makes typing do nothing; toggling it again
            // removes the mark and lets typing through.
            Ui.Click(form, "File", "Read-Only Mode");
            Assert.Contains("my notes.txt [Read Only]", Ui.Run(() => form.Text));
            Ui.Type(tab, "x");
            Assert.Equal("text", Ui.Run(() => tab.Editor.Text));
            Ui.Click(form, "File", "Read-Only Mode");
            Assert.DoesNotContain("[Read Only]", Ui.Run(() => form.Text));
            Ui.Type(tab, "x");
            Assert.Equal("xtext", Ui.Run(() => tab.Editor.Text));

            Ui.Click(form, "File", "Copy Full Path");
            Assert.Equal(path, Ui.Run(() => Clipboard.GetText()));

            // PATH gets the script's folder in front so it is found before any other program of
            // that name; the finally block restores the old value.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + oldPath);
            Ui.Click(form, "File", "Open Containing Folder");
            var args = Path.Combine(bin, "explorer.exe.args");
            // Waits up to 100 polls of 100 ms, about ten seconds, for the script to write its
            // file.
            for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
            // Mono splits the command line as a shell would: the quotes keep the path with a space in one argument.
            Assert.Equal("/select," + path + "\n", File.ReadAllText(args));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Ui.Dispose(form);
        }
    }

    /// <summary>
    /// File paths of the tabs in tab-strip order, used to check which tabs a close command left.
    /// </summary>
    private static string?[] Paths(MainForm form) => Ui.Tabs(form).Select(t => t.FilePath).ToArray();

    // A right click on the first tab shows the tab menu.
    private static void TabMenu(MainForm form, string item)
    {
        // OnMouseDown is called directly with the right button at (10, 5); the item is clicked and
        // the menu closed so it does not stay open for the next call.
        Ui.Call(Ui.Find<TabStrip>(form), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 10, 5, 0));
        var menu = Ui.ShownMenu();
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        menu.Close();
    }

    private static void Touch(string path, string text)
    {
        File.WriteAllText(path, text);
        // A coarse file clock could leave the time unchanged.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
    }

    private static void Activate(MainForm form)
    {
        // OnActivated is invoked directly, and DoEvents then processes pending window messages
        // before returning, so prompts from the file check appear inside the Answering call.
        Ui.Call(form, "OnActivated", EventArgs.Empty);
        Application.DoEvents();
    }

    private static int Pages(string text, bool lineNumbers, int width = 700)
    {
        // Builds a TextPrinter straight from text with the fixed arguments shown, then pages it
        // like any PrintDocument.
        using var printer = new TextPrinter(text, "t", "Consolas", 10, 4, lineNumbers);
        return Pages(printer, width);
    }

    // Mono's PrintDocument.Print needs an installed CUPS printer (PageSettings.PaperSize throws
    // InvalidPrinterException), so the pages are run here as Print runs them.
    private static int Pages(PrintDocument doc, int width = 700)
    {
        // The page is drawn on a bitmap of width+120 by 1100 pixels; the margin rectangle starts
        // at (60, 60) and is width by 980, e.g. 700 by 980 for the default.
        using var page = new Bitmap(width + 120, 1100);
        using var g = Graphics.FromImage(page);
        Ui.Call(doc, "OnBeginPrint", new PrintEventArgs());
        // Each pass prints one page with fresh event args; counting stops when the document
        // reports no more pages, or at 500 so a document that never ends fails an assertion
        // instead of hanging.
        for (int n = 1; ; n++)
        {
            var e = new PrintPageEventArgs(g, new Rectangle(60, 60, width, 980), new Rectangle(0, 0, width + 120, 1100), doc.DefaultPageSettings);
            Ui.Call(doc, "OnPrintPage", e);
            if (!e.HasMorePages || n == 500) return n;
        }
    }
}
