using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Threading;
namespace RALNONO.Common.Net.Ftp
{
    /// <summary>
    /// Data transfer proces class
    /// </summary>
    public class DataTransferProcess
    {
        /// <summary>
        /// Chunk length for SendFileData; a 1000-byte file goes out as 3 chunks of 256 and a final
        /// 232.
        /// </summary>
        private const int RBufSize = 256;
        private const int SBufSize = 256;
        /// <summary>
        /// Used both as a Thread.Sleep delay in milliseconds and as a Socket.Poll timeout in
        /// microseconds.
        /// </summary>
        private const int PWait = 100;

        private string ip;
        private int port;
        private Socket dtpSocket;
        private FtpSocketState mySocketState;

        /// <summary>
        /// Default constructor
        /// </summary>
        public DataTransferProcess()
        {
            // The receive buffer is 255 bytes, so each receive writes at most 255 bytes to a file.
            mySocketState = new FtpSocketState(255);
        }

        /// <summary>
        /// Data connection IP address.
        /// </summary>
        public string DCIPAddress {
            get {
                return ip;
            }
            set {
                ip = value;
            }
        }

        /// <summary>
        /// DC port number
        /// </summary>
        public int DCPort {
            get {
                return port;
            }
            set {
                port = value;
            }
        }

        /// <summary>
        /// Establishes a data connection to the ftp server
        /// </summary>
        /// <param name="asynchronous"> If true, execute asynchronously </param>
        public void ConnectWithPASV(bool asynchronous)
        {
            // Only one data socket is kept, so any earlier one is shut down before it is replaced.
            if(dtpSocket != null) {
                // A stored file's data socket is already closed, and a listening socket has nothing to shut down.
                if(dtpSocket.Connected) dtpSocket.Shutdown(SocketShutdown.Both);
                dtpSocket.Close();
            }
            try {
                // Binds to the first IPv4 address the host name resolves to, as the socket is IPv4;
                // port 0 lets the system pick a free port.
                IPEndPoint dtpEndPoint = new IPEndPoint(Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork),0);
                // ip and port must be set beforehand; a null or unparsable address ends up as
                // FtpConnectException.
                IPEndPoint dcEndPoint  = new IPEndPoint(IPAddress.Parse(ip),port);

                dtpSocket = new Socket(AddressFamily.InterNetwork,
                                       SocketType.Stream,
                                       ProtocolType.Tcp);
                // The connect call takes the state, not the socket, so the state must point at the
                // new socket first.
                mySocketState.Socket = dtpSocket;
                dtpSocket.Bind(dtpEndPoint);
                SocketCorresponder.Connect(mySocketState,dcEndPoint,asynchronous);
                // In asynchronous mode Connect can return early, so this waits in PWait steps
                // until the socket is connected.
                while(!dtpSocket.Connected) {
                    Thread.Sleep(PWait);
                }
            }
            catch(SocketConnectException scx) {
                // This catch must come before the general one so a SocketConnectException is not
                // wrapped as FtpConnectException.
                throw new SocketConnectException(scx.Message);
            }
            catch(Exception ex) {
                throw new FtpConnectException(ex);
            }
        }

        /// <summary>
        /// Waits for a data connection from the FTP client
        /// </summary>
        public void ConnectWithPORT()
        {
            if(dtpSocket != null) {
                // A stored file's data socket is already closed, and a listening socket has nothing to shut down.
                if(dtpSocket.Connected) dtpSocket.Shutdown(SocketShutdown.Both);
                dtpSocket.Close();
            }
            try {
                IPEndPoint dtpEndPoint = new IPEndPoint(Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork),0);

                dtpSocket = new Socket(AddressFamily.InterNetwork,
                                       SocketType.Stream,
                                       ProtocolType.Tcp);
                mySocketState.Socket = dtpSocket;
                dtpSocket.Bind(dtpEndPoint);
                // 待機
                dtpSocket.Listen(1);
                // After Listen the local endpoint carries the port the system chose, so
                // DCIPAddress and DCPort now describe the listening endpoint.
                ip = ((IPEndPoint)dtpSocket.LocalEndPoint).Address.ToString();
                port = ((IPEndPoint)dtpSocket.LocalEndPoint).Port;
            }
            catch(SocketConnectException scx) {
                throw new SocketConnectException(scx.Message);
            }
            catch(Exception ex) {
                throw new FtpConnectException(ex);
            }
        }

        /// <summary>
        /// Loads and returns the received stream
        /// </summary>
        /// <param name="mode"> Data connection mode </param>
        /// <param name="async"> Asynchronous execution </param>
        /// <returns> The received data </returns>
        public string GetReceiveData(DataConnectionMode mode, bool async)
        {
            // In active mode this blocks until the server connects.
            Socket socket = GetSocket(mode,dtpSocket);
            do {
                SocketCorresponder.Receive(mySocketState,async);
            } while(!(socket.Poll(PWait,SelectMode.SelectRead) && socket.Available == 0));
            // The accepted data socket of active mode is used for this transfer only.
            if(mode == DataConnectionMode.ActiveMode) socket.Close();
            return mySocketState.MessageBuilder.ToString();
        }

        /// <summary>
        /// Save the received stream to file
        /// </summary>
        /// <param name="mode"> Data connection mode </param>
        /// <param name="filepath"> For saving filepath </param>
        /// <param name="async"> Asynchronous execution </param>
        public void SaveReceivedData(DataConnectionMode mode, string filepath, bool async)
        {
            FileStream fs = new FileStream(filepath,FileMode.Create,FileAccess.Write);
            BinaryWriter wr = new BinaryWriter(fs);
            Socket socket = GetSocket(mode,dtpSocket);

            do {
                SocketCorresponder.Receive(mySocketState,async);
                // Only the first ReadLength bytes of the shared buffer belong to this read.
                wr.Write(mySocketState.Buffer,0,mySocketState.ReadLength);
            }while(!(socket.Poll(PWait,SelectMode.SelectRead) && socket.Available == 0));
            if(mode == DataConnectionMode.ActiveMode) socket.Close();

            wr.Flush();
            wr.Close();
            fs.Close();
        }

        /// <summary>
        /// Sends the specified file
        /// </summary>
        /// <param name="mode"> Data connection mode </param>
        /// <param name="transType"> Transfer Type </param>
        /// <param name="filepath"> Filepath </param>
        /// <param name="async"> Asynchronous execution </param>
        public void SendFileData(DataConnectionMode mode, FileTransferType transType,string filepath, bool async)
        {
            FileStream fs = new FileStream(filepath,FileMode.Open,FileAccess.Read);
            BinaryReader rd = new BinaryReader(fs);
            Socket socket = GetSocket(mode,dtpSocket);
            byte[] buffer = new byte[SBufSize];
            // Length of the tail left after the whole chunks, from 0 to 255 bytes.
            byte[] rest = new byte[fs.Length % SBufSize];

            switch(transType) {
            case FileTransferType.ASCII:
                int a;
                for(a = 0; a < fs.Length / SBufSize; a++) {
                    buffer = rd.ReadBytes(SBufSize);
                    SocketCorresponder.Send(mySocketState,AddCRCode(buffer),async);
                }
                // When the file length is a multiple of 256, this tail is empty and a zero-length
                // send still happens.
                rest = rd.ReadBytes((int)(fs.Length % SBufSize));
                SocketCorresponder.Send(mySocketState,AddCRCode(rest),async);
                break;
            case FileTransferType.Binary:
                int b;
                for(b = 0; b < fs.Length / SBufSize; b++) {
                    buffer = rd.ReadBytes(SBufSize);
                    SocketCorresponder.Send(mySocketState,buffer,async);
                }
                rest = rd.ReadBytes((int)(fs.Length % SBufSize));
                SocketCorresponder.Send(mySocketState,rest,async);
                break;
            }
            rd.Close();
            fs.Close();
            // Closing the data connection marks the end of the file for the receiver.
            socket.Close();
        }

        /// <summary>
        /// Inserts CR before each LF that has no CR in front of it, so "a\nb" (3 bytes) becomes
        /// "a\r\nb" (4 bytes).
        /// </summary>
        private static byte[] AddCRCode(byte[] buffer)
        {
            // The worst case is all line feeds, which doubles the length.
            byte[] temp = new byte[buffer.Length * 2];
            int iCnt = 0;
            for(int i = 0; i < buffer.Length; i++) {
                // An LF at index 0 has no earlier byte to check, so it never gets a CR.
                if(i != 0 && buffer[i] == (byte)'\n' && buffer[i-1] != (byte)'\r') {
                    temp[iCnt] = (byte)'\r';
                    iCnt++;
                }
                temp[iCnt] = buffer[i];
                iCnt++;
            }
            byte[] result = new byte[iCnt];
            for(int i = 0; i < iCnt; i++) {
                result[i] = temp[i];
            }
            return result;
        }

        /// <summary>
        /// Points the shared state at the socket the transfer will use, and returns null for any
        /// other mode.
        /// </summary>
        private Socket GetSocket(DataConnectionMode mode, Socket socket)
        {
            if(mode == DataConnectionMode.ActiveMode ) {
                // Accept takes the server's connection on the listening socket, which stays open.
                Socket acceptSocket = socket.Accept();
                mySocketState.Socket = acceptSocket;
                // Each new data connection starts with no text of the earlier ones.
                mySocketState.MessageBuilder.Length = 0;
                return acceptSocket;
            }
            else if(mode == DataConnectionMode.PassiveMode ) {
                mySocketState.Socket = socket;
                return socket;
            }
            return null;
        }
    }
}
