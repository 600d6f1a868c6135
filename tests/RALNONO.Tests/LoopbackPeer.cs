/*
 * A one-connection TCP stub on a free loopback port: a background thread accepts one client,
 * writes the greeting, then records each line it reads in Transcript and writes back whatever the
 * reply callback returns. The callback also gets the peer itself, so it can use Reader, Writer or
 * Transcript mid-dialogue. Tests connect to Port and dispose the peer to end it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RALNONO.Tests
{
    /// <summary>
    /// A line-based TCP peer on 127.0.0.1 that serves one connection with a dialogue the test writes:
    /// the greeting, then a reply for each line it reads (null: no reply).
    /// </summary>
    internal sealed class LoopbackPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads it after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread thread;

        public LoopbackPeer(string greeting, Func<string, LoopbackPeer, string> reply)
        {
            listener.Start();
            thread = new Thread(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        Reader = new StreamReader(stream, Encoding.ASCII);
                        // ASCII with CRLF line ends and AutoFlush, so each answer goes out at
                        // once; greeting and answers use Write, so the test supplies their line
                        // ends.
                        Writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        Writer.Write(greeting);
                        string line;
                        // Ends when the client closes; errors from a broken connection or from
                        // stopping the listener end the thread quietly.
                        while ((line = Reader.ReadLine()) != null)
                        {
                            Transcript.AppendLine(line);
                            var answer = reply(line, this);
                            if (answer != null)
                            {
                                Writer.Write(answer);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public StreamReader Reader { get; private set; }

        public StreamWriter Writer { get; private set; }

        /// <summary>Every line the peer read.</summary>
        public StringBuilder Transcript { get; } = new StringBuilder();

        public void Dispose()
        {
            // Stopping the listener breaks a pending accept; Join waits at most 5 seconds, and the
            // background thread does not keep the process alive.
            listener.Stop();
            thread.Join(5000);
        }
    }
}
