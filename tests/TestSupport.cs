/*
 * Shared helpers for the tests: unique temporary folders, polling with a timeout, free ports, and
 * a ServerHost. ServerHost wires a FileCatalog, UploadManager, WebAuth and WebServer together the
 * way the form does. It starts the server on a free port and adds one temporary folder to the
 * catalog. Send issues one HTTP request to that server and wraps status, body and content type in
 * a Reply whose JSON is parsed on demand. Disposing the host stops the server and removes the
 * folder from the catalog and the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Every test shares ConfigStore.Instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _dormeNo.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large replies deserialize without hitting the
        /// serializer's default length limit.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string NewFolder()
        {
            // A fresh GUID in each name keeps folders from different tests and runs apart.
            string path = Path.Combine(Path.GetTempPath(), "dormeNo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Checks the condition before each 50 ms sleep, so one that is already true returns at
        /// once; after 15 seconds the test fails with "timed out".
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and released; another
            // socket could take it before the caller binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>
    /// A catalog, upload manager, sign-in and server joined as MainForm joins them, with one
    /// shared folder added to the catalog.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        internal readonly FileCatalog Catalog = new FileCatalog();
        internal readonly UploadManager Uploads;
        internal readonly WebAuth Auth = new WebAuth();
        internal readonly WebServer Server;
        internal readonly string Root = TestSupport.NewFolder();
        internal readonly string DirId;
        internal readonly ManualResetEvent ShutdownSeen = new ManualResetEvent(false);
        private readonly string baseUrl;

        public ServerHost()
        {
            Uploads = new UploadManager(Catalog);
            Server = new WebServer(Catalog, Uploads, Auth);
            // A shutdown request only sets this event, so a test can observe it without the
            // process exiting.
            Server.ShutdownRequested = delegate { ShutdownSeen.Set(); };
            int port = TestSupport.FreePort();
            // A failed bind shows the server's LastError as the assertion message.
            Assert.True(Server.Start(port), Server.LastError);
            baseUrl = "http://localhost:" + port;
            string error, id;
            Assert.True(Catalog.AddDirectory(Root, out error, out id), error);
            DirId = id;
        }

        public Reply Send(string method, string path, object body = null, string token = null)
        {
            // A byte[] body is sent raw, as chunk uploads need; any other object is sent as UTF-8
            // JSON; null sends no body.
            byte[] bytes = body == null ? null : body as byte[] ?? Encoding.UTF8.GetBytes(TestSupport.Json.Serialize(body));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            request.Method = method;
            // With KeepAlive off, each request uses its own connection.
            request.KeepAlive = false;
            if (token != null) request.Headers["X-Token"] = token;
            if (bytes != null)
            {
                request.ContentLength = bytes.Length;
                using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Reply((int)response.StatusCode, reader.ReadToEnd(), response.ContentType);
        }

        public void Dispose()
        {
            // The server stops first, then the directory leaves the catalog; a failed folder
            // delete is ignored.
            Server.Stop();
            Catalog.RemoveDirectory(DirId, false);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public sealed class Reply
    {
        public readonly int Status;
        public readonly string Text;
        public readonly string ContentType;

        public Reply(int status, string text, string contentType)
        {
            Status = status;
            Text = text;
            ContentType = contentType;
        }

        /// <summary>
        /// Text is parsed again on every access; the call throws if the body is not JSON of that
        /// shape.
        /// </summary>
        public Dictionary<string, object> Object => TestSupport.Json.Deserialize<Dictionary<string, object>>(Text);
        public object[] Array => TestSupport.Json.Deserialize<object[]>(Text);
        public object this[string key] => Object[key];
    }
}
