/*
 * Shows a prompt label above a single text box, with a button row from DialogKit; callers read
 * Value after the dialog closes.
 */
using System.Windows.Forms;

namespace BriviNix;

/// <summary>A simple single-line prompt.</summary>
public sealed class InputDialog : Form
{
    private readonly TextBox _box;

    /// <summary>
    /// Reads the box live, so it returns whatever text is there even after a cancel.
    /// </summary>
    public string Value => _box.Text;

    public InputDialog(string title, string prompt, string initial = "")
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _box = new TextBox { Width = 320, Text = initial };

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        root.Controls.Add(new Label { Text = prompt, AutoSize = true });
        root.Controls.Add(_box);
        root.Controls.Add(DialogKit.ButtonRow(this, "OK"));
        Controls.Add(root);
    }
}
