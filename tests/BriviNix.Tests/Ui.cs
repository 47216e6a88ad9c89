using System.Reflection;
using System.Text;

// One Windows Forms UI thread and one settings folder for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriviNix.Tests;

/// <summary>
/// Runs the tests' Windows Forms work on one UI thread, as the program has one, and drives the
/// main window the way a user does: menus, status-bar buttons, modal dialogs answered by clicking.
/// </summary>
internal static class Ui
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "brivinix-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly Control Invoker;

    static Ui()
    {
        // Set before anything reads AppSettings, whose folder is fixed on first use.
        Environment.SetEnvironmentVariable("BRIVINIX_DATA_DIR", DataDir);
        // The daily update check at start asks this machine, where nothing listens, not the internet.
        Environment.SetEnvironmentVariable("BRIVINIX_UPDATE_FEED", "http://127.0.0.1:9/latest.json");
        Directory.CreateDirectory(DataDir);
        Control? invoker = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // What Program.Main does before it builds the window.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ApplicationConfiguration.Initialize();
            invoker = new Control();
            invoker.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Invoker = invoker!;
    }

    public static T Run<T>(Func<T> work)
    {
        if (!Invoker.InvokeRequired) return work();
        T result = default!;
        Exception? error = null;
        var done = Invoker.BeginInvoke(new Action(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ex; }
        }));
        if (!done.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not answer");
        if (error != null) throw new TargetInvocationException(error);
        return result;
    }

    public static void Run(Action work) => Run(() => { work(); return 0; });

    public static readonly string SettingsFile = Path.Combine(DataDir, "settings.json");

    /// <summary>A new main window with a clean settings file, shown and laid out.</summary>
    public static MainForm Open(params string[] files)
    {
        File.Delete(SettingsFile);
        return Show(files);
    }

    /// <summary>A new main window that loads the settings file as it is, shown and laid out.</summary>
    public static MainForm Show(params string[] files) => Run(() =>
    {
        var form = new MainForm(files);
        form.Show();
        Application.DoEvents();
        return form;
    });

    /// <summary>
    /// Runs the action while answering each modal dialog it shows, in order; a dialog with no answer
    /// left is cancelled. Returns what each dialog said: a message box's text, else the title.
    /// </summary>
    public static List<string> Answering(Action action, params Action<Form>[] answers) => Run(() =>
    {
        var seen = new List<string>();
        var handled = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible || !handled.Add(form)) continue;
                seen.Add(MessageOf(form));
                if (seen.Count <= answers.Length) answers[seen.Count - 1](form);
                else form.DialogResult = DialogResult.Cancel;
            }
        };
        timer.Start();
        action();
        return seen;
    });

    public static Action<Form> Click(string button) => form => Find<Button>(form, b => Plain(b.Text) == button).PerformClick();

    private static string MessageOf(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text;

    private static string Plain(string text) => text.Replace("&", "");

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All<T>(root).First(c => match?.Invoke(c) ?? true);

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    /// <summary>A menu item by its path of captions, without the ampersands.</summary>
    public static ToolStripMenuItem Menu(Form form, params string[] path)
    {
        ToolStripItemCollection items = form.MainMenuStrip!.Items;
        ToolStripMenuItem item = null!;
        foreach (var caption in path)
        {
            item = items.OfType<ToolStripMenuItem>().First(i => Plain(i.Text) == caption);
            // Menus that fill themselves when they open (Recent Files, Window) are filled here.
            if (item.HasDropDownItems) item.ShowDropDown();
            items = item.DropDownItems;
        }
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().ToList().ForEach(i => i.HideDropDown());
        return item;
    }

    public static void Click(Form form, params string[] path) => Run(() => Menu(form, path).PerformClick());

    /// <summary>
    /// The context menu on show. It is not a form: only Mono's ToolStripManager keeps a list of
    /// every strip it made.
    /// </summary>
    public static ContextMenuStrip ShownMenu() => Run(() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!)
        .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible));

    public static EditorTab Current(MainForm form) => Run(() => (EditorTab)Find<HeaderlessTabControl>(form).SelectedTab!);

    public static List<EditorTab> Tabs(MainForm form) => Run(() => Find<HeaderlessTabControl>(form).TabPages.Cast<EditorTab>().ToList());

    public static ToolStripItem Status(MainForm form, Func<ToolStripItem, bool> match) =>
        Run(() => Find<StatusStrip>(form).Items.Cast<ToolStripItem>().First(match));

    public static string StatusText(MainForm form) =>
        Run(() => string.Join(" | ", Find<StatusStrip>(form).Items.Cast<ToolStripItem>().Select(i => i.Text)));

    /// <summary>Calls a protected or private method, as the windowing system would.</summary>
    public static object? Call(object target, string method, params object[] args) => Run(() =>
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length)
            .Invoke(target, args));

    /// <summary>Types text into the editor one key at a time; "\r" is the Enter key.</summary>
    public static void Type(EditorTab tab, string text) => Run(() =>
    {
        foreach (char c in text) Call(tab.Editor, "OnKeyPress", new KeyPressEventArgs(c));
    });

    /// <summary>A key the control handles before the menu sees it (Tab, Insert, Ctrl+Z ...).</summary>
    public static bool Key(Control target, Keys keys) => Run(() =>
    {
        var msg = new Message();
        var args = new object[] { msg, keys };
        return (bool)target.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args)!;
    });

    /// <summary>Closes the window without saving anything.</summary>
    public static void Dispose(MainForm form) => Run(form.Dispose);

    public static string TempFile(string name, string text, Encoding? encoding = null)
    {
        var dir = Path.Combine(DataDir, "files-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
        return path;
    }
}
