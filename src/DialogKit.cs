namespace BriviNix;


/// <summary>
/// Shared helpers for the small modal dialogs, so each one doesn't repeat
/// the same OK/Cancel button plumbing.
/// </summary>
internal static class DialogKit
{
    public static FlowLayoutPanel ButtonRow(Form f, string okText = "OK")
    {
        var ok = new Button { Text = okText, DialogResult = DialogResult.OK, Width = 90, Height = 28 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90, Height = 28 };
        // Enter triggers OK and Esc triggers Cancel. The buttons' DialogResult values close the
        // modal form without click handlers.
        f.AcceptButton = ok;
        f.CancelButton = cancel;

        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 10, 0, 0),
        };
        // With RightToLeft flow, the first control added sits at the far right, so Cancel ends up
        // right of OK.
        row.Controls.Add(cancel);
        row.Controls.Add(ok);
        return row;
    }
}
