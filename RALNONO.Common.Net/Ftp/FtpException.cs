/*
 * Defines an FTP exception family: FtpException plus subclasses for connect and authorization
 * failures. Each class keeps a static base message, a resource string followed by a line break.
 * The parameterless constructor uses that message alone, and the Exception-only constructor puts
 * it in front of the inner exception's message. The string constructors take the message exactly
 * as given. All constructors are internal, so only this assembly can create these exceptions.
 */
using System;
using RALNONO.Common.Net.Properties;

namespace RALNONO.Common.Net.Ftp
{
    /// <summary>
    /// FTPプロトコルに関する例外
    /// </summary>
    public class FtpException : Exception
    {
        // エラー時の基底メッセージ
        private static readonly string error = Resources.FtpError + "\r\n";

        #region コンストラクタ

        /// <summary>
        /// Source is set only by this constructor and the message-only one. Subclass constructors
        /// that chain to them get the same Source.
        /// </summary>
        internal FtpException() : base(error) { Source = "RALNONO.Common.Net.Ftp.ProtocolInterpreter"; }
        internal FtpException(string message) : base(message) { Source = "RALNONO.Common.Net.Ftp.ProtocolInterpreter"; }
        /// <summary>
        /// The constructors that take an inner exception do not set Source.
        /// </summary>
        internal FtpException(string message, Exception exception) : base(message, exception) { }
        /// <summary>
        /// Example: for an inner socket error, the message is the resource text, a line break, and
        /// then the socket error text.
        /// </summary>
        internal FtpException(Exception exception) : base(error + exception.Message, exception) { }

        #endregion
    }

    /// <summary>
    /// FTP Serverとの接続に失敗したとき。
    /// </summary>
    public class FtpConnectException : FtpException
    {
        // エラー時の基底メッセージ
        private static readonly string error = Resources.FtpConnectError + "\r\n";

        #region コンストラクタ

        /// <summary>
        /// error here is this class's own field, which hides FtpException.error, so the connect
        /// message is the one passed up through FtpException(string).
        /// </summary>
        internal FtpConnectException() : base(error) { }
        internal FtpConnectException(string message) : base(message) { }
        internal FtpConnectException(string message, Exception exception) : base(message, exception) { }
        internal FtpConnectException(Exception exception) : base(error + exception.Message, exception) { }

        #endregion
    }

    /// <summary>
    /// FTP Serverでの認証に失敗したとき。
    /// </summary>
    public class FtpAuthorizeException : FtpException
    {
        // エラー時の基底メッセージ
        private static readonly string error = Resources.FtpAuthorizeError + "\r\n";

        #region コンストラクタ

        internal FtpAuthorizeException() : base(error) { }
        internal FtpAuthorizeException(string message) : base(message) { }
        internal FtpAuthorizeException(string message, Exception exception) : base(message, exception) { }
        internal FtpAuthorizeException(Exception exception) : base(error + exception.Message, exception) { }

        #endregion
    }
}
