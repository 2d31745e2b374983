/*
 * A scrollable, double-buffered, top-down list panel that never wraps, with no padding and the
 * theme window background.
 */
using System.Windows.Forms;

namespace _dormeNo
{
    internal sealed class CardListPanel : FlowLayoutPanel
    {
        public CardListPanel()
        {
            DoubleBuffered = true;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BackColor = Theme.Window;
            Padding = new Padding(0);
        }
    }
}
