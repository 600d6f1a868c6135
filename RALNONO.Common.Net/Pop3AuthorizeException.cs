using System;

namespace RALNONO.Common.Net
{
  /// <summary>
  /// POP3 Serverへの認証に失敗したとき。
  /// </summary>
  public class Pop3AuthorizeException : Pop3Exception
  {
    // エラー時の基底メッセージ
    private const string error = "POP3 Serverへの認証にエラーが生じました。\r\n";

    #region コンストラクタ
    /// <summary>
    /// このクラスへの参照を生成します。
    /// </summary>
    /// <remarks>既定のエラー内容が格納されます。</remarks>
    internal Pop3AuthorizeException() : base(error) { }

    /// <summary>
    /// エラー内容を指定して、このクラスへの参照を生成します。
    /// </summary>
    /// <param name="message">エラーの内容</param>
    internal Pop3AuthorizeException(string message) : base(message) { }

    /// <summary>
    /// エラー内容と標準例外クラスを指定して、このクラスへの参照を生成します。
    /// </summary>
    /// <param name="message">エラーの内容</param>
    /// <param name="exception">例外オブジェクト</param>
    internal Pop3AuthorizeException(string message, Exception exception) : base(message, exception) { }

    /// <summary>
    /// 標準例外クラスを指定して、このクラスへの参照を生成します。
    /// </summary>
    /// <param name="exception">エラーの内容</param>
    internal Pop3AuthorizeException(Exception exception) : base(error + exception.Message, exception) { }
    #endregion
  }
}
