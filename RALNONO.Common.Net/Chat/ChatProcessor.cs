/*
 * Client side of a TCP chat. It resolves a host, connects through SocketCorresponder, sends
 * command-plus-text messages and reads replies, and reports each event as text through the static
 * ParseMessage delegate. All socket I/O goes through one SocketState: Connect fills it with a new
 * socket and Close empties it. The expected order is RemoteIP and PortNumber, then Connect, then
 * any mix of Send and Receive, then Close. The Asynchronous flag is passed unchanged to each
 * SocketCorresponder call.
 */
using System;
using System.Net;
using System.Net.Sockets;

using System.Windows.Forms;

namespace RALNONO.Common.Net.Chat
{
	public class ChatProcessor
	{
		#region コンストラクタ
		
		public ChatProcessor ()
		{
			this.mySocketState = new SocketState();
		}
		
		public ChatProcessor (SocketState state
			, bool async)
		{
			this.asynchronous = async;
			this.mySocketState = state;
		}
		
		#endregion

		#region プロパティ
		
		/// <summary>
		/// IPアドレスを取得する
		/// </summary>
		public IPAddress LocalIP
		{
			get
			{
				return Dns.GetHostAddresses(Dns.GetHostName())[0];
			}
		}
		
		/// <summary>
		/// サーバーのIPアドレスを指定するプロパティ
		/// </summary>
		public string RemoteIP
		{
			set
			{
				this.host = value;
			}
			get
			{
				return this.host;
			}
		}
		
		/// <summary>
		/// 使用するポート番号を指定するプロパティ
		/// </summary>
		public string PortNumber
		{
			set
			{
				// int.Parse throws FormatException for non-numeric text and leaves the previous
				// port unchanged.
				this.port = int.Parse (value);
			}
			get
			{
				return this.port.ToString ();
			}
		}
		
		/// <summary>
		/// 非同期通信
		/// </summary>
		public bool Asynchronous
		{
			get
			{
				return this.asynchronous;
			}
			set
			{
				this.asynchronous = value;
			}
		}
		
		/// <summary>
		/// ソケットの通信が生きているか否かを取得する
		/// </summary>
		public bool Connection
		{
			get
			{
				return ((this.mySocketState.Socket != null) && (this.mySocketState.Socket.Connected));
			}
		}
		
		#endregion

		#region メソッド
		
		public void Connect ()
		{
			try
			{
				// Only the first address that DNS returns for the host is tried.
				IPEndPoint ipEndPoint = new IPEndPoint(Dns.GetHostAddresses(this.host)[0], this.port);
				Socket socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				// The socket is stored before connecting because SocketCorresponder works on the
				// shared state, and Connection reads that state afterwards.
				this.mySocketState.Socket = socket;

				SocketCorresponder.Connect(this.mySocketState, ipEndPoint, this.asynchronous);
				if (this.Connection)
				{
					// イベントハンドラ実行。
					ParseMessage (0, ipEndPoint.Address.ToString () + "に接続しました。\r\n");
				}
				else
				{
					throw new Exception (ipEndPoint.Address.ToString () + "への接続に失敗しました。");
				}
			}
			catch(Exception e)
			{
				// Callers receive a plain Exception carrying only the message, and this includes
				// the failed-connection case above.
				throw new Exception (e.Message);
			}
		}
		
		public void Send (int command
			, string message)
		{
			MessageData messageData =  new MessageData();
			messageData.Command = command;
			messageData.Message = message;

			// 送信。
			try
			{
				// An empty message sends the command alone and is not echoed. The message must not
				// be null, since only SocketSendException is caught.
				if (messageData.Message.Length > 0)
				{
					SocketCorresponder.Send (this.mySocketState, messageData.Command.ToString (), messageData.Message, this.asynchronous);
					ParseMessage (1, "自分>>>" + messageData.Message + "\r\n");
				}
				else
				{
					SocketCorresponder.Send (this.mySocketState, messageData.Command.ToString (), this.asynchronous);
				}
			}
			catch(SocketSendException ssee)
			{
				throw new Exception (ssee.Message);
			}
		}
		
		public bool Receive ()
		{
			if (this.Connection == false)
			{
				return false;
			}

			// 受信
			try
			{
				// 文字連結度の初期化。
				this.mySocketState.MessageBuilder.Length = 0;
				SocketCorresponder.Receive(this.mySocketState, this.asynchronous);
			}
			catch (SocketReceiveException sree)
			{
				throw new Exception (sree.Message);
			}
			
			string receiveMessage = this.mySocketState.MessageBuilder.ToString();
			// Shorter replies are ignored. The first character is read as a one-digit command.
			// Command 2 returns false to tell the caller to stop, and a non-digit first character
			// is skipped silently.
			if (receiveMessage.Length > 2)
			{
				int command;
				if (!int.TryParse (receiveMessage.Substring (0, 1), out command))
				{
					return true;
				}

				if(command == 2)
				{
					return false;
				}
				else if (receiveMessage.Length >= 4)
				{
					// Drops the first two and the last two characters, so an 8-character reply
					// yields the 4 characters starting at index 2.
					ParseMessage (1, "相手>>>" + receiveMessage.Substring (2, receiveMessage.Length - 4) + "\r\n");
				}
			}

			return true;
		}
		
		public void Close ()
		{
			// Shutdown only runs on a connected socket; the socket is closed and the state reset
			// either way.
			if (this.mySocketState.Socket != null)
			{
				if (this.mySocketState.Socket.Connected) this.mySocketState.Socket.Shutdown (SocketShutdown.Both);
				this.mySocketState.Socket.Close ();
			}

			// Clearing the socket makes Connection false until the next Connect.
			this.mySocketState.Socket = null;
			this.mySocketState.Initialize();
		}
		#endregion
		
		#region デリゲート

		/// <summary>
		/// メッセージを解釈するためのデリゲート
		/// </summary>
		public static ParseMessageHandler ParseMessage;
		
		#endregion
		
		#region 変数
		private int port;
		private string host;
		private bool asynchronous = true;
		private SocketState mySocketState;
		#endregion

	}
}
