using System;
using System.IO;

namespace _dormeNo
{
    /// <summary>
    /// The program's own folder under the user's application data, with its settings, the
    /// directory indexes, the upload sessions and temporary files.
    /// </summary>
    internal static class AppPaths
    {
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dormeNo");
        public static readonly string ConfigFile = Path.Combine(Root, "config.json");
        public static readonly string IndexDir = Path.Combine(Root, "index");
        public static readonly string UploadsDir = Path.Combine(Root, "uploads");
        public static readonly string TmpDir = Path.Combine(Root, "tmp");

        public static void Ensure()
        {
            Directory.CreateDirectory(IndexDir);
            Directory.CreateDirectory(UploadsDir);
            Directory.CreateDirectory(TmpDir);
        }
    }
}
