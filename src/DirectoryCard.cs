/*
 * Draws one card per directory: a folder icon, its name, file count, path, a status line for
 * indexing or uploads, and a hover-sensitive remove cross. The owner pushes all state in through
 * SetData, which repaints only when something changed. Any field left unchanged skips the repaint.
 * User actions leave the card only as events. The remove cross raises RemoveClicked on a full
 * click, and a context menu raises open, copy-path, reindex and remove. Hit testing and painting
 * both use RemoveRect, so the cross's hover area and its drawn position stay in step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace _dormeNo
{
    internal sealed class DirectoryCard : Control
    {
        /// <summary>
        /// The three text fields start as "" and SetData stores null as "", so painting and the
        /// public getters can use them without null checks.
        /// </summary>
        private string? directoryId = "";
        private string? directoryName = "";
        private string? directoryPath = "";
        private int fileCount;
        private bool indexing;
        private int indexDone;
        private int indexTotal;
        /// <summary>
        /// Byte progress for indexing takes precedence over the file counts when a byte total is
        /// known.
        /// </summary>
        private long indexDoneBytes;
        private long indexTotalBytes;
        private string? indexError;
        /// <summary>
        /// Upload state: activeDone/activeTotal give the byte percentage, and savingCount switches
        /// the status to the saving message once that percentage reaches 100.
        /// </summary>
        private int activeCount;
        private int savingCount;
        private long activeDone;
        private long activeTotal;
        private bool removeHover;
        private bool removePressed;
        /// <summary>
        /// Shared by all cards and filled lazily by the FolderIcon getter, so the native lookup
        /// runs only until it first returns an icon.
        /// </summary>
        private static Icon? folderIcon;

        public event EventHandler? RemoveClicked;
        public event EventHandler? OpenClicked;
        public event EventHandler? CopyPathClicked;
        public event EventHandler? ReindexClicked;

        public DirectoryCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Window;
            Font = Theme.FontBody;
            BuildMenu();
        }

        /// <summary>
        /// Each menu item only re-raises the matching public event with this card as sender. The
        /// card itself never opens, copies or reindexes anything.
        /// </summary>
        private void BuildMenu()
        {
            var menu = new ContextMenu();
            var open = new MenuItem("打开目录");
            open.Click += (s, e) => OpenClicked?.Invoke(this, EventArgs.Empty);
            var copy = new MenuItem("复制路径");
            copy.Click += (s, e) => CopyPathClicked?.Invoke(this, EventArgs.Empty);
            var reindex = new MenuItem("重新索引");
            reindex.Click += (s, e) => ReindexClicked?.Invoke(this, EventArgs.Empty);
            var remove = new MenuItem("移除目录");
            remove.Click += (s, e) => RemoveClicked?.Invoke(this, EventArgs.Empty);
            menu.MenuItems.Add(open);
            menu.MenuItems.Add(copy);
            menu.MenuItems.Add(reindex);
            menu.MenuItems.Add(new MenuItem("-"));
            menu.MenuItems.Add(remove);
            ContextMenu = menu;
        }

        public string DirectoryId => directoryId ?? "";
        public string DirectoryPath => directoryPath ?? "";
        public string DirectoryName => directoryName ?? "";

        public void SetData(string id, string name, string path, int count,
            bool isIndexing, int done, int total, string? error,
            long doneBytes, long totalBytes, int active, int saving,
            long activeReceived, long activeSize)
        {
            // Compares every incoming value with the stored one. Owners can call this on every
            // refresh tick without forcing a repaint when nothing moved.
            var same = id == directoryId && name == directoryName && path == directoryPath &&
                count == fileCount && isIndexing == indexing && done == indexDone &&
                total == indexTotal && error == indexError && doneBytes == indexDoneBytes &&
                totalBytes == indexTotalBytes && active == activeCount && saving == savingCount &&
                activeReceived == activeDone && activeSize == activeTotal;
            if (same)
            {
                return;
            }
            directoryId = id ?? "";
            directoryName = name ?? "";
            directoryPath = path ?? "";
            fileCount = count;
            indexing = isIndexing;
            indexDone = done;
            indexTotal = total;
            indexError = error;
            indexDoneBytes = doneBytes;
            indexTotalBytes = totalBytes;
            activeCount = active;
            savingCount = saving;
            activeDone = activeReceived;
            activeTotal = activeSize;
            Invalidate();
        }

        /// <summary>
        /// Both the mouse handlers and OnPaint call this, so the hit area and the drawn cross
        /// always match. Example with scaled values 14, 22 and 2 on a 300-wide card: x = 300 - 14 -
        /// 22 = 264 and y = 14 - 2 = 12, giving a 22×22 square.
        /// </summary>
        private Rectangle RemoveRect()
        {
            int margin = Draw.Scale(this, 14);
            int side = Draw.Scale(this, 22);
            return new Rectangle(Width - margin - side, margin - Draw.Scale(this, 2), side, side);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The cursor change and repaint happen only when the hover state flips, not on every
            // mouse move.
            bool hover = RemoveRect().Contains(e.Location);
            if (hover != removeHover)
            {
                removeHover = hover;
                Cursor = hover ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (removeHover || removePressed)
            {
                removeHover = false;
                removePressed = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && RemoveRect().Contains(e.Location))
            {
                removePressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The event fires only when the press began on the cross and the release is also
            // inside it. Dragging off before letting go cancels it. The pressed flag is cleared
            // before the event, so handlers see a settled state.
            bool insideTrigger = removePressed && RemoveRect().Contains(e.Location);
            removePressed = false;
            Invalidate();
            if (insideTrigger)
            {
                RemoveClicked?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle full = ClientRectangle;
            // Skips painting when the card is too small for the rounded border to draw sensibly.
            if (full.Width <= 4 || full.Height <= 4)
            {
                return;
            }
            int pad = Draw.Scale(this, 14);
            int radius = Draw.Scale(this, 9);
            Draw.FillRound(g, Theme.Surface, full, radius);
            Draw.StrokeRound(g, Theme.Border, full, radius, 1f);

            int iconSide = Draw.Scale(this, 21);
            var iconRect = new Rectangle(pad, pad, iconSide, iconSide);
            Icon? folder = FolderIcon;
            if (folder != null)
            {
                g.DrawIcon(folder, iconRect);
            }

            Rectangle removeRect = RemoveRect();
            if (removeHover)
            {
                Color pill = removePressed ? Theme.Pressed : Theme.Hover;
                Draw.FillRound(g, pill, removeRect, removeRect.Width / 2);
            }
            Rectangle crossRect = Rectangle.Inflate(removeRect, -Draw.Scale(this, 6), -Draw.Scale(this, 6));
            Draw.Cross(g, crossRect, removeHover ? Theme.Text : Theme.TextMuted, 1.4f);

            // The header row runs from just right of the icon to just left of the cross. The file
            // count is right-aligned across that whole span, and the title and status fill
            // whatever is left on the left.
            int titleLeft = iconRect.Right + Draw.Scale(this, 10);
            int right = removeRect.Left - Draw.Scale(this, 6);
            string countText = fileCount + " 个文件";
            var countRect = new Rectangle(titleLeft, pad, Math.Max(0, right - titleLeft), Draw.Scale(this, 20));
            TextRenderer.DrawText(g, countText, Theme.FontSmall, countRect, Theme.TextMuted,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

            string statusText = "";
            Color statusColor = Theme.Accent;
            // Status priority: indexing progress, then an index error in the danger colour, then
            // upload progress. If none applies, the status stays empty and takes no width.
            if (indexing)
            {
                if (indexTotalBytes > 0 || indexTotal > 0)
                {
                    // The byte ratio is used when known, otherwise the file ratio. For example,
                    // 250 of 1000 bytes gives 25. The result is clamped to 0–100.
                    long pct = indexTotalBytes > 0 ? (indexDoneBytes * 100 / indexTotalBytes) : (indexDone * 100L / indexTotal);
                    if (pct < 0) pct = 0;
                    if (pct > 100) pct = 100;
                    statusText = "正在索引 " + pct + "%";
                }
                else
                {
                    statusText = "正在索引";
                }
            }
            else if (!string.IsNullOrEmpty(indexError))
            {
                statusText = "索引失败";
                statusColor = Theme.Danger;
            }
            else if (activeTotal > 0)
            {
                int pct = (int)(activeDone * 100 / activeTotal);
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                // Once all bytes are received (pct 100) and files are still being saved, the card
                // shows the saving count instead of a stuck "100%". Example: 500 of 1000 bytes
                // with 3 active gives the upload text with 50%.
                if (pct >= 100 && savingCount > 0)
                {
                    statusText = "正在保存 " + savingCount + " 个文件";
                }
                else
                {
                    statusText = "上传 " + activeCount + " 个文件 · " + pct + "%";
                }
            }

            int countWidth = TextRenderer.MeasureText(countText, Theme.FontSmall).Width;
            // The title's budget is the header span minus the measured count text and a 10-unit
            // gap, floored at 0 so narrow cards get empty rectangles rather than negative ones.
            int availableForTitle = Math.Max(0, right - titleLeft - countWidth - Draw.Scale(this, 10));
            int statusGap = Draw.Scale(this, 8);
            int statusWidth = statusText.Length > 0 ? TextRenderer.MeasureText(statusText, Theme.FontSmall).Width : 0;
            int titleAvailable = availableForTitle;
            if (statusWidth > 0)
            {
                // When a status is shown, its measured width plus the gap is also taken from the
                // title. This leaves the status its full width and lets the title be ellipsised
                // first.
                titleAvailable = Math.Max(0, availableForTitle - statusWidth - statusGap);
            }
            int titleNeeded = directoryName.Length > 0 ? TextRenderer.MeasureText(directoryName, Theme.FontTitle).Width : 0;
            // The title takes only the width it needs, so the status can start right after a short
            // name instead of at a fixed column.
            int titleTakes = Math.Min(titleNeeded, titleAvailable);
            var titleRect = new Rectangle(titleLeft, pad, titleTakes, Draw.Scale(this, 20));
            TextRenderer.DrawText(g, directoryName, Theme.FontTitle, titleRect, Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (statusWidth > 0)
            {
                int statusLeft = titleLeft + titleTakes + statusGap;
                var statusRect = new Rectangle(statusLeft, pad, Math.Max(0, right - statusLeft), Draw.Scale(this, 20));
                TextRenderer.DrawText(g, statusText, Theme.FontSmall, statusRect, statusColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }

            // The path sits on a second line below the header and may run under the cross column
            // up to the right padding. PathEllipsis shortens the middle of the path so its ends
            // stay visible.
            var pathRect = new Rectangle(titleLeft, pad + Draw.Scale(this, 22),
                Math.Max(0, Width - pad - titleLeft), Draw.Scale(this, 18));
            TextRenderer.DrawText(g, directoryPath, Theme.FontSmall, pathRect, Theme.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis);
        }

        private static Icon? FolderIcon
        {
            get
            {
                // `??=` retries the native lookup on every paint while it keeps returning null,
                // and stops once an icon is cached.
                folderIcon ??= Native.GetFolderIcon();
                return folderIcon;
            }
        }
    }
}
