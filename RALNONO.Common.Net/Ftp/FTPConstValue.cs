using System.Net.Sockets;
using System.Windows.Forms;

namespace RALNONO.Common.Net.Ftp
{
	#region FTPコマンド一覧
	/// <summary>
	/// Ftpのコマンド一覧
	/// </summary>
	public enum FtpCommands
	{
		/// <summary>
		/// NONE is the idle value before any command has been issued.
		/// </summary>
		NONE		= 0,
		USER,
		PASS,
		CWD,
		QUIT,
		PORT,
		PASV,
		TYPE,
		RETR,
		STOR,
		RNFR,
		RNTO,
		DELE,
		RMD,
		MKD,
		PWD,
		LIST,
	}
	#endregion

	#region ファイルタイプ
	/// <summary>
	/// ファイル転送タイプ
	/// </summary>
	public enum FileTransferType
	{
		/// <summary>
		/// Selects how file contents are transferred: as ASCII text or as raw bytes.
		/// </summary>
		ASCII,							// ASCIIファイル
		Binary,							// バイナリファイル
	}
	#endregion

	#region データコネクションの接続タイプ
	/// <summary>
	/// 接続モード
	/// </summary>
	public enum DataConnectionMode
	{
		/// <summary>
		/// Selects whether the data connection uses active or passive mode.
		/// </summary>
		ActiveMode,						// アクティブモード
		PassiveMode,					// パッシブモード
	}
	#endregion
}
