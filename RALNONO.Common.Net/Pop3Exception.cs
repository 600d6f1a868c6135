/*
 * Base exception for POP3 communication errors; constructors without a message text use a default
 * error line, and the exception-only form appends the inner exception's message to it.
 */
using System;

namespace RALNONO.Common.Net
{
  /// <summary>
  /// POP3プロトコルに関する例外
  /// </summary>
  public class Pop3Exception : Exception
  {
    // エラー時の基底メッセージ
    private const string error = "POP3 Serverとの通信にエラーが生じました。\r\n";

    #region コンストラクタ

    /// <summary>
    /// Only these two constructors set Source; the inner-exception forms leave it unassigned.
    /// </summary>
    internal Pop3Exception() : base(error) { Source = "RALNONO.Common.Net.Pop3Client"; }
    internal Pop3Exception(string message) : base(message) { Source = "RALNONO.Common.Net.Pop3Client"; }
    internal Pop3Exception(string message, Exception exception) : base(message, exception) { }
    /// <summary>
    /// Message is the default line, a CRLF, then the inner message.
    /// </summary>
    internal Pop3Exception(Exception exception) : base(error + exception.Message, exception) { }

    #endregion
  }
}
