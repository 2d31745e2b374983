using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace _dormeNo
{
    /// <summary>
    /// Win32 calls. Each one fails quietly where the Windows DLL is missing, so the window still
    /// opens without them.
    /// </summary>
    internal static class Native
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShFileInfo
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// The exe's own icon, or the shared SystemIcons.Application when it has none.
        /// </summary>
        public static Icon LoadAppIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) return icon;
            }
            catch { }
            return SystemIcons.Application;
        }

        public static void BringToForeground(IntPtr handle)
        {
            try { SetForegroundWindow(handle); }
            catch { }
        }

        /// <summary>
        /// Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE, which darkens the title bar.
        /// </summary>
        public static void ApplyWindowChrome(IntPtr handle, bool dark)
        {
            try
            {
                int value = dark ? 1 : 0;
                DwmSetWindowAttribute(handle, 20, ref value, sizeof(int));
            }
            catch { }
        }

        public static void ApplyDarkScrollbars(IntPtr handle)
        {
            if (!Theme.IsDark) return;
            try { SetWindowTheme(handle, "DarkMode_Explorer", null); }
            catch { }
        }

        public static void CenterOnScreen(Form form)
        {
            Rectangle area = Screen.FromControl(form).WorkingArea;
            form.Location = new Point(area.Left + Math.Max(0, (area.Width - form.Width) / 2), area.Top + Math.Max(0, (area.Height - form.Height) / 2));
        }

        /// <summary>
        /// The shell's small folder icon, or null when the shell can't give one. 0x10 is
        /// FILE_ATTRIBUTE_DIRECTORY; the flags are SHGFI_ICON | SHGFI_SMALLICON |
        /// SHGFI_USEFILEATTRIBUTES.
        /// </summary>
        public static Icon GetFolderIcon()
        {
            try
            {
                ShFileInfo info = new ShFileInfo();
                IntPtr result = SHGetFileInfo("folder", 0x10, ref info, (uint)Marshal.SizeOf(info), 0x100 | 0x1 | 0x10);
                if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
                Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
                DestroyIcon(info.hIcon);
                return icon;
            }
            catch { return null; }
        }
    }
}
