using System.Text.RegularExpressions;
using ScintillaNET;

namespace BriviNix;

public sealed record SearchOptions(string Text, bool MatchCase, bool WholeWord, bool Regex)
{
    public SearchFlags Flags =>
        (MatchCase ? SearchFlags.MatchCase : SearchFlags.None) |
        (WholeWord ? SearchFlags.WholeWord : SearchFlags.None) |
        (Regex ? SearchFlags.RegExp : SearchFlags.None);
}

public static class Search
{
    /// <summary>
    /// Caps the highlight loop, so a search that matches everywhere still returns quickly.
    /// </summary>
    private const int MaxHighlights = 20000;
    private const int IndicatorFindAll = EditorTab.FindIndicator;

    // Searches the target range from start to end and returns the match
    // position, or -1 when there is none.
    private static int FindIn(Scintilla ed, SearchOptions o, int start, int end)
    {
        ed.SearchFlags = o.Flags;
        ed.TargetStart = start;
        ed.TargetEnd = end;
        // Returns -1 when nothing is found; on a match the target is set to the match span, which
        // callers read.
        return ed.SearchInTarget(o.Text);
    }

    // Empty matches (^ $ \b*) are legal in a regex. An empty match at the
    // cursor would otherwise be re-found forever.
    private static int LastWasEmptyMatchAt = -1;

    public static bool FindNext(Scintilla ed, SearchOptions o, bool forward, out bool wrapped)
    {
        wrapped = false;
        if (o.Text.Length == 0)
        {
            return false;
        }

        int docEnd = ed.TextLength;
        int found;

        if (forward)
        {
            int anchor = ed.SelectionEnd;
            // Only when the caret still sits on the last empty match is it stepped forward one
            // position.
            if (ed.SelectionStart == ed.SelectionEnd && anchor < docEnd && LastWasEmptyMatchAt == anchor)
            {
                anchor++;
            }
            found = FindIn(ed, o, anchor, docEnd);
            // Wrapping is skipped from position 0, because the first pass already covered the
            // whole document.
            if (found < 0 && anchor > 0)
            {
                found = FindIn(ed, o, 0, Math.Min(anchor, docEnd));
                wrapped = found >= 0;
            }
        }
        else
        {
            int anchor = ed.SelectionStart;
            // A target whose start is past its end makes Scintilla search backward.
            found = FindIn(ed, o, anchor, 0);
            if (found < 0 && anchor < docEnd)
            {
                found = FindIn(ed, o, docEnd, anchor);
                wrapped = found >= 0;
            }
        }

        if (found < 0)
        {
            return false;
        }

        Select(ed, ed.TargetStart, ed.TargetEnd);
        return true;
    }

    private static void Select(Scintilla ed, int start, int end)
    {
        // Records an empty match, so the next forward search steps past it.
        LastWasEmptyMatchAt = start == end ? start : -1;
        ed.Lines[ed.LineFromPosition(start)].EnsureVisible();
        ed.SetSelection(end, start); // caret at the match start, like a find bar
        ed.ScrollRange(start, end);
    }

    public static bool FindFrom(Scintilla ed, SearchOptions o, int anchor)
    {
        if (o.Text.Length == 0)
        {
            return false;
        }
        int found = FindIn(ed, o, anchor, ed.TextLength);
        // Wraps once to the start; the wrapped part stops at the anchor.
        if (found < 0 && anchor > 0)
        {
            found = FindIn(ed, o, 0, anchor);
        }
        if (found < 0)
        {
            return false;
        }
        Select(ed, ed.TargetStart, ed.TargetEnd);
        return true;
    }

    // Fills every match with the indicator and returns the count and the
    // 1-based index of the first match that coincides with the current
    // selection. Capped so a one-letter search on a huge file stays responsive.
    public static (int Total, int CurrentIndex) HighlightAll(Scintilla ed, SearchOptions? o)
    {
        ed.IndicatorCurrent = IndicatorFindAll;
        // Old highlights are always cleared, even when the search text is now empty.
        ed.IndicatorClearRange(0, ed.TextLength);

        if (o == null || o.Text.Length == 0)
        {
            return (0, 0);
        }

        int count = 0;
        int current = 0;
        int docEnd = ed.TextLength;
        int selStart = ed.SelectionStart;
        int selEnd = ed.SelectionEnd;
        int anchor = 0;

        while (anchor <= docEnd && count < MaxHighlights)
        {
            int found = FindIn(ed, o, anchor, docEnd);
            if (found < 0)
            {
                break;
            }
            int s = ed.TargetStart;
            int e = ed.TargetEnd;
            count++;
            // The selected match is counted but left unfilled, so the selection shows through.
            if (s == selStart && e == selEnd)
            {
                current = count;
            }
            else if (e > s)
            {
                ed.IndicatorFillRange(s, e - s);
            }
            // Zero-length matches (^ $ \b*) cannot be drawn but must not loop.
            anchor = e > s ? e : e + 1;
        }

        return (count, current);
    }

    private static bool SelectionIsMatch(Scintilla ed, SearchOptions o)
    {
        int start = ed.SelectionStart, end = ed.SelectionEnd;
        // A match only counts as "current" when it spans exactly the selection.
        // Searching the whole document and comparing is exact but slow on large
        // files, so search within the selection instead and verify the span.
        if (FindIn(ed, o, start, end) < 0)
        {
            return false;
        }
        return ed.TargetStart == start && ed.TargetEnd == end;
    }

    public static bool ReplaceCurrent(Scintilla ed, SearchOptions o, string replacement)
    {
        if (o.Text.Length == 0)
        {
            return false;
        }
        if (SelectionIsMatch(ed, o))
        {
            // DoReplace moves the target, so the start is saved first.
            int start = ed.TargetStart;
            int length = DoReplace(ed, o, replacement);
            ed.SetSelection(start + length, start + length);
        }
        return FindNext(ed, o, forward: true, out _);
    }

    public static int ReplaceAll(Scintilla ed, SearchOptions o, string replacement, bool inSelection)
    {
        if (o.Text.Length == 0)
        {
            return 0;
        }

        int start = inSelection ? ed.SelectionStart : 0;
        int end = inSelection ? ed.SelectionEnd : ed.TextLength;
        int count = 0;

        // One undo action, so a single undo reverts every replacement.
        ed.BeginUndoAction();
        try
        {
            int anchor = start;
            while (anchor <= end)
            {
                int found = FindIn(ed, o, anchor, end);
                if (found < 0)
                {
                    break;
                }
                int s = ed.TargetStart;
                int e = ed.TargetEnd;
                int length = DoReplace(ed, o, replacement);
                count++;
                // The end moves by the change in length, e.g. a 3-character match replaced by 5
                // moves it by +2.
                end += length - (e - s);
                // The search goes on after the inserted text, so a replacement that contains the
                // pattern is not matched again.
                anchor = s + length;
                if (e == s)
                {
                    // An empty match would otherwise be found at the same place forever.
                    anchor++;
                }
            }
        }
        finally
        {
            ed.EndUndoAction();
        }

        if (inSelection)
        {
            // Reselects the grown or shrunk range with the caret at its start.
            ed.SetSelection(end, start);
        }

        return count;
    }

    private static int DoReplace(Scintilla ed, SearchOptions o, string replacement)
    {
        if (!o.Regex)
        {
            // Returns the length of the inserted text, which the callers use for positions.
            return ed.ReplaceTarget(replacement);
        }

        // Scintilla's regex replacement uses \1..\9; convert from the familiar
        // $1..$9 unless the user is already using backreferences.
        var withBackrefs = Regex.Replace(replacement, @"\$(\d)", @"\$1");
        return ed.ReplaceTargetRe(withBackrefs);
    }

    public static bool IsValidRegex(string pattern)
    {
        try
        {
            _ = new System.Text.RegularExpressions.Regex(pattern);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
