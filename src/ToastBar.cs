using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace _dormeNo
{
    /// <summary>
    /// Short message shown at the bottom of the main window. MainForm sizes, shows and hides it.
    /// </summary>
    internal sealed class ToastBar : Control
    {
        private string message = "";

        public ToastBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            Font = Theme.FontBody;
            Visible = false;
        }

        public void SetMessage(string text)
        {
            message = text ?? "";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle full = ClientRectangle;
            if (full.Width <= 2 || full.Height <= 2)
            {
                return;
            }
            // The toast uses the text colour as its background, so it stands out in either theme.
            Draw.FillRound(g, Theme.Text, full, full.Height / 2);
            TextRenderer.DrawText(g, message, Theme.FontBody, full, Theme.Window,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
