using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace _dormeNo
{
    /// <summary>
    /// HTTP server for the upload page and its JSON API. One background thread accepts requests,
    /// and each request is handled on the thread pool.
    /// </summary>
    internal sealed class WebServer
    {
        private readonly FileCatalog catalog;
        private readonly UploadManager uploads;
        private readonly WebAuth auth;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private HttpListener listener;

        public int Port { get; private set; }
        /// <summary>
        /// True when bound to every interface, so other devices can reach it.
        /// </summary>
        public bool LanMode { get; private set; }
        public string LastError { get; private set; }
        public Action ShutdownRequested;

        public WebServer(FileCatalog catalog, UploadManager uploads, WebAuth auth)
        {
            this.catalog = catalog;
            this.uploads = uploads;
            this.auth = auth;
            json.MaxJsonLength = int.MaxValue;
        }

        /// <summary>
        /// Binding every interface needs admin rights on Windows; when it is refused, localhost
        /// alone is tried. False with LastError set when neither works, e.g. the port is taken.
        /// </summary>
        public bool Start(int port)
        {
            Stop();
            LastError = null;
            HttpListener l = TryListen("http://+:" + port + "/");
            LanMode = l != null;
            if (l == null) l = TryListen("http://localhost:" + port + "/");
            if (l == null) return false;
            // A refused LAN binding that localhost made up for is not a failure.
            LastError = null;
            listener = l;
            Port = port;
            Thread accept = new Thread(delegate () { AcceptLoop(l); });
            accept.IsBackground = true;
            accept.Name = "WebServer";
            accept.Start();
            return true;
        }

        private HttpListener TryListen(string prefix)
        {
            HttpListener l = new HttpListener();
            try
            {
                l.Prefixes.Add(prefix);
                l.Start();
                return l;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                try { l.Close(); } catch { }
                return null;
            }
        }

        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null) return;
            try { l.Close(); } catch { }
        }

        private void AcceptLoop(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext context;
                // Stop closes the listener, which ends GetContext with an exception and this loop.
                try { context = l.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/api/", StringComparison.Ordinal)) HandleApi(context, path.Substring(4));
                else if (path == "/" || path == "/index.html") ServePage(context, "index.html");
                else if (path == "/manual.html") ServePage(context, "manual.html");
                else WriteText(context, 404, "text/plain; charset=utf-8", "未找到");
            }
            catch (Exception ex)
            {
                try { WriteJson(context, 500, new { Error = ex.Message }); } catch { }
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Each route is a thin call into the catalog, the upload manager or the sign-in. A call
        /// that fails answers 400 with its error text; an unknown route answers 404.
        /// </summary>
        private void HandleApi(HttpListenerContext context, string route)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            string text = "";
            if (method == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
            }
            ApiRequest body = text.TrimStart().StartsWith("{") ? json.Deserialize<ApiRequest>(text) : new ApiRequest();
            if (method == "GET" && route == "/auth")
            {
                WriteJson(context, 200, new { Required = auth.Required });
                return;
            }
            if (method == "POST" && route == "/login")
            {
                if (!auth.Verify(body.Password)) { WriteJson(context, 401, new { Error = "密码错误" }); return; }
                WriteJson(context, 200, new { Token = auth.IssueToken() });
                return;
            }
            // With a password set, everything past sign-in needs a token from /api/login.
            if (!auth.IsValid(request.Headers["X-Token"]))
            {
                WriteJson(context, 401, new { Error = "请先登录" });
                return;
            }
            NameValueCollection query = request.QueryString;
            string error = null, newRel;
            switch (method + " " + route)
            {
                case "GET /dirs":
                    WriteJson(context, 200, catalog.GetSnapshot());
                    return;
                case "GET /tree":
                    FileCatalog.TreeNodeSnapshot tree = catalog.GetTree(query["dir"]);
                    if (tree == null) { error = "目录不存在"; break; }
                    WriteJson(context, 200, tree);
                    return;
                case "GET /folders":
                    WriteJson(context, 200, catalog.ListChildFolders(query["dir"], query["folder"]));
                    return;
                case "GET /files":
                    int total;
                    List<FileCatalog.FileView> page = catalog.ListFolder(query["dir"], query["folder"], ToInt(query["page"], 1), ToInt(query["size"], 50), query["sort"], query["desc"] == "1" || query["desc"] == "true", out total);
                    List<object> files = new List<object>();
                    for (int i = 0; i < page.Count; i++)
                    {
                        FileCatalog.FileView f = page[i];
                        files.Add(new { f.Name, f.RelPath, f.Size, f.Modified, Alert = uploads.GetAlert(query["dir"], f.RelPath) });
                    }
                    WriteJson(context, 200, new { Total = total, Files = files });
                    return;
                case "POST /check":
                    long size;
                    DateTime modified;
                    bool sameName = catalog.TryGetSameName(body.DirId, body.Folder, body.Name, out size, out modified);
                    string folder = FileCatalog.NormalizeRel(body.Folder);
                    string hash = sameName ? catalog.HashOf(body.DirId, folder.Length == 0 ? body.Name : folder + "\\" + body.Name) : null;
                    WriteJson(context, 200, new { SameName = sameName, ExistingSize = size, ExistingTime = modified, ExistingHash = hash, SameSize = catalog.HasSameSizeFile(body.DirId, body.Folder, body.Size, body.Name) });
                    return;
                case "POST /upload/init":
                    UploadManager.InitResult init = uploads.Init(json.Deserialize<UploadManager.InitRequest>(text));
                    if (init.Status == "error") { error = init.Error; break; }
                    WriteJson(context, 200, init);
                    return;
                case "PUT /upload/chunk":
                    int index;
                    if (!int.TryParse(query["index"], out index)) { error = "分块序号无效"; break; }
                    error = uploads.WriteChunk(query["id"], index, request.InputStream, request.ContentLength64);
                    if (error == "busy") { WriteJson(context, 429, new { Error = "busy" }); return; }
                    if (error != null) break;
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /upload/complete":
                    UploadManager.CompleteResult done = uploads.Complete(body.Id);
                    if (!done.Ok) { error = done.Error; break; }
                    WriteJson(context, 200, new { done.Ok, done.SavedName, done.RelPath, done.DirId, File = catalog.ToFileView(done.DirId, done.RelPath) });
                    return;
                case "POST /upload/cancel":
                    if (!uploads.Cancel(body.Id)) { error = "上传任务不存在或正在保存"; break; }
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /progress":
                    uploads.UpdateDirProgress(json.Deserialize<List<DirProgressEntry>>(text));
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /file/rename":
                    if (!catalog.RenameFile(body.DirId, body.Path, body.Name, out error, out newRel)) break;
                    uploads.RenameAlert(body.DirId, body.Path, newRel);
                    WriteJson(context, 200, new { Path = newRel });
                    return;
                case "POST /file/delete":
                    if (!catalog.DeleteFile(body.DirId, body.Path, out error)) break;
                    uploads.ClearAlert(body.DirId, body.Path);
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /folder/create":
                    if (!catalog.CreateFolder(body.DirId, body.Folder, body.Name, out error, out newRel)) break;
                    catalog.InvalidateTree(body.DirId);
                    WriteJson(context, 200, new { Path = newRel });
                    return;
                case "POST /folder/ensure":
                    if (!catalog.EnsureFolder(body.DirId, body.Folder, body.Name, out error)) break;
                    catalog.InvalidateTree(body.DirId);
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /folder/rename":
                    if (!catalog.RenameFolder(body.DirId, body.Path, body.Name, out error, out newRel)) break;
                    uploads.RenameAlertFolder(body.DirId, body.Path, newRel);
                    WriteJson(context, 200, new { Path = newRel });
                    return;
                case "POST /folder/delete":
                    if (!catalog.DeleteFolder(body.DirId, body.Path, out error)) break;
                    uploads.RemoveAlertFolder(body.DirId, body.Path);
                    WriteJson(context, 200, new { Ok = true });
                    return;
                case "POST /roster":
                    WriteJson(context, 200, catalog.RosterStatuses(body.DirId, body.Folder, body.Names));
                    return;
                case "POST /shutdown":
                    // The reply is sent before the window is asked to exit.
                    WriteJson(context, 200, new { Ok = true });
                    context.Response.Close();
                    Action shutdown = ShutdownRequested;
                    if (shutdown != null) shutdown();
                    return;
            }
            if (error != null) WriteJson(context, 400, new { Error = error });
            else WriteJson(context, 404, new { Error = "未找到" });
        }

        private static int ToInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, out value) ? value : fallback;
        }

        private void WriteJson(HttpListenerContext context, int status, object value)
        {
            WriteText(context, status, "application/json; charset=utf-8", json.Serialize(value));
        }

        /// <summary>
        /// The pages are embedded in the assembly under their file names.
        /// </summary>
        private static void ServePage(HttpListenerContext context, string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                WriteText(context, 200, "text/html; charset=utf-8", reader.ReadToEnd());
        }

        private static void WriteText(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The members any JSON body of the API may carry; each route reads the ones it needs.
        /// </summary>
        private sealed class ApiRequest
        {
            public string Password { get; set; }
            public string DirId { get; set; }
            public string Folder { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public long Size { get; set; }
            public string Id { get; set; }
            public List<string> Names { get; set; }
        }
    }
}
