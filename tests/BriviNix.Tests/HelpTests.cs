/*
 * Drives the main window through its Help menu, the trial and licence checks and the update check,
 * then reads back dialogs, labels, status text and files. Each test opens a window with Ui, acts
 * on it, and disposes it in a finally block. Dialogs are answered through Ui.Answering, whose
 * returned strings are compared with window titles and message texts. The update test runs a local
 * Python web server through Feed and points BRIVINIX_UPDATE_FEED at a fresh file on it for each
 * check, restoring the variable afterwards. Pump, Wait and Base32 are local helpers: Pump keeps
 * the message loop alive, Wait polls on the UI thread, and Base32 builds the forged key.
 */
using System.Text;
using BriviNix.Licensing;

namespace BriviNix.Tests;

public class HelpTests
{
    [Fact]
    public void ShortcutsAndAboutShowTheirText()
    {
        var form = Ui.Open();
        try
        {
            string shortcuts = "";
            // The shortcuts window has to be read and closed inside its handler, so its text is
            // copied out through the captured variable before Close.
            var seen = Ui.Answering(() => Ui.Click(form, "Help", "Keyboard Shortcuts"),
                f => { shortcuts = Ui.Find<TextBox>(f).Text; f.Close(); });
            Assert.Equal(["Keyboard Shortcuts"], seen);
            Assert.Contains("Ctrl+F3", shortcuts);

            // The About box is a message answered with OK, and its text must carry both the
            // version and the data folder path.
            seen = Ui.Answering(() => Ui.Click(form, "Help", "About BriviNix"), Ui.Click("OK"));
            Assert.Contains("BriviNix " + ProductInfo.VersionText, seen[0]);
            Assert.Contains(Ui.DataDir, seen[0]);
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void TrialShowsDaysLeftAndSaves()
    {
        var path = Ui.TempFile("trial.txt", "a");
        var form = Ui.Open(path);
        try
        {
            Assert.Contains("Trial: ", Ui.StatusText(form));
            // The caret starts before the existing "a", so typing "b" and saving writes "ba",
            // which shows that saving works while the trial runs.
            Ui.Type(Ui.Current(form), "b");
            Ui.Click(form, "File", "Save");
            Assert.Equal("ba", File.ReadAllText(path));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void EndedTrialSwitchesSavingOffButOpens()
    {
        var record = Path.Combine(Ui.DataDir, "trial.dat");
        // Writes a trial start, as yyyy-MM-dd, one day older than the trial length, so the window
        // opens with the trial already over.
        File.WriteAllText(record, DateTime.Now.AddDays(-ProductInfo.TrialDays - 1).ToString("yyyy-MM-dd"));
        var path = Ui.TempFile("ended.txt", "kept");
        var form = Ui.Open(path);
        try
        {
            Assert.Contains("Trial ended", Ui.StatusText(form));
            Assert.Contains(Ui.Run(() => Ui.All<Label>(form).Select(l => l.Text).ToList()), t => t.StartsWith("Your free trial has ended"));
            // Opening still works after the trial ends: the file's text reaches the editor
            // unchanged.
            Assert.Equal("kept", Ui.Run(() => Ui.Current(form).Editor.Text));

            Ui.Type(Ui.Current(form), "x");
            // Save is refused with an offer to enter a key; answering No leaves the file as it
            // was, even though the editor now holds the typed x.
            var seen = Ui.Answering(() => Ui.Click(form, "File", "Save"), Ui.Click("No"));
            Assert.Contains("Enter a licence key now?", seen.Single());
            Assert.Equal("kept", File.ReadAllText(path));
        }
        finally
        {
            Ui.Dispose(form);
            // The record lives in the shared data folder, so it is removed before the tests that
            // expect a running trial.
            File.Delete(record);
        }
    }

    [Fact]
    public void LicenceDialogRejectsBadKeysWithTheirMessages()
    {
        // Well formed, but signed by nobody: 80 bytes where a payload and a 64-byte signature go.
        var forged = "WELBEVIO1-" + Base32(Enumerable.Range(1, 80).Select(i => (byte)i).ToArray());
        var form = Ui.Open();
        try
        {
            var errors = new List<string>();
            var seen = Ui.Answering(() => Ui.Click(form, "Help", "Licence..."), dialog =>
            {
                // Four keys, each meant to fail a different check: a wrong prefix, a body with
                // characters outside the A–Z and 2–7 alphabet that Base32 uses, a short body, and
                // the forged key of full length.
                foreach (var key in new[] { "OTHER1-AAAAA", "WELBEVIO1-0189!", "WELBEVIO1-AAAAA", forged })
                {
                    Ui.Find<TextBox>(dialog).Text = key;
                    Ui.Click("Activate")(dialog);
                    // The error is the last non-empty label drawn in dark red, so each pass reads
                    // the message that the latest Activate left.
                    errors.Add(Ui.All<Label>(dialog).Last(l => l.ForeColor == Color.FromArgb(0xC0, 0, 0) && l.Text.Length > 0).Text);
                }
                Ui.Click("Close")(dialog);
            });
            Assert.StartsWith("Licence - BriviNix", seen.Single());
            // Four distinct messages show that each bad key was stopped at a different check.
            Assert.Equal(4, errors.Distinct().Count());
            Assert.Contains("not a BriviNix licence key", errors[0]);
            Assert.Contains("damaged", errors[1]);
            Assert.Contains("too short", errors[2]);
            Assert.Contains("not valid", errors[3]);
            // No rejected key may leave a licence file behind.
            Assert.False(File.Exists(Path.Combine(Ui.DataDir, "license.dat")));
        }
        finally { Ui.Dispose(form); }
    }

    [Fact]
    public void ActivationLinkIsCheckedAtStart()
    {
        // FindKey skips plain paths, accepts the scheme in any letter case, decodes %20 into a
        // space and drops the trailing slash.
        Assert.Equal("WELBEVIO1-AB CD", ActivationLink.FindKey(["a.txt", "BriviNix://WELBEVIO1-AB%20CD/"]));
        Assert.Null(ActivationLink.FindKey(["a.txt"]));

        MainForm? form = null;
        bool answered = false;
        try
        {
            var seen = Ui.Answering(() =>
            {
                // The window is built inside Answering because the link's key is checked during
                // start-up and its message appears then; Pump keeps the message loop turning until
                // the handler has answered.
                form = new MainForm([], ActivationLink.FindKey(["brivinix:WELBEVIO1-AAAAA"]));
                form.Show();
                Pump(() => answered);
            }, f => { answered = true; Ui.Click("OK")(f); });
            Assert.StartsWith("This activation link didn't work", seen.Single());
        }
        finally { if (form != null) Ui.Dispose(form); }
    }

    [Fact]
    public void DeactivateTellsTheWindow()
    {
        // Deactivate must raise Changed exactly once and leave the state at Trial.
        var manager = new LicenseManager(Ui.DataDir, useDpapi: false);
        int changes = 0;
        manager.Changed += (_, _) => changes++;
        manager.Deactivate();
        Assert.Equal(1, changes);
        Assert.Equal(LicenseState.Trial, manager.Status.State);
    }

    [Fact]
    public void CheckForUpdatesShowsBannerOrSaysLatestOrWhyNot()
    {
        var form = Ui.Open();
        using var feed = new Feed();
        try
        {
            // A newer version with notes brings up the banner, whose text joins the version
            // sentence and the notes with two spaces.
            feed.Serve("""{"version": "9.1.0", "released": "2026-11-30", "notes": "Faster find.", "url": "http://127.0.0.1/dl"}""");
            Ui.Click(form, "Help", "Check for Updates");
            // The check finishes after the click returns, so Wait polls the labels on the UI
            // thread until the version shows or 20 seconds pass.
            Wait(() => Ui.All<Label>(form).Any(l => l.Text.Contains("9.1.0")));
            var banner = Ui.Run(() => Ui.All<Label>(form).First(l => l.Text.Contains("is available")).Text);
            Assert.Equal("BriviNix 9.1.0 is available.  Faster find.", banner);
            Assert.True(Ui.Run(() => Ui.Find<Button>(form, b => b.Text == "Download").Visible));
            // Not now hides the panel that holds the banner, which is checked through the label's
            // parent.
            Ui.Run(() => Ui.Find<Button>(form, b => b.Text == "Not now").PerformClick());
            Assert.False(Ui.Run(() => Ui.All<Label>(form).First(l => l.Text == banner).Parent!.Visible));

            // The same version as this build gives a message box instead of a banner, and
            // CheckByHand catches it.
            feed.Serve($$"""{"version": "{{ProductInfo.VersionText}}"}""");
            Assert.StartsWith("You have the latest version", CheckByHand(form));
            // A null body points at a file that was never written, and "<html>" fails to parse as
            // JSON; both end in the couldn't-check message.
            feed.Serve(null);
            Assert.StartsWith("Couldn't check for updates", CheckByHand(form));
            feed.Serve("<html>");
            Assert.StartsWith("Couldn't check for updates", CheckByHand(form));
        }
        finally { Ui.Dispose(form); }
    }

    /// <summary>
    /// A check started from the menu reports by message box. The action keeps pumping events until
    /// the handler has clicked OK, so the box's text is the single string returned.
    /// </summary>
    private static string CheckByHand(MainForm form)
    {
        bool answered = false;
        var seen = Ui.Answering(() =>
        {
            Ui.Menu(form, "Help", "Check for Updates").PerformClick();
            Pump(() => answered);
        }, f => { answered = true; Ui.Click("OK")(f); });
        return seen.Single();
    }

    private static void Wait(Func<bool> until)
    {
        // Polls the condition on the UI thread every 50 ms. After 20 seconds it gives up silently
        // and leaves the failure to the assertion that follows.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!Ui.Run(until) && DateTime.UtcNow < end) Thread.Sleep(50);
    }

    private static void Pump(Func<bool> until)
    {
        // Unlike Wait, this runs the condition on the calling thread and lets queued window
        // messages run between checks, with the same 20-second limit.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!until() && DateTime.UtcNow < end)
        {

            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Reads bits most significant first, five at a time, pads the final group with zero bits and
    /// adds no '=' padding. For the single byte 0x01, bits 00000 give 'A', and 001 plus two zeros
    /// give 00100 = 4, 'E', so the result is "AE". The 80 bytes of the forged key are 640 bits,
    /// exactly 128 characters.
    /// </summary>
    private static string Base32(byte[] data)
    {
        var sb = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int value = 0;
            for (int i = 0; i < 5; i++)
            {
                int b = bit + i;
                value = value << 1 | (b < data.Length * 8 ? data[b / 8] >> (7 - b % 8) & 1 : 0);
            }
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[value]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// An update feed on this machine (Python's web server in a folder of feeds), which
    /// BRIVINIX_UPDATE_FEED points at while it lives; a server in this process would share Mono's
    /// socket machinery with the window's own requests.
    /// </summary>
    private sealed class Feed : IDisposable
    {
        private readonly string _dir = Path.Combine(Ui.DataDir, "feed");
        /// <summary>
        /// The variable's value from before the feed existed, put back by Dispose.
        /// </summary>
        private readonly string? _before = Environment.GetEnvironmentVariable("BRIVINIX_UPDATE_FEED");
        /// <summary>
        /// Next's upper bound is exclusive, so the port is between 20000 and 29999.
        /// </summary>
        private readonly int _port = new Random().Next(20000, 30000);
        private readonly System.Diagnostics.Process _server;

        public Feed()
        {
            Directory.CreateDirectory(_dir);
            // Standard error is redirected so the server's request log does not reach the test
            // output.
            _server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "python3", $"-m http.server {_port} --bind 127.0.0.1 --directory {_dir}") { UseShellExecute = false, RedirectStandardError = true })!;
            // Gives the server a second to bind before the first request.
            Thread.Sleep(1000);
        }

        /// <summary>Points the editor at a feed file holding this text; null asks for one that is not there.</summary>
        public void Serve(string? body)
        {
            // Each call gets a new file name, so a null body leaves the URL pointing at a file
            // that does not exist, and the server answers not found.
            var name = Guid.NewGuid().ToString("N") + ".json";
            if (body != null) File.WriteAllText(Path.Combine(_dir, name), body);
            Environment.SetEnvironmentVariable("BRIVINIX_UPDATE_FEED", $"http://127.0.0.1:{_port}/{name}");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BRIVINIX_UPDATE_FEED", _before);
            // The variable is restored before the server stops; the feed folder is left in place.
            _server.Kill();
        }
    }
}
