/*
 * Prompts for a 1-based line number, optionally followed by a column after a colon or comma. When
 * the dialog closes with OK, the entry is converted to the 0-based Line and Column properties, and
 * invalid input keeps the dialog open.
 */
namespace BriviNix;

using System.Drawing;

/// <summary>
/// "Go to line" prompt. Accepts a positive 1-based line number.
/// </summary>
public sealed class GoToLineDialog : Form
{
    private readonly TextBox _input;

    /// <summary>0-based line number entered by the user.</summary>
    public int Line { get; private set; }

    /// <summary>0-based column requested with <c>line:column</c> syntax, or 0.</summary>
    public int Column { get; private set; }

    public GoToLineDialog(int currentLine, int lineCount)
    {
        Text = "Go to Line";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _input = new TextBox { Width = 260 };
        // The box is prefilled with the 1-based form of the current line and selected when shown,
        // so typing replaces it.
        _input.Text = (currentLine + 1).ToString();

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = $"Line number (1 - {lineCount:N0}), optionally line:column", AutoSize = true });
        panel.Controls.Add(_input);
        panel.Controls.Add(DialogKit.ButtonRow(this, "Go"));
        Controls.Add(panel);

        Shown += (_, _) => { _input.SelectAll(); _input.Focus(); };

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            var parts = _input.Text.Split(new[] { ':', ',' }).Select(p => p.Trim()).ToArray();
            if (!int.TryParse(parts[0], out var line) || line < 1)
            {
                // A non-number or a value below 1 cancels closing and reselects the text for
                // another try.
                e.Cancel = true;
                _input.SelectAll();
                return;
            }
            Line = Math.Min(line, lineCount) - 1;
            // A missing, non-numeric or non-positive column falls back to 0.
            Column = parts.Length > 1 && int.TryParse(parts[1], out var col) && col > 0 ? col - 1 : 0;
        };
    }
}
