using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace _dormeNo
{
    /// <summary>
    /// Edits the saved settings. The port applies at the next start; the whitelist, hidden files
    /// and concurrency apply at once; the password goes through WebAuth. ShowDialog returns OK
    /// only when the settings were saved.
    /// </summary>
    internal sealed class SettingsDialog : Form
    {
        private readonly FileCatalog catalog;
        private readonly WebAuth auth;
        private readonly UploadManager uploads;
        private readonly FluentTextBox portBox, whitelistBox, concurrentBox, passwordBox;
        private readonly CheckBox hiddenBox, clearPasswordBox;
        private readonly Label cacheLabel;
        private readonly FluentButton clearCacheButton, saveButton, cancelButton;

        public SettingsDialog(FileCatalog catalog, WebAuth auth, UploadManager uploads)
        {
            this.catalog = catalog;
            this.auth = auth;
            this.uploads = uploads;
            MessageDialog.Prepare(this, "设置");

            AppConfig snapshot = ConfigStore.Instance.Read(delegate(AppConfig c)
            {
                AppConfig copy = new AppConfig();
                copy.Port = c.Port;
                copy.Whitelist = new List<string>(c.Whitelist);
                copy.ShowHiddenFiles = c.ShowHiddenFiles;
                copy.MaxConcurrent = c.MaxConcurrent;
                return copy;
            });

            int margin = Draw.Scale(this, 20);
            int labelW = Draw.Scale(this, 120);
            int boxLeft = margin + labelW;
            int boxW = Draw.Scale(this, 300);
            int rowH = Draw.Scale(this, 32);
            int y = margin;

            AddLabel("端口", margin, y, labelW);
            portBox = AddBox(boxLeft, y, Draw.Scale(this, 100), rowH);
            portBox.Text = snapshot.Port.ToString();
            AddLabel("重启后生效", boxLeft + Draw.Scale(this, 110), y, Draw.Scale(this, 160)).ForeColor = Theme.TextMuted;
            y += rowH + Draw.Scale(this, 12);

            AddLabel("允许的文件类型", margin, y, labelW);
            whitelistBox = AddBox(boxLeft, y, boxW, Draw.Scale(this, 96));
            whitelistBox.Multiline = true;
            whitelistBox.Hint = "扩展名，用逗号、空格或换行分隔";
            whitelistBox.Text = string.Join(", ", snapshot.Whitelist.ToArray());
            y += Draw.Scale(this, 96) + Draw.Scale(this, 12);

            hiddenBox = AddCheck("显示隐藏文件", boxLeft, y, boxW);
            hiddenBox.Checked = snapshot.ShowHiddenFiles;
            y += rowH + Draw.Scale(this, 8);

            AddLabel("同时上传数", margin, y, labelW);
            concurrentBox = AddBox(boxLeft, y, Draw.Scale(this, 100), rowH);
            concurrentBox.Text = snapshot.MaxConcurrent.ToString();
            y += rowH + Draw.Scale(this, 12);

            AddLabel("网页密码", margin, y, labelW);
            passwordBox = AddBox(boxLeft, y, boxW, rowH);
            passwordBox.Password = true;
            passwordBox.Hint = auth.Required ? "已设置，留空则不修改" : "未设置，留空则不需要密码";
            y += rowH + Draw.Scale(this, 4);
            clearPasswordBox = AddCheck("清除密码", boxLeft, y, boxW);
            clearPasswordBox.Enabled = auth.Required;
            y += rowH + Draw.Scale(this, 8);

            AddLabel("上传缓存", margin, y, labelW);
            cacheLabel = AddLabel("", boxLeft, y, Draw.Scale(this, 150));
            ShowCacheSize();
            clearCacheButton = new FluentButton();
            clearCacheButton.Text = "清理缓存";
            clearCacheButton.Bounds = new Rectangle(boxLeft + Draw.Scale(this, 160), y, Draw.Scale(this, 90), rowH);
            clearCacheButton.Click += delegate { ClearCache(); };
            Controls.Add(clearCacheButton);
            y += rowH + Draw.Scale(this, 24);

            int buttonW = Draw.Scale(this, 84);
            int width = boxLeft + boxW + margin;
            saveButton = new FluentButton();
            saveButton.Text = "保存";
            saveButton.Style = FluentButton.Variant.Primary;
            saveButton.Bounds = new Rectangle(width - margin - buttonW, y, buttonW, rowH);
            saveButton.Click += delegate { Save(); };
            Controls.Add(saveButton);
            cancelButton = new FluentButton();
            cancelButton.Text = "取消";
            cancelButton.Bounds = new Rectangle(saveButton.Left - Draw.Scale(this, 8) - buttonW, y, buttonW, rowH);
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancelButton);
            ClientSize = new Size(width, y + rowH + margin);
        }

        private Label AddLabel(string text, int x, int y, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Bounds = new Rectangle(x, y, width, Draw.Scale(this, 32));
            Controls.Add(label);
            return label;
        }

        private CheckBox AddCheck(string text, int x, int y, int width)
        {
            CheckBox check = new CheckBox();
            check.Text = text;
            check.Bounds = new Rectangle(x, y, width, Draw.Scale(this, 32));
            Controls.Add(check);
            return check;
        }

        private FluentTextBox AddBox(int x, int y, int width, int height)
        {
            FluentTextBox box = new FluentTextBox();
            box.Bounds = new Rectangle(x, y, width, height);
            Controls.Add(box);
            return box;
        }

        private void ShowCacheSize()
        {
            cacheLabel.Text = FormatBytes(uploads.CacheBytes());
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1073741824.0).ToString("0.00") + " GB";
        }

        private void ClearCache()
        {
            long cleared;
            if (!uploads.ClearCache(out cleared))
            {
                MessageDialog.Show(this, "清理缓存", "有正在进行的上传，暂时不能清理缓存。");
                return;
            }
            ShowCacheSize();
            MessageDialog.Show(this, "清理缓存", "已清理 " + FormatBytes(cleared));
        }

        /// <summary>
        /// Extensions are split on commas, semicolons and white space, lower-cased and stripped of
        /// a leading dot; repeats are dropped.
        /// </summary>
        private static List<string> ParseWhitelist(string text)
        {
            List<string> list = new List<string>();
            string[] parts = (text ?? "").Split(new[] { ',', '，', ';', '；', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string ext = parts[i].Trim().TrimStart('.').ToLowerInvariant();
                if (ext.Length > 0 && !list.Contains(ext)) list.Add(ext);
            }
            return list;
        }

        private void Save()
        {
            int port;
            if (!int.TryParse(portBox.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                MessageDialog.Show(this, "设置", "端口必须是 1 到 65535 之间的数字。");
                return;
            }
            int maxConcurrent;
            if (!int.TryParse(concurrentBox.Text.Trim(), out maxConcurrent) || maxConcurrent < 1)
            {
                MessageDialog.Show(this, "设置", "同时上传数必须是大于 0 的数字。");
                return;
            }
            List<string> whitelist = ParseWhitelist(whitelistBox.Text);
            bool hidden = hiddenBox.Checked;
            bool whitelistChanged = false;
            ConfigStore.Instance.Mutate(delegate(AppConfig c)
            {
                whitelistChanged = string.Join(",", c.Whitelist.ToArray()) != string.Join(",", whitelist.ToArray());
                c.Port = port;
                c.Whitelist = whitelist;
                c.ShowHiddenFiles = hidden;
                c.MaxConcurrent = maxConcurrent;
            });
            // An unchanged whitelist skips the full reindex SetWhitelist starts.
            if (whitelistChanged) catalog.SetWhitelist(whitelist);
            catalog.SetShowHiddenFiles(hidden);
            if (clearPasswordBox.Checked) auth.SetPassword(null);
            else if (passwordBox.Text.Length > 0) auth.SetPassword(passwordBox.Text);
            DialogResult = DialogResult.OK;
        }
    }
}
