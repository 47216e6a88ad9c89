using System.IO.Pipes;
using System.Text;
using BriviNix.Licensing;

namespace BriviNix;

internal static class Program
{
    /// <summary>
    /// The user name is part of the name, so each Windows user gets their own instance and pipe.
    /// </summary>
    private static readonly string InstanceName = "BriviNix-" + Environment.UserName;
    /// <summary>
    /// Marks the forwarded line holding an activation key, so the receiver can tell it apart from
    /// file paths.
    /// </summary>
    private const string ActivatePrefix = "activate:";

    [STAThread]
    private static void Main(string[] args)
    {
        // OpenWithEncoding needs the legacy code pages (Windows-1252,
        // Shift-JIS, GBK, EUC-KR and friends). .NET only exposes them once this
        // provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // A store link arrives as brivinix:<key>. Lift it out before the
        // remaining arguments are treated as files to open.
        string? activationKey = ActivationLink.FindKey(args);
        // Paths are made absolute here because the running instance has a different working
        // directory.
        string[] files = args
            .Where(a => !a.StartsWith("--") && !a.StartsWith("brivinix:", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFullPath).ToArray();
        bool forceNewWindow = args.Contains("--new-window");

        using Mutex mutex = new(true, InstanceName, out bool firstInstance);

        // Secondary launch: hand the paths to the running instance and exit.
        if (!firstInstance && !forceNewWindow)
        {
            // A failed send falls through, and this process opens its own window instead.
            var forward = files.ToList();
            if (activationKey != null)
            {
                forward.Add(ActivatePrefix + activationKey);
            }
            if (TrySendToRunningInstance(forward))
            {
                return;
            }
        }

        // A portable copy has no installer to do it, so the link is wired up
        // here. Skipped there, because a portable build is meant to leave the
        // machine exactly as it found it.
        if (!AppSettings.IsCustomFolder)
        {
            ActivationLink.RegisterForCurrentUser();
        }

        ApplicationConfiguration.Initialize();
        var form = new MainForm(files, activationKey);

        // Only the mutex owner listens; a forced new window would clash on the pipe name.
        if (firstInstance)
        {
            StartPipeServer(form);
        }

        Application.Run(form);
    }

    private static bool TrySendToRunningInstance(IReadOnlyList<string> lines)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            // Waits up to five seconds for the running instance; any failure returns false.
            client.Connect(5000);
            using var writer = new StreamWriter(client, Encoding.UTF8);
            // All entries travel in one newline-joined message, which the server reads to the end
            // of the stream.
            writer.WriteLine(string.Join('\n', lines));
            writer.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void StartPipeServer(MainForm form)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A new server stream for each connection, so one sender after another is
                    // served.
                    using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // Empty and padded entries are dropped; only the first activation line is
                    // used.
                    var lines = reader.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

                    string[] paths = lines.Where(l => !l.StartsWith(ActivatePrefix)).ToArray();
                    string? key = lines.FirstOrDefault(l => l.StartsWith(ActivatePrefix))?[ActivatePrefix.Length..];

                    // Marshal onto the UI thread and apply.
                    while (!form.IsHandleCreated && !form.IsDisposed) Thread.Sleep(50);
                    if (!form.IsDisposed)
                    {
                        form.BeginInvoke(() =>
                        {
                            form.OpenFromOtherInstance(paths);
                            if (key != null)
                            {
                                form.ActivateFromLink(key);
                            }
                        });
                    }
                }
                catch
                {
                    // A short pause after any failure keeps a repeating error from spinning the
                    // thread.
                    Thread.Sleep(200);
                }
            }
        })
        {
            // A background thread, so the blocking wait does not keep the process alive after the
            // form closes.
            IsBackground = true,
            Name = "SingleInstancePipe"
        };
        thread.Start();
    }
}
