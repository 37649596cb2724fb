/*
 * Runs a small HTTP server on the loopback address for tests. The constructor finds a free port,
 * starts an HttpListener on it and leaves a background loop accepting requests. Each request is
 * answered on its own thread by the handler stored in Routes under its unescaped path, and Dispose
 * ends the loop by closing the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UpdaterCore.Tests
{
    /// <summary>
    /// Serves the test's own pages and files on 127.0.0.1, one handler a path; other paths get 404.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, Action<HttpListenerResponse>> Routes = new Dictionary<string, Action<HttpListenerResponse>>();
        public Uri Address { get; }

        public LoopbackServer()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and then
            // released for the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            Task.Run(Serve);
        }

        public void Serve(string path, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            // ContentLength64 is set before the write, so the body is sent with a fixed length.
            Routes[path] = response => { response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); };
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose has closed the listener, this wait throws and the loop ends.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // A thread of its own, so a slow handler takes nothing from the pool that the client
                // awaits on.
                new Thread(() =>
                {
                    try
                    {
                        // Unescaping the path lets a route whose path contains spaces match its
                        // percent-encoded request.
                        if (Routes.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath), out var route)) route(context.Response);
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
