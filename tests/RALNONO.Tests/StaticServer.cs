/*
 * Serves the files of one folder over HTTP on localhost: the constructor finds a free port, starts
 * HttpListener on it and a background thread that answers each request with the file's bytes or
 * 404. Every request is handled as a GET. Dispose closes the listener, which ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RALNONO.Tests
{
    /// <summary>A web server on localhost that serves the files of a folder (GET).</summary>
    internal sealed class StaticServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public StaticServer(string folder)
        {
            this.folder = folder;
            // A TcpListener on port 0 learns a free port and releases it so HttpListener can take
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // The URL path is unescaped and its leading slash dropped, so /a%20b.txt maps
                    // to folder/a b.txt.
                    var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(path))
                    {
                        var bytes = File.ReadAllBytes(path);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    // Closing the response sends the body or the 404 status.
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
