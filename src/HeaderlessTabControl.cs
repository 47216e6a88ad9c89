namespace BriviNix;

// TabControl with its tab strip hidden. TCM_ADJUSTRECT is answered without
// adjusting the rectangle, so the display area covers the header as well.
public sealed class HeaderlessTabControl : TabControl
{
    /// <summary>
    /// Tab-control message for mapping between the window rectangle and the display area.
    /// </summary>
    private const int TCM_ADJUSTRECT = 0x1328;

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == TCM_ADJUSTRECT && !DesignMode)
        {
            // Answered without calling the base, so the rectangle is left as given; design mode
            // keeps the tab strip for editing.
            m.Result = (IntPtr)1;
            return;
        }
        base.WndProc(ref m);
    }
}
