/*
 * Drives each client of the networking library against a scripted peer on the loopback address.
 * SMTP, POP3 and FTP talk to a LoopbackPeer whose handler maps a received line to a reply. NTP,
 * the NICT time service, the chat and the proxy login get their own UDP, HTTP or TCP listeners on
 * background threads. Several peers split a reply into separate writes with pauses, or join two
 * replies in one write, so the clients are checked on replies that arrive in pieces or together.
 * FreePort gives unused ports for the refused-connection cases, and WaitFor polls for forms that
 * other threads open.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RALNONO.Common.Net;
using RALNONO.Common.Net.Chat;
using RALNONO.Common.Net.Ftp;
using RALNONO.Common.Net.Mail;
using RALNONO.Common.Net.Ntp;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The jobs of RALNONO.Common.Net (001), each from its public call against a peer on 127.0.0.1.
    /// </summary>
    public class CommonNetTests
    {
        /// <summary>
        /// Multipart mail served for RETR 2. It has a text part and a base64 attachment whose
        /// Content-Disposition is folded over two lines, and its Subject is the same encoded word
        /// that the SMTP test expects the client to write.
        /// </summary>
        private const string Mail =
            "X-Original-To: alice@localhost\r\nDelivered-To: alice@localhost\r\n"
            + "From: <bob@example.com>\r\nTo: <alice@example.com>\r\nSubject: =?iso-2022-jp?B?GyRCJUYlOSVIGyhC?=\r\n"
            + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed;\r\n\tboundary=\"b1\"\r\n\r\n"
            + "--b1\r\nContent-Type: text/plain\r\nContent-Transfer-Encoding: 7bit\r\n\r\nbody text\r\n"
            + "--b1\r\nContent-Type: text/plain\r\nContent-Disposition: attachment;\r\n\tfilename=\"a.txt\"\r\n\r\nYXR0YWNoZWQ=\r\n"
            + "--b1--\r\n";

        /// <summary>
        /// Single-part mail served for every RETR other than 2. Its subject holds a bare =? that is
        /// no encoded word, its date has an offset and a zone comment, its content type has
        /// parameters after charset, and its body is base64.
        /// </summary>
        private const string PlainMail =
            "From: <carol@example.com>\r\nTo: <alice@example.com>\r\nSubject: what =? this\r\nDate: Mon, 14 Dec 2026 10:00:00 +0900 (JST)\r\n"
            + "Content-Type: text/plain; charset=\"utf-8\"; format=flowed\r\nContent-Transfer-Encoding: base64\r\n\r\n5pys5paH\r\n";

        /// <summary>
        /// One Unix-style listing line; the peer sends it over the data connection for each LIST,
        /// and the client must give it back unchanged in CommandResult.
        /// </summary>
        private const string Listing = "-rw-r--r-- 1 ftp ftp 100 Dec 13 10:00 down.txt\r\n";

        [Fact]
        public void SmtpSendsAMailWithAnAttachment()
        {
            var attachment = Path.GetTempFileName();
            File.WriteAllText(attachment, "attached");
            // Set by the DATA reply and kept until the lone dot ends the message; in between, the
            // handler returns null, so the body lines get no reply.
            var inData = false;
            using (var peer = new LoopbackPeer("220 test\r\n", (line, p) =>
            {
                if (inData)
                {
                    inData = line != ".";
                    return inData ? null : "250 queued\r\n";
                }

                switch (line.Split(' ')[0])
                {
                    case "EHLO":
                        // A multi-line reply in two segments.
                        p.Writer.Write("250-test\r\n");
                        // The pause makes the two writes arrive separately, so the client must
                        // keep reading until the line without a hyphen.
                        Thread.Sleep(200);
                        return "250 SIZE 1000000\r\n";
                    // Any recipient containing nobody is refused with 550, which the second send
                    // below must surface as SmtpException.
                    case "RCPT": return line.Contains("nobody") ? "550 unknown user, ref 2501\r\n" : "250 ok\r\n";
                    case "DATA": inData = true; return "354 go ahead\r\n";
                    case "QUIT": return "221 bye\r\n";
                    default: return "250 ok\r\n";
                }
            }))
            {
                // A refused Open leaves the client usable after Quit.
                var smtp = new SmtpClient("localhost", FreePort());
                // FreePort gives a port that nothing listens on, so Open fails with a refused
                // connection.
                Assert.ThrowsAny<Exception>(() => smtp.Open());
                smtp.Quit();
                smtp.PortNumber = peer.Port;
                smtp.CreateMailMessage("bob@example.com", new[] { "alice@example.com" }, "テスト", "body text", attachment);
                smtp.Open();
                smtp.SendMessageToServer(new[] { "alice@example.com" }, "bob@example.com", SmtpMessageCreator.CreateSendMail(smtp.MailBox[0]));
                Assert.Throws<SmtpException>(() => smtp.SendMessageToServer(new[] { "nobody@example.com" }, "bob@example.com", SmtpMessageCreator.CreateSendMail(smtp.MailBox[0])));
                smtp.Quit();

                // The transcript holds what the client sent: the Subject line shows the Japanese
                // subject given to CreateMailMessage written as an ISO-2022-JP encoded word, and
                // the attachment appears base64 encoded.
                var transcript = peer.Transcript.ToString();
                Assert.Contains("MAIL FROM:<bob@example.com>", transcript);
                Assert.Contains("RCPT TO:<alice@example.com>", transcript);
                Assert.Contains("Subject: =?iso-2022-jp?B?GyRCJUYlOSVIGyhC?=", transcript);
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached")), transcript);
                Assert.Contains("QUIT", transcript);
            }

            // A server that closes the connection instead of answering, and an asynchronous connect that is refused.
            using (var closing = new LoopbackPeer("220 test\r\n", (line, p) => throw new IOException()))
            {
                var smtp = new SmtpClient("localhost", closing.Port);
                smtp.CreateMailMessage("bob@example.com", new[] { "alice@example.com" }, "テスト", "body text", attachment);
                smtp.Open();
                // Wait returns false after ten seconds, so a client that blocks waiting for a
                // reply fails the assertion instead of hanging the run; a failed inner assertion
                // surfaces from Wait as an exception.
                Assert.True(Task.Run(() => Assert.ThrowsAny<Exception>(() => smtp.SendMessageToServer(new[] { "alice@example.com" }, "bob@example.com", "text"))).Wait(10000));
            }

            var refused = new SmtpClient("localhost", FreePort()) { Asynchronous = true };
            Assert.True(Task.Run(() => Assert.ThrowsAny<Exception>(() => refused.Open())).Wait(10000));
        }

        /// <summary>
        /// Covers APOP and USER with PASS, each with the right and a wrong password.
        /// </summary>
        [Theory]
        [InlineData(true, "secret")]
        [InlineData(false, "secret")]
        [InlineData(true, "wrong")]
        [InlineData(false, "wrong")]
        public void Pop3FetchesAndParsesTheMails(bool apop, string password)
        {
            const string timestamp = "<1896.697170952@test>";
            // The digest the peer accepts is the lowercase hex MD5 of the greeting's timestamp
            // followed by the right password, so a wrong password gives a different digest and
            // -ERR.
            var digest = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(timestamp + "secret"))).Replace("-", "").ToLower();
            // A greeting without a timestamp is enough for USER and PASS.
            using (var peer = new LoopbackPeer("+OK ready" + (apop ? " " + timestamp : string.Empty) + "\r\n", (line, p) =>
            {
                var words = line.Split(' ');
                switch (words[0])
                {
                    // APOP carries the user name and the digest, so the digest is words[2].
                    case "APOP": return words[2] == digest ? "+OK\r\n" : "-ERR\r\n";
                    case "PASS": return words[1] == "secret" ? "+OK\r\n" : "-ERR\r\n";
                    case "STAT": return "+OK 2 400\r\n";
                    case "LIST":
                        // The first segment ends with a line whose last character is a dot.
                        p.Writer.Write("+OK 2 messages.\r\n");
                        // The pause makes the client first see only the status line.
                        Thread.Sleep(200);
                        return "1 200\r\n2 200\r\n.\r\n";
                    // RETR 2 gets the multipart mail and any other number the plain one, each
                    // ended by a lone dot.
                    case "RETR": return "+OK\r\n" + (words[1] == "2" ? Mail : PlainMail) + ".\r\n";
                    default: return "+OK\r\n";
                }
            }))
            {
                var pop = new Pop3Client("localhost", peer.Port, "alice", password) { UseAPOP = apop, Delete = true };
                pop.Open();
                // A wrong password is rejected by Authorization, not by Open, so that case ends
                // here.
                if (password == "wrong")
                {
                    Assert.Throws<Pop3AuthorizeException>(() => pop.Authorization());
                    return;
                }

                pop.Authorization();
                pop.GetMailList();
                pop.GetAllMailData();
                // CancelDelete is expected to send RSET, checked below, after the mails were
                // fetched with Delete set.
                pop.CancelDelete();
                pop.Quit();

                Assert.Equal(2, pop.MailBox.Count);
                // MailBox[0] holds the mail the peer served for RETR 2, and MailBox[1] the one
                // served for RETR 1.
                var mail = pop.MailBox[0];
                Assert.Equal("テスト", mail.Subject);
                Assert.Equal("<bob@example.com>", mail.From);
                Assert.Equal("<alice@example.com>", mail.To);
                // The text part counts as Attachments[0], and the folded Content-Disposition is
                // expected back with the line break and tab removed.
                Assert.Equal("7bit", mail.Attachments[0].ContentTransferEncoding);
                Assert.Equal("attachment;filename=\"a.txt\"", mail.Attachments[1].ContentDisposition);
                Assert.Equal("YXR0YWNoZWQ=", mail.Attachments[1].Body);
                var plain = pop.MailBox[1];
                Assert.Equal("what =? this", plain.Subject);
                // 10:00 at +0900 is 01:00 UTC, with the zone comment in parentheses after the
                // offset.
                Assert.Equal(new DateTime(2026, 12, 14, 1, 0, 0), plain.DateUtc);
                // Body keeps the transfer-encoded text with its line break, while Bodies gives it
                // decoded as utf-8.
                Assert.Equal("5pys5paH\r\n", plain.Body);
                Assert.Equal("本文", plain.Bodies);
                // With Delete set, the client must have sent DELE for the second mail.
                Assert.Contains("DELE 2", peer.Transcript.ToString());
                Assert.Contains("RSET", peer.Transcript.ToString());
            }
        }

        /// <summary>
        /// Passive and active data connections with the right password, and a refused login in
        /// passive mode.
        /// </summary>
        [Theory]
        [InlineData("secret", DataConnectionMode.PassiveMode)]
        [InlineData("secret", DataConnectionMode.ActiveMode)]
        [InlineData("wrong", DataConnectionMode.PassiveMode)]
        public void FtpPutsListsAndGetsAFile(string password, DataConnectionMode mode)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // FtpPutFile reads up.txt and FtpGetFile writes down.txt against the current
            // directory, so it is switched to the test folder and restored in finally.
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            var content = string.Join("\n", Enumerable.Range(1, 2000));
            File.WriteAllText(Path.Combine(folder, "up.txt"), content);
            // Written by the peer's STOR and served back for RETR; the lambda captures it, which
            // lets FtpReply take it by ref.
            byte[] stored = null;
            // A multi-line greeting in one segment.
            using (var peer = new LoopbackPeer("220-welcome\r\n220 \r\n", (line, p) => FtpReply(line, p, ref stored)))
            {
                try
                {
                    // A refused Open leaves the client able to open again.
                    var ftp = new ProtocolInterpreter { CCIPAddress = "127.0.0.1", CCPort = FreePort() };
                    Assert.ThrowsAny<Exception>(() => ftp.Open());
                    ftp.CCPort = peer.Port;
                    // Runs in a task with a timeout, so a client left stuck by the refused Open
                    // fails instead of hanging.
                    Assert.True(Task.Run(() => ftp.Open()).Wait(10000));
                    if (password == "wrong")
                    {
                        Assert.Throws<FtpAuthorizeException>(() => ftp.Authorization("alice", password));
                        return;
                    }

                    // The peer closes each data connection after a pause, and answers RETR with 150 and 226 in one write.
                    var job = Task.Run(() =>
                    {
                        ftp.Authorization("alice", password);
                        ftp.FtpSetCurrentDirectory("pub");
                        Assert.False(ftp.FtpCreateDirectory("made"));
                        ftp.FtpPutFile(FileTransferType.Binary, mode, "up.txt");
                        // The peer stores the bytes before it returns 226 for STOR, so they are
                        // complete once FtpPutFile returns.
                        Assert.Equal(content, Encoding.ASCII.GetString(stored));

                        ftp.FtpGetList(FileTransferType.ASCII, mode);
                        Assert.Equal(Listing, ftp.CommandResult);
                        // ResponseCode must hold the final 226 that the peer sends after the data
                        // connection has closed.
                        Assert.Contains("226 done", ftp.ResponseCode);

                        ftp.FtpGetFile(FileTransferType.Binary, mode, "down.txt");
                        Assert.Equal(content, File.ReadAllText(Path.Combine(folder, "down.txt")));

                        // A second listing after RETR checks that the reply stream is still in
                        // step after RETR's 150 and 226 came in one write.
                        ftp.FtpGetList(FileTransferType.ASCII, mode);
                        Assert.Equal(Listing, ftp.CommandResult);
                        ftp.Close();
                    });
                    // The whole session gets thirty seconds, so a client that waits forever on a
                    // reply fails the test.
                    Assert.True(job.Wait(30000));
                }
                finally
                {
                    Environment.CurrentDirectory = current;
                }
            }
        }

        [Fact]
        public void NtpGivesTheServerClockOffset()
        {
            var offset = TimeSpan.FromSeconds(90);
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                new Thread(() =>
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = server.Receive(ref remote);
                    // NTP reply of 48 bytes: the request's transmit timestamp at offset 40 is
                    // echoed as the originate timestamp at 24, and the receive (32) and transmit
                    // (40) timestamps are the peer's clock moved 90 seconds ahead.
                    var reply = new byte[48];
                    reply[0] = 0x24;
                    Array.Copy(request, 40, reply, 24, 8);
                    NtpTimestamp(reply, 32, DateTime.UtcNow + offset);
                    NtpTimestamp(reply, 40, DateTime.UtcNow + offset);
                    server.Send(reply, reply.Length, remote);
                }) { IsBackground = true }.Start();

                var client = new NtpClient("localhost") { Port = ((IPEndPoint)server.Client.LocalEndPoint).Port };
                var difference = client.GetNtpData().DifferentTimeSpan;

                // Both peer timestamps are 90 s ahead and the loopback round trip is near zero, so
                // the offset comes to about 90 s; the range allows 0.1 s either way.
                Assert.InRange(difference.TotalSeconds, 89.9, 90.1);
            }
        }

        [Fact]
        public void NictGivesTheServiceClockOffset()
        {
            var listener = new HttpListener();
            // FreePort supplies an unused port for the prefix, which must end with a slash for
            // HttpListener to accept it.
            var prefix = "http://localhost:" + FreePort() + "/cgi-bin/ntp/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // HttpListener implements Dispose explicitly, so the using needs the cast.
            using ((IDisposable)listener)
            {
                new Thread(() =>
                {
                    var context = listener.GetContext();
                    // Seconds since the start of 1900 in UTC, 90 s behind the real clock, written
                    // with three decimals and a dot.
                    var seconds = (DateTime.UtcNow.AddSeconds(-90) - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    var body = Encoding.ASCII.GetBytes("<HTML><BODY>\n" + seconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "\n</BODY></HTML>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }) { IsBackground = true }.Start();

                // A culture whose decimal separator is a comma reads the dot of the service all the same.
                var culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    // The service clock is 90 s behind, so the delay must come out near -90 s,
                    // within one second.
                    Assert.InRange(NictClient.GetDelay(prefix).TotalSeconds, -91, -89);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void ChatServerFormTalksWithAChatProcessorUntilBye()
        {
            var port = FreePort();
            // Both ParseMessage callbacks are static, so they are set to no-ops before the chat
            // starts and replaced later only where the test reads messages.
            ChatServer.ParseMessage = (command, message) => { };
            ChatProcessor.ParseMessage = (command, message) => { };
            var server = new Thread(() => new ChatServer("127.0.0.1", port.ToString()).Listen());
            // STA because the server thread shows a Windows Forms form.
            server.SetApartmentState(ApartmentState.STA);
            server.Start();

            // The client is synchronous: the asynchronous mode waits on events that all sockets of a process share.
            var client = new ChatProcessor { RemoteIP = "127.0.0.1", PortNumber = port.ToString(), Asynchronous = false };
            // Retries Connect up to 50 times, 100 ms apart, for about five seconds while the
            // server thread starts listening; the failures before that are swallowed.
            for (var i = 0; i < 50 && !client.Connection; i++)
            {
                Thread.Sleep(100);
                try
                {
                    client.Connect();
                }
                catch (Exception)
                {
                }
            }

            client.Send((int)CommandCode.SAY, "hello");
            // WaitFor gives the form about ten seconds to open after the first message.
            var form = WaitFor(() => Application.OpenForms.OfType<ChatServerForm>().FirstOrDefault());
            var log = form.Controls.Find("txtLog", true)[0];
            Assert.NotNull(WaitFor(() => log.Text.Contains("hello") ? log : null));

            // The form's controls are changed on its own thread through Invoke.
            form.Invoke((MethodInvoker)(() =>
            {
                form.Controls.Find("txtInput", true)[0].Text = "reply";
                ((Button)form.Controls.Find("btnSend", true)[0]).PerformClick();
            }));
            var received = string.Empty;
            // The collecting handler is set just before the synchronous Receive that reads the
            // form's reply.
            ChatProcessor.ParseMessage = (command, message) => received += message;
            client.Receive();
            // The form's text reaches the client with a fixed prefix before it and a line break
            // after it.
            Assert.Equal("相手>>>reply\r\n", received);

            client.Send((int)CommandCode.BYE, string.Empty);
            // BYE must end Listen, so the server thread finishes within ten seconds.
            Assert.True(server.Join(10000));
            client.Close();

            // The chat's listening socket is released, so the port can be listened on again.
            var again = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
            again.Start();
            again.Stop();
        }

        [Fact]
        public void ProxyLoginAsksAgainAfterAWrongPasswordAndSavesTheRightOne()
        {
            // A fresh temporary path whose file is deleted, so the settings start with nothing
            // saved.
            var settingsPath = Path.GetTempFileName();
            File.Delete(settingsPath);
            // The only header the peer accepts: Basic credentials made of user and the right
            // password.
            var right = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:right"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Serves one request per connection until Stop in finally makes
                    // AcceptTcpClient throw SocketException, which ends the thread.
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            var authorized = false;
                            string line;
                            // Reads the request headers up to the blank line that ends them.
                            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            {
                                authorized |= line == "Proxy-Authorization: " + right;
                            }

                            // Every reply closes the connection, so each new try with credentials
                            // comes on a fresh connection.
                            var reply = authorized ? "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                                : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                            var bytes = Encoding.ASCII.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }) { IsBackground = true }.Start();

            var dialogs = 0;
            // Answers two dialogs in order, wrong and then right; waiting for each dialog to be
            // disposed keeps the next WaitFor from finding the same form again.
            var answering = new Thread(() =>
            {
                foreach (var password in new[] { "wrong", "right" })
                {
                    var dialog = WaitFor(() => Application.OpenForms.OfType<ProxyAuthenticationDialog>().FirstOrDefault());
                    dialog.Invoke((MethodInvoker)(() =>
                    {
                        // Counted on the dialog's thread through Invoke.
                        dialogs++;
                        dialog.UserName = "user";
                        dialog.Password = password;
                        dialog.SaveSetting = true;
                        dialog.DialogResult = DialogResult.OK;
                    }));
                    WaitFor(() => dialog.IsDisposed ? dialog : null);
                }
            }) { IsBackground = true };
            answering.Start();

            try
            {
                var proxy = new AuthenticatableWebProxy(new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    Settings = new NetworkCredentialSettings(settingsPath),
                };
                // The login runs inside this IsBypassed call, which returns only after both
                // dialogs have been answered, as the count below shows.
                Assert.False(proxy.IsBypassed(new Uri("http://intranet.example/")));

                Assert.Equal(2, dialogs);
                var saved = new NetworkCredentialSettings(settingsPath);
                saved.Load();
                // SaveSetting was set on both answers, and the file must end up with the accepted
                // password.
                Assert.Equal("right", saved.Password);

                // A bare file name resolves against the current directory.
                Assert.True(new NetworkCredentialSettings { FilePath = Path.GetFileName(settingsPath) }.CanSave);
            }
            finally
            {
                listener.Stop();
                File.Delete(settingsPath);
            }
        }

        [Fact]
        public void ProxyLoginCancelThrows()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A single connection that always gets 407, so the dialog is shown once.
            new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                var dialog = WaitFor(() => Application.OpenForms.OfType<ProxyAuthenticationDialog>().FirstOrDefault());
                // Closing with Cancel must end the login with CancelProxyAuthenticateException
                // instead of another try.
                dialog.Invoke((MethodInvoker)(() => dialog.DialogResult = DialogResult.Cancel));
            }) { IsBackground = true }.Start();

            try
            {
                var proxy = new AuthenticatableWebProxy(new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port));
                Assert.Throws<CancelProxyAuthenticateException>(() => proxy.IsBypassed(new Uri("http://intranet.example/")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AutoAdjustWebProxySendsTheAliasHostAroundTheProxy()
        {
            var original = WebRequest.DefaultWebProxy;
            try
            {
                // Bypass list entries are regular expressions, hence the escaped dot.
                WebRequest.DefaultWebProxy = new WebProxy("http://proxy.example:8080", false, new[] { "alias\\.example" });
                AutoAdjustWebProxy.AutoAdjust(new System.Collections.Generic.Dictionary<string, string> { { "server.example", "alias.example" } });

                var proxy = WebRequest.DefaultWebProxy;
                Assert.IsType<AutoAdjustWebProxy>(proxy);
                // server.example is bypassed because its alias from the map matches the bypass
                // list, while other.example has no alias and is not.
                Assert.True(proxy.IsBypassed(new Uri("http://server.example/")));
                Assert.False(proxy.IsBypassed(new Uri("http://other.example/")));
            }
            finally
            {
                // DefaultWebProxy is shared by the whole process, so the original is put back.
                WebRequest.DefaultWebProxy = original;
            }
        }

        /// <summary>
        /// Scripted FTP peer for one command line. stored carries the uploaded bytes from STOR to
        /// RETR, and a null return adds no reply, which RETR uses because its replies are already
        /// written.
        /// </summary>
        private static string FtpReply(string line, LoopbackPeer peer, ref byte[] stored)
        {
            var words = line.Split(' ');
            switch (words[0])
            {
                case "USER": return "331 password please\r\n";
                case "PASS": return words[1] == "secret" ? "230 logged in\r\n" : "530 login incorrect\r\n";
                case "CWD": return "250 ok\r\n";
                case "MKD": return "257 \"/pub/made\" created\r\n";
                case "TYPE": return "200 ok\r\n";
                // Opens a new listener for each PASV and gives its port as two numbers: port 50000
                // is 195,80, since 195*256+80 = 50000.
                case "PASV":
                    var data = new TcpListener(IPAddress.Loopback, 0);
                    data.Start();
                    passive = data;
                    var port = ((IPEndPoint)data.LocalEndpoint).Port;
                    return "227 Entering Passive Mode (127,0,0,1," + (port / 256) + "," + (port % 256) + ")\r\n";
                case "PORT":
                    var address = words[1].Split(',');
                    // Clearing passive makes the next transfer connect out to the address the
                    // client gave.
                    passive = null;
                    // The first four numbers are the address and the last two the port, high byte
                    // first, the reverse of the PASV reply.
                    active = new IPEndPoint(IPAddress.Parse(string.Join(".", address, 0, 4)), int.Parse(address[4]) * 256 + int.Parse(address[5]));
                    return "200 ok\r\n";
                case "STOR":
                    // 150 goes out before the data connection is used, and 226 is returned only
                    // after all bytes have been copied.
                    peer.Writer.Write("150 ok\r\n");
                    using (var client = DataConnection())
                    using (var buffer = new MemoryStream())
                    {
                        client.GetStream().CopyTo(buffer);
                        stored = buffer.ToArray();
                    }

                    return "226 done\r\n";
                case "LIST":
                case "RETR":
                    var payload = words[0] == "LIST" ? Encoding.ASCII.GetBytes(Listing) : stored;
                    // The LIST status line itself ends with a dot, and RETR sends both its 150 and
                    // its 226 in this one write.
                    peer.Writer.Write(words[0] == "LIST" ? "150 Opening ASCII mode data connection for /pub (127.0.0.1).\r\n" : "150 ok\r\n226 done\r\n");
                    using (var client = DataConnection())
                    {
                        client.GetStream().Write(payload, 0, payload.Length);
                        Thread.Sleep(200);
                    }

                    // Delays the final reply so it arrives well after the data connection has
                    // closed.
                    Thread.Sleep(200);
                    return words[0] == "LIST" ? "226 done\r\n" : null;
                case "QUIT": return "221 bye\r\n";
                default: return "500 unknown\r\n";
            }
        }

        /// <summary>The data connection: accepted in passive mode, made to the client's PORT address in active mode.</summary>
        private static TcpClient DataConnection()
        {
            if (passive != null)
            {
                var accepted = passive.AcceptTcpClient();
                // Each listener serves one connection and is stopped after it.
                passive.Stop();
                return accepted;
            }

            var client = new TcpClient();
            client.Connect(active);
            return client;
        }

        /// <summary>
        /// ThreadStatic, so the PASV or PORT setting and the following transfer command must be
        /// handled on the same thread.
        /// </summary>
        [ThreadStatic]
        private static TcpListener passive;

        [ThreadStatic]
        private static IPEndPoint active;

        /// <summary>
        /// Writes an NTP timestamp at offset: whole seconds since the start of 1900 in the upper 32
        /// bits and the fraction in the lower 32.
        /// </summary>
        private static void NtpTimestamp(byte[] data, int offset, DateTime time)
        {
            var ticks = (time - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
            // A remainder of 5,000,000 ticks, half a second, gives (5,000,000 << 32) / 10,000,000
            // = 0x80000000; the remainder stays under 2^24, so the shift cannot overflow.
            var value = ((ulong)(ticks / TimeSpan.TicksPerSecond) << 32) | (((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond);
            // Fills from the last byte backwards, low byte first, so the timestamp ends up
            // big-endian.
            for (var i = 7; i >= 0; i--, value >>= 8)
            {
                data[offset + i] = (byte)value;
            }
        }

        /// <summary>
        /// Binds port 0 to let the system pick a port, then stops, so nothing listens on the
        /// returned port unless something else takes it later.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, about ten seconds, and gives null if find never
        /// returns a value.
        /// </summary>
        private static T WaitFor<T>(Func<T> find) where T : class
        {
            for (var i = 0; i < 100; i++)
            {
                var found = find();
                if (found != null)
                {
                    return found;
                }

                Thread.Sleep(100);
            }

            return null;
        }
    }
}
