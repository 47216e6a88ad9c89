namespace BriviNix;

/// <summary>Syntax-highlighting definition for one language.</summary>
public sealed class Language
{
    public string Name { get; init; } = "";
    /// <summary>Lexer name; "null" when unsupported.</summary>
    public string Lexer { get; init; } = "null";
    public string[] Extensions { get; init; } = [];
    /// <summary>Exact file names (e.g. Makefile).</summary>
    public string[] FileNames { get; init; } = [];
    /// <summary>Keyword set index -> whitespace-separated keywords.</summary>
    public Dictionary<int, string> Keywords { get; init; } = [];
    /// <summary>
    /// Style index mapped to the token style applied by the lexer.
    /// </summary>
    public Dictionary<int, Tok> Styles { get; init; } = [];
    /// <summary>Comment markers, e.g. "//" or ("&lt;!--","--&gt;").</summary>
    public string? LineComment { get; init; }
    /// <summary>
    /// Null when the language has no block comment; both markers are set together.
    /// </summary>
    public (string Start, string End)? BlockComment { get; init; }
    /// <summary>Extra lexer properties (e.g. fold.compact).</summary>
    public Dictionary<string, string> Properties { get; init; } = [];
    public bool Folding { get; init; } = true;
    public override string ToString() => Name;
}
