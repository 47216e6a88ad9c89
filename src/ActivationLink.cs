using System.Reflection;
using Microsoft.Win32;

namespace BriviNix.Licensing;

/// <summary>
/// The brivinix: links that the store's emails and download page use to hand a key to the
/// editor.
/// </summary>
public static class ActivationLink
{
    private const string Scheme = "brivinix:";

    /// <summary>
    /// The key from the first argument of the form brivinix:KEY, or null when there is none.
    /// </summary>
    public static string? FindKey(string[] args)
    {
        string? link = args.FirstOrDefault(a => a.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase));
        if (link == null) return null;

        // Browsers pass the link on in different shapes: brivinix:KEY, brivinix://KEY/ and with
        // %-escapes.
        string key = link.Substring(Scheme.Length);
        if (key.StartsWith("//")) key = key.Substring(2);
        if (key.EndsWith("/")) key = key.Substring(0, key.Length - 1);
        return Uri.UnescapeDataString(key);
    }

    /// <summary>
    /// Makes brivinix: links open this program for the current user. Best effort: a failure is
    /// ignored, since it must never stop the start.
    /// </summary>
    public static void RegisterForCurrentUser()
    {
        try
        {
            string exe = Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location
                ? location
                : Application.ExecutablePath;
            using RegistryKey scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\brivinix");
            scheme.SetValue("", "URL:BriviNix licence link");
            scheme.SetValue("URL Protocol", "");
            using RegistryKey command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception)
        {
        }
    }
}
