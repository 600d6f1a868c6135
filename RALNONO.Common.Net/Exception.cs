/*
 * Defines the exceptions raised by the library's SMTP client and socket code. SmtpException has
 * one connect subtype, and SocketException has connect, send, receive, accept, send-to and
 * receive-from subtypes. Every class has the same four internal constructors, so code outside this
 * assembly can catch these types but cannot create them. Each class keeps its own private static
 * error text, which its parameterless constructor uses as the whole message and its
 * inner-exception-only constructor puts in front of the inner exception's Message. Each subclass
 * constructor passes its arguments straight to the base constructor with the same parameter list.
 * The one difference is the parameterless form, which passes its own error text to the base string
 * constructor, so which base constructor is reached decides what gets set.
 */
using System;

namespace RALNONO.Common.Net
{
    /// <summary>
    /// SMTPクライアントの例外を表すクラスです。
    /// </summary>
    public class SmtpException : Exception
    {
        /// <summary>
        /// SmtpExceptionオブジェクトを初期化します。
        /// </summary>
        internal SmtpException()
            : base(error)
        {
            // Source is set here and in the message-only constructor, but not in the two
            // constructors that take an inner exception, which leave Source to Exception's own
            // behaviour. This body runs only for a direct new SmtpException().
            // SmtpConnectException() goes to SmtpException(string) instead, passing the connect
            // text, because inside SmtpConnectException the name error means its own private field
            // and not this class's private one. Both its parameterless and message-only forms
            // therefore still end up here with this Source. Its two inner-exception forms do not.
            this.Source = "RALNONO.Common.Net.SMTPClient";
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SmtpExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SmtpExceptionオブジェクトの説明するメッセージ。</param>
        internal SmtpException(string message)
            : base(message)
        {
            // Every message-only or parameterless SmtpConnectException ends up in this
            // constructor. For example, new SmtpConnectException() arrives with "SMTP
            // Serverとの接続にエラーが生じました。\r\n", so Message is that text and Source names the SMTP
            // client. The inner-exception-only form works differently: new SmtpException(inner)
            // with inner.Message "timeout" produces Message "SMTP
            // Serverとの通信にエラーが生じました。\r\ntimeout", putting the wrapped text on its own line after
            // the fixed line, with Source not assigned. If inner is null, reading
            // exception.Message throws NullReferenceException while the arguments are evaluated,
            // before any base constructor runs.
            this.Source = "RALNONO.Common.Net.SMTPClient";
        }

        /// <summary>
        /// 指定の原因となる例外と、このSmtpException例外を説明している情報の指定した文字列までを指定して、SmtpExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SmtpExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SmtpException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSmtpExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SmtpException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }
        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "SMTP Serverとの通信にエラーが生じました。\r\n";
    }

    /// <summary>
    /// SMTPクライアントの接続に関する例外を表すクラスです。
    /// </summary>
    public class SmtpConnectException : SmtpException
    {
        /// <summary>
        /// SmtpConnectExceptionオブジェクトを初期化します。
        /// </summary>
        internal SmtpConnectException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SmtpConnectExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SmtpConnectExceptionオブジェクトの説明するメッセージ。</param>
        internal SmtpConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSmtpConnectException例外を説明している情報の指定した文字列までを指定して、SmtpConnectExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SmtpConnectExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SmtpConnectException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSmtpConnectExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SmtpConnectException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "SMTP Serverとの接続にエラーが生じました。\r\n";
    }

    /// <summary>
    /// SocketCorresponderの例外を表すクラスです。
    /// </summary>
    public class SocketException : Exception
    {
        /// <summary>
        /// SocketExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketException()
            : base(error)
        {
            // Socket counterpart of the SMTP base, with Source naming SocketCorresponder. Just as
            // in the SMTP pair, Source is only assigned in this parameterless constructor and the
            // message-only one below. Each of the six socket subclasses sends its parameterless
            // constructor to SocketException(string) with its own private error text, so this body
            // runs only when a plain SocketException is created with no arguments.
            this.Source = "RALNONO.Common.Net.SocketCorresponder";
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketException(string message)
            : base(message)
        {
            // Every socket subclass built without an inner exception ends up here and carries the
            // SocketCorresponder Source, so a handler catching SocketException can read Source
            // from any of those without knowing the concrete type. For example, new
            // SocketReceiveException() arrives with "リモート デバイスからの受信にエラーが生じました。\r\n" and that
            // becomes the full Message. The subclass (message, exception) and (exception) forms
            // reach SocketException(string, Exception) instead. For instance, new
            // SocketSendException(inner) with inner.Message "reset" gets Message "リモート
            // デバイスへの送信にエラーが生じました。\r\nreset", with InnerException set to inner and Source not
            // assigned. A null inner exception again throws NullReferenceException while
            // exception.Message is read. Catch blocks that need to tell send from receive failures
            // should test the concrete subtype, because the Source assigned here is the same for
            // all of them.
            this.Source = "RALNONO.Common.Net.SocketCorresponder";
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketException例外を説明している情報の指定した文字列までを指定して、SocketExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }
        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "リモート デバイスとの通信にエラーが生じました。\r\n";
    }

    /// <summary>
    /// SocketCorresponderの接続に関する例外を表すクラスです。
    /// </summary>
    public class SocketConnectException : SocketException
    {
        /// <summary>
        /// SocketConnectExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketConnectException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketConnectExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketConnectExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketConnectException例外を説明している情報の指定した文字列までを指定して、SocketConnectExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketConnectExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketConnectException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketConnectExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketConnectException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "リモート デバイスへの接続にエラーが生じました。\r\n";
    }

    /// <summary>
    /// SocketCorresponderの送信に関する例外を表すクラスです。
    /// </summary>
    public class SocketSendException : SocketException
    {
        /// <summary>
        /// SocketSendExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketSendException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketSendExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketSendExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketSendException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketSendException例外を説明している情報の指定した文字列までを指定して、SocketSendExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketSendExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketSendException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketSendExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketSendException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "リモート デバイスへの送信にエラーが生じました。\r\n";
    }

    /// <summary>
    /// SocketCorresponderの受信に関する例外を表すクラスです。
    /// </summary>
    public class SocketReceiveException : SocketException
    {
        /// <summary>
        /// SocketReceiveExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketReceiveException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketReceiveExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketReceiveExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketReceiveException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketReceiveException例外を説明している情報の指定した文字列までを指定して、SocketReceiveExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketReceiveExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketReceiveException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketReceiveExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketReceiveException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "リモート デバイスからの受信にエラーが生じました。\r\n";
    }

/// <summary>
    /// SocketCorresponderの接続待ち受けに関する例外を表すクラスです。
    /// </summary>
    public class SocketAcceptException : SocketException
    {
        /// <summary>
        /// SocketAcceptExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketAcceptException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketAcceptExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketAcceptExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketAcceptException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketAcceptException例外を説明している情報の指定した文字列までを指定して、SocketAcceptExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketAcceptExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketAcceptException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketAcceptExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketAcceptException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "";
    }

    /// <summary>
    /// SocketCorresponderの接続先に向けた送信に関する例外を表すクラスです。
    /// </summary>
    public class SocketSendToException : SocketException
    {
        /// <summary>
        /// SocketSendToExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketSendToException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketSendToExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketSendToExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketSendToException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketSendToException例外を説明している情報の指定した文字列までを指定して、SocketSendToExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketSendToExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketSendToException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketSendToExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketSendToException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "";
    }

    /// <summary>
    /// SocketCorresponderの接続先からの受信に関する例外を表すクラスです。
    /// </summary>
    public class SocketReceiveFromException : SocketException
    {
        /// <summary>
        /// SocketReceiveFromExceptionオブジェクトを初期化します。
        /// </summary>
        internal SocketReceiveFromException()
            : base(error)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が込められた文字列までを指定して、SocketReceiveFromExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketReceiveFromExceptionオブジェクトの説明するメッセージ。</param>
        internal SocketReceiveFromException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 指定の原因となる例外と、このSocketReceiveFromException例外を説明している情報の指定した文字列までを指定して、SocketReceiveFromExceptionオブジェクトを初期化します。
        /// </summary>
        /// <param name="message">SocketReceiveFromExceptionオブジェクトの説明するメッセージ</param>
        /// <param name="exception">現在の例外の原因である例外オブジェクト。</param>
        internal SocketReceiveFromException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// 発生した例外を説明する情報が指定した原因となる例外を返す、指定したSocketReceiveFromExceptionを持つ指定したオブジェクトを初期化します。
        /// </summary>
        /// <param name="exception">Socket例外のラップ。</param>
        internal SocketReceiveFromException(Exception exception)
            : base(error + exception.Message, exception)
        {
        }

        /// <summary>
        /// 例外発生を説明する文字列。
        /// </summary>
        private static string error = "";
    }
}
