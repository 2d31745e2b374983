/*
 * Keeps, for each configured root folder, an in-memory map from relative file path to size,
 * last-write ticks and SHA-256 hash, and stores that map as one JSON file per root in the index
 * directory. The constructor loads the extension whitelist, the hidden-file setting and the saved
 * roots, then starts one background thread that takes root ids from a blocking queue and rescans
 * them. A rescan reuses a stored hash when size and mtime are unchanged. Uploads, renames and
 * deletes change the live map under that root's own Gate and rewrite its JSON at once; the rescan
 * merges those changes in when it finishes. The catalog-wide gate guards the root table, the
 * whitelist and the hidden flag, and each DirectoryState.Gate guards that root's Files and Tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace _dormeNo {
    /// <summary>
    /// Index engine for the configured directories. Each directory keeps its
    /// file index (relative path -> size, mtime, SHA-256) in memory and in its
    /// own JSON file. A single background thread indexes queued directories.
    /// </summary>
    internal sealed class FileCatalog {
        private readonly Thread indexThread;
        private readonly object gate = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Roots keyed by their generated id, case-insensitively; guarded by gate.
        /// </summary>
        private readonly Dictionary<string, DirectoryState> dirs = new Dictionary<string, DirectoryState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extensions are looked up without the leading dot, so entries saved with a dot never
        /// match; the set ignores case.
        /// </summary>
        private readonly HashSet<string> whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of roots waiting to be scanned. It is unbounded, may hold the same id more than
        /// once, and only IndexWorker takes from it.
        /// </summary>
        private readonly BlockingCollection<string> indexQueue = new BlockingCollection<string>();
        /// <summary>
        /// Read and written only under gate; it decides whether IsHiddenPath filters anything.
        /// </summary>
        private bool showHidden;

        /// <summary>
        /// The whitelist and hidden setting are loaded before LoadDirectories queues ids, so the
        /// first scans already filter with them. The worker starts last and then drains the ids
        /// queued on startup.
        /// </summary>
        public FileCatalog() {
            ReloadWhitelist();
            ReloadHiddenFiles();
            LoadDirectories();
            indexThread = new Thread(IndexWorker);
            indexThread.IsBackground = true;
            indexThread.Name = "IndexWorker";
            indexThread.Start();
        }

        /// <summary>
        /// Reads the list from config outside the lock, then replaces the set's contents under gate
        /// so readers never see a half-filled set.
        /// </summary>
        private void ReloadWhitelist() {
            List<string> saved = ConfigStore.Instance.Read(c => c.Whitelist);
            lock (gate) {
                whitelist.Clear();
                for (int i = 0; i < saved.Count; i++) whitelist.Add(saved[i]);
            }
        }

        /// <summary>
        /// A null list leaves the whitelist empty, which makes every file fail IsWhitelisted. Every
        /// root is queued again because the indexed file set depends on the extensions. Only the
        /// in-memory set changes here.
        /// </summary>
        public void SetWhitelist(List<string> list) {
            lock (gate) {
                whitelist.Clear();
                if (list != null) for (int i = 0; i < list.Count; i++) whitelist.Add(list[i]);
            }
            ReindexAll();
        }

        private void ReloadHiddenFiles() {
            bool v = ConfigStore.Instance.Read(c => c.ShowHiddenFiles);
            lock (gate) showHidden = v;
        }

        /// <summary>
        /// Nothing happens when the value is unchanged. Otherwise cached trees are dropped, because
        /// GetTree filters hidden folders, and every root is rescanned with the new filter. The id
        /// list is copied under gate so InvalidateTree, which takes gate itself, runs outside it.
        /// </summary>
        public void SetShowHiddenFiles(bool value) {
            bool changed;
            lock (gate) {
                changed = showHidden != value;
                showHidden = value;
            }
            if (!changed) return;
            List<string> ids = new List<string>();
            lock (gate) foreach (string id in dirs.Keys) ids.Add(id);
            for (int i = 0; i < ids.Count; i++) InvalidateTree(ids[i]);
            ReindexAll();
        }

        /// <summary>
        /// Returns false for everything when hidden files are shown. Otherwise a path is hidden
        /// when it has the Hidden attribute or its name starts with a dot; ".git", for example,
        /// counts even without the attribute. If the attributes can't be read, the path is treated
        /// as visible and the dot rule is not checked.
        /// </summary>
        private bool IsHiddenPath(string fullPath) {
            lock (gate) if (showHidden) return false;
            try {
                FileAttributes a = File.GetAttributes(fullPath);
                if ((a & FileAttributes.Hidden) != 0) return true;
            } catch { return false; }
            string name = Path.GetFileName(fullPath);
            return name.Length > 0 && name[0] == '.';
        }

        /// <summary>
        /// Accepts a bare name or a full path, since only the extension is used. "Report.PPT" gives
        /// ".PPT", then "ppt", which is looked up in the set. Names with no extension, such as
        /// "README" or "file.", return false.
        /// </summary>
        public bool IsWhitelisted(string fileName) {
            string ext = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.TrimStart('.').ToLowerInvariant();
            lock (gate) return whitelist.Contains(ext);
        }

        /// <summary>
        /// Config entries without an Id or Path are skipped. Loaded roots are marked silent so
        /// startup scans don't report progress. A root whose folder is missing stays listed with
        /// its saved index but is not queued.
        /// </summary>
        private void LoadDirectories() {
            List<DirectoryEntry> list = ConfigStore.Instance.Read(c => new List<DirectoryEntry>(c.Directories));
            for (int i = 0; i < list.Count; i++) {
                DirectoryEntry entry = list[i];
                if (entry == null || string.IsNullOrEmpty(entry.Id) || string.IsNullOrEmpty(entry.Path)) continue;
                DirectoryState state = new DirectoryState();
                state.Entry = entry;
                state.Files = LoadIndexFile(entry.Id);
                state.SilentIndexing = true;
                lock (gate) dirs[entry.Id] = state;
                if (Directory.Exists(entry.Path)) indexQueue.Add(entry.Id);
            }
        }

        /// <summary>
        /// Any missing, unreadable or unparsable file gives an empty map, so the root simply starts
        /// unindexed. Null values are dropped, and the map is rebuilt with a case-insensitive
        /// comparer so lookups behave like the rest of the class.
        /// </summary>
        private Dictionary<string, IndexEntry> LoadIndexFile(string id) {
            try {
                string path = Path.Combine(AppPaths.IndexDir, id + ".json");
                if (!File.Exists(path)) return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
                string raw = File.ReadAllText(path, Encoding.UTF8);
                DirectoryIndexFile payload = json.Deserialize<DirectoryIndexFile>(raw);
                if (payload == null || payload.Files == null) return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, IndexEntry> map = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in payload.Files) {
                    if (kv.Value != null) map[kv.Key] = kv.Value;
                }
                return map;
            } catch {
                return new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the JSON to "&lt;id&gt;.json.tmp" as UTF-8 without a BOM, then deletes the old
        /// file and moves the temp file into its place. Every exception is swallowed, so a failed
        /// save leaves only the in-memory map updated.
        /// </summary>
        private void SaveIndexFile(string id, Dictionary<string, IndexEntry> files) {
            try {
                AppPaths.Ensure();
                DirectoryIndexFile payload = new DirectoryIndexFile();
                payload.Files = files;
                string raw = json.Serialize(payload);
                string path = Path.Combine(AppPaths.IndexDir, id + ".json");
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, raw, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            } catch { }
        }

        /// <summary>
        /// Lock order here is gate, then each root's Gate. Progress is shown as indexing only for
        /// non-silent scans. The progress counters are read without a lock while the worker may be
        /// updating them.
        /// </summary>
        public List<DirView> GetSnapshot() {
            List<DirView> list = new List<DirView>();
            lock (gate) {
                foreach (DirectoryState s in dirs.Values) {
                    DirView v = new DirView();
                    v.Id = s.Entry.Id;
                    v.Path = s.Entry.Path;
                    v.Name = LeafName(s.Entry.Path);
                    v.Indexing = s.Indexing && !s.SilentIndexing;
                    v.IndexTotal = s.IndexTotal;
                    v.IndexDone = s.IndexDone;
                    v.IndexBytes = s.IndexBytes;
                    v.IndexTotalBytes = s.IndexTotalBytes;
                    v.Error = s.IndexError;
                    lock (s.Gate) v.Count = s.Files.Count;
                    list.Add(v);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns fresh copies holding only Id and Path, so callers can't change the catalog's own
        /// entries.
        /// </summary>
        public List<DirectoryEntry> GetDirectories() {
            List<DirectoryEntry> list = new List<DirectoryEntry>();
            lock (gate) {
                foreach (DirectoryState s in dirs.Values) {
                    DirectoryEntry d = new DirectoryEntry();
                    d.Id = s.Entry.Id;
                    d.Path = s.Entry.Path;
                    list.Add(d);
                }
            }
            return list;
        }

        /// <summary>
        /// A null id yields null instead of reaching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        public DirectoryState GetState(string id) {
            if (id == null) return null;
            lock (gate) {
                DirectoryState s;
                return dirs.TryGetValue(id, out s) ? s : null;
            }
        }

        /// <summary>
        /// "D:\Course\" trims to "D:\Course" and gives "Course". "D:\" trims to "D:", whose file
        /// name is empty, so "D:" is returned. A path made only of separators trims to nothing, and
        /// the original string is returned.
        /// </summary>
        public static string LeafName(string path) {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.TrimEnd('\\', '/');
            if (p.Length == 0) return path;
            string n = Path.GetFileName(p);
            return string.IsNullOrEmpty(n) ? p : n;
        }

        /// <summary>
        /// The path is made absolute and stripped of trailing separators, then a bare drive such as
        /// "D:" becomes "D:\". Duplicates are compared through NormalizeRoot, so "D:\Course" and
        /// "d:\course\" clash. The check and the insert share one gate lock, so two concurrent adds
        /// of one folder can't both pass. New roots are not silent, so their first scan shows
        /// progress.
        /// </summary>
        public bool AddDirectory(string path, out string error, out string id) {
            error = null; id = null;
            string full;
            try {
                full = Path.GetFullPath(path).TrimEnd('\\', '/');
                if (full.Length == 2 && full[1] == ':') full += "\\";
            } catch { error = "路径无效"; return false; }
            if (!Directory.Exists(full)) { error = "目录不存在"; return false; }
            DirectoryEntry entry = new DirectoryEntry();
            entry.Id = Guid.NewGuid().ToString("N");
            entry.Path = full;
            DirectoryState s = new DirectoryState();
            s.Entry = entry;
            s.Files = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
            lock (gate) {
                foreach (DirectoryState e in dirs.Values) {
                    if (string.Equals(NormalizeRoot(e.Entry.Path), NormalizeRoot(full), StringComparison.OrdinalIgnoreCase)) {
                        error = "已在列表中"; return false;
                    }
                }
                dirs[entry.Id] = s;
            }
            ConfigStore.Instance.Mutate(c => c.Directories.Add(entry));
            id = entry.Id;
            indexQueue.Add(entry.Id);
            return true;
        }

        /// <summary>
        /// The root leaves dirs first, so a scan running on it sees GetState return null and stops
        /// without saving. With recycleFiles, only files recorded in the index are sent to the
        /// recycle bin; folders and unindexed files stay on disk. The root's JSON file is then
        /// deleted.
        /// </summary>
        public void RemoveDirectory(string id, bool recycleFiles) {
            DirectoryState s = null;
            lock (gate) {
                if (dirs.TryGetValue(id, out s)) dirs.Remove(id);
            }
            if (s == null) return;
            ConfigStore.Instance.Mutate(c => {
                for (int i = c.Directories.Count - 1; i >= 0; i--) {
                    if (string.Equals(c.Directories[i].Id, id, StringComparison.OrdinalIgnoreCase)) c.Directories.RemoveAt(i);
                }
            });
            if (recycleFiles) {
                List<string> files = new List<string>();
                lock (gate) {
                    foreach (string rel in s.Files.Keys) {
                        string full;
                        if (TryCombine(s.Entry.Path, rel, out full)) files.Add(full);
                    }
                }
                for (int i = 0; i < files.Count; i++) Recycle(files[i]);
            }
            try {
                string p = Path.Combine(AppPaths.IndexDir, id + ".json");
                if (File.Exists(p)) File.Delete(p);
            } catch { }
        }

        /// <summary>
        /// An explicit request makes progress visible even for a silent root. Indexing is set here,
        /// before the worker picks the id up, so repeated calls while a scan is pending or running
        /// add nothing to the queue.
        /// </summary>
        public void Reindex(string id) {
            DirectoryState s = GetState(id);
            if (s == null) return;
            s.SilentIndexing = false;
            if (s.Indexing) return;
            s.Indexing = true;
            indexQueue.Add(id);
        }

        /// <summary>
        /// Unlike Reindex, this queues every root without checking Indexing, so a root that is
        /// already queued or scanning is scanned again afterwards.
        /// </summary>
        public void ReindexAll() {
            List<string> ids = new List<string>();
            lock (gate) foreach (string id in dirs.Keys) ids.Add(id);
            for (int i = 0; i < ids.Count; i++) {
                DirectoryState s = GetState(ids[i]);
                if (s != null) s.SilentIndexing = false;
                indexQueue.Add(ids[i]);
            }
        }

        // ------------------------------------------------------------------
        // Background indexing
        // ------------------------------------------------------------------
        private void IndexWorker() {
            // Take blocks until an id arrives. The thread is a background thread, so it does not
            // keep the process alive. Roots are scanned one at a time in queue order.
            while (true) {
                string id = indexQueue.Take();
                try { IndexDirectory(id); }
                catch {
                    // A failed scan clears both flags so the root shows as idle and a later
                    // Reindex can queue it again; IndexError keeps the message when enumeration
                    // failed.
                    DirectoryState s = GetState(id);
                    if (s != null) { s.Indexing = false; s.SilentIndexing = false; }
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread in two passes: first enumerate whitelisted files and total
        /// their sizes, then hash or reuse an entry per file. It ends by merging with changes made
        /// meanwhile and saving.
        /// </summary>
        private void IndexDirectory(string id) {
            DirectoryState state = GetState(id);
            if (state == null) return;
            DateTime startedUtc = DateTime.UtcNow;
            state.Indexing = true;
            state.IndexError = null;
            state.IndexDone = 0;
            state.IndexTotal = 0;
            state.IndexBytes = 0;
            state.IndexTotalBytes = 0;
            List<string> files = new List<string>();
            List<string> fulls = new List<string>();
            long totalBytes = 0;
            Dictionary<string, IndexEntry> old;
            // A copy is taken so the scan can read old entries without holding Gate. It keeps the
            // same IndexEntry references, which the final merge compares.
            lock (state.Gate) old = new Dictionary<string, IndexEntry>(state.Files, StringComparer.OrdinalIgnoreCase);
            try {
                // If the root itself can't be listed, the error is recorded and rethrown. The
                // worker then clears the flags, and the saved index stays as it was.
                List<string> all = EnumerateWhitelistedFiles(state.Entry.Path);
                for (int i = 0; i < all.Count; i++) {
                    string full = all[i];
                    string rel = RelativePath(state.Entry.Path, full);
                    if (rel == null) continue;
                    files.Add(rel); fulls.Add(full);
                    // Feeds IndexTotalBytes for progress; a file whose size can't be read adds
                    // nothing here.
                    try { totalBytes += new FileInfo(full).Length; } catch { }
                }
            } catch (Exception ex) { state.IndexError = ex.Message; throw; }
            state.IndexTotal = files.Count;
            state.IndexTotalBytes = totalBytes;
            Dictionary<string, IndexEntry> next = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
            long processedBytes = 0;
            for (int i = 0; i < files.Count; i++) {
                // The root was removed while scanning, so the pass ends without saving anything.
                if (GetState(id) == null) { state.Indexing = false; state.SilentIndexing = false; return; }
                string rel = files[i];
                string full = fulls[i];
                IndexEntry e = null;
                long size = 0;
                try {
                    FileInfo fi = new FileInfo(full);
                    size = fi.Length;
                    long mtime = fi.LastWriteTimeUtc.Ticks;
                    IndexEntry existing;
                    // A file keeps its old entry object when its size and last-write ticks both
                    // match and it has a hash. For example, a 2,048-byte file untouched since the
                    // last scan is not read again.
                    if (old.TryGetValue(rel, out existing) && existing != null &&
                        existing.Size == size && existing.Mtime == mtime && !string.IsNullOrEmpty(existing.Hash)) {
                        e = existing;
                    } else {
                        e = new IndexEntry();
                        e.Size = size;
                        e.Mtime = mtime;
                        long baseBytes = processedBytes;
                        // baseBytes is captured per file so the callback reports overall progress.
                        // With 300 MB done before this file and 50 MB of it hashed, IndexBytes
                        // shows 350 MB.
                        e.Hash = Hashing.Sha256File(full, loaded => { state.IndexBytes = baseBytes + loaded; });
                    }
                } catch { e = null; }
                // A file that failed to stat or hash is left out of the new index, but it still
                // counts as done so the progress reaches IndexTotal.
                if (e != null) next[rel] = e;
                processedBytes += size;
                state.IndexDone = i + 1;
                state.IndexBytes = processedBytes;
            }
            if (GetState(id) == null) { state.Indexing = false; state.SilentIndexing = false; return; }
            lock (state.Gate) {
                // Entries that uploads, renames and deletes changed in the live map during the pass
                // are kept over the pass's older view of them.
                foreach (KeyValuePair<string, IndexEntry> kv in state.Files) {
                    IndexEntry before;
                    // A key added during the pass, or one whose entry object was replaced (such as
                    // by AddUploadedEntry), is taken from the live map. Same-reference entries
                    // defer to the scan, so a file deleted on disk without RemoveEntry disappears.
                    if (!old.TryGetValue(kv.Key, out before) || !ReferenceEquals(before, kv.Value)) next[kv.Key] = kv.Value;
                }
                // Keys present when the pass began but gone from the live map were removed or
                // renamed meanwhile, so they are dropped even if the scan still saw the file.
                foreach (string key in old.Keys) if (!state.Files.ContainsKey(key)) next.Remove(key);
                state.Files = next;
                SaveIndexFile(id, next);
            }

            // Keeps Indexing true for at least 700 ms per scan. A scan taking 200 ms therefore
            // sleeps 500 ms before clearing the flag.
            int elapsed = (int)(DateTime.UtcNow - startedUtc).TotalMilliseconds;
            if (elapsed < 700) {
                try { Thread.Sleep(700 - elapsed); } catch { }
            }
            state.Indexing = false;
        }

        /// <summary>
        /// Depth-first walk using an explicit stack. Hidden folders, reparse points and folders
        /// whose attributes can't be read are not entered. Failures to list a subfolder only skip
        /// that folder's files or children.
        /// </summary>
        private List<string> EnumerateWhitelistedFiles(string root) {
            List<string> result = new List<string>();
            Stack<string> stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0) {
                string cur = stack.Pop();
                string[] files = null, dirs = null;
                // A root that can't be read fails the pass, so its saved index is not replaced by
                // an empty one.
                try { files = Directory.GetFiles(cur); } catch { if (ReferenceEquals(cur, root)) throw; }
                try { dirs = Directory.GetDirectories(cur); } catch { }
                if (files != null) {
                    for (int i = 0; i < files.Length; i++) {
                        if (IsHiddenPath(files[i])) continue;
                        if (IsWhitelisted(files[i])) result.Add(files[i]);
                    }
                }
                if (dirs != null) {
                    for (int i = 0; i < dirs.Length; i++) {
                        if (IsHiddenPath(dirs[i])) continue;
                        try {
                            FileAttributes a = File.GetAttributes(dirs[i]);
                            if ((a & FileAttributes.ReparsePoint) != 0) continue; // skip links/junctions
                        } catch { continue; }
                        stack.Push(dirs[i]);
                    }
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Path helpers
        // ------------------------------------------------------------------
        public static string NormalizeRoot(string path) {
            // Relative inputs resolve against the process's current directory. If GetFullPath
            // throws, the raw string is used. A bare drive "D:" becomes "D:\".
            if (string.IsNullOrEmpty(path)) return "";
            string full;
            try { full = Path.GetFullPath(path); } catch { full = path; }
            full = full.TrimEnd('\\', '/');
            if (full.Length == 2 && full[1] == ':') full += "\\";
            // The result always ends with the platform's separator, so StartsWith prefix checks
            // cannot match a sibling. For example, root "D:\Course" gives "D:\Course\", which
            // does not prefix "D:\Course2\a.ppt".
            if (full.Length > 0 && full[full.Length - 1] != Path.DirectorySeparatorChar) full += Path.DirectorySeparatorChar;
            return full;
        }

        /// <summary>
        /// Root "D:\Course" and file "D:\Course\Week1\a.ppt" give "Week1\a.ppt". A path outside the
        /// root, or one that fails to resolve, gives null, and the scan skips it.
        /// </summary>
        private static string RelativePath(string root, string full) {
            string r = NormalizeRoot(root);
            try {
                string f = Path.GetFullPath(full);
                if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return null;
                return NormalizeRel(f.Substring(r.Length));
            } catch { return null; }
        }

        /// <summary>
        /// Index keys and client paths are all put in this form. "/Week1/a.ppt/" becomes
        /// "Week1\a.ppt", while null, blanks, "." and "\" all become "", which means the root
        /// itself.
        /// </summary>
        public static string NormalizeRel(string rel) {
            if (string.IsNullOrEmpty(rel)) return "";
            string s = rel.Replace('/', '\\').Trim();
            while (s.StartsWith("\\")) s = s.Substring(1);
            s = s.TrimEnd('\\');
            if (s == ".") return "";
            return s;
        }

        /// <summary>
        /// Each segment must be non-empty, not "." or "..", and free of invalid name characters.
        /// "a\..\x" and "a\\b" are therefore rejected before touching the disk. The resolved path
        /// must still start with the separator-terminated root. An empty relative path resolves to
        /// the root itself.
        /// </summary>
        private static bool TryCombine(string root, string rel, out string full) {
            full = null;
            string r = NormalizeRoot(root);
            string rr = NormalizeRel(rel);
            if (rr.Length > 0) {
                string[] parts = rr.Split('\\');
                for (int i = 0; i < parts.Length; i++) {
                    if (parts[i].Length == 0 || parts[i] == ".." || parts[i] == ".") return false;
                    if (parts[i].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
                }
            }
            string combined = rr.Length == 0 ? r : Path.Combine(r, rr);
            string f;
            try { f = Path.GetFullPath(combined); } catch { return false; }
            if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return false;
            full = f;
            return true;
        }

        /// <summary>
        /// An unknown root id gives false with full left null.
        /// </summary>
        public bool TryResolve(string dirId, string rel, out string full) {
            full = null;
            DirectoryState s = GetState(dirId);
            if (s == null) return false;
            return TryCombine(s.Entry.Path, rel, out full);
        }

        /// <summary>
        /// Accepts exactly one path segment. Separators, invalid characters, "." and ".." are
        /// refused, so the name can't leave its parent folder.
        /// </summary>
        public bool IsSafeFileName(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            if (name == "." || name == "..") return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            if (name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0) return false;
            return true;
        }

        /// <summary>
        /// A folder that already exists counts as success, unlike CreateFolder, which reports it. A
        /// file with the same name is an error.
        /// </summary>
        public bool EnsureFolder(string dirId, string folder, string name, out string error) {
            error = null;
            if (!IsSafeFileName(name)) { error = "文件夹名无效"; return false; }
            DirectoryState s = GetState(dirId);
            if (s == null) { error = "目录不存在"; return false; }
            string parent;
            if (!TryCombine(s.Entry.Path, folder, out parent) || !Directory.Exists(parent)) { error = "文件夹不存在"; return false; }
            string child = Path.Combine(parent, name);
            try {
                if (Directory.Exists(child)) return true;
                if (File.Exists(child)) { error = "已存在同名文件"; return false; }
                Directory.CreateDirectory(child);
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        public sealed class RosterStatusView {
            public string Name;
            public string FirstFile;
            public int Count;
            public int FolderCount;
            public long Bytes;
            public DateTime Modified;
        }

        /// <summary>
        /// Returns one item per input name in the same order. Names that are unsafe, or that belong
        /// to an unresolved folder, come back with zero counts and Modified set to
        /// DateTime.MinValue. For each named subfolder it counts visible direct subfolders, plus
        /// visible whitelisted direct files with their total size and newest local write time.
        /// FirstFile is the first such file in case-insensitive ordinal order.
        /// </summary>
        public List<RosterStatusView> RosterStatuses(string dirId, string folder, List<string> names) {
            List<RosterStatusView> result = new List<RosterStatusView>();
            if (names == null) return result;
            DirectoryState s = GetState(dirId);
            string folderFull = null;
            if (s != null) TryCombine(s.Entry.Path, folder, out folderFull);
            for (int i = 0; i < names.Count; i++) {
                RosterStatusView item = new RosterStatusView();
                item.Name = names[i];
                item.Modified = DateTime.MinValue;
                result.Add(item);
                if (folderFull == null || !IsSafeFileName(item.Name)) continue;
                string child = Path.Combine(folderFull, item.Name);
                try {
                    string[] dirs = Directory.GetDirectories(child);
                    for (int d = 0; d < dirs.Length; d++) {
                        if (IsHiddenPath(dirs[d])) continue;
                        item.FolderCount++;
                    }
                } catch { }
                string[] files;
                // If the files can't be listed, the item keeps its folder count and only the file
                // fields stay empty.
                try { files = Directory.GetFiles(child); } catch { continue; }
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                for (int j = 0; j < files.Length; j++) {
                    if (IsHiddenPath(files[j])) continue;
                    if (!IsWhitelisted(Path.GetFileName(files[j]))) continue;
                    if (item.FirstFile == null) item.FirstFile = Path.GetFileName(files[j]);
                    try {
                        FileInfo fi = new FileInfo(files[j]);
                        item.Count++;
                        item.Bytes += fi.Length;
                        if (fi.LastWriteTime > item.Modified) item.Modified = fi.LastWriteTime;
                    } catch { }
                }
            }
            return result;
        }

        public sealed class FileView {
            public string Name;
            public string RelPath;
            public long Size;
            public DateTime Modified;
        }

        /// <summary>
        /// Reads from disk, not from the index, so a file not yet scanned still gets a view; a
        /// missing file or an unresolvable path gives null.
        /// </summary>
        public FileView ToFileView(string dirId, string rel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return null;
            string full;
            if (!TryCombine(s.Entry.Path, rel, out full)) return null;
            try {
                FileInfo fi = new FileInfo(full);
                if (!fi.Exists) return null;
                return new FileView { Name = fi.Name, RelPath = NormalizeRel(rel), Size = fi.Length, Modified = fi.LastWriteTime };
            } catch { return null; }
        }

        // Lists one folder of a directory (whitelisted files only, no
        // recursion), sorted and paged.
        public List<FileView> ListFolder(string dirId, string folder, int page, int pageSize, string sort, bool desc, out int total) {
            // total counts all matching files before paging. Sizes and times come from disk, not
            // from the index.
            total = 0;
            List<FileView> res = new List<FileView>();
            DirectoryState s = GetState(dirId);
            if (s == null) return res;
            string folderFull;
            if (!TryCombine(s.Entry.Path, folder, out folderFull)) return res;
            if (!Directory.Exists(folderFull)) return res;
            List<FileView> view = new List<FileView>();
            string[] arr = null;
            try { arr = Directory.GetFiles(folderFull); } catch { }
            if (arr != null) {
                    for (int i = 0; i < arr.Length; i++) {
                        string name = Path.GetFileName(arr[i]);
                        if (IsHiddenPath(arr[i])) continue;
                        if (!IsWhitelisted(name)) continue;
                        try {
                            FileInfo info = new FileInfo(arr[i]);
                            FileView fv = new FileView();
                            fv.Name = name;
                            // The returned RelPath uses the normalized folder, so "/Week1/"
                            // produces "Week1\a.ppt".
                            string rf = NormalizeRel(folder);
                            fv.RelPath = rf.Length == 0 ? name : rf + "\\" + name;
                            fv.Size = info.Length;
                            fv.Modified = info.LastWriteTime;
                            view.Add(fv);
                        } catch { }
                    }
                }
            // "size" and "name" select those keys, and any other value sorts by local last-write
            // time. Descending order is done by reversing the ascending result.
            if (string.Equals(sort, "size", StringComparison.OrdinalIgnoreCase)) view.Sort((a, b) => a.Size.CompareTo(b.Size));
            else if (string.Equals(sort, "name", StringComparison.OrdinalIgnoreCase)) view.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            else view.Sort((a, b) => a.Modified.CompareTo(b.Modified));
            if (desc) view.Reverse();
            total = view.Count;
            // Pages are 1-based: page 3 with pageSize 20 gives items 40 to 59. Page 0 or below is
            // clamped to the first page, and a pageSize of 0 or less returns no items.
            int start = (page - 1) * pageSize;
            if (start < 0) start = 0;
            for (int i = start; i < view.Count && i < start + pageSize; i++) res.Add(view[i]);
            return res;
        }

        // Lists relative paths of the direct subfolders of a folder.
        public List<string> ListFolders(string dirId, string folder, out int totalFiles) {
            // Output is sorted by name ignoring case. Hidden folders, reparse points and folders
            // whose attributes can't be read are left out.
            totalFiles = 0;
            List<string> list = new List<string>();
            DirectoryState s = GetState(dirId);
            if (s == null) return list;
            string folderFull;
            if (!TryCombine(s.Entry.Path, folder, out folderFull)) return list;
            string[] dirs = null;
            try { dirs = Directory.GetDirectories(folderFull); } catch { }
            if (dirs == null) return list;
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < dirs.Length; i++) {
                if (IsHiddenPath(dirs[i])) continue;
                try {
                    FileAttributes a = File.GetAttributes(dirs[i]);
                    if ((a & FileAttributes.ReparsePoint) != 0) continue;
                } catch { continue; }
                string name = Path.GetFileName(dirs[i]);
                string baseRel = NormalizeRel(folder);
                list.Add(baseRel.Length == 0 ? name : baseRel + "\\" + name);
            }
            return list;
        }

        // Lists direct subfolders of a folder inside a directory, relative paths.
        public List<FolderView> ListChildFolders(string dirId, string folder) {
            // Same filtering and order as ListFolders, plus each folder's local last-write time,
            // or DateTime.MinValue when it can't be read.
            List<FolderView> list = new List<FolderView>();
            DirectoryState s = GetState(dirId);
            if (s == null) return list;
            string folderFull;
            if (!TryCombine(s.Entry.Path, folder, out folderFull)) return list;
            string[] dirs = null;
            try { dirs = Directory.GetDirectories(folderFull); } catch { }
            if (dirs == null) return list;
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            string baseRel = NormalizeRel(folder);
            for (int i = 0; i < dirs.Length; i++) {
                if (IsHiddenPath(dirs[i])) continue;
                FileAttributes a;
                try { a = File.GetAttributes(dirs[i]); } catch { continue; }
                if ((a & FileAttributes.ReparsePoint) != 0) continue;
                FolderView d = new FolderView();
                d.Name = Path.GetFileName(dirs[i]);
                d.RelPath = baseRel.Length == 0 ? d.Name : baseRel + "\\" + d.Name;
                try { d.Modified = new DirectoryInfo(dirs[i]).LastWriteTime; } catch { d.Modified = DateTime.MinValue; }
                list.Add(d);
            }
            return list;
        }

        public sealed class FolderView {
            public string Name;
            public string RelPath;
            public DateTime Modified;
        }

        /// <summary>
        /// Path is relative to the root, with the root node itself using "".
        /// </summary>
        public sealed class TreeNodeSnapshot {
            public string Name;
            public string Path;
            public List<TreeNodeSnapshot> Children;
            public TreeNodeSnapshot() { Children = new List<TreeNodeSnapshot>(); }
        }

        /// <summary>
        /// A tree built less than 5 seconds ago is returned as is. Otherwise the tree is built
        /// outside the lock, so two callers may both build one and the later one is cached. Index
        /// changes set Tree to null, which forces the next call to rebuild.
        /// </summary>
        public TreeNodeSnapshot GetTree(string dirId) {
            DirectoryState s = GetState(dirId);
            if (s == null) return null;
            lock (s.Gate) {
                if (s.Tree != null && (DateTime.UtcNow - s.LastTreeBuild).TotalSeconds < 5) return s.Tree;
            }
            TreeNodeSnapshot root = new TreeNodeSnapshot();
            root.Name = LeafName(s.Entry.Path);
            root.Path = "";
            Stack<FolderPair> stack = new Stack<FolderPair>();
            FolderPair rPair = new FolderPair();
            rPair.Full = NormalizeRoot(s.Entry.Path);
            rPair.Node = root;
            stack.Push(rPair);
            while (stack.Count > 0) {
                FolderPair cur = stack.Pop();
                string[] kids = null;
                // A folder that can't be listed just gets no children.
                try { kids = Directory.GetDirectories(cur.Full); } catch { }
                if (kids != null) {
                    for (int i = 0; i < kids.Length; i++) {
                        if (IsHiddenPath(kids[i])) continue;
                        try {
                            FileAttributes a = File.GetAttributes(kids[i]);
                            if ((a & FileAttributes.ReparsePoint) != 0) continue;
                        } catch { continue; }
                        TreeNodeSnapshot node = new TreeNodeSnapshot();
                        node.Name = Path.GetFileName(kids[i]);
                        // A folder that doesn't map under the root gets an empty Path, the same as
                        // the root node.
                        string rel = RelativePath(s.Entry.Path, kids[i]);
                        node.Path = rel == null ? "" : rel;
                        cur.Node.Children.Add(node);
                        FolderPair np = new FolderPair();
                        np.Full = kids[i];
                        np.Node = node;
                        stack.Push(np);
                    }
                }
            }
            SortTree(root);
            lock (s.Gate) {
                s.Tree = root;
                s.LastTreeBuild = DateTime.UtcNow;
            }
            return root;
        }

        /// <summary>
        /// Sorts children by name, ignoring case, at every level; the recursion depth equals the
        /// tree's depth.
        /// </summary>
        private static void SortTree(TreeNodeSnapshot node) {
            node.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < node.Children.Count; i++) SortTree(node.Children[i]);
        }

        /// <summary>
        /// Clears the cache so the next GetTree call walks the disk again.
        /// </summary>
        public void InvalidateTree(string dirId) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            lock (s.Gate) {
                s.Tree = null;
                s.LastTreeBuild = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Pairs a folder's disk path with the node that receives its children while the tree is
        /// walked.
        /// </summary>
        private sealed class FolderPair { public string Full; public TreeNodeSnapshot Node; }

        // Quick conflict detection: does this folder already contain a file
        // (whitelisted) whose size equals the incoming file's size?
        public bool HasSameSizeFile(string dirId, string folder, long size, string excludeName) {
            // Sizes of zero or less never count as a match. Only direct whitelisted files of the
            // folder are checked, including hidden ones. excludeName skips one file by name,
            // ignoring case.
            if (size <= 0) return false;
            DirectoryState s = GetState(dirId);
            if (s == null) return false;
            string folderFull;
            if (!TryCombine(s.Entry.Path, folder, out folderFull)) return false;
            string[] arr;
            try { arr = Directory.GetFiles(folderFull); } catch { return false; }
            for (int i = 0; i < arr.Length; i++) {
                if (!IsWhitelisted(arr[i])) continue;
                if (excludeName != null && string.Equals(Path.GetFileName(arr[i]), excludeName, StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    if (new FileInfo(arr[i]).Length == size) return true;
                } catch { }
            }
            return false;
        }

        // Reports whether a file with the same name exists in this folder,
        // plus its size/last-write-time.
        public bool TryGetSameName(string dirId, string folder, string name, out long size, out DateTime modified) {
            // The name must be a single safe segment. A match needs an existing file; the size and
            // local write time are filled in only then.
            size = 0; modified = DateTime.MinValue;
            if (!IsSafeFileName(name)) return false;
            DirectoryState s = GetState(dirId);
            if (s == null) return false;
            string folderFull;
            if (!TryCombine(s.Entry.Path, folder, out folderFull)) return false;
            try {
                FileInfo fi = new FileInfo(Path.Combine(folderFull, name));
                if (!fi.Exists) return false;
                size = fi.Length;
                modified = fi.LastWriteTime;
                return true;
            } catch { return false; }
        }

        // Returns the full path of an existing indexed file whose recorded
        // hash (and size, when given) match, or null.
        public string FindByHash(string hash, long size, string excludeFullPath) {
            // Searches the recorded hashes of every root, not the disk, and compares them ignoring
            // case. A size of zero or less matches any size. Stale entries whose file is gone are
            // skipped, and the first existing match is returned; dictionary order decides which
            // one when there are several.
            if (string.IsNullOrEmpty(hash)) return null;
            List<DirectoryState> all;
            // Roots are copied under gate so each root's Gate is taken one at a time, without
            // holding gate.
            lock (gate) all = new List<DirectoryState>(dirs.Values);
            for (int i = 0; i < all.Count; i++) {
                DirectoryState s = all[i];
                lock (s.Gate) {
                    foreach (KeyValuePair<string, IndexEntry> kv in s.Files) {
                        IndexEntry e = kv.Value;
                        if (e == null) continue;
                        if (size > 0 && e.Size != size) continue;
                        if (!string.Equals(e.Hash, hash, StringComparison.OrdinalIgnoreCase)) continue;
                        string full;
                        if (!TryCombine(s.Entry.Path, kv.Key, out full)) continue;
                        if (excludeFullPath != null && string.Equals(full, excludeFullPath, StringComparison.OrdinalIgnoreCase)) continue;
                        try {
                            if (File.Exists(full)) return full;
                        } catch { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the index is consulted. A file not yet scanned or not whitelisted yields null.
        /// </summary>
        public string HashOf(string dirId, string rel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return null;
            string key = NormalizeRel(rel);
            lock (s.Gate) {
                IndexEntry e;
                if (s.Files.TryGetValue(key, out e) && e != null) return e.Hash;
            }
            return null;
        }

        /// <summary>
        /// Always stores a new entry object, so a scan in progress finds a different reference in
        /// the merge and keeps this entry instead of its own.
        /// </summary>
        public void AddUploadedEntry(string dirId, string rel, long size, long mtimeUtcTicks, string hash) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            IndexEntry e = new IndexEntry();
            e.Size = size;
            e.Mtime = mtimeUtcTicks;
            e.Hash = hash;
            lock (s.Gate) {
                s.Files[NormalizeRel(rel)] = e;
                s.Tree = null;
                // The whole index is rewritten after each single-entry change, under s.Gate so that
                // no other change runs while it is written.
                SaveIndexFile(dirId, s.Files);
            }
        }

        /// <summary>
        /// Removing a key that isn't present still clears the tree and rewrites the file.
        /// </summary>
        public void RemoveEntry(string dirId, string rel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            lock (s.Gate) { s.Files.Remove(NormalizeRel(rel)); s.Tree = null; SaveIndexFile(dirId, s.Files); }
        }

        /// <summary>
        /// The same entry object moves to the new key. A running scan's merge then keeps the new
        /// key and drops the old one. A missing old key changes nothing but still saves.
        /// </summary>
        public void RenameEntry(string dirId, string oldRel, string newRel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            lock (s.Gate) {
                string o = NormalizeRel(oldRel);
                IndexEntry e;
                if (s.Files.TryGetValue(o, out e)) {
                    s.Files.Remove(o);
                    s.Files[NormalizeRel(newRel)] = e;
                }
                s.Tree = null;
                SaveIndexFile(dirId, s.Files);
            }
        }

        // Moves a file that lives under a directory to the recycle bin.
        // Returns false on error.
        public bool DeleteFile(string dirId, string rel, out string error) {
            // The index entry is removed only after the recycle succeeded, so a failure leaves
            // index and disk in step.
            error = null;
            string full;
            if (!TryResolve(dirId, rel, out full)) { error = "路径无效"; return false; }
            try {
                FileInfo fi = new FileInfo(full);
                if (!fi.Exists) { error = "文件不存在"; return false; }
                if (!Recycle(full)) { error = "移入回收站失败"; return false; }
                RemoveEntry(dirId, rel);
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        // Renames a file inside its directory. newName must be a single
        // file name (no separators). Returns false when the target exists.
        public bool RenameFile(string dirId, string rel, string newName, out string error, out string newRel) {
            // The extension must stay the same ignoring case: "a.ppt" to "b.PPT" is allowed, but
            // to "b.pdf" it is refused. A case-only change of the same file passes the existence
            // check because the target equals the source ignoring case.
            error = null; newRel = null;
            if (!IsSafeFileName(newName)) { error = "文件名无效"; return false; }
            DirectoryState s = GetState(dirId);
            if (s == null) { error = "目录不存在"; return false; }
            string full;
            if (!TryResolve(dirId, rel, out full)) { error = "路径无效"; return false; }
            string oldExt = Path.GetExtension(full);
            string newExt = Path.GetExtension(newName);
            if (!string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase)) {
                error = "扩展名不能修改";
                return false;
            }
            string dir = Path.GetDirectoryName(full);
            string targetFull = Path.Combine(dir, newName);
            if (File.Exists(targetFull) && !string.Equals(targetFull, full, StringComparison.OrdinalIgnoreCase)) {
                error = "同名文件已存在";
                return false;
            }
            try {
                File.Move(full, targetFull);
                // The new key is built from the old relative folder, so "Week1\a.ppt" renamed to
                // "b.ppt" becomes "Week1\b.ppt".
                string relDir = Path.GetDirectoryName(NormalizeRel(rel));
                newRel = string.IsNullOrEmpty(relDir) ? newName : relDir + "\\" + newName;
                RenameEntry(dirId, rel, newRel);
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        public bool CreateFolder(string dirId, string folder, string name, out string error, out string newRel) {
            // Both an existing folder and an existing file with that name are reported as errors.
            // newRel is set only on success.
            error = null; newRel = null;
            if (!IsSafeFileName(name) || name == "." || name == "..") { error = "文件夹名无效"; return false; }
            DirectoryState s = GetState(dirId);
            if (s == null) { error = "目录不存在"; return false; }
            string parent;
            if (!TryCombine(s.Entry.Path, folder, out parent) || !Directory.Exists(parent)) { error = "目标文件夹不存在"; return false; }
            string child = Path.Combine(parent, name);
            if (Directory.Exists(child) || File.Exists(child)) { error = "已存在同名文件或文件夹"; return false; }
            try {
                Directory.CreateDirectory(child);
                string f = NormalizeRel(folder);
                newRel = f.Length == 0 ? name : f + "\\" + name;
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        public bool RenameFolder(string dirId, string rel, string newName, out string error, out string newRel) {
            // The root can't be renamed. A name equal to the current one ignoring case is refused,
            // which also blocks case-only renames. Index keys under the folder move after the disk
            // move succeeds.
            error = null; newRel = null;
            if (!IsSafeFileName(newName) || newName == "." || newName == "..") { error = "文件夹名无效"; return false; }
            DirectoryState s = GetState(dirId);
            if (s == null) { error = "目录不存在"; return false; }
            string r = NormalizeRel(rel);
            if (r.Length == 0) { error = "根目录不能重命名"; return false; }
            string full;
            if (!TryCombine(s.Entry.Path, r, out full) || !Directory.Exists(full)) { error = "文件夹不存在"; return false; }
            string parent = Path.GetDirectoryName(full);
            string target = Path.Combine(parent, newName);
            if (string.Equals(target, full, StringComparison.OrdinalIgnoreCase)) { error = "文件夹名未变化"; return false; }
            if (Directory.Exists(target) || File.Exists(target)) { error = "已存在同名文件或文件夹"; return false; }
            try {
                Directory.Move(full, target);
                string p = Path.GetDirectoryName(r);
                newRel = string.IsNullOrEmpty(p) ? newName : p + "\\" + newName;
                RenameFolderEntries(dirId, r, newRel);
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// "Week1" to "Week01" turns "Week1\a.ppt" into "Week01\a.ppt". The prefix includes the
        /// separator, so "Week10\b.ppt" is left alone. Keys are copied first because the dictionary
        /// is changed in the loop.
        /// </summary>
        private void RenameFolderEntries(string dirId, string oldRel, string newRel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            string oldPrefix = oldRel + "\\";
            lock (s.Gate) {
                List<string> keys = new List<string>(s.Files.Keys);
                for (int i = 0; i < keys.Count; i++) {
                    string k = keys[i];
                    if (k.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)) {
                        IndexEntry e = s.Files[k];
                        s.Files.Remove(k);
                        s.Files[newRel + k.Substring(oldRel.Length)] = e;
                    }
                }
                s.Tree = null;
                s.LastTreeBuild = DateTime.MinValue;
                SaveIndexFile(dirId, s.Files);
            }
        }

        /// <summary>
        /// The folder's whole subtree goes to the recycle bin. Success is judged by the folder no
        /// longer existing afterwards, and only then are its index keys removed.
        /// </summary>
        public bool DeleteFolder(string dirId, string rel, out string error) {
            error = null;
            DirectoryState s = GetState(dirId);
            if (s == null) { error = "目录不存在"; return false; }
            string r = NormalizeRel(rel);
            if (r.Length == 0) { error = "根目录不能删除"; return false; }
            string full;
            if (!TryCombine(s.Entry.Path, r, out full) || !Directory.Exists(full)) { error = "文件夹不存在"; return false; }
            try {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(full,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            } catch (Exception ex) { error = ex.Message; return false; }
            if (Directory.Exists(full)) { error = "移入回收站失败"; return false; }
            RemoveFolderEntries(dirId, r);
            return true;
        }

        /// <summary>
        /// Removing "Week1" drops "Week1\a.ppt" and "Week1\sub\b.ppt", but not "Week10\c.ppt",
        /// because of the separator in the prefix.
        /// </summary>
        private void RemoveFolderEntries(string dirId, string rel) {
            DirectoryState s = GetState(dirId);
            if (s == null) return;
            string prefix = rel + "\\";
            lock (s.Gate) {
                List<string> keys = new List<string>(s.Files.Keys);
                for (int i = 0; i < keys.Count; i++) {
                    string k = keys[i];
                    if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) s.Files.Remove(k);
                }
                s.Tree = null;
                s.LastTreeBuild = DateTime.MinValue;
                SaveIndexFile(dirId, s.Files);
            }
        }

        /// <summary>
        /// A file that is already gone counts as success; any exception from the recycle call gives
        /// false.
        /// </summary>
        public static bool Recycle(string path) {
            try {
                if (!File.Exists(path)) return true;
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// "a.ppt" gives "a(1).ppt", then "a(2).ppt", and so on until a free name is found. After
        /// the "(9999)" candidate the loop stops and returns it without checking it again.
        /// </summary>
        public static string UniqueName(string folderFull, string fileName) {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            string candidate = fileName;
            int n = 1;
            while (File.Exists(Path.Combine(folderFull, candidate))) {
                candidate = baseName + "(" + n + ")" + ext;
                n++;
                if (n > 9999) break;
            }
            return candidate;
        }

        // ------------------------------------------------------------------
        // Per-directory state
        // ------------------------------------------------------------------
        public sealed class DirectoryState {
            /// <summary>
            /// Config entry holding the root's id and absolute path; both stay fixed for the root's
            /// lifetime.
            /// </summary>
            public DirectoryEntry Entry;
            // relative path -> metadata
            public Dictionary<string, IndexEntry> Files;
            /// <summary>
            /// Set by Reindex and by the worker, and cleared by the worker; volatile so other
            /// threads see the change.
            /// </summary>
            public volatile bool Indexing;
            /// <summary>
            /// When true, GetSnapshot hides progress. Startup loads set it; Reindex, ReindexAll and
            /// failures clear it.
            /// </summary>
            public volatile bool SilentIndexing;
            /// <summary>
            /// Progress counters written by the worker without a lock; readers may see them
            /// mid-update.
            /// </summary>
            public int IndexTotal;
            public int IndexDone;
            public long IndexBytes;
            public long IndexTotalBytes;
            /// <summary>
            /// Message from the last failed enumeration; reset to null when a scan starts.
            /// </summary>
            public string IndexError;
            /// <summary>
            /// LastTreeBuild and Tree are guarded by Gate; a null Tree means GetTree must rebuild.
            /// </summary>
            public DateTime LastTreeBuild;
            public TreeNodeSnapshot Tree;
            /// <summary>
            /// Guards Files and Tree; whole-map replacement and each index change with its save
            /// happen under it.
            /// </summary>
            public readonly object Gate = new object();
        }

        /// <summary>
        /// Read-only copy of one root's state for callers; Indexing here is already false for
        /// silent scans.
        /// </summary>
        public sealed class DirView {
            public string Id;
            public string Name;
            public string Path;
            public int Count;
            public bool Indexing;
            public int IndexTotal;
            public int IndexDone;
            public long IndexBytes;
            public long IndexTotalBytes;
            public string Error;
        }
    }
}
