/*
 * Builds a modal form pre-filled from AppSettings and the caller's text and folder. On an OK close
 * it validates the input, fills Options, and writes the folder, file types, subfolder flag and
 * search history back into the settings object. The checks run in FormClosing, so a failed one
 * cancels the close and leaves the dialog open. When the dialog is cancelled, Options keeps its
 * defaults. Match case, whole word and regex are read from the settings but not written back here.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace BriviNix;

/// <summary>Prompts for the text, folder and file types to search in files on disk.</summary>
public sealed class FindInFilesDialog : Form
{
    private readonly ComboBox _text;
    private readonly ComboBox _folder;
    private readonly ComboBox _types;
    private readonly CheckBox _sub;
    private readonly CheckBox _case;
    private readonly CheckBox _word;
    private readonly CheckBox _regex;
    private readonly CheckBox _skip;

    /// <summary>
    /// Filled only when the dialog closes with OK and every check passes.
    /// </summary>
    public FindInFilesOptions Options { get; }

    public FindInFilesDialog(AppSettings s, string initialText, string suggestedFolder)
    {
        _text = new ComboBox { Width = 380 };
        _folder = new ComboBox { Width = 380 };
        _types = new ComboBox { Width = 380 };
        _sub = new CheckBox { Text = "Search subfolders", AutoSize = true };
        _case = new CheckBox { Text = "Match case", AutoSize = true };
        _word = new CheckBox { Text = "Whole word", AutoSize = true };
        _regex = new CheckBox { Text = "Regular expression", AutoSize = true };
        _skip = new CheckBox { Text = "Skip .git, node_modules, bin, obj", AutoSize = true, Checked = true };
        Options = new FindInFilesOptions();

        Text = "Find in Files";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _text.Items.AddRange([.. s.FindHistory]);
        // An empty initial text falls back to the first history entry, or to an empty string when
        // there is no history.
        _text.Text = initialText.Length > 0 ? initialText : s.FindHistory.FirstOrDefault() ?? "";
        // The suggested folder wins; the saved folder is still offered in the drop-down when it
        // differs.
        _folder.Text = !string.IsNullOrEmpty(suggestedFolder) ? suggestedFolder : s.FindInFilesFolder;
        if (!string.IsNullOrEmpty(s.FindInFilesFolder) && s.FindInFilesFolder != _folder.Text)
        {
            _folder.Items.Add(s.FindInFilesFolder);
        }

        _types.Items.AddRange(["*.*", "*.txt", "*.cs;*.xaml;*.csproj", "*.c;*.cpp;*.h;*.hpp",
            "*.js;*.ts;*.jsx;*.tsx;*.json", "*.html;*.css;*.js", "*.py", "*.xml;*.config", "*.log"]);
        // The saved text need not match a list entry, since the box accepts typed patterns.
        _types.Text = s.FindInFilesTypes;
        _sub.Checked = s.FindInFilesSubfolders;
        _case.Checked = s.FindMatchCase;
        _word.Checked = s.FindWholeWord;
        _regex.Checked = s.FindRegex;

        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The browser opens at whatever folder text is currently in the box.
            using var dialog = new FolderBrowserDialog
            {
                SelectedPath = _folder.Text,
                UseDescriptionForTitle = true,
                Description = "Folder to search"
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _folder.Text = dialog.SelectedPath;
            }
        };

        // Three columns per row: label, field, and either an extra button or an empty filler.
        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill };
        AddRow("Find what:", _text);
        AddRow("In folder:", _folder, browse);
        AddRow("File types:", _types);

        var options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0, 8, 0, 0) };
        options.Controls.AddRange([_sub, _case, _word, _regex, _skip]);
        // Empty labels fill the first and third cells so the check boxes line up under the fields.
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(options);
        grid.Controls.Add(new Label { AutoSize = true });

        var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        root.Controls.Add(grid);
        root.Controls.Add(DialogKit.ButtonRow(this, "Find"));
        Controls.Add(root);

        FormClosing += (_, e) =>
        {
            // Closing any other way skips validation and leaves Options and the settings
            // untouched.
            if (DialogResult != DialogResult.OK)
            {
                return;
            }
            // An empty search text blocks the close with no message and returns focus to the box.
            if (_text.Text.Length == 0)
            {
                e.Cancel = true;
                _text.Focus();
                return;
            }
            if (!Directory.Exists(_folder.Text))
            {
                MessageBox.Show(this, "That folder does not exist.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            // The pattern is checked only when regular expression mode is on.
            if (_regex.Checked && !Search.IsValidRegex(_text.Text))
            {
                MessageBox.Show(this, "The regular expression is not valid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }

            Options.Text = _text.Text;
            Options.Folder = _folder.Text;
            // Blank or whitespace-only types fall back to "*.*".
            Options.Patterns = string.IsNullOrWhiteSpace(_types.Text) ? "*.*" : _types.Text;
            Options.Subfolders = _sub.Checked;
            Options.MatchCase = _case.Checked;
            Options.WholeWord = _word.Checked;
            Options.Regex = _regex.Checked;
            Options.SkipBuildFolders = _skip.Checked;

            s.FindInFilesFolder = Options.Folder;
            s.FindInFilesTypes = Options.Patterns;
            s.FindInFilesSubfolders = Options.Subfolders;
            AppSettings.AddHistory(s.FindHistory, Options.Text);
        };

        // Always adds exactly three cells, so each row keeps the grid's three-column alignment.
        void AddRow(string label, Control c, Control? extra = null)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 6, 0) });
            grid.Controls.Add(c);
            if (extra != null)
            {
                grid.Controls.Add(extra);
            }
            else
            {
                grid.Controls.Add(new Label { AutoSize = true });
            }
        }
    }
}
