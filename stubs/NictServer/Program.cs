// Stand-in for the NICT time service (http://ntp-a1.nict.go.jp/cgi-bin/ntp), which cannot be
// reached here. It answers every GET with this machine's current time in the form that
// RALNONO.Common.Net.Ntp.NictClient reads: seconds since 1900-01-01 UTC inside <BODY>.
using System;
using System.Globalization;
using System.Net;
using System.Text;

namespace RALNONO.Stubs.NictServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8123/cgi-bin/ntp/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("NICT stand-in listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var seconds = (DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                var body = Encoding.ASCII.GetBytes("<HTML><HEAD><TITLE>ntp</TITLE></HEAD><BODY>\n"
                    + seconds.ToString("F3", CultureInfo.InvariantCulture) + "\n</BODY></HTML>\n");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
