using System;
using System.Drawing;
using System.Windows.Forms;

namespace _dormeNo
{
    /// <summary>
    /// Small modal message and confirm dialogs in the program's own look.
    /// </summary>
    internal static class MessageDialog
    {
        public static void Show(IWin32Window owner, string title, string text)
        {
            using (DialogForm form = new DialogForm(title, text, "确定", null, false))
                form.ShowDialog(owner);
        }

        /// <summary>
        /// True only when the user picks okText; closing the dialog counts as cancel.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string text, string okText, bool danger)
        {
            using (DialogForm form = new DialogForm(title, text, okText, "取消", danger))
                return form.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// The look every dialog of the program shares: the window colours, a fixed border and a
        /// place centred on its owner.
        /// </summary>
        public static void Prepare(Form form, string title)
        {
            form.Text = title;
            form.BackColor = Theme.Window;
            form.ForeColor = Theme.Text;
            form.Font = Theme.FontBody;
            form.AutoScaleMode = AutoScaleMode.None;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
        }

        private sealed class DialogForm : Form
        {
            private readonly string message;
            private readonly FluentButton okButton;
            private readonly FluentButton cancelButton;

            public DialogForm(string title, string text, string okText, string cancelText, bool danger)
            {
                message = text ?? "";
                Prepare(this, title);
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

                okButton = new FluentButton();
                okButton.Text = okText;
                okButton.Style = danger ? FluentButton.Variant.Danger : FluentButton.Variant.Primary;
                okButton.Click += delegate { DialogResult = DialogResult.OK; };
                Controls.Add(okButton);
                if (cancelText != null)
                {
                    cancelButton = new FluentButton();
                    cancelButton.Text = cancelText;
                    cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; };
                    Controls.Add(cancelButton);
                }

                int width = Draw.Scale(this, 380);
                int margin = Draw.Scale(this, 24);
                Size textSize = TextRenderer.MeasureText(message, Theme.FontBody, new Size(width - margin * 2, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                ClientSize = new Size(width, margin * 2 + textSize.Height + Draw.Scale(this, 56));
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                if (okButton == null) return;
                int margin = Draw.Scale(this, 24);
                int w = Draw.Scale(this, 84);
                int h = Draw.Scale(this, 32);
                int top = ClientSize.Height - margin - h;
                okButton.Bounds = new Rectangle(ClientSize.Width - margin - w, top, w, h);
                if (cancelButton != null) cancelButton.Bounds = new Rectangle(okButton.Left - Draw.Scale(this, 8) - w, top, w, h);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                int margin = Draw.Scale(this, 24);
                using (SolidBrush background = new SolidBrush(Theme.Window))
                    e.Graphics.FillRectangle(background, ClientRectangle);
                Rectangle textRect = new Rectangle(margin, margin, ClientSize.Width - margin * 2, ClientSize.Height - margin * 2 - Draw.Scale(this, 40));
                TextRenderer.DrawText(e.Graphics, message, Theme.FontBody, textRect, Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }
    }
}
