/*
 * A custom-painted, focusable button with four colour variants and an optional vector glyph that
 * replaces its text. The mouse handlers track hover and pressed state only to drive repaints.
 * Clicks come from the base Control click handling for the mouse, and through PerformClick for
 * Return and Space. OnPaint picks background, foreground and stroke colours from the enabled state
 * and variant, then draws either the glyph centred in a fixed-size box or the centred text. Glyphs
 * are drawn with lines and rectangles, so they scale with the box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace _dormeNo
{
    internal sealed class FluentButton : Control
    {
        /// <summary>
        /// Secondary is the default variant and also the fallback branch in OnPaint for any value
        /// not matched explicitly.
        /// </summary>
        public enum Variant
        {
            Primary,
            Secondary,
            Ghost,
            Danger
        }

        /// <summary>
        /// Check has no dedicated case in OnPaint. It reaches the checkmark through the default
        /// branch, as any other non-None value would.
        /// </summary>
        public enum Glyph
        {
            None,
            Qr,
            Check,
            Copy,
            Refresh
        }

        private Variant variant = Variant.Secondary;
        private Glyph icon = Glyph.None;
        private bool hover;
        private bool pressed;

        public FluentButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.FontBody;
            Cursor = Cursors.Hand;
            TabStop = true;
            BackColor = Theme.Window;
        }

        public Variant Style
        {
            get { return variant; }
            set { variant = value; Invalidate(); }
        }

        public Glyph Icon
        {
            get { return icon; }
            set { icon = value; Invalidate(); }
        }

        /// <summary>
        /// Clicks are ignored while the button is disabled. This applies both to keyboard
        /// activation and to direct calls.
        /// </summary>
        public void PerformClick()
        {
            if (Enabled)
            {
                OnClick(EventArgs.Empty);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = false;
            pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed look. Pressing also moves focus here, so the
            // focus ring follows mouse use.
            if (e.Button == MouseButtons.Left)
            {
                pressed = true;
                Focus();
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (pressed)
            {
                pressed = false;
                Invalidate();
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Declaring Return and Space as input keys keeps them from being consumed as dialog keys,
        /// so OnKeyDown receives them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Return || keyData == Keys.Space)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                PerformClick();
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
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
            int radius = Draw.Scale(this, 7);

            Color background = Color.Empty;
            Color foreground = Theme.Text;
            Color stroke = Color.Empty;
            // Disabled overrides every variant with the surface fill, muted text and a border, so
            // a disabled button looks the same whatever its Style.
            if (!Enabled)
            {
                background = Theme.Surface;
                foreground = Theme.TextMuted;
                stroke = Theme.Border;
            }
            else if (variant == Variant.Primary)
            {
                background = pressed ? Draw.Mix(Theme.Accent, Color.Black, 0.14f) : (hover ? Theme.AccentHover : Theme.Accent);
                foreground = Theme.AccentText;
            }
            else if (variant == Variant.Danger)
            {
                background = pressed ? Draw.Mix(Theme.Danger, Color.Black, 0.14f) : (hover ? Draw.Mix(Theme.Danger, Color.White, 0.1f) : Theme.Danger);
                foreground = Color.White;
            }
            else if (variant == Variant.Ghost)
            {
                // The idle ghost colour is transparent, and the A > 0 check below then skips the
                // fill entirely, so only hover and pressed states paint a pill.
                background = pressed ? Theme.Pressed : (hover ? Theme.Hover : Color.Transparent);
                foreground = Theme.Text;
            }
            else
            {
                background = pressed ? Draw.Mix(Theme.SurfaceHover, Theme.Text, 0.1f) : (hover ? Theme.SurfaceHover : Theme.Surface);
                foreground = Theme.Text;
                stroke = Theme.Border;
            }
            if (background != Color.Empty && background.A > 0)
            {
                Draw.FillRound(g, background, full, radius);
            }
            if (stroke != Color.Empty)
            {
                Draw.StrokeRound(g, stroke, full, radius, 1f);
            }
            // The focus ring is inset by one pixel and drawn over any border, in the accent
            // colour.
            if (Focused)
            {
                Rectangle focusRect = Rectangle.Inflate(full, -1, -1);
                Draw.StrokeRound(g, Theme.Accent, focusRect, radius, 1.5f);
            }

            // The glyph box is a fixed 14 scaled units centred in the button. Each case returns,
            // so Text is not drawn when a glyph is set.
            if (icon != Glyph.None)
            {
                int side = Draw.Scale(this, 14);
                var glyphRect = new Rectangle(full.X + (full.Width - side) / 2, full.Y + (full.Height - side) / 2, side, side);
                switch (icon)
                {
                    case Glyph.Qr:
                        DrawQr(g, glyphRect, foreground);
                        return;
                    case Glyph.Copy:
                        DrawCopy(g, glyphRect, foreground);
                        return;
                    case Glyph.Refresh:
                        DrawRefresh(g, glyphRect, foreground);
                        return;
                    default:
                        Draw.CheckMark(g, glyphRect, foreground);
                        return;
                }
            }
            TextRenderer.DrawText(g, Text, Font, full, foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Draws an open circular arc with a two-stroke arrowhead at its end. The pen width is at
        /// least 1.4 and grows with size. The radius is pulled in by the pen width so the stroke
        /// stays inside the box. Example: side 14 gives pen 1.4 and radius 5.6.
        /// </summary>
        private static void DrawRefresh(Graphics g, Rectangle box, Color color)
        {
            float side = box.Width;
            float penWidth = Math.Max(1.4f, side * 0.09f);
            float cx = box.Left + side / 2f;
            float cy = box.Top + side / 2f;
            float radius = side / 2f - penWidth;
            using var pen = new Pen(color, penWidth)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            // GDI+ angles run clockwise from the positive x axis. The arc starts at 30° and sweeps
            // 300°, leaving a 60° gap on the right.
            g.DrawArc(pen, cx - radius, cy - radius, radius * 2, radius * 2, 30f, 300f);

            double endAngle = 30.0 + 300.0;
            double endRad = endAngle * Math.PI / 180.0;
            float endX = cx + (float)(radius * Math.Cos(endRad));
            float endY = cy + (float)(radius * Math.Sin(endRad));
            // (-sin, cos) is the direction of travel along the arc at its end. At 330° that is
            // (0.5, 0.866).
            float tangentX = (float)(-Math.Sin(endRad));
            float tangentY = (float)(Math.Cos(endRad));
            float arrowLength = side * 0.26f;
            float awayX = -tangentX * arrowLength;
            float awayY = -tangentY * arrowLength;
            // The spread is perpendicular to the tangent at 62% of the arrow length. Adding and
            // subtracting it from the backward offset gives the two arrowhead strokes meeting at
            // the arc's end.
            float spreadX = tangentY * arrowLength * 0.62f;
            float spreadY = -tangentX * arrowLength * 0.62f;
            g.DrawLine(pen, endX, endY, endX + awayX + spreadX, endY + awayY + spreadY);
            g.DrawLine(pen, endX, endY, endX + awayX - spreadX, endY + awayY - spreadY);
        }

        /// <summary>
        /// Draws two overlapping pages: a rounded square at the lower left, and the top and right
        /// edges of a second page offset up and right. Example: side 14 gives offset 3, back square
        /// 11, corner radius 2 and pen 1.2.
        /// </summary>
        private static void DrawCopy(Graphics g, Rectangle box, Color color)
        {
            int side = box.Width;
            int offset = Math.Max(2, side / 4);
            int back = side - offset;
            int radius = Math.Max(2, side / 5);
            float penWidth = Math.Max(1.2f, side * 0.08f);
            Draw.StrokeRound(g, color, new Rectangle(box.Left, box.Top + offset, back, back), radius, penWidth);
            using var pen = new Pen(color, penWidth)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            // Only the front page's top and right edges are stroked, so it reads as sitting behind
            // the outlined square.
            g.DrawLines(pen, new[]
            {
                new PointF(box.Left + offset, box.Top),
                new PointF(box.Right, box.Top),
                new PointF(box.Right, box.Bottom - offset)
            });
        }

        /// <summary>
        /// Lays out a 7×7 grid of equal cells centred in the box. Cell size is at least 1 and uses
        /// integer division, so side 14 gives cell 2, total 14 and no offset.
        /// </summary>
        private static void DrawQr(Graphics g, Rectangle box, Color color)
        {
            int cell = Math.Max(1, box.Width / 7);
            int total = cell * 7;
            int x0 = box.X + (box.Width - total) / 2;
            int y0 = box.Y + (box.Height - total) / 2;
            using var brush = new SolidBrush(color);
            // Three 3×3 corner blocks go at the top-left, top-right and bottom-left, leaving the
            // bottom-right quadrant for the scattered single cells below.
            DrawQrCorner(g, brush, x0, y0, cell);
            DrawQrCorner(g, brush, x0 + cell * 4, y0, cell);
            DrawQrCorner(g, brush, x0, y0 + cell * 4, cell);
            // Five single cells in the bottom-right area, at grid positions (4,4), (6,4), (4,6),
            // (5,5) and (6,6).
            g.FillRectangle(brush, x0 + cell * 4, y0 + cell * 4, cell, cell);
            g.FillRectangle(brush, x0 + cell * 6, y0 + cell * 4, cell, cell);
            g.FillRectangle(brush, x0 + cell * 4, y0 + cell * 6, cell, cell);
            g.FillRectangle(brush, x0 + cell * 5, y0 + cell * 5, cell, cell);
            g.FillRectangle(brush, x0 + cell * 6, y0 + cell * 6, cell, cell);
        }

        /// <summary>
        /// Fills the top and bottom rows, the left and right columns, and the centre cell of a 3×3
        /// block. Together these fills cover the whole block.
        /// </summary>
        private static void DrawQrCorner(Graphics g, Brush brush, int x, int y, int cell)
        {
            g.FillRectangle(brush, x, y, cell * 3, cell);
            g.FillRectangle(brush, x, y + cell * 2, cell * 3, cell);
            g.FillRectangle(brush, x, y, cell, cell * 3);
            g.FillRectangle(brush, x + cell * 2, y, cell, cell * 3);
            g.FillRectangle(brush, x + cell, y + cell, cell, cell);
        }
    }
}
