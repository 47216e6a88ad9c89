using System.Collections.Generic;
using System.Drawing;

namespace BriviNix;

// The two built-in colour themes, and the exact colours each one uses.
//
// Every colour lives here as a named property -- NOT scattered across the editor -- so
// the editor code asks a Palette for the colour it needs instead of hard-coding one, and a
// future theme is just one more Palette.
//
// Colour choice:
// - Light: VS-Code-Light-inspired text colours. They sit clearly on the white
//   background so the highlighting is immediately obvious.
// - Dark: VS-Code-Dark+-inspired colours on its very dark background.
public sealed class Palette
{
    // ---- Whole-document background / default text ----
    public Color Back;
    /// <summary>
    /// Fore and Tokens[Tok.Default] hold the same colour in both built-in palettes, so changing one
    /// without the other makes plain text look different depending on which is used.
    /// </summary>
    public Color Fore;

    // ---- Line-number margin ----
    public Color LineNumberBack;
    /// <summary>
    /// LineNumberBack matches FoldMarginBack in both palettes, so the two margins read as one
    /// strip; change them together.
    /// </summary>
    public Color LineNumberFore;

    // ---- Current-line highlight ----
    public Color CaretLine;

    // ---- Selection ----
    public Color Selection;   // background drawn behind a selection

    // ---- Caret ----
    public Color Caret;

    // ---- Whitespace dots ----
    public Color Whitespace;

    // ---- Long-line guide ----
    public Color Edge;

    // ---- Code folding ----
    public Color FoldMarginBack;
    /// <summary>
    /// In Dark, FoldMarkerFore equals Back, so the glyph shows only because it is drawn on
    /// FoldMarkerBack's grey box; a background-coloured box would hide it.
    /// </summary>
    public Color FoldMarkerFore;                 // +/- glyphs drawn in the margin
    public Color FoldMarkerBack;

    // ---- Matching-brace highlight + unmatched-brace error ----
    public Color BraceMatch;   // highlight behind a matched pair
    /// <summary>
    /// BraceMatch and BraceBad are backgrounds behind text, so they stay pale in Light and muted in
    /// Dark to keep the brace itself readable.
    /// </summary>
    public Color BraceBad;     // highlight behind an unmatched brace

    // ---- Search highlight ----
    public Color FindHighlight;

    // ---- Word highlight ----
    public Color WordHighlight;        // indicator under the current word

    // ---- Bookmarks ----
    public Color Bookmark;      // background of a bookmarked line

    // The palette matching a theme.
    public static Palette For(EditorTheme theme) => theme == EditorTheme.Dark ? Dark : Light;

    // Text colour for each lexer token.
    public Dictionary<Tok, Color> Tokens = new();
    // Tokens that render bold (e.g. Markdown headings / emphasis).
    public HashSet<Tok> Bold = new() { Tok.Heading, Tok.Emphasis };

    /// <summary>
    /// Light's colours are dark text on near-white backgrounds; changing Back without checking
    /// Fore, the token colours and the margin colours can make text unreadable.
    /// </summary>
    public static readonly Palette Light = new()
    {
        Back = Color.White,
        Fore = Color.FromArgb(30, 30, 30),

        LineNumberBack = Color.FromArgb(245, 245, 245),
        LineNumberFore = Color.FromArgb(138, 138, 138),

        CaretLine = Color.FromArgb(238, 244, 255),

        Selection = Color.FromArgb(173, 214, 255),
        Caret = Color.Black,

        Whitespace = Color.FromArgb(192, 192, 192),

        Edge = Color.FromArgb(224, 224, 224),

        FoldMarginBack = Color.FromArgb(245, 245, 245),
        FoldMarkerFore = Color.White,
        FoldMarkerBack = Color.FromArgb(144, 144, 144),

        BraceMatch = Color.FromArgb(200, 230, 201),
        BraceBad = Color.FromArgb(255, 205, 210),
        FindHighlight = Color.FromArgb(255, 193, 7),
        WordHighlight = Color.FromArgb(144, 164, 174),
        Bookmark = Color.FromArgb(30, 136, 229),

        Tokens =
        {
            [Tok.Default]      = Color.FromArgb(30, 30, 30),
            [Tok.Comment]      = Color.FromArgb(0, 128, 0),
            [Tok.String]       = Color.FromArgb(163, 21, 21),
            [Tok.Number]       = Color.FromArgb(9, 134, 88),
            [Tok.Keyword]      = Color.FromArgb(0, 0, 255),
            [Tok.Type]         = Color.FromArgb(38, 127, 153),
            [Tok.Preprocessor] = Color.FromArgb(175, 0, 219),
            [Tok.Operator]     = Color.FromArgb(64, 64, 64),
            [Tok.Tag]          = Color.FromArgb(128, 0, 0),
            [Tok.Attribute]    = Color.FromArgb(229, 0, 0),
            [Tok.Heading]      = Color.FromArgb(0, 0, 128),
            [Tok.Emphasis]     = Color.FromArgb(30, 30, 30),
            [Tok.Code]         = Color.FromArgb(163, 21, 21),
            [Tok.Error]        = Color.FromArgb(208, 0, 0),
            [Tok.Added]        = Color.FromArgb(0, 128, 0),
            [Tok.Deleted]      = Color.FromArgb(192, 0, 0),
            [Tok.Link]         = Color.FromArgb(0, 102, 204),
            [Tok.Variable]     = Color.FromArgb(0, 16, 128),
        },
    };

    /// <summary>
    /// Dark reverses Light: light text on a background of RGB 30,30,30, the same value Light uses
    /// for its default text, so the two themes mirror each other's contrast.
    /// </summary>
    public static readonly Palette Dark = new()
    {
        Back = Color.FromArgb(30, 30, 30),             // VS Code Dark background
        Fore = Color.FromArgb(212, 212, 212),

        LineNumberBack = Color.FromArgb(30, 30, 30),
        LineNumberFore = Color.FromArgb(133, 133, 133),

        CaretLine = Color.FromArgb(42, 45, 46),

        Selection = Color.FromArgb(38, 79, 120),       // understated, unlike Light's loud blue
        Caret = Color.FromArgb(174, 175, 173),

        Whitespace = Color.FromArgb(80, 80, 80),

        Edge = Color.FromArgb(64, 64, 64),

        FoldMarginBack = Color.FromArgb(30, 30, 30),
        FoldMarkerFore = Color.FromArgb(30, 30, 30),   // the "+"/"-" glyphs, drawn on the box
        FoldMarkerBack = Color.FromArgb(128, 128, 128),

        BraceMatch = Color.FromArgb(58, 90, 58),
        BraceBad = Color.FromArgb(106, 42, 42),
        FindHighlight = Color.FromArgb(209, 139, 0),
        WordHighlight = Color.FromArgb(112, 112, 112),
        Bookmark = Color.FromArgb(66, 165, 245),

        Tokens =
        {
            [Tok.Default]      = Color.FromArgb(212, 212, 212),
            [Tok.Comment]      = Color.FromArgb(106, 153, 85),    // VS Code green
            [Tok.String]       = Color.FromArgb(206, 145, 120),
            [Tok.Number]       = Color.FromArgb(181, 206, 168),
            [Tok.Keyword]      = Color.FromArgb(86, 156, 214),
            [Tok.Type]         = Color.FromArgb(78, 201, 176),
            [Tok.Preprocessor] = Color.FromArgb(197, 134, 192),
            [Tok.Operator]     = Color.FromArgb(212, 212, 212),
            [Tok.Tag]          = Color.FromArgb(86, 156, 214),
            [Tok.Attribute]    = Color.FromArgb(156, 220, 254),
            [Tok.Heading]      = Color.FromArgb(86, 156, 214),
            [Tok.Emphasis]     = Color.FromArgb(212, 212, 212),
            [Tok.Code]         = Color.FromArgb(206, 145, 120),
            [Tok.Error]        = Color.FromArgb(244, 71, 71),
            [Tok.Added]        = Color.FromArgb(129, 184, 139),
            [Tok.Deleted]      = Color.FromArgb(244, 135, 113),
            [Tok.Link]         = Color.FromArgb(79, 193, 255),
            [Tok.Variable]     = Color.FromArgb(156, 220, 254),
        },
    };
}
