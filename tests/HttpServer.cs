/*
 * Runs a small HTTP server on the loopback address for tests: a background thread serves documents
 * registered by path and logs every request as its method, path and body. Tests may call Add while
 * the thread is serving, because every access to the document table or the request log takes its
 * lock. Dispose closes the listener, so the blocked GetContext throws and the serving loop
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Serves documents on 127.0.0.1 for the tests and records what each request carried.
    /// </summary>
    public sealed class HttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps a request path to its status code, content type and body bytes. A later Add for the
        /// same path replaces the entry.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, string, byte[]>> documents = new Dictionary<string, Tuple<int, string, byte[]>>();
        public readonly List<string> Requests = new List<string>();
        public readonly int Port;

        public HttpServer()
        {
            // A listener bound to port 0 makes the system pick a free port, which is read back and
            // released so that HttpListener can take it in the prefix below.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public void Add(string path, string contentType, byte[] content, int status = 200)
        {
            lock (documents) documents[path] = Tuple.Create(status, contentType, content);
        }

        public void Add(string path, string contentType, string content)
        {
            Add(path, contentType, Encoding.UTF8.GetBytes(content));
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // The body is read in full before the log line is written, so a POST of a=1 to
                // /binary is logged as "POST /binary a=1".
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                Tuple<int, string, byte[]> document;
                // Paths with no registered document are answered with a 404 and a plain-text body.
                lock (documents)
                    if (!documents.TryGetValue(context.Request.Url.AbsolutePath, out document))
                        document = Tuple.Create(404, "text/plain", Encoding.ASCII.GetBytes("not found"));
                context.Response.StatusCode = document.Item1;
                context.Response.ContentType = document.Item2;
                context.Response.ContentLength64 = document.Item3.Length;
                context.Response.OutputStream.Write(document.Item3, 0, document.Item3.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
