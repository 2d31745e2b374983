using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace _dormeNo
{
    /// <summary>
    /// The settings, loaded once from config.json and written back after every Mutate. Every
    /// read and change goes through one lock.
    /// </summary>
    internal sealed class ConfigStore
    {
        public static readonly ConfigStore Instance = new ConfigStore();

        private readonly object gate = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly AppConfig config;

        internal ConfigStore()
        {
            config = Load();
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults, and missing lists are filled in.
        /// </summary>
        private AppConfig Load()
        {
            AppConfig loaded = null;
            try
            {
                if (File.Exists(AppPaths.ConfigFile)) loaded = json.Deserialize<AppConfig>(File.ReadAllText(AppPaths.ConfigFile, Encoding.UTF8));
            }
            catch { }
            if (loaded == null) loaded = new AppConfig();
            if (loaded.Whitelist == null) loaded.Whitelist = new List<string>();
            if (loaded.Directories == null) loaded.Directories = new List<DirectoryEntry>();
            return loaded;
        }

        public T Read<T>(Func<AppConfig, T> reader)
        {
            lock (gate) return reader(config);
        }

        public void Mutate(Action<AppConfig> change)
        {
            lock (gate)
            {
                change(config);
                Save();
            }
        }

        /// <summary>
        /// Written to a .tmp file first, so a failed write leaves the previous file in place.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Root);
                string tmp = AppPaths.ConfigFile + ".tmp";
                File.WriteAllText(tmp, json.Serialize(config), new UTF8Encoding(false));
                if (File.Exists(AppPaths.ConfigFile)) File.Delete(AppPaths.ConfigFile);
                File.Move(tmp, AppPaths.ConfigFile);
            }
            catch { }
        }
    }

    internal sealed class AppConfig
    {
        public int Port { get; set; }
        public string PasswordHash { get; set; }
        public string PasswordSalt { get; set; }
        /// <summary>
        /// Extensions without the dot, in lower case.
        /// </summary>
        public List<string> Whitelist { get; set; }
        public bool ShowHiddenFiles { get; set; }
        public List<DirectoryEntry> Directories { get; set; }
        public int MaxConcurrent { get; set; }

        public AppConfig()
        {
            Port = 8080;
            PasswordHash = "";
            PasswordSalt = "";
            Whitelist = new List<string> { "ppt", "pptx", "pps", "ppsx", "doc", "docx", "xls", "xlsx", "pdf", "txt", "wps", "et", "dps", "jpg", "jpeg", "png", "gif", "bmp", "mp3", "wav", "mp4", "avi", "wmv", "mkv", "swf", "zip", "rar", "7z" };
            Directories = new List<DirectoryEntry>();
            MaxConcurrent = 3;
        }
    }

    internal sealed class DirectoryEntry
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    internal sealed class IndexEntry
    {
        public long Size { get; set; }
        /// <summary>
        /// Last write time in UTC ticks.
        /// </summary>
        public long Mtime { get; set; }
        public string Hash { get; set; }
    }

    internal sealed class DirectoryIndexFile
    {
        public Dictionary<string, IndexEntry> Files { get; set; }
    }

    internal sealed class DirProgressEntry
    {
        public string DirId { get; set; }
        public int Active { get; set; }
        public int Saving { get; set; }
        public long DoneBytes { get; set; }
        public long TotalBytes { get; set; }
    }
}
