using System;
using System.Drawing;
using System.Windows.Forms;

namespace _dormeNo
{
    /// <summary>
    /// Shows the upload address as a QR code, large enough for a phone camera.
    /// </summary>
    internal static class QrDialog
    {
        public static void Show(IWin32Window owner, QrCode code)
        {
            using (QrForm form = new QrForm(code))
                form.ShowDialog(owner);
        }

        private sealed class QrForm : Form
        {
            private readonly QrCode code;
            private readonly FluentButton closeButton;

            public QrForm(QrCode code)
            {
                this.code = code;
                MessageDialog.Prepare(this, "扫码打开上传地址");
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                closeButton = new FluentButton();
                closeButton.Text = "关闭";
                closeButton.Click += delegate { Close(); };
                Controls.Add(closeButton);
                int side = CodeSide();
                int margin = Draw.Scale(this, 20);
                ClientSize = new Size(side + margin * 2, side + margin * 3 + Draw.Scale(this, 32));
            }

            /// <summary>
            /// Whole pixels per module, at least 4, aiming at about 320 scaled pixels in all.
            /// </summary>
            private int ModulePixels()
            {
                return Math.Max(4, Draw.Scale(this, 320) / Math.Max(1, code.Size));
            }

            private int CodeSide()
            {
                return ModulePixels() * code.Size;
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                if (closeButton == null) return;
                int margin = Draw.Scale(this, 20);
                int w = Draw.Scale(this, 84);
                int h = Draw.Scale(this, 32);
                closeButton.Bounds = new Rectangle((ClientSize.Width - w) / 2, ClientSize.Height - margin - h, w, h);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush background = new SolidBrush(Theme.Window))
                    g.FillRectangle(background, ClientRectangle);
                int margin = Draw.Scale(this, 20);
                int cell = ModulePixels();
                // The code is always dark on white, whatever the theme, so scanners read it.
                g.FillRectangle(Brushes.White, margin, margin, CodeSide(), CodeSide());
                for (int y = 0; y < code.Size; y++)
                    for (int x = 0; x < code.Size; x++)
                        if (code.Modules[x, y]) g.FillRectangle(Brushes.Black, margin + x * cell, margin + y * cell, cell, cell);
            }
        }
    }
}
