/*
 * Shows Find-in-Files results in a virtual list whose rows are built on demand from `_items`. A
 * search runs through `FindInFiles.RunAsync`, whose match batches go into a locked pending list. A
 * 120 ms UI timer flushes that list into `_items` and grows the list size. Each run keeps its own
 * `CancellationTokenSource`, and comparing it with `_cts` lets a replaced run stop touching the
 * panel. Activating a row raises `MatchActivated`, while Escape or the close button raises
 * `CloseRequested`.
 */
namespace BriviNix;

/// <summary>Bottom panel that lists Find-in-Files results; double-click or Enter opens the line.</summary>
public sealed class FindResultsPanel : UserControl
{
    /// <summary>
    /// In virtual mode the list holds no items, only `VirtualListSize`, and asks
    /// `RetrieveVirtualItem` for each row it shows.
    /// </summary>
    private readonly ListView _list = new()
    { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false, BorderStyle = BorderStyle.None, VirtualMode = true };
    private readonly Label _title = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Button _stop = new() { Text = "Stop", Dock = DockStyle.Right, Width = 70, Visible = false };
    private CancellationTokenSource? _cts;

    private readonly List<FileMatch> _items = [];
    /// <summary>
    /// Search folder, used to show each match path relative to it.
    /// </summary>
    private string _root = "";

    public event Action<FileMatch>? MatchActivated;
    public event EventHandler? CloseRequested;

    public FindResultsPanel()
    {
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        _list.Columns.Add("File", 260);
        _list.Columns.Add("Line", 60, HorizontalAlignment.Right);
        _list.Columns.Add("Text", 900);
        _list.RetrieveVirtualItem += (_, e) =>
        {
            var m = _items[e.ItemIndex];
            string rel = System.IO.Path.GetRelativePath(_root, m.Path);
            e.Item = new ListViewItem([rel, (m.Line + 1).ToString(), m.LineText.Replace('\t', ' ').Trim()]) { ToolTipText = m.Path };
        };
        _list.ItemActivate += (_, _) => ActivateSelected();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) CloseRequested?.Invoke(this, EventArgs.Empty); };

        var close = new Button { Text = "✕", Dock = DockStyle.Right, Width = 28, FlatStyle = FlatStyle.Flat, TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        // Cancels any running search before asking the host to close the panel.
        close.Click += (_, _) => { Cancel(); CloseRequested?.Invoke(this, EventArgs.Empty); };
        _stop.Click += (_, _) => Cancel();
        var header = new Panel { Dock = DockStyle.Top, Height = 26, Padding = new Padding(6, 0, 0, 0) };
        header.Controls.Add(_title);
        header.Controls.Add(_stop);
        header.Controls.Add(close);
        Controls.Add(_list);
        Controls.Add(header);
        _title.Text = "No search yet - use Search > Find in Files (Ctrl+Shift+F)";
    }

    private void ActivateSelected()
    {
        if (_list.SelectedIndices.Count == 0) return;
        // Row indices map straight into `_items` because the virtual list shows them in the same
        // order.
        MatchActivated?.Invoke(_items[_list.SelectedIndices[0]]);
    }

    /// <summary>Cancels a running search.</summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>Runs the search and fills the list.</summary>
    public async Task RunAsync(FindInFilesOptions o, FileEncoding fallback)
    {
        // Stops any earlier search first; its callbacks write into its own pending list, and once
        // _cts is replaced its flushes and summary leave the panel to this run.
        Cancel();
        // The local copy lets this run later detect whether a newer run has replaced `_cts`.
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        _root = o.Folder;
        _items.Clear();
        // The size drops to zero together with the cleared `_items`, so the list never asks for
        // rows that no longer exist.
        _list.VirtualListSize = 0;
        _stop.Visible = true;
        _title.Text = $"Searching for “{o.Text}” in {o.Folder} ...";
        int files = 0, matchedFiles = 0;
        var pending = new List<FileMatch>();
        // The WinForms timer ticks on the UI thread, so `Flush` can update controls while the
        // search callbacks only touch the locked pending list.
        var timer = new System.Windows.Forms.Timer { Interval = 120 };
        timer.Tick += (_, _) => Flush();
        timer.Start();
        string suffix;
        try
        {
            // Progress overwrites the file counters, which `Flush` and the final title read.
            await FindInFiles.RunAsync(o, fallback, m => { lock (pending) pending.AddRange(m); }, (f, mf) => { files = f; matchedFiles = mf; }, ct);
            suffix = "";
        }
        catch (OperationCanceledException) { suffix = " (stopped)"; }
        catch (Exception ex) { suffix = " - error: " + ex.Message; }
        timer.Stop();
        timer.Dispose();
        // A newer run owns the panel now, so this run leaves the list and title untouched.
        if (_cts != cts) return;
        Flush();
        _stop.Visible = false;
        _title.Text = $"“{o.Text}”: {_items.Count:N0} matches in {matchedFiles:N0} files ({files:N0} searched){suffix}";
        if (_items.Count > 0 && !ct.IsCancellationRequested) _list.SelectedIndices.Clear();

        void Flush()
        {
            // A tick can still arrive after a newer run started; this guard drops it.
            if (_cts != cts) return;
            lock (pending)
                if (pending.Count > 0) { _items.AddRange(pending); pending.Clear(); _list.VirtualListSize = _items.Count; }
            _title.Text = $"Searching for “{o.Text}” ... {_items.Count:N0} matches in {matchedFiles:N0} of {files:N0} files";
        }
    }

    /// <summary>Gives keyboard focus to the result list.</summary>
    public void FocusList()
    {
        _list.Focus();
        // Selects the first row only when nothing is selected, so arrow keys start from the top;
        // an empty list just gets focus.
        if (_items.Count > 0 && _list.SelectedIndices.Count == 0)
        {
            _list.SelectedIndices.Add(0);
            _list.FocusedItem = _list.Items[0];
        }
    }
}
