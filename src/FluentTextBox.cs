/*
 * Wraps a borderless TextBox inside a custom-painted rounded frame. The frame's border switches to
 * the accent colour while the inner box has focus. Text, TextChanged, password mode and multiline
 * mode all pass through to the inner box. LayoutBox keeps it inset by scaled padding on each
 * layout or font change. The inner box paints a muted hint over itself when it is empty.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace _dormeNo
{
    internal sealed class FluentTextBox : Control
    {
        private bool focused;
        private readonly InnerTextBox box = new InnerTextBox();

        public FluentTextBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            box.BorderStyle = BorderStyle.None;
            box.Font = Theme.FontBody;
            box.BackColor = Theme.Surface;
            box.ForeColor = Theme.Text;
            box.ShortcutsEnabled = true;
            // Focus is tracked from the inner box, since it is the inner box that actually
            // receives focus. The outer control repaints its border on each change.
            box.GotFocus += (s, e) => { focused = true; Invalidate(); };
            box.LostFocus += (s, e) => { focused = false; Invalidate(); };
            // Re-raising through OnTextChanged makes the wrapper's own TextChanged event fire for
            // edits made in the inner box.
            box.TextChanged += (s, e) => OnTextChanged(EventArgs.Empty);
            Controls.Add(box);
            BackColor = Theme.Window;
            // Default height in unscaled pixels. A single-line inner box is centred within it by
            // LayoutBox.
            Height = 32;
        }

        public TextBox Inner => box;

        public bool Multiline
        {
            get { return box.Multiline; }
            set
            {
                box.Multiline = value;
                box.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
                box.AcceptsReturn = value;
                LayoutBox();
                Invalidate();
            }
        }

        public bool Password
        {
            get { return box.UseSystemPasswordChar; }
            set { box.UseSystemPasswordChar = value; }
        }

        /// <summary>
        /// Invalidating the inner box makes it repaint at once, so a new or cleared hint shows up
        /// even when the box is already empty.
        /// </summary>
        public string Hint
        {
            get { return box.Hint; }
            set { box.Hint = value ?? ""; box.Invalidate(); }
        }

        public override string Text
        {
            get { return box.Text; }
            set { box.Text = value; }
        }

        public void FocusInput()
        {
            box.Focus();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            box.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            LayoutBox();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            box.Font = Font;
            LayoutBox();
        }

        /// <summary>
        /// In multiline mode the inner box fills the frame minus padding. Otherwise it keeps its
        /// preferred height and is centred vertically, with the top clamped to padY. Example:
        /// height 32, preferred 20, padY 6 gives top (32 - 20) / 2 = 6.
        /// </summary>
        private void LayoutBox()
        {
            int padX = Draw.Scale(this, 10);
            int padY = Draw.Scale(this, 6);
            int innerWidth = Math.Max(0, Width - padX * 2);
            if (box.Multiline)
            {
                box.SetBounds(padX, padY, innerWidth, Math.Max(0, Height - padY * 2));
                return;
            }
            int textHeight = box.PreferredHeight;
            int top = (Height - textHeight) / 2;
            if (top < padY)
            {
                top = padY;
            }
            box.SetBounds(padX, top, innerWidth, textHeight);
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
            int radius = Draw.Scale(this, 7);
            Draw.FillRound(g, Theme.Surface, full, radius);
            Draw.StrokeRound(g, focused ? Theme.Accent : Theme.Border, full, radius, focused ? 1.6f : 1f);
        }

        /// <summary>
        /// A TextBox that draws a placeholder hint itself after the native control has painted.
        /// </summary>
        private sealed class InnerTextBox : TextBox
        {
            private const int WmPaint = 0x000F;

            public string Hint = "";

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // The hint is drawn only after a paint message, only when a hint is set, and only
                // when the box holds no text.
                if (m.Msg != WmPaint || Hint.Length == 0 || TextLength != 0)
                {
                    return;
                }
                // Drawing goes straight onto the window handle after base.WndProc, so the native
                // edit control's own painting does not cover it. The hint is vertically centred
                // from the font height.
                using (Graphics g = Graphics.FromHwnd(Handle))
                {
                    using var brush = new SolidBrush(Theme.TextMuted);
                    int top = (ClientSize.Height - Font.Height) / 2;
                    g.DrawString(Hint, Font, brush, 0f, top);
                }
            }
        }
    }
}
