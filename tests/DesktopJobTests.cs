/*
 * Exercises the desktop side end to end: a FileCatalog indexing real temporary folders on a
 * background pass, the config store surviving a reload, the web server's start and port-conflict
 * handling, the tray form exiting on an HTTP shutdown request, and path containment checks.
 * Indexing and shutdown run off the test thread, so the tests poll with TestSupport.WaitFor. Every
 * test that changes ConfigStore.Instance or adds a directory undoes that in a finally block,
 * because the store is shared and persisted across tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace _dormeNo.Tests
{
    public sealed class DesktopJobTests
    {
        /// <summary>
        /// Builds the path where the test expects the catalog to keep one JSON index file per
        /// directory id, so the file can be checked after indexing and after removal.
        /// </summary>
        private static string Index(string id)
        {
            return Path.Combine(AppPaths.IndexDir, id + ".json");
        }

        [Fact]
        public void AddedFolderIsIndexedSavedAndReloaded()
        {
            string root = TestSupport.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "unit"));
            File.WriteAllText(Path.Combine(root, "a.pptx"), "slides");
            File.WriteAllText(Path.Combine(root, "unit", "b.pdf"), "pdf");
            // The .xyz file is outside the whitelist in effect, so it stays unindexed and the
            // count below is 2, not 3.
            File.WriteAllText(Path.Combine(root, "notes.xyz"), "other");
            FileCatalog catalog = new FileCatalog();
            string error, id;
            Assert.True(catalog.AddDirectory(root, out error, out id));
            try
            {
                // Waits for both the nested file's hash and the index file on disk; the
                // forward-slash lookup here and the backslash one below are expected to reach the
                // same entry.
                TestSupport.WaitFor(() => catalog.HashOf(id, "unit/b.pdf") != null && File.Exists(Index(id)));
                Assert.Equal(Hashing.Sha256String("slides"), catalog.HashOf(id, "a.pptx"));
                Assert.Null(catalog.HashOf(id, "notes.xyz"));
                Assert.Equal(2, catalog.GetSnapshot().Find(d => d.Id == id).Count);
                // The same folder again, even spelled with a trailing separator, is refused.
                Assert.False(catalog.AddDirectory(root + "/", out error, out string again));
                Assert.Equal("已在列表中", error);

                // A fresh catalog must already know the hash from the saved index, since nothing
                // waits for a new pass before the assertion.
                FileCatalog reloaded = new FileCatalog();
                Assert.Equal(Hashing.Sha256String("pdf"), reloaded.HashOf(id, "unit\\b.pdf"));
            }
            finally { catalog.RemoveDirectory(id, false); }
            // After removal the directory's state, its index file and its config entry are all
            // expected to be gone.
            Assert.Null(catalog.GetState(id));
            Assert.False(File.Exists(Index(id)));
            Assert.DoesNotContain(ConfigStore.Instance.Read(c => c.Directories), d => d.Id == id);
        }

        [Fact]
        public void WhitelistAndHiddenSettingsChangeWhatIsIndexed()
        {
            string root = TestSupport.NewFolder();
            File.WriteAllText(Path.Combine(root, "a.pptx"), "a");
            File.WriteAllText(Path.Combine(root, "b.xyz"), "b");
            File.WriteAllText(Path.Combine(root, ".c.pptx"), "c");
            FileCatalog catalog = new FileCatalog();
            string error, id;
            catalog.AddDirectory(root, out error, out id);
            // The whitelist lives in the shared config, so a copy is taken here and written back
            // before the hidden-file step.
            List<string> saved = ConfigStore.Instance.Read(c => new List<string>(c.Whitelist));
            try
            {
                TestSupport.WaitFor(() => catalog.HashOf(id, "a.pptx") != null);
                // The dot-prefixed file is expected to stay out while hidden files are not shown.
                Assert.Null(catalog.HashOf(id, ".c.pptx"));
                catalog.SetWhitelist(new List<string> { "xyz" });
                // Narrowing the whitelist to "xyz" must re-index both ways, adding b.xyz and
                // dropping a.pptx, so the wait checks both.
                TestSupport.WaitFor(() => catalog.HashOf(id, "b.xyz") != null && catalog.HashOf(id, "a.pptx") == null);
                catalog.SetWhitelist(saved);
                catalog.SetShowHiddenFiles(true);
                TestSupport.WaitFor(() => catalog.HashOf(id, ".c.pptx") != null);
                // With the original whitelist and hidden files shown, the root lists a.pptx and
                // .c.pptx, so a name-sorted page 1 of size 10 has 2 entries.
                Assert.Equal(2, catalog.ListFolder(id, "", 1, 10, "name", false, out int total).Count);
            }
            finally
            {
                // Hidden-file display is shared config too, so it is switched back off even when
                // an assertion fails.
                catalog.SetShowHiddenFiles(false);
                catalog.RemoveDirectory(id, false);
            }
        }

        [Fact]
        public void ConfigKeepsWhatMutateWroteAcrossAReload()
        {
            int saved = ConfigStore.Instance.Read(c => c.MaxConcurrent);
            // Persistence is checked through a new ConfigStore rather than the shared instance;
            // adding 4 makes the stored value differ from the saved one.
            ConfigStore.Instance.Mutate(c => c.MaxConcurrent = saved + 4);
            try { Assert.Equal(saved + 4, new ConfigStore().Read(c => c.MaxConcurrent)); }
            finally { ConfigStore.Instance.Mutate(c => c.MaxConcurrent = saved); }
        }

        [Fact]
        public void ServerServesTheManualAndReportsATakenPort()
        {
            using (ServerHost host = new ServerHost())
            {
                Reply manual = host.Send("GET", "/manual.html");
                Assert.Equal(200, manual.Status);
                Assert.Contains("说明书", manual.Text);
            }
            // Binding a free port here occupies it, so the second server's Start can be seen to
            // fail.
            TcpListener taken = new TcpListener(IPAddress.Any, TestSupport.FreePort());
            taken.Start();
            try
            {
                // Null collaborators are enough because Start is expected to fail at binding,
                // returning false and leaving a non-empty LastError.
                WebServer server = new WebServer(null, null, null);
                Assert.False(server.Start(((IPEndPoint)taken.LocalEndpoint).Port));
                Assert.False(string.IsNullOrEmpty(server.LastError));
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void ShutdownEndsAProgramStartedInTheTray()
        {
            // The form takes its port from config, so a free port is stored first and the old
            // value restored afterward.
            int saved = ConfigStore.Instance.Read(c => c.Port), port = TestSupport.FreePort();
            ConfigStore.Instance.Mutate(c => c.Port = port);
            try
            {
                // The form runs in tray mode on its own STA thread, as WinForms needs;
                // IsBackground keeps a stuck form from holding the test process open.
                Thread ui = new Thread(() => Application.Run(new MainForm(true)));
                ui.IsBackground = true;
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // The shutdown POST is retried until the form's server listens, with a
                // WebException meaning not yet; afterwards Application.Run must return within 15
                // seconds.
                TestSupport.WaitFor(() =>
                {
                    try { new WebClient().UploadString("http://localhost:" + port + "/api/shutdown", "{}"); return true; }
                    catch (WebException) { return false; }
                });
                Assert.True(ui.Join(15000));
            }
            finally { ConfigStore.Instance.Mutate(c => c.Port = saved); }
        }

        [Fact]
        public void PathsThatLeaveTheRootAreRefused()
        {
            using (ServerHost host = new ServerHost())
            {
                string full;
                // The target need not exist; its full path must start with the normalized root,
                // which ends in a separator, so a sibling folder whose name merely begins with the
                // root's name would not match.
                Assert.True(host.Catalog.TryResolve(host.DirId, "a\\b", out full));
                Assert.StartsWith(FileCatalog.NormalizeRoot(host.Root), full);
                Assert.EndsWith(Path.DirectorySeparatorChar.ToString(), FileCatalog.NormalizeRoot(host.Root));
                // A leading ".." and one reached after a forward-slash step are both refused, and
                // a name holding a separator is not a safe file name.
                Assert.False(host.Catalog.TryResolve(host.DirId, "..\\x", out full));
                Assert.False(host.Catalog.TryResolve(host.DirId, "a/../../x", out full));
                Assert.False(host.Catalog.IsSafeFileName("a/b.pptx"));
            }
        }
    }
}
