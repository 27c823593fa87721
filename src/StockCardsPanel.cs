/*
 * Panel that arranges its child cards in equal-width columns. Each next card goes into whichever
 * column is currently shortest, and the scroll extent is set to the bottom of the tallest column.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class StockCardsPanel : Panel
{
    private bool _arranging;

    public StockCardsPanel()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        Padding = new Padding(6);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Setting Bounds and AutoScrollMinSize raises layout again, so this flag stops re-entry.
        if (_arranging || Controls.Count == 0) return;
        _arranging = true;
        try
        {
            var avail = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            var columns = Math.Max(1, avail / 354);
            // Cards are at most 420 wide with a 14 gap. For example, width 740 minus 12 padding
            // gives 728, so 2 columns of (728-14)/2 = 357.
            var cardW = Math.Min(420, Math.Max(1, (avail - 14 * (columns - 1)) / columns));
            var colBottom = Enumerable.Repeat(Padding.Top, columns).ToArray();
            // AutoScrollPosition is negative when scrolled, so adding it keeps cards in place
            // relative to the content.
            var scroll = AutoScrollPosition;
            foreach (Control c in Controls)
            {
                // On a tie, IndexOf picks the leftmost column.
                var i = Array.IndexOf(colBottom, colBottom.Min());
                var rect = new Rectangle(Padding.Left + i * (cardW + 14) + scroll.X,
                    colBottom[i] + scroll.Y, cardW, c.Height);
                if (c.Bounds != rect) c.Bounds = rect;
                colBottom[i] += c.Height + 14;
            }
            var minSize = new Size(0, colBottom.Max() - 14 + Padding.Bottom);
            if (AutoScrollMinSize != minSize) AutoScrollMinSize = minSize;
        }
        finally { _arranging = false; }
    }
}
