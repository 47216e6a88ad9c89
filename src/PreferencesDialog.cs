/*
 * Edits a clone of the settings in a PropertyGrid, so the caller's object stays unchanged until it
 * takes Result. The font button writes the chosen name and point size into the clone and refreshes
 * the grid to show them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BriviNix;

/// <summary>
/// PropertyGrid editor for <see cref="AppSettings"/>, with a button to pick the editor font.
/// </summary>
public sealed class PreferencesDialog : Form
{
    public AppSettings Result { get; }

    public PreferencesDialog(AppSettings current)
    {
        // On cancel the caller simply discards this clone.
        Result = current.Clone();

        Text = "Preferences";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(560, 560);
        Padding = new Padding(10);

        var grid = new PropertyGrid
        {
            Dock = DockStyle.Fill,
            SelectedObject = Result,
            PropertySort = PropertySort.Categorized,
            ToolbarVisible = false,
            HelpVisible = true
        };

        var fonts = new Button { Text = "Choose font...", AutoSize = true };
        fonts.Click += (_, _) =>
        {
            // The dialog does not dispose the font it is given.
            using var font = new Font(Result.FontName, Result.FontSize);
            using var dialog = new FontDialog
            {
                Font = font,
                FixedPitchOnly = false,
                ShowEffects = false,
                AllowVerticalFonts = false
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                Result.FontName = dialog.Font.Name;
                // SizeInPoints matches the point units the Font constructor above uses for this
                // value.
                Result.FontSize = dialog.Font.SizeInPoints;
                grid.Refresh();
            }
        };

        var buttons = DialogKit.ButtonRow(this, "OK");
        buttons.Dock = DockStyle.Bottom;
        // Places the font button in the same row as the OK button.
        buttons.Controls.Add(fonts);

        Controls.Add(grid);
        Controls.Add(buttons);
    }
}
