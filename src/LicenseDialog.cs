/*
 * Builds a fixed-size window that shows the current licence state held by a LicenseManager. From
 * it the user can activate a pasted key, remove the licence, or open the purchase and lost-key web
 * pages. The constructor creates the controls, wires their events, stacks them in a single-column
 * table and then calls ShowStatus to fill them. Activating and removing both change state through
 * the manager and then call ShowStatus again, so the window always redraws from the manager rather
 * than keeping its own copy. A successful activation sets DialogResult to OK, which ends a dialog
 * shown modally; Close returns Cancel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BriviNix.Licensing;

namespace BriviNix;

// The licence window. All it does is read and change the licence state held by the
// LicenseManager. Everything specific (bold title, grey note, link label) is set
// explicitly here.
public sealed class LicenseDialog : Form
{
    private readonly LicenseManager _license;

    private readonly Label _title;
    private readonly Label _detail;
    private readonly TextBox _key;
    private readonly Label _error;
    private readonly Button _remove;
    private readonly Button _buy;

    public LicenseDialog(LicenseManager license)
    {
        _license = license;
        _title = new Label
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12, FontStyle.Bold),
        };
        _detail = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Margin = new Padding(3, 6, 3, 12),
        };
        // Multiline with a vertical scroll bar, so a long key wraps inside the 470-pixel box
        // instead of scrolling sideways.
        _key = new TextBox
        {
            Multiline = true,
            Width = 470,
            Height = 64,
            Font = new Font("Consolas", 10),
            ScrollBars = ScrollBars.Vertical,
            PlaceholderText = "WELBEVIO1-XXXXX-XXXXX-...",
        };
        // Stays empty until an activation fails; ShowStatus empties it again.
        _error = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            ForeColor = Color.FromArgb(0xC0, 0x00, 0x00),
        };
        _remove = new Button { Text = "Remove licence from this PC", AutoSize = true };
        _buy = new Button { Text = "Buy a licence", AutoSize = true };

        Text = "Licence - " + ProductInfo.Name;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        // With GrowAndShrink the window sizes itself to its content. The 470-wide maximum on the
        // labels makes their text wrap, which keeps the window from growing wider than that.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var keyNote = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            ForeColor = SystemColors.GrayText,
            Text = "Paste the whole licence key from your email, starting with WELBEVIO1-. " +
                   "No internet connection is needed.",
        };
        var lostKey = new LinkLabel
        {
            Text = "Lost your key? Have it emailed to you",
            AutoSize = true,
            Margin = new Padding(3, 4, 3, 8),
        };
        lostKey.LinkClicked += (_, _) => Open(ProductInfo.LostKeyUrl);

        var activate = new Button
        {
            Text = "Activate",
            AutoSize = true,
            MinimumSize = new Size(90, 28),
        };
        var close = new Button
        {
            Text = "Close",
            AutoSize = true,
            MinimumSize = new Size(90, 28),
            DialogResult = DialogResult.Cancel,
        };
        // The height of 28 matches the minimum set on Activate and Close; the width of 0 leaves
        // the width to AutoSize.
        _buy.MinimumSize = _remove.MinimumSize = new Size(0, 28);
        // Enter presses Activate and Escape presses Close, and Close already carries
        // DialogResult.Cancel, so it needs no click handler.
        AcceptButton = activate;
        CancelButton = close;
        activate.Click += (_, _) => ActivateKey();
        _buy.Click += (_, _) => Open(ProductInfo.PurchaseUrl);
        _remove.Click += (_, _) =>
        {
            // Anything other than OK leaves the licence in place.
            if (MessageBox.Show(this,
                    "Remove the licence from this PC? You can enter the key again at any time.",
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            _license.Deactivate();
            ShowStatus();
        };

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0),
        };
        // The panel flows right to left, so the first control added goes at the right edge: Close
        // is rightmost, followed by Activate, Buy and Remove.
        buttons.Controls.AddRange(new Control[] { close, activate, _buy, _remove });

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
        };
        // There is only one column, so each control gets its own row, in this order.
        layout.Controls.AddRange(new Control[]
        {
            _title,
            _detail,
            new Label { Text = "Licence key", AutoSize = true },
            _key,
            keyNote,
            lostKey,
            _error,
            buttons,
        });
        Controls.Add(layout);
        // Fills the controls once so the window opens showing the current state.
        ShowStatus();
    }

    // Fills the heading, the detail line and the buttons from the current state, and
    // clears any earlier error message.
    private void ShowStatus()
    {
        LicenseStatus status = _license.Status;
        _title.Text = status.Summary;
        // Uses the same dark red as the error label whenever CanSave is false.
        _title.ForeColor = status.CanSave
            ? SystemColors.ControlText
            : Color.FromArgb(0xC0, 0x00, 0x00);
        _detail.Text = status.Detail;
        // Remove is shown only when the status carries licence info, and Buy is hidden only in the
        // Licensed state.
        _remove.Visible = status.Info != null;
        _buy.Visible = status.State != LicenseState.Licensed;
        _error.Text = "";
    }

    private void ActivateKey()
    {
        try
        {
            // Activate either returns the licence info or throws. On a throw the key stays in the
            // box so the user can correct it.
            LicenseInfo info = _license.Activate(_key.Text);
            _key.Clear();
            ShowStatus();
            MessageBox.Show(this, $"Thank you! {ProductInfo.Name} is now licensed to " +
                info.LicensedTo + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Set only on success; the failure branches leave the dialog open with the message
            // showing.
            DialogResult = DialogResult.OK;
        }
        catch (LicenseException exc)
        {
            _error.Text = exc.Message;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // The key checked out but the licence copies can't be written.
            _error.Text = "The key is valid but couldn't be saved: " + exc.Message;
        }
    }

    // Opens a web page in the browser; a failure here isn't reported.
    internal static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
