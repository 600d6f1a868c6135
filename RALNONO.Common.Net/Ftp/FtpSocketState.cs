using System;
using System.Net.Sockets;
namespace RALNONO.Common.Net.Ftp
{
    /// <summary>
    /// SocketState class inheritance
    /// </summary>
    public class FtpSocketState : SocketState
    {
         /// <summary>
         /// The FTP command this state is currently handling.
         /// </summary>
         private FtpCommands command;
        /// <summary>
        /// Default constructor
        /// </summary>
        public FtpSocketState() : base()
        {
            // Both constructors start with no command, whatever the buffer size.
            command = FtpCommands.NONE;
        }
        /// <summary>
        /// Constructor for buffer size specification
        /// </summary>
        /// <param name="bufferSize"> Buffer size </param>
        public FtpSocketState(int bufferSize) : base(bufferSize)
        {
            command = FtpCommands.NONE;
        }

        /// <summary>
        /// FTPCommand
        /// </summary>
        public FtpCommands Command {
            get {
                return command;
            }
            set {
                command = value;
            }
        }
    }
}
