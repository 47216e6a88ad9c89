// Stand-in for Scintilla5.NET: the line model (line starts computed from the text) and the
// per-line marker masks, which follow their lines as text is edited.
namespace ScintillaNET;

public sealed class LineCollection
{
    private readonly Scintilla _owner;
    private int[]? _starts;
    // One mask per line, kept the same length as the line count by Changed.
    private readonly List<uint> _masks = new() { 0 };

    internal LineCollection(Scintilla owner) => _owner = owner;

    public int Count => Starts.Length;

    public Line this[int index] => new(_owner, index);

    internal int[] Starts => _starts ??= ComputeStarts(_owner.Current);

    internal int Start(int line) => Starts[line];

    internal int End(int line) => line + 1 < Count ? Starts[line + 1] : _owner.Current.Length;

    /// <summary>End of the line's text, before its line end.</summary>
    internal int ContentEnd(int line)
    {
        string t = _owner.Current;
        int end = End(line), start = Start(line);
        while (end > start && t[end - 1] is '\r' or '\n') end--;
        return end;
    }

    internal int FromPosition(int pos) => LineAt(Starts, pos);

    private static int LineAt(int[] s, int pos)
    {
        int lo = 0, hi = s.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (s[mid] <= pos) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    internal uint GetMask(int line) => _masks[line];
    internal void SetMask(int line, uint mask) => _masks[line] = mask;

    internal void DeleteAll(uint bits)
    {
        for (int i = 0; i < _masks.Count; i++) _masks[i] &= ~bits;
    }

    internal int Next(int line, uint mask, int step)
    {
        for (int i = line; i >= 0 && i < _masks.Count; i += step)
            if ((_masks[i] & mask) != 0) return i;
        return -1;
    }

    /// <summary>
    /// The text went from <paramref name="old"/> to the owner's current text, differing only in
    /// the stretch starting at <paramref name="pos"/>. Marker masks for the lines that appeared or
    /// vanished there are added or removed, so markers below stay with their text.
    /// </summary>
    internal void Changed(string old, int pos)
    {
        var oldStarts = _starts ?? ComputeStarts(old);
        _starts = null;
        int delta = Count - oldStarts.Length;
        if (delta == 0) return;
        int line = LineAt(oldStarts, pos);
        // At a line start the edited stretch begins with that line, so the line's own text (and
        // marker) is what moves down or goes away; in mid-line the lines after it do.
        int at = oldStarts[line] == pos ? line : line + 1;
        if (delta > 0)
        {
            _masks.InsertRange(at, new uint[delta]);
        }
        else
        {
            uint merged = 0;
            for (int i = at; i < at - delta; i++) merged |= _masks[i];
            _masks.RemoveRange(at, -delta);
            // Lines joined into the line above bring their markers with them.
            if (at > line) _masks[line] |= merged;
        }
    }

    private static int[] ComputeStarts(string t)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c == '\r' && i + 1 < t.Length && t[i + 1] == '\n') i++;
            if (c is '\r' or '\n') starts.Add(i + 1);
        }
        return starts.ToArray();
    }
}

public sealed class Line
{
    private readonly Scintilla _owner;

    internal Line(Scintilla owner, int index)
    {
        _owner = owner;
        Index = index;
    }

    private LineCollection Lines => _owner.Lines;

    public int Index { get; }
    public int Position => Lines.Start(Index);
    public int EndPosition => Lines.End(Index);
    public int Length => EndPosition - Position;
    public string Text => _owner.GetTextRange(Position, Length);
    // No folding: every line is shown, so its display index is its index.
    public int DisplayIndex => Index;

    public void EnsureVisible() { }

    /// <summary>Columns of leading whitespace, tabs expanded to the tab width.</summary>
    public int Indentation
    {
        get => _owner.GetColumn(IndentPosition);
        set
        {
            int width = Math.Max(1, _owner.TabWidth);
            value = Math.Max(0, value);
            string ws = _owner.UseTabs
                ? new string('\t', value / width) + new string(' ', value % width)
                : new string(' ', value);
            int start = Position, length = IndentPosition - start;
            if (_owner.GetTextRange(start, length) != ws) _owner.ReplaceRange(start, length, ws);
        }
    }

    public int IndentPosition
    {
        get
        {
            string t = _owner.Current;
            int p = Position, end = Lines.ContentEnd(Index);
            while (p < end && t[p] is ' ' or '\t') p++;
            return p;
        }
    }

    public uint MarkerGet() => Lines.GetMask(Index);

    public void MarkerAdd(int marker) => Lines.SetMask(Index, MarkerGet() | 1u << marker);

    public void MarkerDelete(int marker) =>
        Lines.SetMask(Index, marker < 0 ? 0 : MarkerGet() & ~(1u << marker));

    public int MarkerNext(uint markerMask) => Lines.Next(Index, markerMask, 1);

    public int MarkerPrevious(uint markerMask) => Lines.Next(Index, markerMask, -1);
}
