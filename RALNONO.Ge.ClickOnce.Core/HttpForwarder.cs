using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RALNONO.Ge.ClickOnce.Interface;
using RALNONO.Ge.ClickOnce.WrappedClickOnce.External;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// <para>
    /// ClickOnceの配置元（更新場所）への要求を、実際の配置元へ転送するフォワーダーです。
    /// </para>
    /// <para>
    /// The setup and the published manifests name a fixed update location
    /// (Crea2TorsoSetup.InstallUri, the deploymentProvider), while the files really come from the
    /// intranet server that the setup's "host" setting or location.xml names (IntranetSetup and
    /// IntranetLoader build that URI by replacing the host, and hand both URIs to this class).
    /// BaseSetup installs from InstallUri, keeps ForwardUrl's host in location.xml, and sets
    /// Downloader to a downloader that fetches the files through the file provider service before
    /// ClickOnce asks for them. So Start makes a local HTTP proxy the
    /// default proxy for the update location's host: each request there is answered from
    /// Downloader.GetFile when the downloader has the file, else fetched from the same path beside
    /// ForwardUrl (HTTP or a local folder). Stop puts the previous proxy back.
    /// </para>
    /// </summary>
    public class HttpForwarder : IForwarder
    {
        private readonly Uri updateLocation;
        private readonly Uri deployManifestUri;
        private TcpListener listener;
        private ForwardWebProxy proxy;

        public HttpForwarder(Uri updateLocation, Uri deployManifestUri)
        {
            this.updateLocation = updateLocation;
            this.deployManifestUri = deployManifestUri;
        }

        /// <summary>
        /// 実際の配置元のデプロイマニフェストのURL
        /// </summary>
        public string ForwardUrl
        {
            get { return this.deployManifestUri.AbsoluteUri; }
        }

        /// <summary>
        /// 転送するファイルを先に取得するダウンローダー
        /// </summary>
        public IDownloader Downloader { get; set; }

        public void Start()
        {
            this.listener = new TcpListener(IPAddress.Loopback, 0);
            this.listener.Start();
            var address = new Uri("http://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port + "/");
            this.proxy = new ForwardWebProxy(WebRequest.DefaultWebProxy, this.updateLocation, address);
            WebRequest.DefaultWebProxy = this.proxy;
            new Thread(this.Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (this.proxy != null && WebRequest.DefaultWebProxy == this.proxy)
            {
                WebRequest.DefaultWebProxy = this.proxy.Original;
            }

            if (this.listener != null)
            {
                this.listener.Stop();
                this.listener = null;
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var client = this.listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(this.Serve, client);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// 1つの要求（"GET http://host/path HTTP/1.1"）に応答する。
        /// </summary>
        private void Serve(object state)
        {
            using (var client = (TcpClient)state)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = (reader.ReadLine() ?? string.Empty).Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    var url = new Uri(request[1]);
                    byte[] body = this.GetFile(url);
                    var header = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nContent-Type: application/octet-stream\r\n";
                    // A client that talks through a proxy reads Proxy-Connection, not Connection, to learn
                    // that this connection is not kept for its next request.
                    var bytes = Encoding.ASCII.GetBytes(header + "Connection: close\r\nProxy-Connection: close\r\n\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                    if (body != null && request[0] != "HEAD")
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// ダウンローダーが持っていればそのファイルを、なければ実際の配置元の同じパスのファイルを返す。
        /// </summary>
        private byte[] GetFile(Uri url)
        {
            var downloader = this.Downloader;
            if (downloader != null)
            {
                try
                {
                    using (var file = downloader.GetFile(Uri.UnescapeDataString(url.AbsoluteUri).ToLower()))
                    {
                        if (file != null && file != Stream.Null)
                        {
                            var memory = new MemoryStream();
                            ExtractUtil.Transfer(file, memory);
                            return memory.ToArray();
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }

            var source = string.Equals(url.Authority, this.updateLocation.Authority, StringComparison.OrdinalIgnoreCase)
                ? new Uri(this.deployManifestUri, this.updateLocation.MakeRelativeUri(url)) : url;
            if (source.IsFile)
            {
                var path = Uri.UnescapeDataString(source.LocalPath);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }

            try
            {
                var web = (HttpWebRequest)WebRequest.Create(source);
                web.Proxy = this.proxy == null ? null : this.proxy.Original;
                using (var response = web.GetResponse())
                using (var content = response.GetResponseStream())
                {
                    var memory = new MemoryStream();
                    ExtractUtil.Transfer(content, memory);
                    return memory.ToArray();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine(e.Message + " " + source);
                return null;
            }
        }
    }
}
