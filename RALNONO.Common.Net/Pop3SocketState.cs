/*
 * Extends SocketState with the POP3 command that an operation on this socket is for.
 */
namespace RALNONO.Common.Net
{
    public class Pop3SocketState : SocketState
    {
        private Pop3Commands command;

        public Pop3SocketState()
        {
        }

        /// <summary>
        /// Passes the buffer size through to SocketState.
        /// </summary>
        public Pop3SocketState(int bufferSize)
            : base(bufferSize)
        {
        }

        public Pop3Commands Command
        {
            get
            {
                return this.command;
            }
            set
            {
                this.command = value;
            }
        }
    }
}
