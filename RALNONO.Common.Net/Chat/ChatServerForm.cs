/*
 * Runs one server-side chat session on an accepted socket through a ChatProcessor. A worker thread
 * calls Correspond, which receives until the peer ends the session and then asks the UI thread to
 * close the form. The Send button sends SAY lines from the UI thread. Incoming text reaches the
 * log through the static ChatProcessor.ParseMessage event, and ShowMessage moves it onto the UI
 * thread. On closing, the form unsubscribes and then either closes the socket after a peer BYE or
 * sends its own BYE.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Common.Net.Chat
{
	/// <summary>
	/// ChatServer がクライアントを受け付けた後に表示するチャット画面。
	/// 受け付けたソケット（同じ SocketState）の上の ChatProcessor で送受信する。
	/// </summary>
	public class ChatServerForm : Form
	{
		#region コンストラクタ

		public ChatServerForm (SocketState state
			, bool asynchronous)
		{
			InitializeComponent ();
			this.processor = new ChatProcessor (state, asynchronous);
			// The delegate is kept in a field so that OnFormClosed can remove this same instance
			// from the static event.
			this.parseMessage = new ParseMessageHandler (this.ShowMessage);
			ChatProcessor.ParseMessage += this.parseMessage;
		}

		#endregion

		#region メソッド

		/// <summary>
		/// 相手から BYE が届くまで受信する（ChatServer が別スレッドで実行する）。
		/// </summary>
		public void Correspond ()
		{
			try
			{
				while (this.processor.Receive ())
				{
				}

				// Set only when Receive returns false without throwing. After an exception it
				// stays false, so closing tries to send BYE instead of closing the socket.
				this.byeReceived = true;
			}
			catch (Exception e)
			{
				this.ShowMessage (0, e.Message + "\r\n");
			}

			// Correspond runs off the UI thread, so Close is queued with BeginInvoke rather than
			// called directly.
			this.BeginInvoke (new MethodInvoker (this.Close));
		}

		/// <summary>
		/// 入力された文字列を送信する。
		/// </summary>
		private void btnSend_Click (object sender, EventArgs e)
		{
			if (this.txtInput.Text.Length == 0) return;
			try
			{
				this.processor.Send ((int) CommandCode.SAY, this.txtInput.Text);
				// Cleared only after a successful send, so the text stays in the box for a retry
				// when Send throws.
				this.txtInput.Text = string.Empty;
			}
			catch (Exception ex)
			{
				this.ShowMessage (0, ex.Message + "\r\n");
			}
		}

		/// <summary>
		/// 閉じるときは相手に BYE を送る。相手の BYE で閉じたときはソケットも閉じる。
		/// </summary>
		protected override void OnFormClosed (FormClosedEventArgs e)
		{
			// Unsubscribing first stops ShowMessage from being queued on a form that is closing.
			ChatProcessor.ParseMessage -= this.parseMessage;
			// Errors from sending BYE or closing the processor are swallowed, so the base close
			// handling always runs.
			try
			{
				if (this.byeReceived)
				{
					this.processor.Close ();
				}
				else if (this.processor.Connection)
				{
					this.processor.Send ((int) CommandCode.BYE, string.Empty);
				}
			}
			catch
			{
			}

			base.OnFormClosed (e);
		}

		private void ShowMessage (int command
			, string message)
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke (new ParseMessageHandler (this.ShowMessage), command, message);
				return;
			}

			// The command code is not shown. Only the text is appended, with CRLF turned into the
			// platform newline.
			this.txtLog.AppendText (message.Replace ("\r\n", Environment.NewLine));
		}

		#endregion

		#region デザイナ

		private void InitializeComponent ()
		{
			this.txtLog = new TextBox ();
			this.txtInput = new TextBox ();
			this.btnSend = new Button ();
			this.SuspendLayout ();

			// txtLog
			this.txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.txtLog.Location = new Point (12, 12);
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.ReadOnly = true;
			this.txtLog.ScrollBars = ScrollBars.Vertical;
			this.txtLog.Size = new Size (360, 200);
			this.txtLog.TabIndex = 2;

			// txtInput
			this.txtInput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.txtInput.Location = new Point (12, 222);
			this.txtInput.Name = "txtInput";
			this.txtInput.Size = new Size (279, 20);
			this.txtInput.TabIndex = 0;

			// btnSend
			this.btnSend.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnSend.Location = new Point (297, 220);
			this.btnSend.Name = "btnSend";
			this.btnSend.Size = new Size (75, 23);
			this.btnSend.TabIndex = 1;
			this.btnSend.Text = "送信";
			this.btnSend.Click += this.btnSend_Click;

			// ChatServerForm
			this.AcceptButton = this.btnSend;
			this.ClientSize = new Size (384, 254);
			this.Controls.Add (this.txtLog);
			this.Controls.Add (this.txtInput);
			this.Controls.Add (this.btnSend);
			this.Name = "ChatServerForm";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Chat";
			this.ResumeLayout (false);
			this.PerformLayout ();
		}

		#endregion

		#region 変数
		private ChatProcessor processor;
		private ParseMessageHandler parseMessage;
		private bool byeReceived;
		private TextBox txtLog;
		private TextBox txtInput;
		private Button btnSend;
		#endregion
	}
}
