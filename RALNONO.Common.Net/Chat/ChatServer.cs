/*
 * Server side of a one-to-one TCP chat. Listen binds to the configured address and port, waits for
 * one client through SocketCorresponder, then hands the shared SocketState to a ChatServerForm.
 * The form's Correspond method runs on a background thread while the form is shown modally, so
 * Listen blocks until the form is closed. Close then stops that thread and frees the listening
 * socket. Status text goes through the static ParseMessage delegate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using System.Windows.Forms;

namespace RALNONO.Common.Net.Chat
{
	public class ChatServer
	{
		#region コンストラクタ
		
		public ChatServer ()
		{
			// Without a host, the server listens on this machine's address.
			this.ip = this.LocalIP.ToString();
			this.mySocketState = new SocketState();
		}
		
		/// <summary>
		/// 受信開始に必要な初期化処理
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		public ChatServer (string host
			, string port)
		{
			this.ip = host;
			// int.Parse throws FormatException for a non-numeric port. With the default
			// constructor the port stays 0 unless PortNumber is set, and binding port 0 lets the
			// system choose one.
			this.port = int.Parse(port);
			this.mySocketState = new SocketState();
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
		/// 使用するポート番号を指定するプロパティ
		/// </summary>
		public string PortNumber
		{
			set
			{
				this.port = int.Parse (value);
			}
			get
			{
				return this.port.ToString ();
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
		#endregion
		
		#region モジュール
		
		public void Listen()
		{
			// Counts Listen calls in progress across all instances. The finally block undoes the
			// increment on every exit path.
			Interlocked.Increment (ref threads);
			ParseMessage (0, "接続を待機します．．．\r\n");

			// ソケットの作成。
			IPEndPoint ipEndPoint = new IPEndPoint(Dns.GetHostAddresses(this.ip)[0], this.port);
			this.listener = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(ipEndPoint);
			// The backlog is one, since only a single client is accepted.
			listener.Listen(1);
			this.mySocketState.Listener = this.listener;

			// クライアントからの接続を受ける。
			try
			{
				// 受信用にSocket、編集用にStringBuilderを割り当てる。
				SocketCorresponder.Accept(this.mySocketState, this.asynchronous);
				// Relies on Accept having set the state's Socket. If it is still null, the
				// NullReferenceException is rethrown below.
				if (this.mySocketState.Socket.Connected)
				{
					IPAddress ipAddress = ((IPEndPoint) this.mySocketState.Socket.RemoteEndPoint).Address;
					ParseMessage (1, ipAddress + "に接続しました。\r\n");

					this.chatForm = new ChatServerForm (this.mySocketState
						, this.asynchronous);
					this.myThread = new Thread(new ThreadStart (chatForm.Correspond));
					myThread.IsBackground = true;
					this.myThread.Start();
					// ShowDialog blocks until the user closes the form, and only then does cleanup
					// run.
					this.chatForm.ShowDialog ();
					this.Close();
				}
				else
				{
					throw new Exception ("接続が拒否されました。");
				}
			}
			catch(NullReferenceException nre)
			{
				throw new NullReferenceException (nre.Message);
			}
			catch(SocketConnectException sce)
			{
				throw new SocketConnectException (sce);
			}
			catch(Exception e)
			{
				throw new Exception (e.Message);
			}
			finally
			{
				Interlocked.Decrement (ref threads);
			}
		}
		
		private void Close()
		{
			try
			{
				// 子スレッドを終了させる。
				if (this.myThread.ThreadState != ThreadState.Stopped)
				{
					// Join follows Abort so that the listener is closed only after the worker
					// thread has ended.
					this.myThread.Abort ();
					this.myThread.Join ();
				}
			
				// A listening socket is never connected, but it is closed so the port is free again.
				if (this.listener != null)
				{
					if (this.listener.Connected) this.listener.Shutdown (SocketShutdown.Both);
					this.listener.Close ();
				}
				
				this.listener = null;
				// Drops the accepted socket reference and resets the shared state, so Connection
				// reports false afterwards.
				this.mySocketState.Socket = null;
				this.mySocketState.Initialize ();
			}
			catch
			{
				throw;
			}
		}
		#endregion

		#region デリゲート
		
		/// <summary>
		/// メッセージを解釈するためのデリゲート
		/// </summary>
		public static ParseMessageHandler ParseMessage;
		#endregion

		#region 変数
		private string ip;
		private int port;
		private Thread myThread;
		private Socket listener;
		private SocketState mySocketState;
		private ChatServerForm chatForm;
		private bool asynchronous = true;
		private static int threads = 0;
		#endregion
	}
}
