// Stand-in for the intranet web server that the setup and the loader talk to. It serves a
// publish folder over HTTP (GET, HEAD) on port 80 of the address on its command line (the code
// builds http://<host>/... without a port), and answers the file-provider service
// /Home/FileProviderService/FileProviderService.svc/stream (IFileProviderService.GetFileByStream,
// BasicHttpBinding with MTOM, streamed). Mono's WCF client sends a malformed MTOM request, so the
// request is read as text: the <url> element names the file. The reply is a correct MTOM message
// whose stream (a binary part the envelope includes) is the compress type byte (2, gzip) followed by the gzip-compressed file.
// Usage: IntranetServer <publish root> [address]   (address: default 127.0.0.1)
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RALNONO.Stubs.IntranetServer
{
    internal static class Program
    {
        private const string ServicePath = "/Home/FileProviderService/FileProviderService.svc/stream";

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: IntranetServer <publish root> [address]");
                return 2;
            }

            var root = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + (args.Length > 1 ? args[1] : "127.0.0.1") + ":80/");
            listener.Start();
            Console.WriteLine("serving " + root);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    if (context.Request.Url.AbsolutePath.Equals(ServicePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Service(context, root);
                    }
                    else
                    {
                        Get(context, LocalPath(root, context.Request.Url.AbsolutePath));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }

                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " " + context.Response.StatusCode);
                context.Response.Close();
            }
        }

        /// <summary>The file under the root for a URL path, with names matched case-insensitively as IIS does.</summary>
        private static string LocalPath(string root, string urlPath)
        {
            var path = root;
            foreach (var name in Uri.UnescapeDataString(urlPath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Directory.Exists(path) ? Directory.GetFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) : null;
                path = match ?? Path.Combine(path, name);
            }

            return path;
        }

        private static void Get(HttpListenerContext context, string path)
        {
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }

            var bytes = File.ReadAllBytes(path);
            context.Response.ContentLength64 = bytes.Length;
            if (context.Request.HttpMethod != "HEAD")
            {
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static void Service(HttpListenerContext context, string root)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var url = WebUtility.HtmlDecode(Regex.Match(body, "<url[^>]*>([^<]*)</url>").Groups[1].Value);
            var path = LocalPath(root, new Uri(url).AbsolutePath);
            var data = new MemoryStream();
            data.WriteByte(2);
            using (var gzip = new GZipStream(data, CompressionMode.Compress, true))
            {
                var file = File.ReadAllBytes(path);
                gzip.Write(file, 0, file.Length);
            }

            const string boundary = "uuid:7d3b1f0e-2f0c-4c5e-9a3e-5b8c2b1d0a11+id=1";
            var envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                + "<GetFileByStreamResponse xmlns=\"http://tempuri.org/\"><GetFileByStreamResult>"
                + "<xop:Include href=\"cid:http://tempuri.org/1/file\" xmlns:xop=\"http://www.w3.org/2004/08/xop/include\"/>"
                + "</GetFileByStreamResult></GetFileByStreamResponse></s:Body></s:Envelope>";
            var message = new MemoryStream();
            var head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-ID: <http://tempuri.org/0>\r\nContent-Transfer-Encoding: 8bit\r\n"
                + "Content-Type: application/xop+xml;charset=utf-8;type=\"text/xml\"\r\n\r\n" + envelope + "\r\n--" + boundary
                + "\r\nContent-ID: <http://tempuri.org/1/file>\r\nContent-Transfer-Encoding: binary\r\nContent-Type: application/octet-stream\r\n\r\n");
            message.Write(head, 0, head.Length);
            data.WriteTo(message);
            var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            message.Write(tail, 0, tail.Length);
            context.Response.ContentType = "multipart/related; type=\"application/xop+xml\"; start=\"<http://tempuri.org/0>\"; boundary=\""
                + boundary + "\"; start-info=\"text/xml\"";
            var bytes = message.ToArray();
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
