/*
 * Searches a folder tree for text and reports, for each file, the first match on every matching
 * line. RunAsync builds the regex and the list of file-name patterns, then on a worker task walks
 * the lazy EnumerateFiles sequence and hands each path to SearchFile. SearchFile reads the file,
 * detects its encoding, skips binary files, and returns one FileMatch per matching line. Results
 * go to onMatches once per file that has any hits, while progress reports are throttled;
 * cancellation is checked before each file.
 */
using System.Text.RegularExpressions;
using ScintillaNET;

namespace BriviNix;

/// <summary>
/// One find-in-files hit: zero-based line, the column and length of the first match on that line,
/// and the line's text (cut to 400 characters).
/// </summary>
public sealed record FileMatch(string Path, int Line, int Column, int Length, string LineText);

public static class FindInFiles
{
    /// <summary>
    /// Size cap in bytes (64 MiB); larger files are skipped without being read.
    /// </summary>
    const long MaxFileSize = 64L * 1024 * 1024;
    /// <summary>
    /// Folder names pruned when SkipBuildFolders is set, compared against the last path segment
    /// without regard to case.
    /// </summary>
    static readonly HashSet<string> BuildFolders = new(StringComparer.OrdinalIgnoreCase)
    { ".git", ".svn", ".hg", ".vs", ".idea", "node_modules", "bin", "obj", "packages", "__pycache__", ".venv" };

    /// <summary>Build the match pattern: escapes literal text, applies whole-word and case rules.</summary>
    public static Regex BuildRegex(FindInFilesOptions o)
    {
        // Literal text is escaped so characters like "." or "(" match themselves; in regex mode
        // the text is used as is, so an invalid pattern throws from the Regex constructor below.
        var pattern = o.Regex ? o.Text : Regex.Escape(o.Text);
        // The lookarounds forbid a word character immediately before or after the match, e.g.
        // "cat" matches in "a cat." but not in "cats".
        if (o.WholeWord) pattern = @"(?<![\w])" + pattern + @"(?![\w])";
        var options = RegexOptions.Compiled | RegexOptions.CultureInvariant;
        if (!o.MatchCase) options |= RegexOptions.IgnoreCase;
        // Two-second limit per match call; SearchFile catches the timeout and abandons the rest of
        // that file.
        return new Regex(pattern, options, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Walk the folder, searching each eligible file (size/binary/pattern filters), reporting
    /// matches through onMatches (batched per file) and progress through onProgress.
    /// Runs on a worker thread; reports are marshalled by the caller.
    /// </summary>
    public static async Task RunAsync(FindInFilesOptions o, FileEncoding fallback,
        Action<IReadOnlyList<FileMatch>> onMatches, Action<int, int> onProgress, CancellationToken ct)
    {
        var regex = BuildRegex(o);
        // Patterns may be separated by semicolons, commas or spaces, so "*.cs; *.txt" gives
        // ["*.cs", "*.txt"] and empty pieces are dropped.
        var patterns = o.Patterns
            .Split([';', ',', ' ']).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (patterns.Length == 0) patterns = ["*.*"];

        // Cancellation surfaces as OperationCanceledException from this await, either before the
        // task starts or at the next per-file check.
        await Task.Run(() =>
        {
            int searched = 0, withHits = 0;
            var lastReport = DateTime.UtcNow;
            foreach (var file in EnumerateFiles(o.Folder, patterns, o.Subfolders, o.SkipBuildFolders))
            {
                ct.ThrowIfCancellationRequested();
                searched++;
                var hits = SearchFile(file, regex, fallback);
                if (hits.Count > 0) { withHits++; onMatches(hits); }
                // Progress is sent at most about every 150 ms; the call after the loop always
                // reports the final totals.
                if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 150)
                {
                    onProgress(searched, withHits);
                    lastReport = DateTime.UtcNow;
                }
            }
            onProgress(searched, withHits);
        }, ct);
    }

    static IEnumerable<string> EnumerateFiles(string root, string[] patterns, bool recurse, bool skipBuild)
    {
        // Recursion is done by hand with a stack rather than by the enumerator, so build folders
        // can be pruned before they are entered.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true, RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.System, MatchCasing = MatchCasing.CaseInsensitive
        };
        var dirs = new Stack<string>();
        dirs.Push(root);
        while (dirs.Count > 0)
        {
            var dir = dirs.Pop();
            // Tracked per directory so a file matched by several patterns, e.g. "*.*" and "*.cs",
            // is yielded once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pattern in patterns)
            {
                List<string> files;
                // The listing is materialized inside the try because C# forbids yield return in a
                // try block that has a catch; a directory that cannot be listed is skipped.
                try { files = Directory.EnumerateFiles(dir, pattern, options).ToList(); }
                catch { continue; }
                foreach (var f in files)
                    if (seen.Add(f)) yield return f;
            }
            if (!recurse) continue;
            List<string> subdirs;
            try { subdirs = Directory.EnumerateDirectories(dir, "*", options).ToList(); }
            catch { continue; }
            // Pushed in reverse so subfolders are popped, and searched, in their enumeration
            // order.
            foreach (var sub in subdirs.Reverse<string>())
                if (!skipBuild || !BuildFolders.Contains(Path.GetFileName(sub)))
                    dirs.Push(sub);
        }
    }

    static List<FileMatch> SearchFile(string path, Regex regex, FileEncoding fallback)
    {
        var matches = new List<FileMatch>();
        byte[] bytes;
        try
        {
            var fi = new FileInfo(path);
            // Empty files are skipped as well as oversized ones.
            if (fi.Length > MaxFileSize || fi.Length == 0) return matches;
            bytes = File.ReadAllBytes(path);
        }
        catch { return matches; }
        var encoding = TextEncodings.Detect(bytes, fallback);
        // binary sniff: a NUL in the first 8 KB of a legacy or UTF-8 file means it isn't text
        if (!encoding.IsUnicode || encoding.CodePage == 65001)
        {
            // Only the first 8192 bytes are checked.
            var probe = Math.Min(bytes.Length, 8192);
            for (int i = 0; i < probe; i++)
                if (bytes[i] == 0) return matches;
        }
        var text = TextEncodings.Decode(bytes, encoding);
        // Lines are zero-based. The loop runs while lineStart equals text.Length, so the empty
        // line after a final newline is also tested.
        int line = 0, lineStart = 0;
        while (lineStart <= text.Length)
        {
            // Example: for "a\r\nb" the first newline is at 2, lineEnd drops to 1 and the content
            // is "a"; then lineStart is 3, no newline remains, the content is "b" and the loop
            // ends.
            var newline = text.IndexOf('\n', lineStart);
            var lineEnd = newline < 0 ? text.Length : newline;
            // \r\n counts as one line ending
            if (lineEnd > lineStart && text[lineEnd - 1] == '\r') lineEnd--;
            var content = text.Substring(lineStart, lineEnd - lineStart);
            try
            {
                var m = regex.Match(content);
                if (m.Success)
                {
                    // Column and length refer to the full line; only the stored preview is cut, so
                    // a match past column 400 does not appear in LineText.
                    var lineText = content.Length > 400 ? content[..400] : content;
                    matches.Add(new FileMatch(path, line, m.Index, m.Length, lineText));
                    // At most 5000 matching lines are kept per file.
                    if (matches.Count >= 5000) break;
                }
            }
            catch (RegexMatchTimeoutException) { break; }
            if (newline < 0) break;
            lineStart = newline + 1;
            line++;
        }
        return matches;
    }
}
