// Stand-in for Scintilla5.NET: the enums, constants, per-index holders and event arguments the
// editor uses. Holders only keep what is set; nothing here is drawn.
namespace ScintillaNET;

// Values match System.Windows.Forms.BorderStyle so the control can pass them to its TextBox.
public enum BorderStyle { None, FixedSingle, Fixed3D }
public enum Technology { Default, DirectWrite }
public enum FontQuality { Default, NonAntialiased, AntiAliased, LcdOptimized }
public enum MultiPaste { Once, Each }
[Flags] public enum VirtualSpace { None = 0, RectangleSelection = 1, UserAccessible = 2 }
[Flags] public enum WrapVisualFlags { None = 0, End = 1, Start = 2, Margin = 4 }
public enum IdleStyling { None, ToVisible, AfterVisible, All }
public enum WrapMode { None, Word, Char, Whitespace }
public enum WhitespaceMode { Invisible, VisibleAlways, VisibleAfterIndent, VisibleOnlyInIndent }
public enum EdgeMode { None, Line, Background, MultiLine }
[Flags] public enum ChangeHistory { Disabled = 0, Enabled = 1, Markers = 2, Indicators = 4 }
public enum FoldAction { Contract, Expand, Toggle }
[Flags] public enum AutomaticFold { None = 0, Show = 1, Click = 2, Change = 4 }
public enum MarginType { Symbol, Number, Back, Fore, Text, RightText, Color }
public enum MarginCursor { ReverseArrow, Arrow }
public enum MarkerSymbol
{
    Circle, RoundRect, Arrow, SmallRect, ShortArrow, Empty, ArrowDown, Minus, Plus, VLine, LCorner, TCorner,
    BoxPlus, BoxPlusConnected, BoxMinus, BoxMinusConnected, FullRect = 26, Bookmark = 31
}
public enum IndicatorStyle { Plain, Squiggle, TT, Diagonal, Strike, Hidden, Box, RoundBox, StraightBox, FullBox = 16 }
public enum Eol { CrLf, Cr, Lf }
[Flags] public enum SearchFlags { None = 0, WholeWord = 2, MatchCase = 4, RegExp = 0x200000 }
public enum Command { SelectionDuplicate, LineDelete, MoveSelectedLinesUp, MoveSelectedLinesDown }
[Flags] public enum UpdateChange { Content = 1, Selection = 2 }

public sealed class Style
{
    public const int Default = 32;
    public const int LineNumber = 33;
    public const int BraceLight = 34;
    public const int BraceBad = 35;
    public const int IndentGuide = 37;

    public string Font { get; set; } = "Courier New";
    public float SizeF { get; set; } = 10;
    public int Weight { get; set; } = 400;
    public Color BackColor { get; set; } = Color.White;
    public Color ForeColor { get; set; } = Color.Black;
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    internal void CopyFrom(Style s)
    {
        Font = s.Font; SizeF = s.SizeF; Weight = s.Weight; BackColor = s.BackColor; ForeColor = s.ForeColor;
        Bold = s.Bold; Italic = s.Italic;
    }
}

public sealed class Margin
{
    public MarginType Type { get; set; }
    public bool Sensitive { get; set; }
    public uint Mask { get; set; }
    public int Width { get; set; }
    public MarginCursor Cursor { get; set; }
    public Color BackColor { get; set; }
}

public sealed class Marker
{
    // The fold markers are contiguous (EditorTab loops from FolderEnd to FolderOpen).
    public const int FolderEnd = 25;
    public const int FolderOpenMid = 26;
    public const int FolderMidTail = 27;
    public const int FolderTail = 28;
    public const int FolderSub = 29;
    public const int Folder = 30;
    public const int FolderOpen = 31;
    public const uint FolderMarkerMask = 0xFE000000;

    public MarkerSymbol Symbol { get; set; }
    /// <summary>
    /// ScintillaNET's Marker only offers SetForeColor and SetBackColor, since Scintilla has no
    /// message to read a marker's colors back; this stub also keeps each color in a property that
    /// can be read.
    /// </summary>
    public Color ForeColor { get; private set; }
    public Color BackColor { get; private set; }
    public void SetForeColor(Color color) => ForeColor = color;
    public void SetBackColor(Color color) => BackColor = color;
}

public sealed class Indicator
{
    public IndicatorStyle Style { get; set; }
    public bool Under { get; set; }
    public int Alpha { get; set; }
    public int OutlineAlpha { get; set; }
    public Color ForeColor { get; set; }
}

/// <summary>Styles[n], Margins[n], Markers[n], Indicators[n]: a holder is made on first use.</summary>
public sealed class HolderCollection<T> where T : class, new()
{
    internal readonly Dictionary<int, T> Items = new();

    public T this[int index]
    {
        get
        {
            if (!Items.TryGetValue(index, out var item)) Items[index] = item = new T();
            return item;
        }
    }
}

public sealed class SelectionCollection
{
    // Extra selections are only counted: the TextBox can show one selection.
    public int Count { get; internal set; } = 1;
}

public sealed class CharAddedEventArgs(int ch) : EventArgs
{
    public int Char { get; } = ch;
}

public sealed class UpdateUIEventArgs(UpdateChange change) : EventArgs
{
    public UpdateChange Change { get; } = change;
}

public sealed class MarginClickEventArgs(Keys modifiers, int position, int margin) : EventArgs
{
    public Keys Modifiers { get; } = modifiers;
    public int Position { get; } = position;
    public int Margin { get; } = margin;
}
