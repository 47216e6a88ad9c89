using System.Globalization;
using System.Text;

namespace BriviNix;

public enum LineEnding { CRLF, LF, CR }

/// <summary>
/// An encoding as the editor offers it. Name is unique because menus, settings and the session
/// refer to an encoding by it alone.
/// </summary>
public sealed class FileEncoding(string name, string group, Encoding encoding, bool writesBom)
{
    public string Name { get; } = name;
    // The submenu under "Other"; empty for the common encodings, which menus show inline.
    public string Group { get; } = group;
    public Encoding Encoding { get; } = encoding;
    public bool WritesBom { get; } = writesBom;
    public int CodePage => Encoding.CodePage;
    public bool IsUnicode => Encoding is UTF8Encoding or UnicodeEncoding;
    public override string ToString() => Name;
}

public static class TextEncodings
{
    // EUC-JP is listed under both of its code pages because runtimes provide one or the other;
    // only the first that works is kept.
    private static readonly (int CodePage, string Name, string Group)[] Legacy =
    [
        (1256, "Windows-1256", "Arabic"), (28596, "ISO-8859-6", "Arabic"),
        (1257, "Windows-1257", "Baltic"), (28594, "ISO-8859-4", "Baltic"), (28603, "ISO-8859-13", "Baltic"),
        (1250, "Windows-1250", "Central European"), (28592, "ISO-8859-2", "Central European"),
        (936, "GBK", "Chinese Simplified"), (54936, "GB18030", "Chinese Simplified"),
        (950, "Big5", "Chinese Traditional"),
        (1251, "Windows-1251", "Cyrillic"), (28595, "ISO-8859-5", "Cyrillic"),
        (20866, "KOI8-R", "Cyrillic"), (21866, "KOI8-U", "Cyrillic"),
        (437, "IBM437", "DOS"), (850, "IBM850", "DOS"), (866, "IBM866", "DOS"),
        (1253, "Windows-1253", "Greek"), (28597, "ISO-8859-7", "Greek"),
        (1255, "Windows-1255", "Hebrew"), (28598, "ISO-8859-8", "Hebrew"),
        (932, "Shift-JIS", "Japanese"), (51932, "EUC-JP", "Japanese"), (20932, "EUC-JP", "Japanese"),
        (51949, "EUC-KR", "Korean"),
        (28593, "ISO-8859-3", "South European"),
        (874, "Windows-874", "Thai"),
        (1254, "Windows-1254", "Turkish"), (28599, "ISO-8859-9", "Turkish"),
        (1258, "Windows-1258", "Vietnamese"),
        (1252, "Windows-1252", "Western European"), (28591, "ISO-8859-1", "Western European"),
        (28605, "ISO-8859-15", "Western European"), (10000, "Mac Roman", "Western European"),
    ];

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    // The Unicode entries all know their BOM so Decode can drop it; WritesBom alone decides
    // whether Encode writes it.
    public static FileEncoding Utf8 { get; } = new("UTF-8", "", new UTF8Encoding(true), false);
    private static readonly FileEncoding Utf8Bom = new("UTF-8 with BOM", "", new UTF8Encoding(true), true);
    private static readonly FileEncoding Utf16LE = new("UTF-16 LE", "", new UnicodeEncoding(false, true), true);
    private static readonly FileEncoding Utf16BE = new("UTF-16 BE", "", new UnicodeEncoding(true, true), true);

    // The system code page can be one the runtime lacks (Mono on Linux), so Windows-1252 stands in.
    public static FileEncoding Ansi { get; } = MakeAnsi(CultureInfo.CurrentCulture.TextInfo.ANSICodePage) ?? MakeAnsi(1252)!;

    public static IReadOnlyList<FileEncoding> Common { get; } = [Utf8, Utf8Bom, Utf16LE, Utf16BE, Ansi];

    public static IReadOnlyList<FileEncoding> Other { get; } = Legacy
        .Select(l => Make(l.CodePage, l.Name, l.Group)).OfType<FileEncoding>()
        .GroupBy(e => e.Name).Select(g => g.First()).ToList();

    public static IReadOnlyList<FileEncoding> All { get; } = [.. Common, .. Other];

    private static FileEncoding? MakeAnsi(int codePage) =>
        Make(codePage, $"ANSI ({Legacy.Where(l => l.CodePage == codePage).Select(l => l.Name).FirstOrDefault() ?? $"Windows-{codePage}"})", "");

    // An explicit fallback also stops Windows' best-fit mapping, which would quietly turn
    // characters into look-alikes instead of '?'.
    private static FileEncoding? Make(int codePage, string name, string group)
    {
        try
        {
            return new(name, group, Encoding.GetEncoding(codePage, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback), false);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { return null; }
    }

    public static FileEncoding FromName(string? name, FileEncoding fallback) =>
        All.FirstOrDefault(e => e.Name == name) ?? fallback;

    public static FileEncoding Detect(byte[] bytes, FileEncoding fallback)
    {
        foreach (var e in new[] { Utf8Bom, Utf16LE, Utf16BE })
            if (StartsWith(bytes, e.Encoding.GetPreamble())) return e;
        try
        {
            StrictUtf8.GetCharCount(bytes);
            return Utf8;
        }
        catch (DecoderFallbackException) { return fallback; }
    }

    public static string Decode(byte[] bytes, FileEncoding enc)
    {
        var bom = enc.Encoding.GetPreamble();
        int skip = StartsWith(bytes, bom) ? bom.Length : 0;
        return enc.Encoding.GetString(bytes, skip, bytes.Length - skip);
    }

    public static byte[] Encode(string text, FileEncoding enc)
    {
        var body = enc.Encoding.GetBytes(text);
        return enc.WritesBom ? [.. enc.Encoding.GetPreamble(), .. body] : body;
    }

    public static IReadOnlyList<string> FindUnencodable(string text, FileEncoding enc, int max)
    {
        var found = new List<string>();
        // Most texts survive the round trip whole, which spares the character-by-character pass.
        if (enc.IsUnicode || enc.Encoding.GetString(enc.Encoding.GetBytes(text)) == text) return found;
        var seen = new HashSet<string>();
        for (int i = 0; i < text.Length && found.Count < max; i++)
        {
            int n = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
            string ch = text.Substring(i, n);
            i += n - 1;
            if (seen.Add(ch) && enc.Encoding.GetString(enc.Encoding.GetBytes(ch)) != ch) found.Add(ch);
        }
        return found;
    }

    public static LineEnding DetectLineEnding(string text, LineEnding fallback)
    {
        int crlf = 0, lf = 0, cr = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n') lf++;
            else if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
                else cr++;
            }
        }
        if (crlf + lf + cr == 0) return fallback;
        return crlf >= lf && crlf >= cr ? LineEnding.CRLF : lf >= cr ? LineEnding.LF : LineEnding.CR;
    }

    private static bool StartsWith(byte[] bytes, byte[] prefix) =>
        bytes.Length >= prefix.Length && bytes.Take(prefix.Length).SequenceEqual(prefix);
}
