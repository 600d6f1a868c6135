using System;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using RALNONO.Common.Net.Properties;

namespace RALNONO.Common.Net.Ftp {
    /// <summary>
    /// Drives the FTP control connection: it sends commands, reads the server replies, and hands
    /// file and listing transfers to the data transfer process. Each public operation leaves the
    /// last reply text in ResponseCode.
    /// </summary>
    public class ProtocolInterpreter {
        // Params
        private string ip;
        private Int32 port;
        private Socket piSocket;
        private string cResult;
        private string resCode;
        private DataTransferProcess dtp;
        private DataConnectionMode connMode;
        private FileTransferType transType;
        private bool asynchronous = false;
        
        /// <summary>
        /// Holds the control socket and the reply text built up while reading. Open reuses this
        /// instance, and Close resets it.
        /// </summary>
        private FtpSocketState piState;

        // Constructor
        public ProtocolInterpreter() {
            // The defaults are the local host, port 21 and passive data connections. Callers
            // override them through the CC properties before calling Open.
            ip = "127.0.0.1";
            port = 21;

            dtp = new DataTransferProcess();
            connMode = DataConnectionMode.PassiveMode;

            piState = new FtpSocketState();
        }


        #region Properties
        /// <summary>
        /// Get/Set IPAddress of CommandControl
        /// </summary>
        public string CCIPAddress {
            get { return ip; }
            set { ip = value; }
        }
        /// <summary>
        /// Get/Set Port Number of CommandControl
        /// </summary>
        public Int32 CCPort {
            get { return port; }
            set { port = value; }
        }
        /// <summary>
        /// Asynchronous communication in CommandControl
        /// </summary>
        public bool Asynchronous {
            get { return asynchronous; }
            set { asynchronous = value; }
        }
        /// <summary>
        /// Reply code from FTP Server
        /// </summary>
        public string ResponseCode {
            get { return resCode; }
        }
        /// <summary>
        /// Execute command
        /// </summary>
        public string CommandResult {
            get { return cResult; }
        }
        /// <summary>
        /// Set connection mode in DataConnection
        /// </summary>
        public DataConnectionMode CCConnectionMode {
            // This is set-only. FtpGetFile, FtpPutFile and FtpGetList overwrite it with their mode
            // argument anyway.
            set { connMode = value; }
        }
        /// <summary>
        /// Set transfer type in DataConnection
        /// </summary>
        public FileTransferType CCTransferType {
            set { transType = value; }
        }
        #endregion


        #region Connection/Disconnecting with FTPServer
        /// <summary>
        /// Open connection with FTP Server
        /// </summary>
        public void Open() {
            // Calling Open again shuts down the previous control socket before a new one is
            // created; one that never connected, as after a timed-out Open, is only closed.
            if( piSocket != null ) {
                if( piSocket.Connected ) piSocket.Shutdown( SocketShutdown.Both );
                piSocket.Close();
            }

            // If piSocket is allocated in piState, is need allocation a new Socket... :(
            piSocket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            // SocketCorresponder works only through piState, so the new socket must be attached
            // here before Connect.
            piState.Socket = piSocket;

            // Port 0 lets the system choose the local port. The local address is the first IPv4
            // one returned for the host name, as the socket is IPv4.
            IPEndPoint localEP = new IPEndPoint( Array.Find( Dns.GetHostAddresses( Dns.GetHostName() ), a => a.AddressFamily == AddressFamily.InterNetwork ), 0 );
            IPEndPoint remoteEP = new IPEndPoint( IPAddress.Parse( ip ), port );

            piSocket.Bind( localEP ); //Control Connectionは特定のポートにバインドする必要ナシ

            #region Connect to FTP Server
            // Connect may return before the link is up when asynchronous, so the socket is polled
            // up to 300 times at 100 ms, which gives about 30 seconds.
            SocketCorresponder.Connect( piState, remoteEP, asynchronous );
            
            // Wait until connected or time out
            for( int spend = 0; spend < 300; spend++ ) {
                if( piSocket.Connected ) {
                    break;
                }
                System.Threading.Thread.Sleep( 100 );
            }
            // Time out
            if( !piSocket.Connected ) {
                // Still not connected after 30 seconds.
                throw new FtpConnectException();
            }
            #endregion

            // The greeting must carry 220, otherwise the connection counts as failed.
            resCode = this.ReceiveData();
            string message = piState.MessageBuilder.ToString();
            if( !CheckReplyCode( message, "220" ) ) {
                throw new FtpConnectException( message );
            }
        }

        /// <summary>
        /// Close connection with FTP Server
        /// </summary>
        public void Close() {
            // Closing an unopened or already dropped connection only releases its socket.
            if( piSocket != null && !piSocket.Connected ) {
                piSocket.Close();
                piSocket = null;
            }
            if( piSocket == null ) {
                return;
            }

            #region Send QUIT and check result
            try {
                // FTPサーバから接続を切られていると、ここでエラーが発生する
                ExecuteCommand( FtpCommands.QUIT );
                if( !CheckReplyCode( resCode, "221" ) ) {
                    throw new FtpConnectException( Resources.CannotDisconnectServer );
                }
            } finally {
                // This runs even when QUIT throws or does not get 221. The socket is released and
                // the state reset before the exception propagates, so Open can be called again.
                piSocket.Shutdown( SocketShutdown.Both );
                piSocket.Close();
                piSocket = null;
                piState.Initialize();
            }
            #endregion
        }
        #endregion
        

        #region Authorize
        /// <summary>
        /// Send uaser name and password
        /// </summary>
        /// <param name="user">User name</param>
        /// <param name="passwd">Password</param>
        public void Authorization( string user, string passwd ) {
            // Requires a successful Open. The USER reply must contain 331 before PASS is sent, and
            // PASS must get 230.
            if( piSocket == null || !piSocket.Connected ) {
                throw new FtpConnectException();
            }

            // Send user name and receive process result 
            ExecuteCommand( FtpCommands.USER, user );
            if( !CheckReplyCode( resCode, "331" ) ) {
                throw new FtpAuthorizeException();
            }

            // Send password and receive process result 
            ExecuteCommand( FtpCommands.PASS, passwd );
            if( !CheckReplyCode( resCode, "230" ) ) {
                throw new FtpAuthorizeException();
            }
        }
        #endregion


        #region DirectoryOperation
        /// <summary>
        /// Change current directory
        /// </summary>
        /// <param name="path">Directory path for execution</param>
        public void FtpSetCurrentDirectory( string path ) {
            // Any reply without 250 throws, and the caller cannot tell the reason apart.
            ExecuteCommand( FtpCommands.CWD, path );
            if( !CheckReplyCode( resCode, "250" ) ) {
                throw new FtpConnectException();
            }
        }

        /// <summary>
        /// Get current directory
        /// </summary>
        public void FtpGetCurrentDirectory() {
            // Nothing is returned. The caller reads the directory from ResponseCode.
            ExecuteCommand( FtpCommands.PWD );
        }

        /// <summary>
        /// Make new directory
        /// </summary>
        /// <param name="directory">Directory</param>
        public bool FtpCreateDirectory( string directory ) {
            ExecuteCommand( FtpCommands.MKD, directory );
            return !CheckReplyCode( resCode, "257" );
        }

        /// <summary>
        /// Remove directory
        /// </summary>
        /// <param name="directory">Directory</param>
        public void FtpRemoveDirectory( string directory ) {
            // The reply is not checked here. The caller inspects ResponseCode.
            ExecuteCommand( FtpCommands.RMD, directory );
        }
        #endregion
        

        #region FileOperations
        /// <summary>
        /// Delete file
        /// </summary>
        /// <param name="name">Filename for deletion</param>
        public void FtpDeleteFile( string name ) {
            // The reply is not checked here. The caller inspects ResponseCode.
            ExecuteCommand( FtpCommands.DELE, name );
        }

        /// <summary>
        /// Rename file
        /// </summary>
        /// <param name="fromName">Name of before change</param>
        /// <param name="toName">New name</param>
        public bool FtpRenameFile( string fromName, string toName ) {
            ExecuteCommand( FtpCommands.RNFR, fromName );
            if( CheckReplyCode( resCode, "350" ) ) {
                ExecuteCommand( FtpCommands.RNTO, toName );
                return !CheckReplyCode( resCode, "250" );
            }
            return true;
        }

        /// <summary>
        /// Receive file
        /// </summary>
        /// <param name="type">Transfer type</param>
        /// <param name="mode">Connection mode in DataConnection</param>
        /// <param name="filename">Name of target file for reception</param>
        public void FtpGetFile( FileTransferType type, DataConnectionMode mode, string filename ) {
            // The transfer type is sent before every retrieval and must be acknowledged with 200.
            transType = type;
            ExecuteCommand( FtpCommands.TYPE );
            if( !CheckReplyCode( resCode, "200" ) ) {
                throw new FtpConnectException();
            }

            // The mode matters only for the data connection that RETR opens.
            connMode = mode;
            ExecuteCommand( FtpCommands.RETR, filename );
        }

        /// <summary>
        /// Send file
        /// </summary>
        /// <param name="type">Transfer type</param>
        /// <param name="mode">Connection mode in DataConnection</param>
        /// <param name="filename">Name of target file for transmission</param>
        public void FtpPutFile( FileTransferType type, DataConnectionMode mode, string filename ) {
            // Ensure parameter
            if( string.IsNullOrEmpty( filename ) ) {
                // A null or empty name is rejected before anything is sent.
                throw new ArgumentException("","filename");
            }

            transType = type;
            ExecuteCommand( FtpCommands.TYPE );
            if( !CheckReplyCode( resCode, "200" ) ) {
                throw new FtpConnectException();
            }

            connMode = mode;
            ExecuteCommand( FtpCommands.STOR, filename );
        }
        #endregion

               

        #region GetList
        /// <summary>
        /// Retrieve list
        /// </summary>
        /// <param name="mode">Connection mode in DataConnection</param>
        public void FtpGetList( DataConnectionMode mode ) {
            connMode = mode;
            ExecuteCommand( FtpCommands.LIST );
        }

        /// <summary>
        /// Retrieve list
        /// </summary>
        /// <param name="type">Transfer type</param>
        /// <param name="mode">Connection mode in DataConnection</param>
        public void FtpGetList( FileTransferType type, DataConnectionMode mode ) {
            transType = type;
            ExecuteCommand( FtpCommands.TYPE );
            if( !CheckReplyCode( resCode, "200" ) ) {
                throw new FtpConnectException();
            }

            // This overload only adds the TYPE exchange in front of the plain listing.
            FtpGetList( mode );
        }
        #endregion


        #region PI(Protocol Interpreter)
        /// <summary>
        /// Send command for execution
        /// </summary>
        /// <param name="command">Command for execution</param>
        private void ExecuteCommand( FtpCommands command ) {
            this.ExecuteCommand( command, string.Empty );
        }

        /// <summary>
        /// Send command with Argument fro execution
        /// </summary>
        /// <param name="command">Command for execution</param>
        /// <param name="argument">Argument</param>
        private void ExecuteCommand( FtpCommands command, string argument ) {
            string fullname = string.Empty;
            // Both are cleared first, so a command that sends nothing leaves no stale value from
            // the previous command.
            cResult = string.Empty;
            resCode = string.Empty;

            #region Execution
            switch( command ) {
                case FtpCommands.QUIT:
                    SocketCorresponder.Send( piState, "QUIT", asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Send user name for authentication
                case FtpCommands.USER:
                    SocketCorresponder.Send( piState, "USER", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Send password for authentication
                case FtpCommands.PASS:
                    SocketCorresponder.Send( piState, "PASS", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Change current directory
                case FtpCommands.CWD:
                    SocketCorresponder.Send( piState, "CWD", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Change transter type
                case FtpCommands.TYPE:
                    // ASCII maps to "A". Every other transfer type is sent as "I".
                    if( transType == FileTransferType.ASCII ) {
                        SocketCorresponder.Send( piState, "TYPE", "A", asynchronous );
                    } else {
                        SocketCorresponder.Send( piState, "TYPE", "I", asynchronous );
                    }
                    resCode = this.ReceiveData();
                    break;

                // Retrieve file and/or directory list
                case FtpCommands.LIST:
                    // PASV or PORT has to be exchanged before LIST, because the server opens or
                    // accepts the data connection for the listing.
                    EstablishDataConnection();
                    SocketCorresponder.Send( piState, "LIST", asynchronous );
                    // The listing is read from the data connection before the control replies are
                    // read.
                    cResult = dtp.GetReceiveData( connMode, asynchronous );

                    resCode = this.ReceiveData();
                    // One entry per reply line plus the empty one after the last CRLF. If the
                    // buffer holds only the preliminary 125 or 150 line, one more read fetches the
                    // completion reply.
                    string[] message = piState.MessageBuilder.ToString().Replace( "\r\n", "\n" ).Split( '\n' );
                    if( 3 > message.Length ) {
                        if( CheckReplyCode( message[0], "125" ) || CheckReplyCode( message[0], "150" ) ) {
                            resCode = this.ReceiveData();
                        }
                    }
                    break;
                // Get current directory name
                case FtpCommands.PWD:
                    SocketCorresponder.Send( piState, "PWD", asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Retrieve file
                case FtpCommands.RETR:
                    // The local path is resolved before any traffic, so a rejected name sends
                    // nothing to the server.
                    fullname = GetLocalPath( argument );
                    EstablishDataConnection();
                    SocketCorresponder.Send( piState, "RETR", argument, asynchronous );

                    resCode = this.ReceiveData();
                    // A 125 or 150 reply means the data connection is open or opening. Only then
                    // is the file data read.
                    if( CheckReplyCode( resCode, "125" ) || CheckReplyCode( resCode, "150" ) ) {
                        dtp.SaveReceivedData( connMode, fullname, asynchronous );
                        
                        // The completion reply is appended, so resCode holds both the preliminary
                        // reply and the final one. It can come in the same read as the preliminary
                        // reply, and is read only when it has not.
                        if( !HasCompletionReply( resCode ) ) {
                            resCode += this.ReceiveData();
                        }
                    }
                    break;

                // Store file
                case FtpCommands.STOR:
                    fullname = GetLocalPath( argument );
                    FileInfo transFile = new FileInfo( fullname );
                    // If the local file is missing, nothing is sent and resCode stays empty.
                    if( transFile.Exists ) {
                        EstablishDataConnection();
                        SocketCorresponder.Send( piState, "STOR", argument, asynchronous );

                        resCode = this.ReceiveData();
                        if( CheckReplyCode( resCode, "125" ) || CheckReplyCode( resCode, "150" ) ) {
                            dtp.SendFileData( connMode, transType, fullname, asynchronous );
                        
                            if( !HasCompletionReply( resCode ) ) {
                                resCode += this.ReceiveData();
                            }
                        }
                    }
                    break;
                
                // Rename file(specify target file)
                case FtpCommands.RNFR:
                    SocketCorresponder.Send( piState, "RNFR", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Rename file(specify new name)
                case FtpCommands.RNTO:
                    SocketCorresponder.Send( piState, "RNTO", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Make new directory
                case FtpCommands.MKD:
                    SocketCorresponder.Send( piState, "MKD", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Remove directory
                case FtpCommands.RMD:
                    SocketCorresponder.Send( piState, "RMD", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                // Delete file
                case FtpCommands.DELE:
                    SocketCorresponder.Send( piState, "DELE", argument, asynchronous );
                    resCode = this.ReceiveData();
                    break;

                default:
                    // Commands without a case here throw.
                    throw new ArgumentException( string.Empty, "command" );
            }
            #endregion
        }

        /// <summary>
        /// Resolve a file name to a full path within the current directory
        /// </summary>
        /// <param name="name">File name</param>
        private static string GetLocalPath( string name ) {
            // Resolves the name against the current directory and rejects anything that ends up
            // outside it. For example, "..\x" from C:\data resolves to C:\x and throws.
            string baseDir = Path.GetFullPath( System.Environment.CurrentDirectory );
            string full = Path.GetFullPath( Path.Combine( baseDir, name ) );
            // The trailing separator keeps C:\data from accepting C:\database\x as inside.
            string prefix = baseDir.EndsWith( Path.DirectorySeparatorChar.ToString() ) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            // The comparison ignores case, matching Windows paths.
            if( !full.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) ) {
                throw new ArgumentException( string.Empty, "argument" );
            }
            return full;
        }

        /// <summary>
        /// DataConnection config
        /// </summary>
        private void EstablishDataConnection() {
            switch( connMode ) {
                // Active mode
                case DataConnectionMode.ActiveMode:
                    dtp.ConnectWithPORT();
                    string ip = dtp.DCIPAddress.Replace( ".", "," );
                    Int32 ip1 = dtp.DCPort / 256;
                    Int32 ip2 = dtp.DCPort % 256;
                    ip += ",";
                    ip += ip1.ToString();
                    ip += ",";
                    ip += ip2.ToString();
                    SocketCorresponder.Send( piState, "PORT", ip, asynchronous );
                    resCode = this.ReceiveData();
                    break;
                // Passive mode
                case DataConnectionMode.PassiveMode:
                    SocketCorresponder.Send( piState, "PASV", asynchronous );
                    resCode = this.ReceiveData();

                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex( @"(?<ip1>\d+),(?<ip2>\d+),(?<ip3>\d+),(?<ip4>\d+),(?<port1>\d+),(?<port2>\d+)" );
                    dtp.DCIPAddress = regex.Match( resCode ).Result( "${ip1}.${ip2}.${ip3}.${ip4}" );
                    dtp.DCPort = int.Parse( regex.Match( resCode ).Result( "${port1}" ) ) * 256 + int.Parse( regex.Match( resCode ).Result( "${port2}" ) );
                    dtp.ConnectWithPASV( asynchronous );
                    break;
            }
        }

        /// <summary>
        /// Receiving data
        /// </summary>
        private string ReceiveData() {
            string EOD = "\r\n";

            int index;
            // Wait response code until arrive
            do {
                // Keeps reading until the buffer is longer than two characters and ends in CRLF,
                // so a partial line never counts as a reply.
                SocketCorresponder.Receive( piState, asynchronous );
                // A zero-byte read means the server closed the connection before the reply ended.
                if( piState.ReadLength == 0 ) throw new SocketReceiveException();
                index = piState.MessageBuilder.Length;
            } while( index <= EOD.Length || piState.MessageBuilder.ToString( index - EOD.Length, EOD.Length ) != EOD );


            // See[RFC959] 4.2. FTP REPLIES --------------------------------------------
            // その返信の3桁目の文字に”-”が付くとその行は継続行を意味し、
            if( piState.MessageBuilder.ToString().Substring( 3, 1 ) != " " ) {
                // 最後の行が3桁のCODEと、直後に”スペース”の形で終了するまで
                for( ; ; ) {
                    // A multi-line reply such as "211-Features\r\n MDTM\r\n211 End\r\n" is
                    // complete only once a line with a space after the code has arrived. It can
                    // have arrived whole already, so the buffer is checked before each read.
                    index = piState.MessageBuilder.Length;
                    if( index > ( EOD.Length + 1 ) ) {
                        if( piState.MessageBuilder.ToString( index - EOD.Length, EOD.Length ) == EOD ) {
                            bool over = false;
                            // Splitting on both CR and LF leaves empty entries between lines. The
                            // length test skips them.
                            foreach( string msg in piState.MessageBuilder.ToString().Split( "\r\n".ToCharArray() ) ) {
                                // ３桁のCODEと、直後に”スペース”の形で終了するかチェック
                                // A last line can be the code and the space alone ("220 ").
                                if( msg.Length > 3 && msg.Substring( 3, 1 ) == " " ) {
                                    over = true;
                                }
                            }
                            if( over ) {
                                break;
                            }
                        }
                    }
                    // 最後の行が「DIC_CODE，SPACE」の組になっていれば while を抜ける
                    SocketCorresponder.Receive( piState, asynchronous );
                    if( piState.ReadLength == 0 ) throw new SocketReceiveException();
                }
                //---------------------------------------------
                // ※FTPサーバがFEATの返信にて、マルチライン型の返信を返す。
                //   (返信の戻り値は、FTPサーバによってはマルチラインにすることができるよう
                //    なると記述されているので、一般的に返信は単一行とふんでプログラムしたが、
                //    このFEATへの返信のみ、マルチラインの返信を返す。)
                //---------------------------------------------
            }

            // The whole buffered text is returned, not only the three-digit code.
            return piState.MessageBuilder.ToString();
        }

        /// <summary>
        /// Whether a transfer's reply text holds the completion reply after the preliminary 125 or 150
        /// </summary>
        /// <param name="message">RecvString</param>
        private static bool HasCompletionReply( string message ) {
            return System.Text.RegularExpressions.Regex.IsMatch( message, @"\n[2-5]\d\d " );
        }

        /// <summary>
        /// Check Reply code
        /// </summary>
        /// <param name="message">RecvString</param>
        /// <param name="code">Reply code for confirmation</param>
        private static bool CheckReplyCode( string message, string code ) {
            // The code matches anywhere in the message, not only at the start of a line.
            if( message.IndexOf( code ) > -1 ) {
                return true;
            }
            return false;
        }
        #endregion
    }
}
