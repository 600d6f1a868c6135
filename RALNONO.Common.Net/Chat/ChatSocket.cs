/*
 * Declares chat command codes, a struct pairing a command with its text, and a handler delegate
 * taking both.
 */
namespace RALNONO.Common.Net.Chat 
{
	#region Commandコード一覧

	//Chat Commandコード一覧
	public enum CommandCode
	{ 
		HELLO	= 0,
		SAY 	= 1,
		BYE		= 2
				
	}

	// Messageデータ
	public struct MessageData
	{
		public int Command;		// Command
		public string Message;	// Message
	}

	public delegate void ParseMessageHandler(int command, string message);

	#endregion
}
