/*
 * Manages resumable chunked uploads into catalog directories. Init checks a request against
 * FileCatalog, resolves duplicate and name conflicts, derives a deterministic session id and
 * reports which chunks already exist on disk. WriteChunk stores each fixed-size chunk under a
 * per-session directory, and Complete joins the chunks, moves the result into the target folder,
 * registers it with the catalog and starts a background hash check. Session state lives both in a
 * memory dictionary and in a meta.json file, so a session can be picked up again after a restart,
 * while a background thread expires idle sessions and concurrency slots. Each dictionary has its
 * own lock object, and mutable per-session fields are guarded by the session's own Gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace _dormeNo
{
    internal sealed class UploadManager
    {
        /// <summary>
        /// Chunk count is ceil(Size / ChunkSize), and every chunk except the last must be exactly
        /// this many bytes (4 MiB).
        /// </summary>
        public const int ChunkSize = 4 * 1024 * 1024;

        private readonly FileCatalog catalog;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        private readonly object gate = new object();
        /// <summary>
        /// In-memory sessions keyed by upload id, compared case-insensitively. Find and Init fill
        /// it lazily from meta.json on disk, so an entry can be missing here while its directory
        /// still exists.
        /// </summary>
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);

        private readonly object activeGate = new object();
        /// <summary>
        /// Upload ids currently holding a concurrency slot, mapped to the time of their latest
        /// chunk. TryEnter caps the count at MaxConcurrent. Complete, Cancel, or the sweep after
        /// five idle minutes remove entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> active = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private readonly Thread sweeper;

        private readonly object alertGate = new object();
        /// <summary>
        /// Verification messages keyed by AlertKey, i.e. dirId, a bar, then the normalized relative
        /// path.
        /// </summary>
        private readonly Dictionary<string, string> alerts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly object progressGate = new object();
        /// <summary>
        /// Latest client-reported progress per directory. UpdateDirProgress replaces the whole set
        /// on each call.
        /// </summary>
        private readonly Dictionary<string, DirProgress> dirProgress = new Dictionary<string, DirProgress>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time each dirProgress entry was stored. GetDirProgress drops entries older than 15
        /// seconds.
        /// </summary>
        private readonly Dictionary<string, DateTime> progressUpdated = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public UploadManager(FileCatalog catalog)
        {
            this.catalog = catalog;
            // Runs once, before the sweeper starts. It removes leftover session directories from
            // earlier runs whose last write time is 24 hours or more ago.
            CleanupOldSessions();
            sweeper = new Thread(SweepLoop);
            sweeper.IsBackground = true;
            sweeper.Name = "UploadSweeper";
            sweeper.Start();
        }

        private static void CleanupOldSessions()
        {
            try
            {
                if (!Directory.Exists(AppPaths.UploadsDir)) { return; }
                string[] dirs = Directory.GetDirectories(AppPaths.UploadsDir);
                DateTime now = DateTime.UtcNow;
                for (int i = 0; i < dirs.Length; i++)
                {
                    try
                    {
                        // Age comes from the directory's last write time, which WriteChunk
                        // refreshes after every chunk, so a directory still receiving chunks is
                        // not removed.
                        if ((now - Directory.GetLastWriteTimeUtc(dirs[i])).TotalHours >= 24.0)
                        {
                            Directory.Delete(dirs[i], true);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sleeps ten minutes before each pass, so the first sweep runs ten minutes after
        /// construction. Exceptions are swallowed so that one failed pass does not end the
        /// background thread.
        /// </summary>
        private void SweepLoop()
        {
            while (true)
            {
                Thread.Sleep(10 * 60 * 1000);
                try { Sweep(); } catch { }
            }
        }

        /// <summary>
        /// Expired sessions are collected and unregistered under gate, but their directories are
        /// deleted after the lock is released, so disk work does not block Find or Init. Slots idle
        /// for five minutes are then freed, which lets an abandoned upload stop counting against
        /// MaxConcurrent.
        /// </summary>
        private void Sweep()
        {
            List<Session> expired = new List<Session>();
            lock (gate)
            {
                List<string> keys = new List<string>(sessions.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    Session session = sessions[keys[i]];
                    // The 24-hour limit uses LastActiveUtc, which Init and WriteChunk refresh and
                    // LoadSession seeds from the directory write time.
                    if ((DateTime.UtcNow - session.LastActiveUtc).TotalHours >= 24.0) { expired.Add(session); }
                }
                for (int i = 0; i < expired.Count; i++) { sessions.Remove(expired[i].Id); }
            }
            for (int i = 0; i < expired.Count; i++) { DeleteSessionDir(expired[i].Id); }

            lock (activeGate)
            {
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, DateTime> pair in active)
                {
                    if ((DateTime.UtcNow - pair.Value).TotalMinutes >= 5.0) { stale.Add(pair.Key); }
                }
                for (int i = 0; i < stale.Count; i++) { active.Remove(stale[i]); }
            }
        }

        private static string SessionDirOf(string id) { return Path.Combine(AppPaths.UploadsDir, id); }

        private static void DeleteSessionDir(string id)
        {
            try
            {
                string dir = SessionDirOf(id);
                if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
            }
            catch { }
        }

        /// <summary>
        /// Read from configuration on every call, so a changed limit applies to the next TryEnter
        /// without a restart.
        /// </summary>
        private int MaxConcurrent
        {
            get { return ConfigStore.Instance.Read(c => c.MaxConcurrent); }
        }

        /// <summary>
        /// Returns Status "error" with a message for invalid input. It returns "skipped",
        /// "duplicate" or "nameConflict" when the client must decide, and "ok" with the upload id
        /// and already-present chunk indexes when uploading can proceed. Checks run in order:
        /// directory known, file name safe, type whitelisted, size positive, hash well-formed,
        /// folder resolvable.
        /// </summary>
        public InitResult Init(InitRequest request)
        {
            InitResult result = new InitResult();
            result.Status = "error";
            if (request == null) { result.Error = "请求无效"; return result; }
            string dirId = request.DirId;
            string name = request.Name;
            if (string.IsNullOrEmpty(dirId) || string.IsNullOrEmpty(name))
            {
                result.Error = "参数无效"; return result;
            }
            FileCatalog.DirectoryState state = catalog.GetState(dirId);
            if (state == null) { result.Error = "目录不在列表中"; return result; }
            if (!catalog.IsSafeFileName(name)) { result.Error = "文件名无效"; return result; }
            if (!catalog.IsWhitelisted(name)) { result.Error = "文件类型不允许"; return result; }
            if (request.Size <= 0) { result.Error = "文件为空"; return result; }

            // The hash is optional. When given, it is trimmed and lower-cased so that equal hashes
            // produce the same session id. An empty hash skips the duplicate search entirely.
            string hash = string.IsNullOrEmpty(request.Hash) ? "" : request.Hash.Trim().ToLowerInvariant();
            if (hash.Length > 0 && !Hashing.LooksLikeHash(hash)) { result.Error = "校验值无效"; return result; }

            string folder = FileCatalog.NormalizeRel(request.Folder);
            string folderFull;
            if (!catalog.TryResolve(dirId, folder, out folderFull) || !Directory.Exists(folderFull))
            {
                result.Error = "目标文件夹不存在"; return result;
            }
            string action = (request.Action ?? "").Trim().ToLowerInvariant();
            string targetName = name;
            bool overwrite = false;

            string sameNameFull = Path.Combine(folderFull, targetName);
            bool conflict = File.Exists(sameNameFull);

            if (hash.Length > 0)
            {
                // The same-name path is passed only when the client asked to overwrite and that
                // file exists. With a match, "skip" ends with skipped, "rename" continues under a
                // unique name, and every other action, overwrite included, returns duplicate with
                // the existing path.
                string dupFull = catalog.FindByHash(hash, request.Size, (action == "overwrite" && conflict) ? sameNameFull : null);
                if (dupFull != null)
                {
                    if (action == "skip") { result.Status = "skipped"; return result; }
                    if (action != "rename") { result.Status = "duplicate"; result.ExistingPath = dupFull; return result; }
                    targetName = FileCatalog.UniqueName(folderFull, targetName);
                }
            }

            // Conflict is computed from the original name. Overwrite marks the session to replace
            // the file, rename picks a free name, and any other action returns nameConflict with
            // the existing file's size and local-time timestamp so the client can ask the user.
            if (conflict)
            {
                if (action == "overwrite") { overwrite = true; }
                else if (action == "rename") { targetName = FileCatalog.UniqueName(folderFull, targetName); }
                else
                {
                    result.Status = "nameConflict";
                    result.TargetName = targetName;
                    try
                    {
                        FileInfo existing = new FileInfo(Path.Combine(folderFull, targetName));
                        if (existing.Exists)
                        {
                            result.ExistingSize = existing.Length;
                            result.ExistingTime = existing.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                    catch { }
                    return result;
                }
            }

            // Ceiling division. For example, a 10,485,760-byte file gives (10485760 + 4194303) /
            // 4194304 = 3 chunks: two of 4 MiB and a last one of 2 MiB.
            int totalChunks = (int)((request.Size + ChunkSize - 1) / ChunkSize);
            if (totalChunks <= 0) { totalChunks = 1; }

            // The id is a SHA-256 of every choice that shapes the result. Repeating the same Init
            // after an interruption or restart yields the same id and therefore finds the same
            // chunk directory. Changing any field, such as the overwrite choice or the resolved
            // name, starts a separate session.
            string id = Hashing.Sha256String(dirId + "|" + folder + "|" + request.Name + "|" + request.Size + "|" + hash + "|" + targetName + "|" + (overwrite ? "1" : "0"));
            Session session;
            lock (gate)
            {
                // Lookup order is memory, then meta.json on disk, then a fresh session. The fresh
                // case creates the chunk directory and writes meta.json before registering, so a
                // later restart can reload it.
                if (!sessions.TryGetValue(id, out session))
                {
                    session = LoadSession(id);
                    if (session == null)
                    {
                        session = new Session();
                        session.Id = id;
                        session.DirId = dirId;
                        session.Folder = folder;
                        session.OriginalName = request.Name;
                        session.TargetName = targetName;
                        session.Size = request.Size;
                        session.Hash = hash;
                        session.TotalChunks = totalChunks;
                        session.Overwrite = overwrite;
                        session.SessionDir = SessionDirOf(id);
                        session.LastActiveUtc = DateTime.UtcNow;
                        Directory.CreateDirectory(session.SessionDir);
                        Directory.CreateDirectory(Path.Combine(session.SessionDir, "chunks"));
                        SaveMeta(session);
                    }
                    sessions[id] = session;
                }
            }

            List<int> uploaded = new List<int>();
            long received = 0;
            // Rebuilds Received and the list of uploaded indexes from the chunk files actually on
            // disk, so the client resends only missing chunks. Files that cannot be inspected are
            // treated as missing.
            lock (session.Gate)
            {
                for (int i = 0; i < session.TotalChunks; i++)
                {
                    string chunkPath = Path.Combine(session.SessionDir, "chunks", i.ToString(CultureInfo.InvariantCulture) + ".bin");
                    try
                    {
                        if (File.Exists(chunkPath))
                        {
                            uploaded.Add(i);
                            received += new FileInfo(chunkPath).Length;
                        }
                    }
                    catch { }
                }
                session.Received = received;
                session.LastActiveUtc = DateTime.UtcNow;
            }

            result.Status = "ok";
            result.UploadId = session.Id;
            result.ChunkSize = ChunkSize;
            result.Uploaded = uploaded;
            result.TargetName = session.TargetName;
            return result;
        }

        /// <summary>
        /// Returns null when meta.json is absent, unreadable, or records a different id.
        /// LastActiveUtc is taken from the directory write time, so a reloaded session ages from
        /// its last chunk. A stored TotalChunks of zero or less is recomputed from Size.
        /// </summary>
        private Session LoadSession(string id)
        {
            try
            {
                string dir = SessionDirOf(id);
                string metaPath = Path.Combine(dir, "meta.json");
                if (!File.Exists(metaPath)) { return null; }
                string text = File.ReadAllText(metaPath, Encoding.UTF8);
                Meta meta = json.Deserialize<Meta>(text);
                if (meta == null || meta.Id != id) { return null; }
                Session session = new Session();
                session.Id = meta.Id;
                session.DirId = meta.DirId;
                session.Folder = meta.Folder;
                session.OriginalName = meta.OriginalName;
                session.TargetName = meta.TargetName;
                session.Size = meta.Size;
                session.Hash = meta.Hash;
                session.TotalChunks = meta.TotalChunks;
                session.Overwrite = meta.Overwrite;
                session.SessionDir = dir;
                session.LastActiveUtc = Directory.GetLastWriteTimeUtc(dir);
                if (session.TotalChunks <= 0) { session.TotalChunks = (int)((session.Size + ChunkSize - 1) / ChunkSize); }
                return session;
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the fixed session fields as UTF-8 without a byte order mark. Write failures are
        /// ignored, which leaves the session usable in memory but not reloadable after a restart.
        /// </summary>
        private void SaveMeta(Session session)
        {
            try
            {
                Meta meta = new Meta();
                meta.Id = session.Id;
                meta.DirId = session.DirId;
                meta.Folder = session.Folder;
                meta.OriginalName = session.OriginalName;
                meta.TargetName = session.TargetName;
                meta.Size = session.Size;
                meta.Hash = session.Hash;
                meta.TotalChunks = session.TotalChunks;
                meta.Overwrite = session.Overwrite;
                string text = json.Serialize(meta);
                File.WriteAllText(Path.Combine(session.SessionDir, "meta.json"), text, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Null or empty ids return null. Otherwise the session comes from memory or disk, and a
        /// disk hit is cached so later calls share the same Session object and its Gate.
        /// </summary>
        private Session Find(string id)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            lock (gate)
            {
                Session session;
                if (sessions.TryGetValue(id, out session)) { return session; }
                session = LoadSession(id);
                if (session != null) { sessions[id] = session; }
                return session;
            }
        }

        /// <summary>
        /// An id that already holds a slot only refreshes its timestamp and always succeeds. A new
        /// id is refused once the count reaches MaxConcurrent; for example, with a limit of 2 and
        /// two ids active, a third id gets false, and WriteChunk answers "busy".
        /// </summary>
        private bool TryEnter(string id)
        {
            lock (activeGate)
            {
                if (active.ContainsKey(id))
                {
                    active[id] = DateTime.UtcNow;
                    return true;
                }
                if (active.Count >= MaxConcurrent) { return false; }
                active[id] = DateTime.UtcNow;
                return true;
            }
        }

        private void Leave(string id)
        {
            lock (activeGate)
            {
                active.Remove(id);
            }
        }

        /// <summary>
        /// Returns null on success, otherwise an error text, with "busy" meaning no concurrency
        /// slot. Size is checked before a slot is taken. The slot stays held across chunks until
        /// Complete, Cancel, or the five-minute sweep releases it.
        /// </summary>
        public string WriteChunk(string id, int index, Stream body, long length)
        {
            Session session = Find(id);
            if (session == null) { return "上传任务不存在"; }
            if (index < 0 || index >= session.TotalChunks) { return "分块序号无效"; }
            long expected = ChunkSize;
            // The last chunk must hold exactly the remainder. With the 3-chunk example, index 2
            // expects 10485760 - 2 * 4194304 = 2097152 bytes.
            if (index == session.TotalChunks - 1) { expected = session.Size - ((long)index) * ChunkSize; }
            if (length != expected) { return "分块大小不符"; }
            if (!TryEnter(id)) { return "busy"; }
            try
            {
                lock (session.Gate)
                {
                    string chunksDir = Path.Combine(session.SessionDir, "chunks");
                    Directory.CreateDirectory(chunksDir);
                    string chunkPath = Path.Combine(chunksDir, index.ToString(CultureInfo.InvariantCulture) + ".bin");
                    // Data goes to a .tmp file first and is renamed only when complete, because
                    // Init counts any existing .bin file as uploaded.
                    string tmpPath = chunkPath + ".tmp";
                    long previous = 0;
                    // Length of any chunk being replaced, subtracted below so that resending a
                    // chunk does not count its bytes twice.
                    try { if (File.Exists(chunkPath)) { previous = new FileInfo(chunkPath).Length; } } catch { }
                    using (FileStream output = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        long remaining = length;
                        while (remaining > 0)
                        {
                            int want = buffer.Length;
                            if (want > remaining) { want = (int)remaining; }
                            int read = body.Read(buffer, 0, want);
                            // A read of zero means the body ended early. The loop stops, and the
                            // shortfall check below discards the temp file.
                            if (read <= 0) { break; }
                            output.Write(buffer, 0, read);
                            remaining -= read;
                        }
                        if (remaining != 0)
                        {
                            output.Close();
                            try { File.Delete(tmpPath); } catch { }
                            return "分块不完整";
                        }
                    }
                    if (File.Exists(chunkPath)) { File.Delete(chunkPath); }
                    File.Move(tmpPath, chunkPath);
                    // Resending a 4 MiB chunk adds 4194304 - 4194304 = 0, while a new chunk adds
                    // its full length. The total is clamped to stay non-negative.
                    session.Received += length - previous;
                    if (session.Received < 0) { session.Received = 0; }
                    session.LastActiveUtc = DateTime.UtcNow;
                    // Touching the directory keeps its write time current for CleanupOldSessions
                    // and for LastActiveUtc in LoadSession.
                    try { Directory.SetLastWriteTimeUtc(session.SessionDir, DateTime.UtcNow); } catch { }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any I/O failure is reported as its exception message instead of being thrown to
                // the caller.
                return ex.Message;
            }
        }

        public sealed class CompleteResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public string SavedName { get; set; }
            public string RelPath { get; set; }
            public string DirId { get; set; }
        }

        /// <summary>
        /// Setting Completing under Gate makes a second Complete fail with an in-progress error and
        /// makes Cancel refuse. The needed fields are copied inside the lock so the long assembly
        /// runs without holding it. Every failure path clears Completing so the client can retry.
        /// </summary>
        public CompleteResult Complete(string id)
        {
            CompleteResult result = new CompleteResult();
            Session session = Find(id);
            if (session == null) { result.Error = "上传任务不存在"; return result; }

            string dirId;
            string folder;
            long size;
            int totalChunks;
            string hash;
            string targetName;
            bool overwrite;
            string sessionDir;

            lock (session.Gate)
            {
                if (session.Completing) { result.Error = "正在处理"; return result; }
                // Received counts bytes from chunk writes, so this only tells whether enough data
                // arrived. The loop below still requires each chunk file to be present.
                if (session.Received < session.Size) { result.Error = "分块不完整"; return result; }
                session.Completing = true;
                dirId = session.DirId;
                folder = session.Folder;
                size = session.Size;
                totalChunks = session.TotalChunks;
                hash = session.Hash;
                targetName = session.TargetName;
                overwrite = session.Overwrite;
                sessionDir = session.SessionDir;
            }

            // Assembled inside the session directory first, so the target folder never holds a
            // partial file.
            string assembled = Path.Combine(sessionDir, "assembled.bin");
            try
            {
                using (FileStream output = new FileStream(assembled, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
                {
                    for (int i = 0; i < totalChunks; i++)
                    {
                        string chunkPath = Path.Combine(sessionDir, "chunks", i.ToString(CultureInfo.InvariantCulture) + ".bin");
                        if (!File.Exists(chunkPath))
                        {
                            result.Error = "分块缺失";
                            lock (session.Gate) { session.Completing = false; }
                            return result;
                        }
                        using (FileStream input = new FileStream(chunkPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                        {
                            byte[] buffer = new byte[1048576];
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                            }
                        }
                    }
                }

                // The directory and folder are checked again because they may have been removed
                // since Init.
                FileCatalog.DirectoryState state = catalog.GetState(dirId);
                if (state == null) { result.Error = "目录不在列表中"; lock (session.Gate) { session.Completing = false; } return result; }
                string folderFull;
                if (!catalog.TryResolve(dirId, folder, out folderFull) || !Directory.Exists(folderFull))
                {
                    result.Error = "目标文件夹不存在";
                    lock (session.Gate) { session.Completing = false; }
                    return result;
                }

                string targetFull = Path.Combine(folderFull, targetName);
                // If a file has appeared at the target since Init, a non-overwrite session moves
                // to a fresh unique name. An overwrite session recycles the existing file first
                // and aborts if that fails.
                if (File.Exists(targetFull))
                {
                    if (!overwrite)
                    {
                        targetName = FileCatalog.UniqueName(folderFull, targetName);
                        targetFull = Path.Combine(folderFull, targetName);
                    }
                    else if (!FileCatalog.Recycle(targetFull))
                    {
                        result.Error = "无法替换同名文件";
                        lock (session.Gate) { session.Completing = false; }
                        return result;
                    }
                }

                // When Move throws an IOException, a copy with overwrite followed by deleting the
                // assembled file is used instead.
                try
                {
                    File.Move(assembled, targetFull);
                }
                catch (IOException)
                {
                    File.Copy(assembled, targetFull, true);
                    try { File.Delete(assembled); } catch { }
                }

                // The relative path uses a backslash separator, and an empty folder means the
                // directory root.
                string rel = folder.Length == 0 ? targetName : folder + "\\" + targetName;
                long modified = 0;
                // If the saved file's time cannot be read, the current time is recorded instead.
                try { modified = File.GetLastWriteTimeUtc(targetFull).Ticks; } catch { modified = DateTime.UtcNow.Ticks; }

                catalog.AddUploadedEntry(dirId, rel, size, modified, hash);
                catalog.InvalidateTree(dirId);

                result.Ok = true;
                result.SavedName = targetName;
                result.RelPath = rel;
                result.DirId = dirId;

                // Verification runs only when the client supplied a hash. The result arrives later
                // as an alert and does not affect the returned result.
                if (!string.IsNullOrEmpty(hash))
                {
                    VerifyInBackground(dirId, rel, targetFull, hash);
                }

                // Cleanup order: chunk data on disk, then the in-memory session, then the
                // concurrency slot.
                DeleteSessionDir(id);
                lock (gate) { sessions.Remove(id); }
                Leave(id);
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                lock (session.Gate) { session.Completing = false; }
                return result;
            }
        }

        /// <summary>
        /// Returns false for an unknown id or a session that is being completed. Otherwise it
        /// forgets the session, frees its slot and deletes its chunk directory.
        /// </summary>
        public bool Cancel(string id)
        {
            Session session = Find(id);
            if (session == null) { return false; }
            lock (session.Gate) { if (session.Completing) { return false; } }
            lock (gate) { sessions.Remove(id); }
            Leave(id);
            DeleteSessionDir(id);
            return true;
        }

        /// <summary>
        /// Rehashes the saved file on the thread pool. A match clears any alert for that path and a
        /// mismatch sets one. If the file cannot be read, nothing changes. The share flags let
        /// other code write or delete the file while it is being hashed.
        /// </summary>
        private void VerifyInBackground(string dirId, string rel, string fullPath, string hash)
        {
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    string actual;
                    using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1048576))
                    {
                        actual = Hashing.Sha256Stream(stream);
                    }
                    if (string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        ClearAlert(dirId, rel);
                    }
                    else
                    {
                        SetAlert(dirId, rel, "校验失败");
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Normalizing the relative path makes the different spellings that NormalizeRel maps to
        /// one form share a key. For dirId d1 and a path that normalizes to a\b.txt, the key is
        /// d1|a\b.txt.
        /// </summary>
        private static string AlertKey(string dirId, string rel)
        {
            return (dirId ?? "") + "|" + FileCatalog.NormalizeRel(rel);
        }

        public string GetAlert(string dirId, string rel)
        {
            lock (alertGate)
            {
                string value;
                return alerts.TryGetValue(AlertKey(dirId, rel), out value) ? value : null;
            }
        }

        public void SetAlert(string dirId, string rel, string message)
        {
            lock (alertGate)
            {
                alerts[AlertKey(dirId, rel)] = message;
            }
        }

        public void ClearAlert(string dirId, string rel)
        {
            lock (alertGate)
            {
                alerts.Remove(AlertKey(dirId, rel));
            }
        }

        /// <summary>
        /// Moves a single alert to the new path. It does nothing when the old path has no alert.
        /// </summary>
        public void RenameAlert(string dirId, string oldRel, string newRel)
        {
            lock (alertGate)
            {
                string oldKey = AlertKey(dirId, oldRel);
                string value;
                if (!alerts.TryGetValue(oldKey, out value)) { return; }
                alerts.Remove(oldKey);
                alerts[AlertKey(dirId, newRel)] = value;
            }
        }

        /// <summary>
        /// The trailing backslash in each prefix limits matches to entries beneath the folder, so
        /// renaming a does not touch a sibling such as ab. For example, with old a and new c, key
        /// d1|a\x\y.txt becomes d1|c\x\y.txt. Keys are copied first because the dictionary is
        /// modified inside the loop.
        /// </summary>
        public void RenameAlertFolder(string dirId, string oldRel, string newRel)
        {
            lock (alertGate)
            {
                string oldPrefix = (dirId ?? "") + "|" + FileCatalog.NormalizeRel(oldRel) + "\\";
                string newPrefix = (dirId ?? "") + "|" + FileCatalog.NormalizeRel(newRel) + "\\";
                List<string> keys = new List<string>(alerts.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = keys[i];
                    if (!key.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)) { continue; }
                    string value = alerts[key];
                    alerts.Remove(key);
                    alerts[newPrefix + key.Substring(oldPrefix.Length)] = value;
                }
            }
        }

        /// <summary>
        /// Removes alerts for every path beneath the folder. The trailing backslash keeps sibling
        /// folders whose names share the prefix.
        /// </summary>
        public void RemoveAlertFolder(string dirId, string rel)
        {
            lock (alertGate)
            {
                string prefix = (dirId ?? "") + "|" + FileCatalog.NormalizeRel(rel) + "\\";
                List<string> keys = new List<string>(alerts.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        alerts.Remove(keys[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot of one directory's upload progress as reported by the client. GetDirProgress
        /// hands out copies, so callers cannot change stored entries.
        /// </summary>
        public sealed class DirProgress
        {
            public string DirId;
            public int Active;
            public int Saving;
            public long DoneBytes;
            public long TotalBytes;
        }

        /// <summary>
        /// Replaces all stored progress. A null list clears it. Entries without a DirId, with
        /// Active of zero or less, or with TotalBytes of zero or less are dropped. Saving is
        /// floored at 0 and DoneBytes is clamped to [0, TotalBytes], so 120 of 100 becomes 100. For
        /// a repeated DirId the last entry wins.
        /// </summary>
        public void UpdateDirProgress(List<DirProgressEntry> entries)
        {
            lock (progressGate)
            {
                dirProgress.Clear();
                progressUpdated.Clear();
                if (entries == null) { return; }
                DateTime now = DateTime.UtcNow;
                for (int i = 0; i < entries.Count; i++)
                {
                    DirProgressEntry entry = entries[i];
                    if (entry == null || string.IsNullOrEmpty(entry.DirId) || entry.Active <= 0 || entry.TotalBytes <= 0) { continue; }
                    DirProgress p = new DirProgress();
                    p.DirId = entry.DirId;
                    p.Active = entry.Active;
                    p.Saving = entry.Saving < 0 ? 0 : entry.Saving;
                    p.TotalBytes = entry.TotalBytes;
                    long done = entry.DoneBytes;
                    if (done < 0) { done = 0; }
                    if (done > entry.TotalBytes) { done = entry.TotalBytes; }
                    p.DoneBytes = done;
                    dirProgress[entry.DirId] = p;
                    progressUpdated[entry.DirId] = now;
                }
            }
        }

        /// <summary>
        /// Returns copies of entries updated less than 15 seconds ago and removes older ones. The
        /// stale keys are collected first and removed after the loop, because the dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        public List<DirProgress> GetDirProgress()
        {
            List<DirProgress> list = new List<DirProgress>();
            lock (progressGate)
            {
                DateTime now = DateTime.UtcNow;
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, DirProgress> pair in dirProgress)
                {
                    DateTime updated;
                    if (progressUpdated.TryGetValue(pair.Key, out updated) && (now - updated).TotalSeconds >= 15.0)
                    {
                        stale.Add(pair.Key);
                        continue;
                    }
                    DirProgress p = new DirProgress();
                    p.DirId = pair.Value.DirId;
                    p.Active = pair.Value.Active;
                    p.Saving = pair.Value.Saving;
                    p.DoneBytes = pair.Value.DoneBytes;
                    p.TotalBytes = pair.Value.TotalBytes;
                    list.Add(p);
                }
                for (int i = 0; i < stale.Count; i++)
                {
                    dirProgress.Remove(stale[i]);
                    progressUpdated.Remove(stale[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Total bytes of all files under the uploads and temp directories, recursively.
        /// </summary>
        public long CacheBytes()
        {
            return DirBytes(AppPaths.UploadsDir) + DirBytes(AppPaths.TmpDir);
        }

        /// <summary>
        /// Missing directories count as 0, and files that cannot be inspected are skipped.
        /// </summary>
        private static long DirBytes(string dir)
        {
            long total = 0;
            try
            {
                if (!Directory.Exists(dir)) { return 0; }
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    try { total += new FileInfo(files[i]).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Deletes every subdirectory and file but keeps the directory itself. Each failure is
        /// skipped so the remaining entries are still tried.
        /// </summary>
        private static void DeleteContents(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) { return; }
                string[] dirs = Directory.GetDirectories(dir);
                for (int i = 0; i < dirs.Length; i++)
                {
                    try { Directory.Delete(dirs[i], true); } catch { }
                }
                string[] files = Directory.GetFiles(dir);
                for (int i = 0; i < files.Length; i++)
                {
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Refuses with false while any upload holds a concurrency slot. On success, cleared holds
        /// the byte total measured before deletion, and the in-memory sessions are dropped along
        /// with their directories.
        /// </summary>
        public bool ClearCache(out long cleared)
        {
            cleared = 0;
            lock (activeGate)
            {
                if (active.Count > 0) { return false; }
            }
            cleared = CacheBytes();
            lock (gate) { sessions.Clear(); }
            DeleteContents(AppPaths.UploadsDir);
            DeleteContents(AppPaths.TmpDir);
            return true;
        }

        /// <summary>
        /// True when any in-memory session has received bytes. The sessions are copied under gate
        /// and then each Gate is taken on its own, so the two locks are never held together.
        /// </summary>
        public bool HasActive
        {
            get
            {
                List<Session> list = new List<Session>();
                lock (gate)
                {
                    foreach (Session session in sessions.Values) { list.Add(session); }
                }
                for (int i = 0; i < list.Count; i++)
                {
                    Session session = list[i];
                    lock (session.Gate)
                    {
                        if (session.Received > 0) { return true; }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// One upload in progress. Received, Completing and LastActiveUtc change while the session
        /// is in use and are read and written under Gate.
        /// </summary>
        public sealed class Session
        {
            public string Id;
            public string DirId;
            public string Folder;
            public string OriginalName;
            public string TargetName;
            public long Size;
            public string Hash;
            public int TotalChunks;
            public long Received;
            public bool Overwrite;
            public bool Completing;
            public DateTime LastActiveUtc;
            public string SessionDir;
            public readonly object Gate = new object();
        }

        /// <summary>
        /// The persisted form of a session in meta.json. Received, Completing and LastActiveUtc are
        /// not stored; Init rebuilds Received by scanning the chunk files.
        /// </summary>
        public sealed class Meta
        {
            public string Id { get; set; }
            public string DirId { get; set; }
            public string Folder { get; set; }
            public string OriginalName { get; set; }
            public string TargetName { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
            public int TotalChunks { get; set; }
            public bool Overwrite { get; set; }
        }

        /// <summary>
        /// Action is trimmed and compared case-insensitively against skip, rename and overwrite.
        /// Any other value makes Init return duplicate or nameConflict for the client to resolve.
        /// </summary>
        public sealed class InitRequest
        {
            public string DirId { get; set; }
            public string Folder { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
            public string Action { get; set; }
        }

        /// <summary>
        /// Status is one of error, skipped, duplicate, nameConflict or ok. Which other properties
        /// are filled depends on that status.
        /// </summary>
        public sealed class InitResult
        {
            public string Status { get; set; }
            public string UploadId { get; set; }
            public int ChunkSize { get; set; }
            public List<int> Uploaded { get; set; }
            public string TargetName { get; set; }
            public string ExistingPath { get; set; }
            public long ExistingSize { get; set; }
            public string ExistingTime { get; set; }
            public string Error { get; set; }
        }
    }
}
