using System;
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
                if (path == "/manual.html") ServePage(context, "manual.html");
                else WriteText(context, 404, "text/plain; charset=utf-8", "未找到");
            }
            catch (Exception ex)
            {
                try { WriteText(context, 500, "text/plain; charset=utf-8", ex.Message); } catch { }
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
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
    }
}
