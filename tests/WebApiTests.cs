/*
 * Drives the JSON HTTP API against one ServerHost that IClassFixture shares across every test in
 * the class, so each test works in its own subfolder of the host root. Uploads follow the order
 * the server needs: init with size and SHA-256, then each chunk by index, then complete. The tests
 * cover sign-in, browsing, upload resume, duplicate and name-conflict handling, the concurrency
 * limit, file and folder edits, roster, progress, shutdown and the served page. Settings changed
 * in the shared config are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace _dormeNo.Tests
{
    /// <summary>
    /// The JSON API over HTTP, against a real server joined to a real catalog and upload manager.
    /// </summary>
    public sealed class WebApiTests : IClassFixture<ServerHost>
    {
        private readonly ServerHost host;

        public WebApiTests(ServerHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Returns the bare name, which the API takes as a folder relative to the root.
        /// </summary>
        private string Folder(string name)
        {
            Directory.CreateDirectory(Path.Combine(host.Root, name));
            return name;
        }

        private static string Sha(byte[] data)
        {
            // Lowercase hex with no dashes, the form the catalog's HashOf and the check reply are
            // compared against.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// An empty action is the first attempt; "skip", "rename" and "overwrite" answer a reported
        /// duplicate or name conflict.
        /// </summary>
        private Reply Init(string folder, string name, byte[] data, string action = "")
        {
            return host.Send("POST", "/api/upload/init", new { DirId = host.DirId, Folder = folder, Name = name, Size = data.Length, Hash = Sha(data), Action = action });
        }

        private Reply Chunk(string id, int index, byte[] data)
        {
            return host.Send("PUT", "/api/upload/chunk?id=" + id + "&index=" + index, data);
        }

        /// <summary>
        /// Init, every chunk, and complete; the completed reply is returned.
        /// </summary>
        private Reply Upload(string folder, string name, byte[] data, string action = "")
        {
            Reply init = Init(folder, name, data, action);
            Assert.Equal("ok", init["Status"]);
            string id = (string)init["UploadId"];
            // Chunk i covers bytes from i*ChunkSize up to the next boundary. For ChunkSize+1000
            // bytes the loop sends index 0 with ChunkSize bytes, then index 1 with 1000, and stops
            // once i*ChunkSize reaches the length.
            for (int i = 0; i * UploadManager.ChunkSize < data.Length; i++)
                Assert.Equal(200, Chunk(id, i, data.Skip(i * UploadManager.ChunkSize).Take(UploadManager.ChunkSize).ToArray()).Status);
            return host.Send("POST", "/api/upload/complete", new { Id = id });
        }

        private static byte[] Bytes(int size, int seed)
        {
            // A seeded Random gives repeatable bytes, and each test's own seed keeps contents
            // distinct so duplicate detection only fires where intended.
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        [Fact]
        public void SignInGuardsEveryRouteWhileAPasswordIsSet()
        {
            // With no password set, sign-in is not required and routes answer 200.
            Assert.Equal(false, host.Send("GET", "/api/auth")["Required"]);
            Assert.Equal(200, host.Send("GET", "/api/dirs").Status);
            host.Auth.SetPassword("pw");
            try
            {
                Assert.Equal(true, host.Send("GET", "/api/auth")["Required"]);
                Assert.Equal(401, host.Send("GET", "/api/dirs").Status);
                Assert.Equal(401, host.Send("POST", "/api/login", new { Password = "bad" }).Status);
                // The stored hash is stretched; one in the older single SHA-256 form still signs in
                // and is then stored stretched.
                string salt = ConfigStore.Instance.Read(c => c.PasswordSalt), single = Hashing.Sha256String(salt + "|pw");
                Assert.NotEqual(single, ConfigStore.Instance.Read(c => c.PasswordHash));
                ConfigStore.Instance.Mutate(c => c.PasswordHash = single);
                Assert.Equal(200, host.Send("POST", "/api/login", new { Password = "pw" }).Status);
                Assert.NotEqual(single, ConfigStore.Instance.Read(c => c.PasswordHash));
                // A fresh login's token goes in the X-Token header, while a made-up token is
                // refused even on shutdown.
                string token = (string)host.Send("POST", "/api/login", new { Password = "pw" })["Token"];
                Assert.Equal(200, host.Send("GET", "/api/dirs", null, token).Status);
                Assert.Equal(401, host.Send("POST", "/api/shutdown", new { }, "made-up").Status);
            }
            finally { host.Auth.SetPassword(null); }
            // Clearing the password lifts the sign-in requirement, and an unknown route answers
            // 404.
            Assert.Equal(false, host.Send("GET", "/api/auth")["Required"]);
            Assert.Equal(404, host.Send("GET", "/api/nothing").Status);
        }

        [Fact]
        public void BrowsingListsDirectoriesTreeFoldersAndAPageOfFiles()
        {
            string folder = Folder("browse");
            Directory.CreateDirectory(Path.Combine(host.Root, "browse", "inner"));
            File.WriteAllText(Path.Combine(host.Root, "browse", "b.pptx"), "bb");
            File.WriteAllText(Path.Combine(host.Root, "browse", "a.pptx"), "a");
            File.WriteAllText(Path.Combine(host.Root, "browse", "c.xyz"), "c");
            // Alerts are keyed by directory id and backslash relative path, and appear in the
            // listing's Alert field.
            host.Uploads.SetAlert(host.DirId, "browse\\b.pptx", "校验失败");
            Assert.Contains(host.Send("GET", "/api/dirs").Array, d => (string)((Dictionary<string, object>)d)["Id"] == host.DirId);
            Assert.Contains("\"inner\"", host.Send("GET", "/api/tree?dir=" + host.DirId).Text);
            Assert.Equal("browse\\inner", ((Dictionary<string, object>)host.Send("GET", "/api/folders?dir=" + host.DirId + "&folder=browse").Array[0])["RelPath"]);
            // Only the two .pptx files count toward Total. Sorted by size descending with page
            // size 1, the 2-byte b.pptx comes before the 1-byte a.pptx.
            Reply files = host.Send("GET", "/api/files?dir=" + host.DirId + "&folder=" + folder + "&page=1&size=1&sort=size&desc=1");
            Assert.Equal(2, files["Total"]);
            Dictionary<string, object> first = (Dictionary<string, object>)((System.Collections.ArrayList)files["Files"])[0];
            Assert.Equal("b.pptx", first["Name"]);
            Assert.Equal("校验失败", first["Alert"]);
        }

        [Fact]
        public void TwoChunkUploadSavesTheBytesAndIndexesThem()
        {
            string folder = Folder("upload");
            // ChunkSize+1000 bytes forces two chunks, the second one partial.
            byte[] data = Bytes(UploadManager.ChunkSize + 1000, 1);
            // An alert left on the name is cleared once the saved bytes match the declared hash.
            host.Uploads.SetAlert(host.DirId, "upload\\lesson.mp4", "校验失败");
            Reply done = Upload(folder, "lesson.mp4", data);
            Assert.Equal(true, done["Ok"]);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(host.Root, "upload", "lesson.mp4")));
            Assert.Equal(Sha(data), host.Catalog.HashOf(host.DirId, "upload\\lesson.mp4"));
            Assert.Equal(data.Length, ((Dictionary<string, object>)done["File"])["Size"]);
            // Reads one file's Alert through the listing API; alerts change asynchronously, so
            // callers poll it.
            Func<string, object> alertOf = name => ((System.Collections.ArrayList)host.Send("GET", "/api/files?dir=" + host.DirId + "&folder=" + folder + "&page=1&size=10&sort=name")["Files"])
                .Cast<Dictionary<string, object>>().Single(f => (string)f["Name"] == name)["Alert"];
            TestSupport.WaitFor(() => alertOf("lesson.mp4") == null);

            // Bytes that differ from the declared hash are saved, then flagged.
            byte[] bad = Bytes(30, 10);
            // The declared hash is of seed-11 bytes while seed-10 bytes are sent, so complete
            // still reports Ok and the alert appears later.
            string id = (string)host.Send("POST", "/api/upload/init", new { DirId = host.DirId, Folder = folder, Name = "bad.mp4", Size = bad.Length, Hash = Sha(Bytes(30, 11)) })["UploadId"];
            Assert.Equal(200, Chunk(id, 0, bad).Status);
            Assert.Equal(true, host.Send("POST", "/api/upload/complete", new { Id = id })["Ok"]);
            TestSupport.WaitFor(() => (string)alertOf("bad.mp4") == "校验失败");

            // An upload saved while an index pass is hashing stays in the index that pass publishes.
            File.WriteAllBytes(Path.Combine(host.Root, "upload", "big.mp4"), new byte[64 * 1024 * 1024]);
            FileCatalog.DirectoryState state = host.Catalog.GetState(host.DirId);
            host.Catalog.Reindex(host.DirId);
            // Waits until the pass has counted the big file but not finished; the index that pass
            // publishes must still hold during.mp4's hash.
            TestSupport.WaitFor(() => state.IndexTotalBytes >= 64 * 1024 * 1024 && state.IndexDone < state.IndexTotal);
            byte[] during = Bytes(40, 12);
            Upload(folder, "during.mp4", during);
            TestSupport.WaitFor(() => !state.Indexing);
            Assert.Equal(Sha(during), host.Catalog.HashOf(host.DirId, "upload\\during.mp4"));
        }

        [Fact]
        public void InitAgainResumesWithTheChunksAlreadyHeld()
        {
            string folder = Folder("resume");
            byte[] data = Bytes(UploadManager.ChunkSize + 10, 2);
            // Only chunk 0 of two is sent, so complete answers 400. A second init with the same
            // target and content returns the same id and lists chunk 0 as held.
            string id = (string)Init(folder, "part.mp4", data)["UploadId"];
            Assert.Equal(200, Chunk(id, 0, data.Take(UploadManager.ChunkSize).ToArray()).Status);
            Assert.Equal(400, host.Send("POST", "/api/upload/complete", new { Id = id }).Status);
            Reply again = Init(folder, "part.mp4", data);
            Assert.Equal(id, again["UploadId"]);
            Assert.Equal("[0]", TestSupport.Json.Serialize(again["Uploaded"]));
            // Cancelling drops the partial upload so nothing is left in the shared host.
            Assert.Equal(200, host.Send("POST", "/api/upload/cancel", new { Id = id }).Status);
        }

        [Fact]
        public void SameContentIsReportedSkippedOrRenamed()
        {
            string folder = Folder("dup");
            byte[] data = Bytes(100, 3);
            Upload(folder, "same.pptx", data);
            // The same bytes under another name are reported as a duplicate with the existing
            // path. "skip" answers skipped, and "rename" saves under the next free name,
            // same(1).pptx.
            Reply duplicate = Init(folder, "other.pptx", data);
            Assert.Equal("duplicate", duplicate["Status"]);
            Assert.EndsWith("same.pptx", (string)duplicate["ExistingPath"]);
            Assert.Equal("skipped", Init(folder, "other.pptx", data, "skip")["Status"]);
            Assert.Equal("same(1).pptx", Upload(folder, "same.pptx", data, "rename")["SavedName"]);
            // The check route compares a name and size with what is stored and reports the
            // existing file's hash.
            Reply check = host.Send("POST", "/api/check", new { DirId = host.DirId, Folder = folder, Name = "same.pptx", Size = 100 });
            Assert.Equal(true, check["SameName"]);
            Assert.Equal(Sha(data), check["ExistingHash"]);
            Assert.Equal(true, check["SameSize"]);
        }

        [Fact]
        public void NameConflictIsReportedThenOverwrittenOrRenamed()
        {
            string folder = Folder("conflict");
            File.WriteAllText(Path.Combine(host.Root, "conflict", "n.pptx"), "old");
            byte[] data = Bytes(50, 4);
            Reply conflict = Init(folder, "n.pptx", data);
            Assert.Equal("nameConflict", conflict["Status"]);
            // ExistingSize is the 3 bytes of "old".
            Assert.Equal(3, conflict["ExistingSize"]);
            Assert.Equal("n.pptx", Upload(folder, "n.pptx", data, "overwrite")["SavedName"]);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(host.Root, "conflict", "n.pptx")));
            // n.pptx now holds the overwritten data, so rename picks n(1).pptx.
            Assert.Equal("n(1).pptx", Upload(folder, "n.pptx", Bytes(50, 5), "rename")["SavedName"]);
        }

        [Fact]
        public void ChunksPastMaxConcurrentAreBusyAndCancelFreesTheSlot()
        {
            string folder = Folder("busy");
            byte[] first = Bytes(10, 6), second = Bytes(10, 7);
            // With one slot, b's chunk gets 429 while a holds the slot. Cancelling a frees it, and
            // a second cancel answers 400 because the id is gone.
            ConfigStore.Instance.Mutate(c => c.MaxConcurrent = 1);
            try
            {
                string a = (string)Init(folder, "a.pptx", first)["UploadId"];
                string b = (string)Init(folder, "b.pptx", second)["UploadId"];
                Assert.Equal(200, Chunk(a, 0, first).Status);
                Assert.Equal(429, Chunk(b, 0, second).Status);
                Assert.Equal(200, host.Send("POST", "/api/upload/cancel", new { Id = a }).Status);
                Assert.Equal(400, host.Send("POST", "/api/upload/cancel", new { Id = a }).Status);
                Assert.Equal(200, Chunk(b, 0, second).Status);
                Assert.Equal(true, host.Send("POST", "/api/upload/complete", new { Id = b })["Ok"]);
            }
            finally { ConfigStore.Instance.Mutate(c => c.MaxConcurrent = 3); }
            // The cancelled upload leaves no file behind.
            Assert.False(File.Exists(Path.Combine(host.Root, "busy", "a.pptx")));
        }

        [Fact]
        public void UploadRefusesAWrongChunkSizeAnUnsafeNameAndAPathOutsideTheRoot()
        {
            string folder = Folder("refuse");
            byte[] data = Bytes(10, 8);
            string id = (string)Init(folder, "r.pptx", data)["UploadId"];
            // A 9-byte chunk for a declared 10-byte file is refused with its own error text.
            Reply wrong = Chunk(id, 0, Bytes(9, 8));
            Assert.Equal(400, wrong.Status);
            Assert.Equal("分块大小不符", wrong["Error"]);
            host.Send("POST", "/api/upload/cancel", new { Id = id });
            // A name holding ".." and a separator is refused as a name, a ".." folder as a missing
            // target, and a delete path leaving the root with 400.
            Assert.Equal("文件名无效", Init(folder, "..\\r.pptx", data)["Error"]);
            Assert.Equal("目标文件夹不存在", Init("..", "r.pptx", data)["Error"]);
            Assert.Equal(400, host.Send("POST", "/api/file/delete", new { DirId = host.DirId, Path = "../outside.pptx" }).Status);
        }

        [Fact]
        public void FilesAreRenamedAndDeleted()
        {
            string folder = Folder("files");
            Upload(folder, "old.pptx", Bytes(20, 9));
            host.Uploads.SetAlert(host.DirId, "files\\old.pptx", "校验失败");
            // Rename keeps the folder, returns the new backslash path and moves the alert to it,
            // but refuses an extension change.
            Reply renamed = host.Send("POST", "/api/file/rename", new { DirId = host.DirId, Path = "files\\old.pptx", Name = "new.pptx" });
            Assert.Equal("files\\new.pptx", renamed["Path"]);
            Assert.Equal("校验失败", host.Uploads.GetAlert(host.DirId, "files\\new.pptx"));
            Assert.Equal("扩展名不能修改", host.Send("POST", "/api/file/rename", new { DirId = host.DirId, Path = "files\\new.pptx", Name = "new.pdf" })["Error"]);
            // Deleting removes the file, its index entry and its alert together.
            Assert.Equal(200, host.Send("POST", "/api/file/delete", new { DirId = host.DirId, Path = "files\\new.pptx" }).Status);
            Assert.False(File.Exists(Path.Combine(host.Root, "files", "new.pptx")));
            Assert.Null(host.Catalog.HashOf(host.DirId, "files\\new.pptx"));
            Assert.Null(host.Uploads.GetAlert(host.DirId, "files\\new.pptx"));
        }

        [Fact]
        public void FoldersAreCreatedEnsuredRenamedAndDeleted()
        {
            string folder = Folder("folders");
            // Requesting the tree first means one was built before the create, so the next request
            // shows whether it is rebuilt.
            Assert.DoesNotContain("第一单元", host.Send("GET", "/api/tree?dir=" + host.DirId).Text);
            Assert.Equal("folders\\第一单元", host.Send("POST", "/api/folder/create", new { DirId = host.DirId, Folder = folder, Name = "第一单元" })["Path"]);
            // The tree built just before is not served again without the new folder.
            Assert.Contains("第一单元", host.Send("GET", "/api/tree?dir=" + host.DirId).Text);
            // Create refuses an existing name and a name holding a separator. Ensure succeeds
            // whether or not the folder exists, and can nest.
            Assert.Equal(400, host.Send("POST", "/api/folder/create", new { DirId = host.DirId, Folder = folder, Name = "第一单元" }).Status);
            Assert.Equal(400, host.Send("POST", "/api/folder/create", new { DirId = host.DirId, Folder = folder, Name = "a/b" }).Status);
            Assert.Equal(200, host.Send("POST", "/api/folder/ensure", new { DirId = host.DirId, Folder = folder, Name = "第一单元" }).Status);
            Assert.Equal(200, host.Send("POST", "/api/folder/ensure", new { DirId = host.DirId, Folder = "folders\\第一单元", Name = "张三" }).Status);
            Assert.Contains("张三", host.Send("GET", "/api/tree?dir=" + host.DirId).Text);
            File.WriteAllText(Path.Combine(host.Root, "folders", "第一单元", "张三", "作业.pptx"), "hw");
            host.Uploads.SetAlert(host.DirId, "folders\\第一单元\\张三\\作业.pptx", "校验失败");
            // Renaming a folder moves its subtree and re-keys alerts under the new path, leaving
            // none under the old one; deleting it removes the subtree's alerts too.
            Assert.Equal("folders\\第二单元", host.Send("POST", "/api/folder/rename", new { DirId = host.DirId, Path = "folders\\第一单元", Name = "第二单元" })["Path"]);
            Assert.True(Directory.Exists(Path.Combine(host.Root, "folders", "第二单元", "张三")));
            Assert.Equal("校验失败", host.Uploads.GetAlert(host.DirId, "folders\\第二单元\\张三\\作业.pptx"));
            Assert.Null(host.Uploads.GetAlert(host.DirId, "folders\\第一单元\\张三\\作业.pptx"));
            Assert.Equal(200, host.Send("POST", "/api/folder/delete", new { DirId = host.DirId, Path = "folders\\第二单元" }).Status);
            Assert.False(Directory.Exists(Path.Combine(host.Root, "folders", "第二单元")));
            Assert.Null(host.Uploads.GetAlert(host.DirId, "folders\\第二单元\\张三\\作业.pptx"));
            // The empty path is the root, which delete refuses.
            Assert.Equal("根目录不能删除", host.Send("POST", "/api/folder/delete", new { DirId = host.DirId, Path = "" })["Error"]);
        }

        [Fact]
        public void RosterTellsWhatEachNamesFolderHolds()
        {
            string folder = Folder("roster");
            Directory.CreateDirectory(Path.Combine(host.Root, "roster", "张三", "草稿"));
            File.WriteAllText(Path.Combine(host.Root, "roster", "张三", "作业.pptx"), "hw");
            // Rows follow the order of Names: the first folder holds one file and one subfolder
            // and reports its first file, and the second name has no folder, so Count is 0.
            object[] rows = host.Send("POST", "/api/roster", new { DirId = host.DirId, Folder = folder, Names = new[] { "张三", "李四" } }).Array;
            Dictionary<string, object> zhang = (Dictionary<string, object>)rows[0], li = (Dictionary<string, object>)rows[1];
            Assert.Equal(1, zhang["Count"]);
            Assert.Equal(1, zhang["FolderCount"]);
            Assert.Equal("作业.pptx", zhang["FirstFile"]);
            Assert.Equal(0, li["Count"]);
        }

        [Fact]
        public void ProgressReachesTheWindowsTable()
        {
            // Progress posts per-directory rows that replace the table the window reads, so an
            // empty array clears it.
            Assert.Equal(200, host.Send("POST", "/api/progress", new[] { new { DirId = host.DirId, Active = 2, Saving = 1, DoneBytes = 300, TotalBytes = 1000 } }).Status);
            UploadManager.DirProgress row = host.Uploads.GetDirProgress().Single();
            Assert.Equal(2, row.Active);
            Assert.Equal(300, row.DoneBytes);
            host.Send("POST", "/api/progress", new object[0]);
            Assert.Empty(host.Uploads.GetDirProgress());
        }

        [Fact]
        public void ShutdownAsksTheWindowToExit()
        {
            // The route only raises ShutdownRequested, which the host turns into a signalled
            // event.
            Assert.Equal(200, host.Send("POST", "/api/shutdown", new { }).Status);
            Assert.True(host.ShutdownSeen.WaitOne(5000));
        }

        [Fact]
        public void ThePageIsServedAtTheRoot()
        {
            // The root serves the HTML page containing the upload init route, and index.html links
            // to manual.html.
            Reply page = host.Send("GET", "/");
            Assert.Equal(200, page.Status);
            Assert.StartsWith("text/html", page.ContentType);
            Assert.Contains("\"/upload/init\"", page.Text);
            Assert.Contains("manual.html", host.Send("GET", "/index.html").Text);
        }
    }
}
