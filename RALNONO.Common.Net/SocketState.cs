using System;
using System.Net.Sockets;
using System.Text;

namespace RALNONO.Common.Net
{
    /// <summary>
    /// Socket management class
    /// Buffer and holds the information required for communication
    /// </summary>
    public class SocketState
    {
        // default buffer size
        private int myBufferSize = 1024;

        /// <summary>
        /// Count of leading Buffer bytes that callers treat as valid.
        /// </summary>
        private int rLength;
        private byte[] myBuffer;
        private Socket mySocket;
        private StringBuilder myBuilder;
        private Socket listenerSocket;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SocketState()
        {
            Initialize();
        }

        /// <summary>
        /// Constructor for buffer size specification
        /// </summary>
        /// <param name="bufferSize"> Buffer size </param>
        public SocketState(int bufferSize)
        {
            // Must be set before Initialize, which sizes the buffer from it; a negative size
            // throws OverflowException.
            myBufferSize = bufferSize;
            Initialize();
        }

        /// <summary>
        /// Read length
        /// </summary>
        public int ReadLength {
            get {
                return rLength;
            }
            set {
                rLength = value;
            }
        }

        /// <summary>
        /// Buffer size
        /// </summary>
        public int BufferSize {
            // Reports the constructor size and does not follow a different array assigned through
            // Buffer.
            get {
                return myBufferSize;
            }
        }

        /// <summary>
        /// Buffer
        /// </summary>
        public byte[] Buffer {
            get {
                return myBuffer;
            }
            set {
                myBuffer = value;
            }
        }

        /// <summary>
        /// Message builder
        /// </summary>
        public StringBuilder MessageBuilder {
            get {
                return myBuilder;
            }
            set {
                myBuilder = value;
            }
        }
        /// <summary>
        /// Socket
        /// </summary>
        public Socket Socket {
            get {
                return mySocket;
            }
            set {
                mySocket = value;
            }
        }
        /// <summary>
        /// Listener socket
        /// </summary>
        public Socket Listener {
            get {
                return listenerSocket;
            }
            set {
                listenerSocket = value;
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // Replaces the buffer and builder and drops both socket references without closing
            // them.
            myBuffer = new byte[myBufferSize];
            myBuilder = new StringBuilder();
            mySocket = null;
            listenerSocket = null;
        }
    }
}
