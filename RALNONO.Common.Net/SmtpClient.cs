/*
 * SmtpClient sends mail over an IPv4 TCP socket: Open waits for a 220 greeting,
 * SendMessageToServer runs EHLO, MAIL FROM, one RCPT TO per recipient and DATA, and Quit sends
 * QUIT and releases everything. Every command goes through SocketCorresponder.Send, which clears
 * the shared SmtpSocketState.MessageBuilder, and ReceiveData then fills it with the reply whose
 * leading code is checked. SmtpMessageCreator builds the MIME text: headers, ISO-2022-JP
 * encoded-word subject and file names, base64 body and attachments split into 80-character pieces,
 * and GUID boundaries. The calls must come in the order Open, SendMessageToServer, Quit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using RALNONO.Common.Net.Mail;

namespace RALNONO.Common.Net
{
	
	/// <summary>
	/// SmtpClientクラス
	/// メール送信を行うクラス
	/// メール送信時にFromフィールドに設定するアドレスが
	/// 送信Serverが受け付けるドメインのアドレスである必要がある。
	/// </summary>
	public class SmtpClient
	{
		#region フィールド
		/// <summary>共有のバッファサイズ</summary>
		private const int		BUFFERSIZE = 1024;
		/// <summary>CRコード</summary>
		private const byte		ByteCR = 0x0D;
		/// <summary>LFコード</summary>
		private const byte		ByteLF = 0x0A;

		/// <summary>サーバ名</summary>
		private string		myServer;
		/// <summary>ポート番号</summary>
		private int			myPort;
		/// <summary>SMTPソケット</summary>
		private Socket smtpSocket = null;
		/// <summary>状態</summary>
		private SmtpSocketState	mySocketState;
		/// <summary>送信用のメールボックス</summary>
		private MailCollection	myMailBox;

		/// <summary>同期・非同期の設定</summary>
		private bool			asynchronous = false;
		
		#endregion

		#region コンストラクタ
		/// <summary>
		/// コンストラクタ(初期設定)
		/// </summary>
		public SmtpClient()
		{
			// The default constructor targets a fixed host on port 25, the standard SMTP port;
			// SMTPServer and PortNumber can change both before Open.
			myServer = "mail.sample-office.example";
			myPort = 25;
			// SmtpInitialize must run in every constructor, because Open, Quit and
			// CreateMailMessage use the state and mailbox without null checks.
			SmtpInitialize();
		}

		/// <summary>
		/// コンストラクタ(ユーザ指定)
		/// </summary>
		/// <param name="server">Smtpサービスを提供するサーバー</param>
		/// <param name="port">サービスに接続するポート</param>
		public SmtpClient(string server, int port)
		{
			myServer = server;
			myPort = port;
			SmtpInitialize();
		}
		#endregion
		
		#region パブリックプロパティ

		/// <summary>
		/// SmtpプロトコルサーバーのDNS名またはIPアドレスを取得・設定する。
		/// </summary>
		public string SMTPServer
		{
			get { return myServer; }
			// Open is the only member that reads the server and port, so changing them while
			// connected affects only the next connection.
			set { myServer = value; }
		}

		/// <summary>
		/// SMTPプロトコルサーバーがコマンドをリスクするポートを取得・設定する。
		/// </summary>
		public int PortNumber
		{
			get { return myPort; }
			set { myPort = value; }
		}

		/// <summary>
		/// 共通領域のバッファサイズを取得する。
		/// </summary>
		public int BufferSize
		{
			// This reports the constant only; the socket state is built with the parameterless
			// SocketState constructor, so its own buffer size is whatever SocketState sets.
			get { return BUFFERSIZE; }
		}

		/// <summary>
		/// 非同期通信を行うかのブール値を取得・設定する。
		/// 通信処理による負荷を抑制する場合にtrueを設定する
		/// </summary>
		public bool Asynchronous
		{
			get { return asynchronous; }
			// The flag is passed on every SocketCorresponder call; in asynchronous mode those
			// calls still block the caller, because each waits on an event until its callback
			// finishes.
			set { asynchronous = value; }
		}

		/// <summary>
		/// 送信待ちのメールボックスを取得する。
		/// </summary>
		public MailCollection MailBox
		{
			// The mailbox is emptied by Quit, whether or not QUIT succeeds.
			get { return myMailBox; }
		}
		#endregion

		#region パブリックメソッド
		/// <summary>
		/// メール送信クラスを生成する
		/// </summary>
		/// <param name="sender">送信者</param>
		/// <param name="receiver">受信者(配列)</param>
		/// <param name="subject">件名</param>
		/// <param name="body">本文</param>
		/// <param name="file">添付ファイル名</param>
		public void CreateMailMessage(string sender, string[] receiver, 
			string subject, string body, string file)
		{
			// ConstructMailClass returns null for an empty sender, subject or body or an empty
			// recipient array; nothing is then queued and no error is raised.
			MailData mailClass = SmtpMessageCreator.ConstructMailClass
				(sender, receiver, subject, body);
			if (mailClass != null)
			{
				// An empty file string means no attachment; a path that does not exist gives a
				// null attachment, and the mail is queued without it.
				if (file.Length > 0)
				{
					MailAttachment attach = SmtpMessageCreator.ConstructMailAttachment(file);
					if (attach != null)
					{
						mailClass.Attachments.Add(attach);
					}
				}
				myMailBox.Add(mailClass);
			}
		}
		
		/// <summary>
		/// Smtp Host への接続を確立する。
		/// </summary>
		public void Open()
		{
			// Only one connection at a time: Quit sets the socket back to null, which allows Open
			// again.
			if (smtpSocket != null) throw new SmtpConnectException();
			smtpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// The socket is stored in the shared state so that every SocketCorresponder call works
			// on it.
			mySocketState.Socket = smtpSocket;
			try
			{
				// The socket is IPv4, so the first IPv4 address resolved for the server is used.
				IPEndPoint endPoint = new IPEndPoint(Array.Find(Dns.GetHostAddresses(myServer), a => a.AddressFamily == AddressFamily.InterNetwork), this.myPort);
				SocketCorresponder.Connect(mySocketState, endPoint, asynchronous);
				// The server speaks first, so the greeting is read before any command is sent.
				ReceiveData();
				if (CheckReplyCode(mySocketState.MessageBuilder.ToString(), "220"))
				{	
					// コネクション確立の場合
					this.mySocketState.Command = SmtpCommand.EHLO;
				}
				else
				{
					// A greeting other than 220 is wrapped in SmtpException by the catch below;
					// the socket stays assigned until Quit.
					throw new Exception("SMTP接続の確立に失敗しました。");
				}
				
			}
			catch (SocketConnectException err)
			{
				// Connection failures keep their own exception type; everything else becomes
				// SmtpException, including a host with no IPv4 address, for which Array.Find
				// yields null and the IPEndPoint constructor throws.
				throw new SocketConnectException(err.Message);
			}
			catch (Exception err)
			{
				throw new SmtpException(err);
			}
		}
		
		/// <summary>
		/// Smtp Host への接続を閉じる。
		/// </summary>
		public void Quit()
		{
            // Quit returns without error when no connection was made. A socket whose Open failed
            // is closed first, so Open can be called again.
            if (this.smtpSocket != null && !this.smtpSocket.Connected)
            {
                this.smtpSocket.Close();
                smtpSocket = null;
            }
            if (this.smtpSocket == null) return;
			try
			{
				// QUIT must be answered with 221.
				SocketCorresponder.Send(mySocketState, "QUIT", asynchronous);
				ReceiveData();
				if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "221"))
				{
					throw new Exception("サーバーとの接続を正常に終了できませんでした。");
				}
			}
			catch (SocketSendException err)
			{
				throw new SocketSendException(err.Message);
			}
			catch (Exception err)
			{
				// Any failure other than a send error is reported as SmtpConnectException.
				throw new SmtpConnectException(err);
			}
			finally
			{
				// The finally block runs even after a bad reply, so the socket is shut down,
				// closed and set to null, the state reset and the mailbox cleared in every case.
				this.smtpSocket.Shutdown(SocketShutdown.Both);
				this.smtpSocket.Close();
				smtpSocket = null;
				mySocketState.Initialize();
				myMailBox.Clear();
			}
		}
		
		/// <summary>
		/// メッセージを送信する。
		/// </summary>
		/// <param name="to">送信先(複数可)</param>
		/// <param name="reversePath">返信先</param>
		/// <param name="message">送信メッセージ</param>
		public void SendMessageToServer(string[] to, string reversePath, string message)
		{
			// This requires a successful Open; each step needs a reply beginning with the expected
			// code, and an unexpected reply's text becomes the exception message.
			try
			{
				// EHLO
				SocketCorresponder.Send(mySocketState, "EHLO", Dns.GetHostName(), asynchronous);
				// ReceiveData waits through a multi-line EHLO reply, so the 250 check sees the
				// whole answer.
				ReceiveData();
				if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "250"))
				{
					throw new Exception(mySocketState.MessageBuilder.ToString());
				}
				// Command records the last stage passed; the recipient loop later relies on its
				// value.
				mySocketState.Command = SmtpCommand.MAIL;
				
				// MAIL:返信先
				SocketCorresponder.Send(mySocketState, "MAIL", "FROM:<" + reversePath + ">", asynchronous);
				// MAIL FROM must be answered with 250.
				ReceiveData();
				if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "250"))
				{
					throw new Exception(mySocketState.MessageBuilder.ToString());
				}
				mySocketState.Command = SmtpCommand.RCPT;
				
				// RCPT:送信先
				string toAddress = string.Empty;
				// A rejection does not stop the loop. For example, with {a, b}, if a gets 550 and
				// b gets 250, Command becomes DATA and the mail goes to b only; if every recipient
				// is refused, Command stays RCPT and the collected texts are thrown.
				foreach (string address in to)
				{
					SocketCorresponder.Send(mySocketState, "RCPT", "TO:<" + address + ">", asynchronous);
					ReceiveData();
					if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "250"))
					{
						// A 550 reply gets an extra explanatory line before the server's text.
						if (CheckReplyCode(mySocketState.MessageBuilder.ToString(), "550"))
						{
							toAddress += ("受信者アドレスが不正です。\r\n");
							toAddress += (mySocketState.MessageBuilder.ToString() + "\r\n");
						}
						else
						{
							toAddress += (mySocketState.MessageBuilder.ToString() + "\r\n");
						}
					}
					else
					{
						mySocketState.Command = SmtpCommand.DATA;
					}
				}
				// DATA here means that at least one RCPT was accepted.
				if (mySocketState.Command != SmtpCommand.DATA)
				{
					throw new SmtpException(toAddress);
				}

				// DATA:本文
				SocketCorresponder.Send(mySocketState, "DATA", asynchronous);
				// 354 is the server's signal to start sending the message text.
				ReceiveData();
				if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "354"))
				{
					throw new Exception(mySocketState.MessageBuilder.ToString());
				}
				// Splitting on either character turns "a\r\nb" into "a", "", "b", and each piece,
				// empty ones included, is sent as its own CRLF-terminated line.
				string [] msgStr = message.Split(new char[]{'\r','\n'});
				for (int i = 0; i < msgStr.Length; i++)
				{
					// A leading dot is doubled so that no message line is read as the end-of-data
					// line (SMTP dot-stuffing).
					msgStr[i] = DoPeriodHandling(msgStr[i], true);
					SocketCorresponder.Send(mySocketState, msgStr[i], asynchronous);
				}
				// Send appends CRLF, so this writes CRLF, ".", CRLF: the terminator after the last
				// line.
				SocketCorresponder.Send(mySocketState, "\r\n.", asynchronous);
				ReceiveData();
				// 250 here means the server accepted the message.
				if (!CheckReplyCode(mySocketState.MessageBuilder.ToString(), "250"))
				{
					throw new Exception(mySocketState.MessageBuilder.ToString());
				}
				// QUIT marks the send as finished; Quit must still be called to close the
				// connection.
				mySocketState.Command = SmtpCommand.QUIT;
			}
			catch (SocketSendException err)
			{
				throw new SocketSendException(err);
			}
			catch (Exception err)
			{
				throw new SmtpException(err);
			}
		}
		#endregion

		#region プライベート内部関数
		/// <summary>
		/// SMTPの初期化を行う
		/// </summary>
		private void SmtpInitialize()
		{
			// This creates fresh state and an empty mailbox; the socket itself is only created by
			// Open.
			mySocketState = new SmtpSocketState();
			myMailBox = new MailCollection();
		}

		/// <summary>
		/// 指定されたコードが返答(Message)の場合にtrueを返す。
		/// </summary>
		/// <param name="message"></param>
		/// <param name="code">返答コード</param>
		/// <returns></returns>
		private bool CheckReplyCode(string message, string code)
		{
			// True when the reply text starts with the code.
			if (message.StartsWith(code))
			{
				// The match is a prefix test on the whole accumulated reply, so for
				// "250-host\r\n250 OK\r\n" only the first line's code counts.
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// プロトコルから返却されたデータを受信する。
		/// </summary>
		private void ReceiveData()
		{
			// Reads until the accumulated reply ends with CRLF, is longer than three characters
			// and its last line is not a continuation line ("250-..."). Send clears MessageBuilder
			// first, so the text checked afterwards is only the reply to the last command. For
			// example, "250 OK\r\n" (8 characters) ends the loop.
			string endCode = "\r\n";
			int endCodeLength;
			do
			{
				// For example, after "250-host\r\n" the regex still matches the final line, so
				// another Receive is made; once "250 OK\r\n" arrives, the last line has no hyphen
				// and the loop ends.
				SocketCorresponder.Receive( mySocketState, asynchronous );
				// A zero-byte read means the server closed the connection before the reply ended.
				if (mySocketState.ReadLength == 0) throw new SocketReceiveException();
				endCodeLength = mySocketState.MessageBuilder.Length;
			}while( (endCodeLength <= (endCode.Length + 1))
				|| (mySocketState.MessageBuilder.ToString(endCodeLength-endCode.Length, endCode.Length) != endCode)
				|| System.Text.RegularExpressions.Regex.IsMatch(mySocketState.MessageBuilder.ToString(), @"(^|\n)\d{3}-[^\n]*\r\n$") );
		}

		/// <summary>
		/// ドットで始まる文字列にドットを追加
		/// </summary>
		/// <param name="message"></param>
		/// <param name="addRemove">true 追加, false 削除</param>
		/// <returns></returns>
		private string DoPeriodHandling(string message, bool addRemove)
		{
			// With true, ".x" becomes "..x"; with false, "..x" becomes ".x", and a lone "." is
			// kept.
			try
			{
				// ドットで始まる場合
				if (message.StartsWith("."))
				{
					if (addRemove)
					{
						message = "." + message;
					}
					else
					{
						// メッセージが1文字以上なら、ドットを削除する
						if (message.Length > 1) message = message.Substring(1);
					}
				}
				return message;
			}
			catch (Exception err)
			{
				// Any exception is shown in a Windows Forms message box, and null is returned.
				System.Windows.Forms.MessageBox.Show(err.ToString());
				return null;
			}
		}
		#endregion
	}
	
	/// <summary>
	/// SmtpMessageConversionクラス
	/// Smtpの受信メッセージ変換を行うクラス
	/// </summary>
	public abstract class SmtpMessageCreator
	{
		#region コンストラクタ
		public SmtpMessageCreator()
		{
			
		}
		#endregion

		#region 内部定数
		/// <summary>ヘッダなどエンコードするのに通知する</summary>
		private static string[] HeaderEncodeType = new string[]
		{
			"=?", "?=", "?", "B", "Q"
		};

		/// <summary>テキストのエンコード形式</summary>
		private static string[] ConvertToText = new string[]
		{
			"base64", "quoted-printable", "7bit", "8bit", "binary"
		};

		/// <summary>Contentの種類</summary>
		private static string[] ContentTypeName = new string[]
		{
			"multipart/mixed", "text/plain", "text/html", "application/octet-stream"
		};

		/// <summary>メールサイズの最大値</summary>
		private const int MaxEncodeLength = 80;
		
		/// <summary>エンコードタイプ</summary>
		private const string EncodeTypeName = "iso-2022-jp";

		#endregion
		
		#region パブリックメソッド
		/// <summary>
		/// メールクラスを作成する
		/// </summary>
		/// <param name="from">送信者</param>
		/// <param name="to">受信者(複数可)</param>
		/// <param name="subject">タイトル(件名)</param>
		/// <param name="body">本文</param>
		/// <returns></returns>
		public static MailData ConstructMailClass(string from, string[] to, string subject, string body)
		{
			// Empty strings or an empty recipient array make this return null instead of a
			// MailData.
			if ((from == string.Empty) || (to.Length == 0) || 
				(subject == string.Empty) || (body == string.Empty)) return null;
			MailData mail = new MailData();
			// Header lines end with "\n" only; SendMessageToServer later splits on it and sends
			// each piece as its own CRLF line.
			mail.From = "From: <" + from + ">\n";
			mail.To = ConvertTo(to);
			mail.Subject = ConvertSubject(subject);
			mail.MIMEVersion = "MIME-Version: 1.0\n";
			// The boundary parameter is not part of this string; CreateSendMail appends it as a
			// continuation line that starts with a tab.
			mail.ContentType = "Content-Type: multipart/mixed;\n";
			mail.ContentTransferEncoding = "Content-Transfer-Encoding: base64\n\n";
			mail.Body = body;

			return mail;
		}

		/// <summary>
		/// メール送信メッセージを作成する
		/// </summary>
		/// <param name="mail">送信するメール</param>
		/// <returns>メール送信メッセージ</returns>
		public static string CreateSendMail(MailData mail)
		{
			// When To is null, the result is an empty string.
			string sendMessage = string.Empty;

			// A fresh GUID is used for each message. Each part begins with
			// "------=_NextPart_<guid>" (two hyphens before the declared boundary), and the
			// closing line ends with an extra "--".
			string mailBoundary = System.Guid.NewGuid().ToString(); 
			int i;
			if (mail.To != null)
			{
				sendMessage += mail.From;
				sendMessage += mail.To;
				sendMessage += mail.Subject;
				// The Date header is taken when the text is built, not when it is sent.
				sendMessage += MailSendDateTime();
				sendMessage += mail.MIMEVersion;
				sendMessage += mail.ContentType;
				// The tab makes the next line a continuation of the Content-Type header.
				sendMessage += "\t";
				sendMessage += "boundary=\"----=_NextPart_" + mailBoundary + "\"\n";
				sendMessage += "\n";
				sendMessage += "This is a multi-part message in MIME format.\n\n";
				
				//本文を変換して取得
				sendMessage += ConvertBody(mail.Body, mailBoundary);
				
				// Each attachment is placed after the body part, with its own delimiter line
				// before it.
				if (mail.Attachments.Count > 0)
				{
					for (i = 0; i < mail.Attachments.Count; i++)
					{
						sendMessage  = sendMessage +  "------=_NextPart_" + mailBoundary + "\n" ;
						sendMessage += CreateSendAttachment(mail.Attachments[i]);
					}			
				}
				// 最後に付ける区切り
				sendMessage = sendMessage +  "------=_NextPart_" + mailBoundary + "--\r\n";
			}
			return sendMessage;
		}
		
		/// <summary>
		/// 添付ファイルを生成する
		/// </summary>
		/// <param name="file"></param>
		/// <returns></returns>
		public static MailAttachment ConstructMailAttachment(string file)
		{
			string fileName = string.Empty;
			string body = string.Empty;
			// Only the text after the last backslash is kept, so "C:\docs\a.txt" gives "a.txt".
			int name = file.LastIndexOf("\\");
			if (name != -1)
			{
				fileName = file.Substring(name + 1);
			}
			else
			{
				fileName = file;
			}

			// The last three characters pick the type. "a.txt" gives "txt" and text/plain; "A.TXT"
			// or any other ending gives application/octet-stream. A name shorter than three
			// characters makes Substring throw here, outside the try below.
			string type = fileName.Substring(fileName.Length - 3);

			// A path that does not exist returns null, and the caller then skips the attachment.
			if (System.IO.File.Exists(file))
			{
				System.IO.FileStream fileStream = new System.IO.FileStream
					(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				// The whole file is read with one Read call into a buffer of the file's length,
				// then base64-encoded in one piece.
				byte[] readDataBuffer = new byte[ fileStream.Length];
				fileStream.Read(readDataBuffer, 0, (int)fileStream.Length);
				fileStream.Close();
				body = Convert.ToBase64String(readDataBuffer, 0, readDataBuffer.Length);
			}
			else
			{
				return null;
			}

			try
			{
				MailAttachment attach = new MailAttachment();
				if (type == "txt")
				{
					attach.ContentType = "Content-Type: text/plain;\n";
				}
				else
				{
					attach.ContentType = "Content-Type: application/octet-stream;\n";
				}
				attach.ContentTransferEncoding = ("Content-Transfer-Encoding: base64\n");
				// The bare file name is kept here; ConvertAttachment encodes it later for the name
				// and filename parameters.
				attach.ContentDescription = fileName;
				attach.ContentDisposition = ("Content-Disposition: attachment;\n");
				attach.Body = body;
				return attach;
			}
			catch
			{
			}
			return null;
		}

		#endregion
		#region プライベート内部メソッド
		/// <summary>
		/// 受信者メッセージをコンバインして取得する
		/// </summary>
		/// <param name="toAddress"></param>
		/// <returns></returns>
		private static string ConvertTo(string[] toAddress)
		{
			// For {"a@x", "b@y"} the result is "To: <a@x>,\n\t<b@y>\n"; an empty array gives just
			// "To: " with no newline.
			string to = "To: ";
			if (toAddress.Length > 0)
			{
				for (int i = toAddress.Length, j = 0; j < i; j++)
				{
					// アドレス
					to = to + "<" + toAddress[j] + ">";				// Address

					// 次のアドレスがあったら「,」でまとめる
					if (j < i - 1)	
					{
						to += (",\n\t");					// 次のアドレス
					}
				}
				to += "\n";
			}
			return to;
		}

		/// <summary>
		/// メールのタイトルの作成
		/// </summary>
		/// <param name="mailSubject">題名</param>
		/// <returns>タイトル</returns>
		private static string ConvertSubject(string mailSubject)
		{
			string subject = ("Subject: ");

			if (mailSubject != null)
			{
				int index = 0;
				System.Text.Encoding uniEncoding = System.Text.Encoding.GetEncoding(EncodeTypeName);
				do
				{
					// Each chunk after the first starts with a tab, which folds the Subject header
					// onto continuation lines.
					if (index !=  0)
					{
						subject += ("\t");
					}
					byte[] encoded;
					// Chunks are 80 characters, not bytes. A 170-character subject gives chunks at
					// 0, 80 and 160 of 80, 80 and 10 characters, each becoming its own
					// "=?iso-2022-jp?B?...?=" line.
					if (mailSubject.Length - index < MaxEncodeLength)
					{
						encoded = uniEncoding.GetBytes(mailSubject.Substring(index));
					}
					else
					{
						encoded = uniEncoding.GetBytes(mailSubject.Substring(index, MaxEncodeLength));
					}
					subject += (HeaderEncodeType[0]);	// "=?"
					subject += (EncodeTypeName);			// "iso-2022-jp"
					subject += (HeaderEncodeType[2]);	// "?"
					subject += (HeaderEncodeType[3]);	// "B"
					subject += (HeaderEncodeType[2]);	// "?"
					subject += Convert.ToBase64String(encoded, 0, encoded.Length);
					subject += (HeaderEncodeType[1]);	// "?="
					subject += ("\n");

					// The do-while runs at least once, so a non-null subject always produces at
					// least one encoded-word.
					index += MaxEncodeLength;
				}while (mailSubject.Length > index);
			}
			return subject;
		}
		#region 日時
		/// <summary>
		/// メール送信時間の取得
		/// </summary>
		/// <returns>メール送信時間</returns>
		private static string MailSendDateTime()
		{
			// RFC 5322 form, e.g. "Date: Mon, 14 Dec 2026 10:00:00 +0900".
			string date = "Date: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + DateTime.Now.ToString("zzz").Replace(":", "") + "\n";
			return date;
		}
		#endregion
		#region 本文
		/// <summary>
		/// 本文の取得
		/// </summary>
		/// <param name="mailBody">本文(テキスト文章)</param>
		/// <param name="mailBoundary">区切り文字列</param>
		/// <returns>本文</returns>
		private static string ConvertBody(string mailBody, string mailBoundary)
		{
			// This builds the text/plain part with charset iso-2022-jp and base64 transfer
			// encoding; a null body yields an empty string and no part.
			string body = string.Empty;
				
			if (mailBody != null)
			{
				body  = body +  "------=_NextPart_" + mailBoundary + "\n" ;
				body  = body +  "Content-Type: " + ContentTypeName[1] + ";\n" ;
				body += ("\t" + "charset=\"iso-2022-jp\"\n");
				body  = body +  "Content-Transfer-Encoding: " + ConvertToText[0] + "\n\n";
				
				int sendPoint = 0;
				System.Text.Encoding uniEncoding = System.Text.Encoding.GetEncoding(EncodeTypeName);
				// Each 80-character slice, plus "\n", is encoded and base64-converted on its own,
				// giving one base64 line per slice; a 200-character body gives three lines from
				// slices of 80, 80 and 40 characters.
				do
				{
					byte[] encoded;
					if (mailBody.Length - sendPoint < MaxEncodeLength)
					{
						encoded = uniEncoding.GetBytes(mailBody.Substring(sendPoint) + "\n");
					}
					else
					{
						encoded = uniEncoding.GetBytes(mailBody.Substring(sendPoint, MaxEncodeLength) + "\n");
					}

					body += Convert.ToBase64String(encoded, 0, encoded.Length);
					body += "\n";

					sendPoint += MaxEncodeLength;
				}while (mailBody.Length > sendPoint);
				// The blank line separates the body part from the next delimiter.
				body += ("\n");
			}
			return body;
		}

		private static string ConvertHtmlBody(string mailHtmlBody, string mailBoundary)
		{
			string body = string.Empty;
				
			if ((mailHtmlBody.Length > 0) && (System.IO.File.Exists(mailHtmlBody)))
			{
				System.IO.FileStream fileStream = new System.IO.FileStream
					(mailHtmlBody, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				byte[] readDataBuffer = new byte[ fileStream.Length];
				fileStream.Read(readDataBuffer, 0, (int)fileStream.Length);
				fileStream.Close();
				
				string convert = System.Text.Encoding.ASCII.GetString(readDataBuffer);
				
				body  = body +  "------=_NextPart_" + mailBoundary + "\n" ;
				body  = body +  "Content-Type: " + ContentTypeName[2] + ";\n" ;
				body += ("\t" + "charset=\"iso-2022-jp\"\n");
				body  = body +  "Content-Transfer-Encoding: " + ConvertToText[0] + "\n\n";
				body  = body +  convert + "\n\n";
			}
			return body;
		}
		#endregion
		#region 添付ファイル
		/// <summary>
		/// 添付ファイルの生成
		/// </summary>
		/// <param name="attach"></param>
		/// <returns></returns>
		private static string CreateSendAttachment(MailAttachment attach)
		{
			// The part holds Content-Type with a folded name parameter, the transfer encoding,
			// Content-Disposition with a folded filename parameter, a blank line, and the base64
			// text split into 80-character lines.
			string send = string.Empty;
			
			send += attach.ContentType;
			send += "\t";
			send += "name=\"" + ConvertAttachment(attach.ContentDescription) + "\"\n";
			send += attach.ContentTransferEncoding;
			send += attach.ContentDisposition;
			send += "\t";
			send += "filename=\"" + ConvertAttachment(attach.ContentDescription) + "\"\n\n";
			send += DivideSendMessage(attach.Body) + "\n";
			return send;
		}
		
		/// <summary>
		/// 添付ファイルの名前
		/// </summary>
		/// <param name="description"></param>
		/// <returns></returns>
		private static string ConvertAttachment(string description)
		{
			string attach = string.Empty;

			// Unlike the subject, the whole name becomes a single encoded-word, however long it
			// is.
			System.Text.Encoding uniEncoding = System.Text.Encoding.GetEncoding(EncodeTypeName);
			byte[] encoded = uniEncoding.GetBytes(description);
			attach += HeaderEncodeType[0];				// "=?"
			attach += EncodeTypeName;					// "iso-2022-jp"
			attach += HeaderEncodeType[2];				// "?"
			attach += HeaderEncodeType[3];				// "B"
			attach += HeaderEncodeType[2];				// "?"
			attach += Convert.ToBase64String(encoded, 0, encoded.Length);
			attach += HeaderEncodeType[1];				// "?="

			return attach;
		}

		/// <summary>
		/// 添付ファイルの分割送信
		/// </summary>
		/// <param name="sendMessage"></param>
		/// <returns></returns>
		private static string DivideSendMessage(string sendMessage)
		{
			string addMessage = string.Empty;

			// The base64 text is split into 80-character lines; 170 characters give lines of 80,
			// 80 and 10, each ending in "\n", and empty input gives an empty string.
			for (int i = 0; sendMessage.Length > i; i += MaxEncodeLength)
			{
				if (sendMessage.Length - i < MaxEncodeLength)
				{
					addMessage  = addMessage + sendMessage.Substring(i) + "\n";
				}
				else
				{
					addMessage  = addMessage + sendMessage.Substring(i, MaxEncodeLength) + "\n";
				}
			}
			return addMessage;
		}
		#endregion
		#endregion
	}

	/// <summary>
	/// SmtpSocketStateクラス
	/// 通信状態クラス(SocketState継承)
	/// </summary>
	public class SmtpSocketState : SocketState
	{
		#region フィールド
		/// <summary>現在の状態</summary>
		private SmtpCommand command;
		#endregion
		#region コンストラクタ
		/// <summary>
		/// 初期コンストラクタ
		/// </summary>
		public SmtpSocketState() :base()
		{
			// Command starts at NONE; SmtpClient.Open moves it to EHLO once the greeting is
			// accepted.
			command = SmtpCommand.NONE;
		}
		
		/// <summary>
		/// コンストラクタ(ユーザ指定)
		/// </summary>
		/// <param name="bufferSize">バッファサイズ</param>
		public SmtpSocketState(int bufferSize) :base(bufferSize)
		{
			command = SmtpCommand.NONE;
		}
		#endregion
		#region パブリックプロパティ

		/// <summary>
		/// コマンドの状態を取得・設定する。
		/// </summary>
		public SmtpCommand Command
		{
			get { return command; }
			set { command = value; }
		}
		#endregion
	}
	/// <summary>
	/// SocketCorresponderクラス
	/// 同期・非同期コマンドクラス
	/// </summary>
	public abstract class SocketCorresponder
	{
		#region フィールド
		/// <summary>接続処理の状態通知</summary>
		public static System.Threading.ManualResetEvent connected =
			new System.Threading.ManualResetEvent(false);
		/// <summary>送信処理の状態通知</summary>
		public static System.Threading.ManualResetEvent sended =
			new System.Threading.ManualResetEvent(false);
		/// <summary>受信処理の状態通知</summary>
		public static System.Threading.ManualResetEvent received =
			new System.Threading.ManualResetEvent(false);
		/// <summary>Accept処理の状態通知</summary>
		public static System.Threading.ManualResetEvent accepted =
			new System.Threading.ManualResetEvent(false);
		#endregion
		#region コンストラクタ
		/// <summary>
		/// 初期コンストラクタ
		/// </summary>
		public SocketCorresponder()
		{
		}
		#endregion
		#region パブリックメソッド
		/// <summary>
		/// 要求に対しAccpetを行う
		/// </summary>
		/// <param name="state">ソケットの状態管理クラス</param>
		/// <param name="asynchronous">非同期フラグ</param>
		public static void Accept(SocketState state, bool asynchronous)
		{
			// Accept does nothing without a listener; it clears the reply text before waiting.
			if (state.Listener == null) return;
			state.MessageBuilder.Length = 0;
			try
			{
				if (asynchronous)
				{
					// The caller blocks on the static accepted event until AcceptCallBack sets it,
					// and Reset re-arms it; because the events are static, every state shares the
					// same event for the same kind of operation.
					state.Listener.BeginAccept(new AsyncCallback(AcceptCallBack), state);
					accepted.WaitOne();
					accepted.Reset();
				}
				else
				{
					state.Socket = state.Listener.Accept();
				}
			}
			catch (Exception err)
			{
				throw new SocketConnectException(err);
			}
		}
		
		/// <summary>
		/// 非同期のAsyncCallback関数
		/// Accept処理の終了を通知する
		/// </summary>
		/// <param name="result"></param>
		private static void AcceptCallBack(IAsyncResult result)
		{
			try
			{
				SocketState state = (SocketState)result.AsyncState;
				// The accepted socket replaces state.Socket, just as in the blocking branch.
				state.Socket = state.Listener.EndAccept(result);
				accepted.Set();
			}
			catch(Exception err)
			{
				throw new SocketConnectException(err);
			}
		}

		/// <summary>
		/// 指定したIPエンドポイントと、ユーザのソケットを接続する。
		/// </summary>
		/// <param name="state"></param>
		/// <param name="endPoint"></param>
		/// <param name="asynchronous"></param>
		public static void Connect(SocketState state, IPEndPoint endPoint, bool asynchronous)
		{
			// An already-connected socket makes this a no-op, and the reply text is left
			// untouched.
			if (state.Socket.Connected) return;
			state.MessageBuilder.Length = 0;
			try
			{
				if (asynchronous)
				{
					state.Socket.BeginConnect(endPoint, new AsyncCallback(ConnectCallBack), state);
					connected.WaitOne();
					connected.Reset();
					// The callback sets the event whether or not the connect succeeded.
					if (!state.Socket.Connected) throw new SocketConnectException();
				}
				else
				{
					state.Socket.Connect(endPoint);
				}
			}
			catch (Exception err)
			{
				throw new SocketConnectException(err);
			}
		}
		
		/// <summary>
		/// 非同期のAsyncCallback関数
		/// Connect処理の終了を通知する。
		/// このメソッドを実装する必要はないが、
		///  Socketクラスの非同期通信では設定する必要がある。
		/// </summary>
		/// <param name="result"></param>
		private static void ConnectCallBack(IAsyncResult result)
		{
			try
			{
				SocketState state = (SocketState)result.AsyncState;
				state.Socket.EndConnect(result);
			}
			catch (Exception)
			{
				// Not rethrown on this callback thread: Connect sees the socket unconnected.
			}
			finally
			{
				// This is set in finally so that Connect's WaitOne returns whether EndConnect
				// succeeded or threw.
				connected.Set();
			}
		}

		/// <summary>
		/// コマンドとメッセージを送信する
		/// </summary>
		/// <param name="state"></param>
		/// <param name="command"></param>
		/// <param name="message"></param>
		/// <param name="asynchronous"></param>
		public static void Send(SocketState state, string command, string message, bool asynchronous)
		{
			try
			{
				// Command and argument are joined by a space and terminated by CRLF, so ("MAIL",
				// "FROM:<a@x>") sends "MAIL FROM:<a@x>\r\n"; ASCII encoding turns non-ASCII
				// characters into '?'.
				byte[] data = System.Text.Encoding.ASCII.GetBytes(command + " " + message + "\r\n");
				Send(state, data, asynchronous);
			}
			catch (Exception err)
			{
				throw err;
			}
		}
		
		/// <summary>
		/// メッセージを送信する
		/// </summary>
		/// <param name="state"></param>
		/// <param name="message"></param>
		/// <param name="asynchronous"></param>
		public static void Send(SocketState state, string message, bool asynchronous)
		{
			try
			{
				// Only CRLF is appended, so "QUIT" goes out as "QUIT\r\n".
				byte[] data = System.Text.Encoding.ASCII.GetBytes(message + "\r\n");
				Send(state, data, asynchronous);
			}
			catch (Exception err)
			{
				throw err;
			}
		}
		
		/// <summary>
		/// バイト形式の文字列を送信する。
		/// </summary>
		/// <param name="state"></param>
		/// <param name="data"></param>
		/// <param name="asynchronous"></param>
		public static void Send(SocketState state, byte[] data, bool asynchronous)
		{
			// Sending on an unconnected socket throws before the reply text is cleared.
			if (!state.Socket.Connected)
			{
				string message =  "Serverに接続していません。\r\n";
				throw new SocketException(message);
			}
			// Clearing the builder here is what lets the next ReceiveData see only the reply to
			// this command.
			state.MessageBuilder.Length = 0;
			try
			{
				if (asynchronous)
				{
					state.Socket.BeginSend(data, 0, data.GetLength(0), SocketFlags.None,
						new AsyncCallback(SendCallBack), state);
					sended.WaitOne();
					sended.Reset();
				}
				else
				{
					state.Socket.Send(data, 0, data.GetLength(0), SocketFlags.None);
				}
			}
			catch (Exception err)
			{
				throw new SocketSendException(err);
			}
		}

		/// <summary>
		/// 非同期のAsyncCallback関数
		/// Send処理の終了を通知する
		/// </summary>
		/// <param name="result"></param>
		private static void SendCallBack(IAsyncResult result)
		{
			try
			{
				SocketState state = (SocketState)result.AsyncState;
				// EndSend completes the write before the event releases the waiting Send.
				state.Socket.EndSend(result);
				sended.Set();
			}
			catch (Exception err)
			{
				throw new SocketSendException(err);
			}
		}

		/// <summary>
		/// 内部バッファに受信したデータを格納する。
		/// </summary>
		/// <param name="state"></param>
		/// <param name="asynchronous"></param>
		public static void Receive(SocketState state, bool asynchronous)
		{
			// On an unconnected socket this returns without reading and leaves ReadLength at its
			// previous value.
			if (!state.Socket.Connected) return;
			state.Buffer.Initialize();
			try
			{
				if (asynchronous)
				{
					// Up to BufferSize bytes are read into Buffer; ReceiveCallBack appends them as
					// text and sets ReadLength.
					state.Socket.BeginReceive(state.Buffer, 0, state.BufferSize, SocketFlags.None,
						new AsyncCallback(ReceiveCallBack), state);
					received.WaitOne();
					received.Reset();
				}
				else
				{
					// The blocking read waits until bytes arrive; a zero-byte read means the peer
					// closed the connection, and it ends the read with nothing appended.
					int nReadSize = state.Socket.Receive(
						state.Buffer, 0, state.BufferSize, SocketFlags.None);

					// Replies may arrive in several chunks, so text keeps accumulating across
					// Receive calls until the next Send clears it.
					state.MessageBuilder.Append (
						System.Text.Encoding.ASCII.GetString(state.Buffer, 0, nReadSize));
					state.ReadLength = nReadSize;
				}
			}
			catch (Exception err)
			{
				throw new SocketReceiveException(err);
			}
		}
		
		/// <summary>
		/// 非同期のAsyncCallback関数
		/// Receive処理の終了を通知する
		/// </summary>
		/// <param name="result"></param>
		private static void ReceiveCallBack(IAsyncResult result)
		{
			try
			{
				SocketState state = (SocketState)result.AsyncState;
				int nReadSize = state.Socket.EndReceive(result);
				// A zero-byte read adds nothing but still sets the event, with ReadLength 0,
				// which the reply loops take as a closed connection.
				state.ReadLength = nReadSize;
				if (nReadSize > 0)
				{
					state.MessageBuilder.Append(System.Text.Encoding.ASCII.GetString(state.Buffer, 0, nReadSize));
				}
				
				// Setting the event releases Receive, which then resets it for the next read.
				received.Set();
			}
			catch (Exception err)
			{
				throw new SocketReceiveException(err);
			}
		}
		#endregion
	}
	#region SmtpCommand列挙体
	/// <summary>
	/// Pop3のコマンド一覧
	/// </summary>
	public enum Pop3Commands
	{
		NON = 0,
		CONNECT,
		USER,
		PASS ,
		APOP ,
		RPOP ,
		STAT ,
		LIST ,
		RETR ,
		DELE ,
		NOOP ,
		RSET ,
		TOP ,
		UIDL ,
		LAST ,
		QUIT,
	}
	/// <summary>
	/// Smtpのコマンド状態リスト
	/// 共通オブジェクト
	/// </summary>
	public enum SmtpCommand
	{
		/// <summary>
		/// SmtpClient stores NONE at creation, then EHLO, MAIL, RCPT, DATA and QUIT as stage
		/// markers; SendMessageToServer tests for DATA to know a recipient was accepted.
		/// </summary>
		NONE = 0,
		CONNECT,
		HELO ,
		EHLO ,
		MAIL ,
		RCPT ,
		DATA ,
		QUIT ,
		NOOP ,
		RESET,
		HELP,
	};
	#endregion
}
