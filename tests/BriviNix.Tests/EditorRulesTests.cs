/*
 * Checks, on a bare Scintilla control outside the form, the control behaviors the editor relies
 * on: searching within a target in both directions and regex replacement, bookmark markers moving
 * with their lines, undo grouping and the save point, and refusal of every edit while read-only.
 */
using ScintillaNET;

namespace BriviNix.Tests;

public class EditorRulesTests
{
    /// <summary>
    /// Runs on the UI thread; emptying the undo buffer and setting the save point make each test
    /// start unmodified with nothing to undo.
    /// </summary>
    private static void With(string text, Action<Scintilla> test) => Ui.Run(() =>
    {
        using var ed = new Scintilla();
        ed.CreateControl();
        ed.Text = text;
        ed.EmptyUndoBuffer();
        ed.SetSavePoint();
        test(ed);
    });

    private static int Find(Scintilla ed, string text, int start, int end, SearchFlags flags = SearchFlags.None)
    {
        // A target whose start is past its end searches backward from the start.
        ed.SearchFlags = flags;
        ed.TargetStart = start;
        ed.TargetEnd = end;
        return ed.SearchInTarget(text);
    }

    [Fact]
    public void SearchesBackwardAndReplacesRegexGroups() => With("ab1 ab2 ab3", ed =>
    {
        // Backward from 11 finds the last "ab", at 8.
        Assert.Equal(8, Find(ed, "ab", 11, 0));
        // A match must end inside the target.
        Assert.Equal(4, Find(ed, "ab", 9, 0));
        Assert.Equal(0, Find(ed, "ab", 0, 11));

        // A regex match sets the target to the match, here "b2" from 5 to 7; in the replacement \1
        // is the group and \0 the whole match, and the return is the new length, 5 for "[2b2]".
        Assert.Equal(5, Find(ed, @"b(\d)", 3, 11, SearchFlags.RegExp));
        Assert.Equal((5, 7), (ed.TargetStart, ed.TargetEnd));
        Assert.Equal(5, ed.ReplaceTargetRe(@"[\1\0]"));
        Assert.Equal("ab1 a[2b2] ab3", ed.Text);
        // Without MatchCase the search ignores case, so "AB" finds "ab" at 11 in the 14-character
        // text; with it nothing matches.
        Assert.Equal(11, Find(ed, @"AB(\d)", 14, 0, SearchFlags.RegExp));
        Assert.Equal(-1, Find(ed, @"AB(\d)", 14, 0, SearchFlags.RegExp | SearchFlags.MatchCase));
    });

    [Fact]
    public void BookmarkFollowsItsLine() => With("a\nb\nc\nd\n", ed =>
    {
        ed.Lines[2].MarkerAdd(EditorTab.BookmarkMarker);
        int Marked() => ed.Lines[0].MarkerNext(EditorTab.BookmarkMask);
        ed.InsertText(0, "x\ny\n");
        Assert.Equal(4, Marked());
        ed.InsertText(1, "z\n");
        Assert.Equal(5, Marked());
        // Deleting the first six characters removes three whole lines, bringing the mark back to 2
        // on "c"; a line inserted below it leaves it there.
        ed.SetSelection(6, 0);
        ed.ReplaceSelection("");
        Assert.Equal(2, Marked());
        Assert.Equal("c\n", ed.Lines[2].Text);
        ed.InsertText(ed.Lines[3].Position, "e\n");
        Assert.Equal(2, Marked());
    });

    [Fact]
    public void UndoGroupsAndSavePoint() => With("one", ed =>
    {
        int reached = 0;
        // Counts SavePointReached, which fires only when undo brings the text back to the saved
        // state.
        ed.SavePointReached += (_, _) => reached++;
        ed.InsertText(3, "!");
        Assert.True(ed.Modified);
        // The two inserts between Begin and End undo as one step.
        ed.BeginUndoAction();
        ed.InsertText(0, "[");
        ed.InsertText(5, "]");
        ed.EndUndoAction();
        ed.InsertText(6, "?");
        ed.Undo();
        Assert.Equal("[one!]", ed.Text);
        ed.Undo();
        Assert.Equal("one!", ed.Text);
        Assert.Equal(0, reached);
        ed.Undo();
        Assert.Equal("one", ed.Text);
        Assert.False(ed.Modified);
        Assert.Equal(1, reached);
    });

    [Fact]
    public void ReadOnlyRefusesChanges() => With("text", ed =>
    {
        // A key press, InsertText, ReplaceSelection, setting Text and ReplaceTarget each try to
        // change the text; none may, and Modified stays false.
        ed.ReadOnly = true;
        Ui.Call(ed, "OnKeyPress", new KeyPressEventArgs('x'));
        ed.InsertText(0, "a");
        ed.SelectAll();
        ed.ReplaceSelection("b");
        ed.Text = "c";
        ed.TargetStart = 0;
        ed.TargetEnd = 4;
        ed.ReplaceTarget("d");
        Assert.Equal("text", ed.Text);
        Assert.False(ed.Modified);
    });
}
