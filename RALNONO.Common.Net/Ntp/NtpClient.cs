/*
 * Queries an NTP server over UDP and returns its reply as an NtpPacket. Setting Server resolves
 * the name at once. GetNtpData then creates a socket, sends one request to the first resolved
 * address that accepts it, and reads a single reply datagram before disposing of the socket. The
 * address that was used is kept so ConnectedServer can look up its host name.
 */
namespace RALNONO.Common.Net.Ntp
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	public class NtpClient
	{
		#region 変数

		private string server;		
		private IPHostEntry hostEntry;
		private IPAddress address;
		/// <summary>
		/// Standard NTP port.
		/// </summary>
		private int port = 123;
		#endregion //変数

		#region プロパティ

		/// <summary>
		/// 接続先サーバーポート番号
		/// </summary>
		public int Port
		{
			get
			{
				return port;
			}
			set
			{
				port = value;
			}
		}

		/// <summary>
		/// 接続先サーバー
		/// </summary>
		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				//	同じならスルー
				if (server == value)
				{
					return;
				}
				else
				{
					//	プロバイダのサーバーへの物理経路を獲得
					if (string.IsNullOrEmpty (value))
					{
						hostEntry = null;
						server = string.Empty;
					}
					else
					{
						// DNS failures surface here, in the setter or constructor, not in
						// GetNtpData.
						hostEntry = Dns.GetHostEntry (value);
						server = value;
					}
				}
			}
		}
		/// <summary>
		/// 接続先サーバー
		/// </summary>
		public string ConnectedServer
		{
			get
			{
				if (null == address)
				{
					return string.Empty;
				}
				// Reverse lookup of the last address a request was sent to.
				System.Net.IPHostEntry entry = Dns.GetHostEntry (address);
				return entry.HostName;
			}
		}

		#endregion

		#region コンストラクタ

		public NtpClient ()
		{
			this.Server = "0.pool.ntp.org";
		}

		public NtpClient (string server)
		{
			this.Server = server;
		}

		public NtpClient (System.Net.IPHostEntry hostEntry)
		{
			// Bypasses the Server setter, so no DNS lookup happens and Server reads as empty.
			this.hostEntry = hostEntry;
			this.server = string.Empty;
		}

		#endregion // コンストラクタ

		#region メソッド

		/// <summary>
		/// ntpサーバーへ問い合わせてntpにより提供された時刻を返す
		/// </summary>
		/// <returns></returns>
		public NtpPacket GetNtpData()
		{
			using (Socket socket = this.Connect ())
			{
				// Sending must come first, because the reply is only read after a request has gone
				// out.
				this.SendPacket(socket);
				return this.ReceivePacket(socket);
			}
		}
		/// <summary>
		/// ntpサーバーへ問い合わせて受信データを NtpPacket に変換する
		/// </summary>
		/// <param name="socket"></param>
		/// <returns></returns>
		private NtpPacket ReceivePacket(Socket socket)
		{
			byte[] receivePacket = new byte[68];
			EndPoint receiver = new IPEndPoint(IPAddress.Any, 0);
			// Blocks for one datagram until the 1000 ms receive timeout set in Connect runs out,
			// after which SocketException is thrown.
			socket.ReceiveFrom(receivePacket, ref receiver);
			return new NtpPacket(receivePacket);
		}

		/// <summary>
		/// ntpサーバーへ問い合わせパケットを送信する
		/// </summary>
		/// <param name="socket"></param>
		private void SendPacket(Socket socket)
		{
			Exception exp = null;

			foreach (IPAddress addr in hostEntry.AddressList)
			{
				try
				{
					//	送信データ作成
					NtpPacket sendPacket = NtpPacket.CreateSendPacket();
					//	送信
					var endPoint = new IPEndPoint(addr, port);
					// The socket is IPv4-only, so an address it cannot send to throws and the loop
					// moves on to the next address.
					socket.SendTo(sendPacket.PacketData, endPoint);
					this.address = addr;
				}
				catch (Exception e)
				{
					exp = e;
					continue;
				}
				return;
			}

			throw exp;
		}

		/// <summary>
		/// ntpサーバーへの接続を行う
		/// </summary>
		/// <returns></returns>
		private Socket Connect()
		{
			//	ソケット作成
			Socket socket = new Socket(
				AddressFamily.InterNetwork, // ソケットのアドレスファミリを指定　＞　InterNetwork　IP Version 4
				SocketType.Dgram,           // ソケットの種類を指定　＞　Dgram　データグラムをサポートするソケットを開く
				ProtocolType.Udp            // ソケットのプロトコルを指定する　＞　UDP
				);
			//	ソケットのオプションを変更
			socket.SetSocketOption(
				SocketOptionLevel.Socket,    // オプションレベル＞　プロトコルレベルのオプション Socket
				SocketOptionName.SendTimeout,// 送信のタイムアウト
				1000                         // 送信タイムアウトピリオド
				);
			//	ソケットのオプションを変更
			socket.SetSocketOption(
				SocketOptionLevel.Socket,    // オプションレベル＞　プロトコルレベルのオプション Socket
				SocketOptionName.ReceiveTimeout,	// 受信のタイムアウト値
				1000                         // 受信タイムアウトピリオド
				);

			return socket;
		}
		#endregion // メソッド
	}

}
