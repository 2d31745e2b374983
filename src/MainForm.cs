/*
 * Main window of a desktop program that runs an embedded web server, shows its address, lists
 * catalogued directories as cards with indexing and upload progress, and lives on in the system
 * tray. The constructor builds the catalog, upload manager, auth and server, then starts the
 * server before creating the buttons, so the address-related buttons take their Enabled state from
 * the start result. A 400 ms timer polls the catalog snapshot and upload progress; it rebuilds the
 * card set when the directory ids change and pushes fresh numbers into every card and into the
 * overall percent. OnLayout computes the header rectangles that OnPaint and the mouse handlers
 * share. Closing with the window's close button only hides to the tray; a real exit goes through
 * ExitApplication, and OnFormClosing then asks about active uploads before tearing down timers,
 * server and tray icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace _dormeNo
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Drawn as the page heading in OnPaint and also measured in OnLayout, so the overall
        /// percent can sit just to its right.
        /// </summary>
        private const string InAppTitle = "被控端程序";
        private readonly FileCatalog catalog;
        private readonly UploadManager uploads;
        private readonly WebAuth auth;
        private readonly WebServer server;
        /// <summary>
        /// Keyed by directory id, ignoring case. The key set is compared with each catalog snapshot
        /// to decide whether the cards must be rebuilt.
        /// </summary>
        private readonly Dictionary<string, DirectoryCard> cards = new Dictionary<string, DirectoryCard>(StringComparer.OrdinalIgnoreCase);
        private readonly FluentButton addButton, settingsButton, manualButton, copyButton, refreshButton, qrButton;
        private readonly CardListPanel listPanel;
        private readonly ToastBar toast;
        /// <summary>
        /// timer drives OnTick polling. The other three are one-shot timers: each stops itself on
        /// its first tick.
        /// </summary>
        private readonly Timer timer, toastTimer, copyFlashTimer, refreshFlashTimer;
        private readonly NotifyIcon tray;
        private readonly Icon trayIcon;
        /// <summary>
        /// Computed in OnLayout and read by OnPaint and by mouse hit testing; they stay empty until
        /// the first layout pass.
        /// </summary>
        private Rectangle percentRect, addressLabelRect, addressRect;
        private string addressText = "";
        private bool serverOk, addressHover;
        /// <summary>
        /// Recomputed from zero on every tick. The percent is drawn only while totalSize is above
        /// zero.
        /// </summary>
        private long totalDone, totalSize;
        /// <summary>
        /// closingConfirmed skips the active-upload prompt, exiting tells a real exit apart from
        /// the close button (which hides to tray), and centered limits OnShown to a single
        /// centering.
        /// </summary>
        private bool closingConfirmed, exiting, centered;
        /// <summary>
        /// Read and cleared by SetVisibleCore on the first visibility request.
        /// </summary>
        private bool startHidden;

        public MainForm(bool restarted)
        {
            startHidden = restarted;
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            // The version is shown as three parts (major.minor.build), with a suffix chosen by
            // whether the process is elevated. The tray tooltip copies this text.
            Text = "801课件上传工具 v" + v.ToString(3) + (Native.IsElevated ? "（管理员）" : "（普通）");

            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.FontBody;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            // The form paints its whole header itself in OnPaint; double buffering avoids flicker
            // when the percent area is invalidated every tick.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            catalog = new FileCatalog();
            uploads = new UploadManager(catalog);
            auth = new WebAuth();
            server = new WebServer(catalog, uploads, auth);
            // Sets closingConfirmed first, so OnFormClosing does not ask about active uploads.
            // BeginInvoke moves the exit onto the UI thread. If it throws (for example when no
            // handle exists), the exit is called directly, and Environment.Exit is the last
            // resort.
            server.ShutdownRequested = delegate
            {
                closingConfirmed = true;
                try { BeginInvoke(new Action(delegate { ExitApplication(); })); }
                catch { try { ExitApplication(); } catch { Environment.Exit(0); } }
            };

            // Must run before the buttons below are created, because manual, copy, refresh and QR
            // read serverOk once for their Enabled state.
            StartServer();

            addButton = new FluentButton(); addButton.Text = "添加目录";
            addButton.Style = FluentButton.Variant.Primary;
            addButton.Click += delegate { AddDirectory(); };
            Controls.Add(addButton);

            settingsButton = new FluentButton(); settingsButton.Text = "设置";
            settingsButton.Style = FluentButton.Variant.Secondary;
            settingsButton.Click += delegate { OpenSettings(); };
            Controls.Add(settingsButton);

            manualButton = new FluentButton(); manualButton.Text = "说明书";
            manualButton.Style = FluentButton.Variant.Secondary;
            manualButton.Enabled = serverOk;
            manualButton.Click += delegate { OpenManual(); };
            Controls.Add(manualButton);

            copyButton = new FluentButton();
            copyButton.Icon = FluentButton.Glyph.Copy;
            copyButton.Style = FluentButton.Variant.Secondary;
            copyButton.Enabled = serverOk;
            copyButton.Click += delegate { CopyAddress(); };
            Controls.Add(copyButton);
            copyFlashTimer = new Timer();
            copyFlashTimer.Interval = 1200;
            // Reverts the copy button from the check glyph and Primary style back to its normal
            // look 1200 ms after a successful copy.
            copyFlashTimer.Tick += delegate
            {
                copyFlashTimer.Stop();
                copyButton.Icon = FluentButton.Glyph.Copy;
                copyButton.Style = FluentButton.Variant.Secondary;
            };

            refreshButton = new FluentButton();
            refreshButton.Icon = FluentButton.Glyph.Refresh;
            refreshButton.Style = FluentButton.Variant.Secondary;
            refreshButton.Enabled = serverOk;
            refreshButton.Click += delegate { RefreshAddress(); };
            Controls.Add(refreshButton);
            refreshFlashTimer = new Timer();
            refreshFlashTimer.Interval = 1200;
            // Same revert as the copy flash, for the refresh button.
            refreshFlashTimer.Tick += delegate
            {
                refreshFlashTimer.Stop();
                refreshButton.Icon = FluentButton.Glyph.Refresh;
                refreshButton.Style = FluentButton.Variant.Secondary;
            };

            qrButton = new FluentButton();
            qrButton.Icon = FluentButton.Glyph.Qr;
            qrButton.Style = FluentButton.Variant.Secondary;
            qrButton.Enabled = serverOk;
            qrButton.Click += delegate { ShowQrCode(); };
            Controls.Add(qrButton);

            listPanel = new CardListPanel();
            // Both Resize and Layout trigger LayoutCards, so card widths follow the panel width
            // and the appearance or removal of its vertical scrollbar.
            listPanel.Resize += delegate { LayoutCards(); };
            listPanel.Layout += delegate { LayoutCards(); };
            Controls.Add(listPanel);

            toast = new ToastBar();
            Controls.Add(toast);
            toastTimer = new Timer();
            toastTimer.Interval = 1600;
            // Hides the toast 1600 ms after the last ShowToast call, since ShowToast restarts this
            // timer.
            toastTimer.Tick += delegate { toastTimer.Stop(); toast.Visible = false; };

            timer = new Timer();
            // Polls the catalog and upload progress every 400 ms; each tick does one snapshot and
            // one progress query.
            timer.Interval = 400;
            timer.Tick += OnTick;
            timer.Start();

            // One icon object is shared by the form and the tray. OnFormClosing disposes it unless
            // it is the shared system application icon.
            trayIcon = Native.LoadAppIcon();
            Icon = trayIcon;
            tray = new NotifyIcon();
            tray.Icon = trayIcon;
            tray.Text = Text;
            tray.Visible = true;
            // Double-click and the open item restore the window from the tray. The exit item goes
            // through ExitApplication so that OnFormClosing does not just hide again.
            tray.DoubleClick += delegate { ShowMainWindow(); };
            ContextMenu menu = new ContextMenu();
            MenuItem openItem = new MenuItem("打开主界面");
            openItem.Click += delegate { ShowMainWindow(); };
            MenuItem exitItem = new MenuItem("退出程序");
            exitItem.Click += delegate { ExitApplication(); };
            menu.MenuItems.Add(openItem);
            // A MenuItem whose text is "-" renders as a separator line in a WinForms ContextMenu.
            menu.MenuItems.Add(new MenuItem("-"));
            menu.MenuItems.Add(exitItem);
            tray.ContextMenu = menu;
        }

        /// <summary>
        /// Sizes the toast to the measured text plus 36 scaled pixels, 34 pixels tall, centered
        /// horizontally, with its bottom 28 pixels above the client bottom. Example at scale 1 with
        /// text 100 wide and client 960x640: w=136, left=412, top=578. Restarting the timer gives
        /// each message the full 1600 ms.
        /// </summary>
        private void ShowToast(string text)
        {
            Size measured = TextRenderer.MeasureText(text, Theme.FontBody);
            int h = Draw.Scale(this, 34);
            int w = measured.Width + Draw.Scale(this, 36);
            toast.SetMessage(text);
            toast.Bounds = new Rectangle((ClientSize.Width - w) / 2, ClientSize.Height - Draw.Scale(this, 28) - h, w, h);
            toast.Visible = true;
            toast.BringToFront();
            toastTimer.Stop();
            toastTimer.Start();
        }

        /// <summary>
        /// Restores the window when it is hidden in the tray or minimized, then forces it to the
        /// foreground.
        /// </summary>
        private void ShowMainWindow()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Native.BringToForeground(Handle);
        }

        /// <summary>
        /// exiting must be set before Close, or OnFormClosing treats a user-reason close as a hide.
        /// OnFormClosing clears it again if the user declines to exit.
        /// </summary>
        private void ExitApplication()
        {
            exiting = true;
            Close();
        }

        /// <summary>
        /// Reads the port from config. On success the address is the LAN address or a localhost
        /// URL, depending on server.LanMode. On failure serverOk is false and the address text
        /// carries the server's last error, which OnPaint shows in the danger color.
        /// </summary>
        private void StartServer()
        {
            int port = ConfigStore.Instance.Read<int>(delegate(AppConfig c) { return c.Port; });
            if (server.Start(port))
            {
                serverOk = true;
                addressText = server.LanMode ? LanSetup.GetLanAddress(port) : "http://localhost:" + port + "/";
            }
            else
            {
                serverOk = false;
                addressText = "服务未启动 · " + server.LastError;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fixed pixel sizes apply because AutoScaleMode is None.
            ClientSize = new Size(960, 640);
            MinimumSize = new Size(800, 540);
            Native.ApplyWindowChrome(Handle, Theme.IsDark);
            Native.ApplyDarkScrollbars(listPanel.Handle);
            // Populates the cards before the first show, so the empty-state text or the list is
            // correct on first paint.
            RebuildCards();
            Native.CenterOnScreen(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Centers once more on the first show, after the size and chrome set in OnLoad have
            // taken effect.
            if (centered) return;
            centered = true;
            Native.CenterOnScreen(this);
        }

        /// <summary>
        /// Only the first request to show is swallowed when the form was built with restarted true,
        /// so that instance comes up in the tray. The flag is cleared on that first call either
        /// way, so later Show calls behave normally. The handle is still created then, so that
        /// Close runs OnFormClosing and ends the message loop, and BeginInvoke works, before the
        /// window is ever shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (startHidden)
            {
                startHidden = false;
                if (value) { base.SetVisibleCore(false); if (!IsHandleCreated) CreateHandle(); return; }
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Width is the text width plus 32 scaled pixels, never below minWidth. Example: the add
        /// button with text 40 wide gives 72, which is raised to its minimum of 90.
        /// </summary>
        private static int MeasureButton(FluentButton button, int minWidth)
        {
            int textWidth = TextRenderer.MeasureText(button.Text, button.Font).Width;
            int width = textWidth + Draw.Scale(button, 32);
            return width < minWidth ? minWidth : width;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // OnLayout can run from base-class construction or Controls.Add before every field is
            // assigned, so layout is skipped until all controls exist.
            if (addButton == null || settingsButton == null || manualButton == null || copyButton == null || refreshButton == null || qrButton == null || listPanel == null) return;
            int margin = Draw.Scale(this, 20);
            int gap = Draw.Scale(this, 12);
            int buttonH = Draw.Scale(this, 32);
            int settingsW = MeasureButton(settingsButton, Draw.Scale(this, 68));
            int addW = MeasureButton(addButton, Draw.Scale(this, 90));
            int manualW = MeasureButton(manualButton, Draw.Scale(this, 68));
            // The top row is right-aligned: settings sits at the right margin, then add and manual
            // to its left, with 6 scaled pixels between them.
            settingsButton.Bounds = new Rectangle(ClientSize.Width - margin - settingsW, gap, settingsW, buttonH);
            addButton.Bounds = new Rectangle(settingsButton.Left - Draw.Scale(this, 6) - addW, gap, addW, buttonH);
            manualButton.Bounds = new Rectangle(addButton.Left - Draw.Scale(this, 6) - manualW, gap, manualW, buttonH);
            int buttonSize = Draw.Scale(this, 24);
            int buttonGap = Draw.Scale(this, 6);
            int labelW = TextRenderer.MeasureText("上传地址：", Theme.FontSmall, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
            int labelGap = Draw.Scale(this, 2);
            int urlW = TextRenderer.MeasureText(addressText, Theme.FontSmall).Width + Draw.Scale(this, 4);
            // The space left for the URL after the label, its gap, and three 24-pixel icon buttons
            // each with a 6-pixel gap. Example at width 960, scale 1, label 70: 960-40-72-18-70-2
            // = 758. On a very narrow window the result clamps to 0.
            int maxUrl = ClientSize.Width - margin * 2 - buttonSize * 3 - buttonGap * 3 - labelW - labelGap;
            if (urlW > maxUrl) urlW = maxUrl;
            if (urlW < 0) urlW = 0;
            addressLabelRect = new Rectangle(margin, Draw.Scale(this, 42), labelW, Draw.Scale(this, 22));
            addressRect = new Rectangle(addressLabelRect.Right + labelGap, Draw.Scale(this, 42), urlW, Draw.Scale(this, 22));
            // The icon buttons follow the URL's real width, so they move whenever addressText
            // changes length.
            copyButton.Bounds = new Rectangle(addressRect.Right + buttonGap, Draw.Scale(this, 41), buttonSize, buttonSize);
            refreshButton.Bounds = new Rectangle(copyButton.Right + buttonGap, Draw.Scale(this, 41), buttonSize, buttonSize);
            qrButton.Bounds = new Rectangle(refreshButton.Right + buttonGap, Draw.Scale(this, 41), buttonSize, buttonSize);
            Size titleSize = TextRenderer.MeasureText(InAppTitle, Theme.FontPageTitle);
            // Starts 10 scaled pixels after the measured page title, so a longer title pushes the
            // percent to the right.
            percentRect = new Rectangle(margin + titleSize.Width + Draw.Scale(this, 10), Draw.Scale(this, 10), Draw.Scale(this, 160), Draw.Scale(this, 30));
            int listTop = Draw.Scale(this, 106);
            int listBottom = ClientSize.Height - Draw.Scale(this, 20);
            // The list fills the area below the header (top at 106) down to a 20-pixel bottom
            // margin, never with negative size.
            listPanel.Bounds = new Rectangle(margin, listTop, Math.Max(0, ClientSize.Width - margin * 2), Math.Max(0, listBottom - listTop));
            // Keeps a visible toast centered and anchored to the bottom while the window is
            // resized.
            if (toast != null && toast.Visible)
            {
                toast.Left = (ClientSize.Width - toast.Width) / 2;
                toast.Top = ClientSize.Height - Draw.Scale(this, 28) - toast.Height;
            }
            LayoutCards();
        }

        /// <summary>
        /// Card width is the panel's client width minus 2, minus the scrollbar width when it is
        /// showing, with a floor of 320; every card is 72 tall. Sizes are assigned only when they
        /// differ, so an unchanged layout does not resize every card.
        /// </summary>
        private void LayoutCards()
        {
            if (listPanel == null) return;
            int width = listPanel.ClientSize.Width - Draw.Scale(this, 2);
            if (listPanel.VerticalScroll.Visible)
                width -= SystemInformation.VerticalScrollBarWidth;
            int minWidth = Draw.Scale(this, 320);
            if (width < minWidth) width = minWidth;
            int cardHeight = Draw.Scale(this, 72);
            foreach (DirectoryCard card in cards.Values)
            {
                if (card.Width != width || card.Height != cardHeight)
                {
                    card.Width = width;
                    card.Height = cardHeight;
                }
            }
        }

        /// <summary>
        /// Hover over the address only counts while the server is running. The cursor and the
        /// repaint change only when the hover state flips, not on every mouse move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool hand = serverOk && addressRect.Contains(e.Location);
            if (hand == addressHover) return;
            addressHover = hand;
            Cursor = hand ? Cursors.Hand : Cursors.Default;
            Invalidate(addressRect);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (!addressHover) return;
            addressHover = false;
            Cursor = Cursors.Default;
            Invalidate(addressRect);
        }

        /// <summary>
        /// A left-button release over the address opens it in the default handler; other buttons
        /// are ignored.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (serverOk && addressRect.Contains(e.Location)) OpenAddress();
        }

        private void OpenManual()
        {
            if (!serverOk) { ShowToast("服务未启动"); return; }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = addressText.TrimEnd('/') + "/manual.html", UseShellExecute = true });
            }
            catch { ShowToast("无法打开说明书"); }
        }

        private void OpenAddress()
        {
            // Failures to launch the address are ignored without feedback.
            try { Process.Start(new ProcessStartInfo { FileName = addressText, UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// If setting the clipboard fails, it returns without the flash. On success the button
        /// shows a check in Primary style until copyFlashTimer reverts it.
        /// </summary>
        private void CopyAddress()
        {
            if (!serverOk) return;
            try { Clipboard.SetText(addressText); }
            catch { return; }
            copyButton.Icon = FluentButton.Glyph.Check;
            copyButton.Style = FluentButton.Variant.Primary;
            copyFlashTimer.Stop();
            copyFlashTimer.Start();
        }

        private void RefreshAddress()
        {
            if (!serverOk) return;
            // Takes the port from the running server rather than from config, and asks again for
            // the LAN address, so a changed network address is picked up.
            int port = server.Port;
            addressText = server.LanMode ? LanSetup.GetLanAddress(port) : "http://localhost:" + port + "/";
            // Needed because addressRect and the icon-button positions depend on the width of the
            // new text.
            PerformLayout();
            Invalidate();
            refreshButton.Icon = FluentButton.Glyph.Check;
            refreshButton.Style = FluentButton.Variant.Primary;
            refreshFlashTimer.Stop();
            refreshFlashTimer.Start();
        }

        /// <summary>
        /// Encodes the address currently shown, so the QR code matches the text on screen.
        /// </summary>
        private void ShowQrCode()
        {
            if (!serverOk) return;
            QrDialog.Show(this, QrCode.Encode(addressText));
        }

        /// <summary>
        /// Paints the header by hand: title, overall percent, address label and URL, a divider at
        /// 72, and the section heading at 80. When there are no cards, an empty-state block is
        /// drawn over the list area; RebuildCards hides the panel in that case, so the text is
        /// visible.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush background = new SolidBrush(Theme.Window))
                g.FillRectangle(background, ClientRectangle);
            int margin = Draw.Scale(this, 20);
            TextRenderer.DrawText(g, InAppTitle, Theme.FontPageTitle, new Rectangle(margin, Draw.Scale(this, 10), ClientSize.Width - margin * 2, Draw.Scale(this, 30)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (totalSize > 0)
            {
                // Integer percent from long byte counts, clamped to 0..100. Example: 150 of 600
                // bytes done gives 25.
                int percent = (int)(totalDone * 100 / totalSize);
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;
                TextRenderer.DrawText(g, percent + "%", Theme.FontTitle, percentRect, Theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            TextRenderer.DrawText(g, "上传地址：", Theme.FontSmall, addressLabelRect, Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // Danger color when the server failed, accent while hovered, muted otherwise.
            // EndEllipsis is used because the URL width may have been capped in OnLayout.
            TextRenderer.DrawText(g, addressText, Theme.FontSmall, addressRect, serverOk ? (addressHover ? Theme.Accent : Theme.TextMuted) : Theme.Danger, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            using (Pen divider = new Pen(Theme.Divider, 1))
                g.DrawLine(divider, margin, Draw.Scale(this, 72), ClientSize.Width - margin, Draw.Scale(this, 72));
            TextRenderer.DrawText(g, "目录", Theme.FontTitle, new Rectangle(margin, Draw.Scale(this, 80), Draw.Scale(this, 200), Draw.Scale(this, 22)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (cards.Count == 0)
            {
                // Text width is the panel width minus 56, clamped between 320 and 780 scaled
                // pixels. Example: a panel 920 wide gives 864, capped to 780.
                int maxW = Math.Min(Math.Max(listPanel.Width - Draw.Scale(this, 56), Draw.Scale(this, 320)), Draw.Scale(this, 780));
                string bodyText = "此软件是放在 讲课电脑 / 被控电脑 进行打开的，在另一台设备 使用网页来上传文件和控制本设备。";
                string helpText = "如果不会使用，请查看说明书。";
                Size bodySize = TextRenderer.MeasureText(g, bodyText, Theme.FontEmptyText, new Size(maxW, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                Size helpSize = TextRenderer.MeasureText(g, helpText, Theme.FontEmptyText, new Size(maxW, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                int titleH = Draw.Scale(this, 40);
                int betweenTitleAndBody = Draw.Scale(this, 18);
                int betweenLines = Draw.Scale(this, 10);
                int blockH = titleH + betweenTitleAndBody + bodySize.Height + betweenLines + helpSize.Height;
                // Centers the whole title, body and help block vertically within the list panel's
                // bounds.
                int startY = listPanel.Top + (listPanel.Height - blockH) / 2;
                Rectangle titleBounds = new Rectangle(listPanel.Left, startY, listPanel.Width, titleH);
                Rectangle bodyBounds = new Rectangle(listPanel.Left + (listPanel.Width - maxW) / 2, startY + titleH + betweenTitleAndBody, maxW, bodySize.Height);
                Rectangle helpBounds = new Rectangle(bodyBounds.Left, bodyBounds.Bottom + betweenLines, maxW, helpSize.Height);
                TextRenderer.DrawText(g, "尚未添加目录", Theme.FontEmptyTitle, titleBounds, Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, bodyText, Theme.FontEmptyText, bodyBounds, Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, helpText, Theme.FontEmptyText, helpBounds, Theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
            }
        }

        /// <summary>
        /// Rebuilds the cards first when the directory ids changed, then indexes upload progress by
        /// directory id while summing the overall totals. Each card then gets its catalog data plus
        /// its upload row, or zeros when that directory has no upload row. Only the percent area is
        /// repainted; the cards repaint themselves through SetData.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            List<FileCatalog.DirView> snapshot = catalog.GetSnapshot();
            if (NeedsRebuild(snapshot)) RebuildCards();
            List<UploadManager.DirProgress> progress = uploads.GetDirProgress();
            Dictionary<string, UploadManager.DirProgress> progressById = new Dictionary<string, UploadManager.DirProgress>(StringComparer.OrdinalIgnoreCase);
            totalDone = 0; totalSize = 0;
            for (int i = 0; i < progress.Count; i++)
            {
                UploadManager.DirProgress row = progress[i];
                progressById[row.DirId] = row;
                totalDone += row.DoneBytes;
                totalSize += row.TotalBytes;
            }
            for (int i = 0; i < snapshot.Count; i++)
            {
                FileCatalog.DirView dir = snapshot[i];
                DirectoryCard card;
                // Ids without a card are skipped rather than creating cards here; creating cards
                // is left to RebuildCards.
                if (!cards.TryGetValue(dir.Id, out card)) continue;
                UploadManager.DirProgress row;
                if (!progressById.TryGetValue(dir.Id, out row))
                    card.SetData(dir.Id, dir.Name, dir.Path, dir.Count, dir.Indexing, dir.IndexDone, dir.IndexTotal, dir.Error, dir.IndexBytes, dir.IndexTotalBytes, 0, 0, 0, 0);
                else
                    card.SetData(dir.Id, dir.Name, dir.Path, dir.Count, dir.Indexing, dir.IndexDone, dir.IndexTotal, dir.Error, dir.IndexBytes, dir.IndexTotalBytes, row.Active, row.Saving, row.DoneBytes, row.TotalBytes);
            }
            Invalidate(percentRect);
        }

        /// <summary>
        /// Only the set of ids is compared (count, then membership), so a change in order alone
        /// does not trigger a rebuild.
        /// </summary>
        private bool NeedsRebuild(List<FileCatalog.DirView> dirs)
        {
            if (dirs.Count != cards.Count) return true;
            for (int i = 0; i < dirs.Count; i++)
                if (!cards.ContainsKey(dirs[i].Id)) return true;
            return false;
        }

        /// <summary>
        /// Disposes cards whose id has left the snapshot and creates cards, with their event
        /// handlers, for new ids. Child indexes are set to match the snapshot order. The panel is
        /// hidden when the catalog is empty, and OnTick ends the rebuild so new cards show data at
        /// once rather than after the next 400 ms tick.
        /// </summary>
        private void RebuildCards()
        {
            List<FileCatalog.DirView> snapshot = catalog.GetSnapshot();
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < snapshot.Count; i++) keep.Add(snapshot[i].Id);
            List<string> remove = new List<string>();
            foreach (string id in cards.Keys)
                if (!keep.Contains(id)) remove.Add(id);
            for (int i = 0; i < remove.Count; i++)
            {
                DirectoryCard card = cards[remove[i]];
                cards.Remove(remove[i]);
                // The card is detached from the panel before disposal, and its dictionary entry
                // goes first, so the later loops never see a disposed card.
                listPanel.Controls.Remove(card);
                card.Dispose();
            }
            // Suspends layout so adding and reordering many cards causes one layout pass at
            // ResumeLayout.
            listPanel.SuspendLayout();
            for (int i = 0; i < snapshot.Count; i++)
            {
                FileCatalog.DirView dir = snapshot[i];
                DirectoryCard card;
                if (!cards.TryGetValue(dir.Id, out card))
                {
                    card = new DirectoryCard();
                    card.OpenClicked += CardOpenClicked;
                    card.CopyPathClicked += CardCopyPathClicked;
                    card.ReindexClicked += CardReindexClicked;
                    card.RemoveClicked += CardRemoveClicked;
                    cards[dir.Id] = card;
                    listPanel.Controls.Add(card);
                }
                card.Margin = new Padding(0, 0, 0, Draw.Scale(this, 8));
                listPanel.Controls.SetChildIndex(card, i);
            }
            listPanel.Visible = snapshot.Count > 0;
            listPanel.ResumeLayout();
            LayoutCards();
            OnTick(null, EventArgs.Empty);
        }

        /// <summary>
        /// The four card handlers recover the card from sender and return quietly if it is not a
        /// DirectoryCard.
        /// </summary>
        private void CardOpenClicked(object sender, EventArgs e)
        {
            DirectoryCard card = sender as DirectoryCard;
            if (card == null) return;
            // Checks that the directory exists first, so a missing directory shows a message
            // instead of a silently failing shell launch.
            if (!Directory.Exists(card.DirectoryPath)) { MessageDialog.Show(this, "打开目录", "目录不存在"); return; }
            try { Process.Start(new ProcessStartInfo { FileName = card.DirectoryPath, UseShellExecute = true }); }
            catch { }
        }

        private void CardCopyPathClicked(object sender, EventArgs e)
        {
            DirectoryCard card = sender as DirectoryCard;
            if (card == null) return;
            try
            {
                Clipboard.SetText(card.DirectoryPath);
                ShowToast("已复制路径");
            }
            catch
            {
                ShowToast("复制失败");
            }
        }

        private void CardReindexClicked(object sender, EventArgs e)
        {
            DirectoryCard card = sender as DirectoryCard;
            if (card == null) return;
            // Only starts reindexing; progress appears through the card data on later ticks.
            catalog.Reindex(card.DirectoryId);
            ShowToast("已开始重新索引");
        }

        private void CardRemoveClicked(object sender, EventArgs e)
        {
            DirectoryCard card = sender as DirectoryCard;
            if (card == null) return;
            // Asks for confirmation with the directory path shown. The catalog removal is followed
            // by an immediate rebuild rather than waiting for the next tick.
            if (!MessageDialog.Confirm(this, "移除目录", card.DirectoryPath, "移除", true)) return;
            catalog.RemoveDirectory(card.DirectoryId, false);
            RebuildCards();
            ShowToast("已移除目录");
        }

        private void AddDirectory()
        {
            using (FolderBrowserDialog picker = new FolderBrowserDialog())
            {
                picker.Description = "添加目录";
                picker.ShowNewFolderButton = false;
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                string error, id;
                // The catalog validates the chosen folder and supplies the error text shown when
                // it refuses it.
                if (!catalog.AddDirectory(picker.SelectedPath, out error, out id))
                {
                    MessageDialog.Show(this, "添加目录", error);
                    return;
                }
                RebuildCards();
                ShowToast("已添加目录");
            }
        }

        private void OpenSettings()
        {
            // The dialog gets the same catalog, auth and upload manager the server uses. The toast
            // appears only when the dialog returns OK.
            using (SettingsDialog dialog = new SettingsDialog(catalog, auth, uploads))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ShowToast("设置已保存");
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The close button hides the window to the tray unless an exit was requested. Other
            // close reasons, such as a system shutdown, continue to the checks below.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            // With uploads still running and no earlier confirmation, the user must confirm.
            // Declining cancels the close and clears exiting, so the next click on the close
            // button hides again.
            if (!closingConfirmed && uploads.HasActive)
            {
                if (!MessageDialog.Confirm(this, "退出", "仍有上传任务", "退出", true))
                {
                    e.Cancel = true;
                    exiting = false;
                    return;
                }
                closingConfirmed = true;
            }
            // Teardown order: all timers stop, so no tick polls a stopped server; then the server
            // stops; then the tray icon is hidden before disposal, so it leaves the notification
            // area.
            timer.Stop();
            toastTimer.Stop();
            copyFlashTimer.Stop();
            refreshFlashTimer.Stop();
            server.Stop();
            tray.Visible = false;
            tray.Dispose();
            // The shared system application icon must not be disposed; only an icon loaded for
            // this form is freed.
            if (trayIcon != null && !ReferenceEquals(trayIcon, SystemIcons.Application)) trayIcon.Dispose();
            base.OnFormClosing(e);
        }
    }
}
