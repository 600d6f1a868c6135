using System;
using System.Collections;
using System.Net.Sockets;
using Exception = System.Exception;

namespace RALNONO.Common.Net.Mail
{
	#region MailData class

	/// <summary>
	/// Mail メールの情報を保持します。
	/// </summary>
	public class MailData
	{
		// Variables
		private string headers;
		private string bodies;
		private string sender;
		private string from;
		private string to;
		private string cc;
		private string bcc;
		private string replyTo;
		private string subject;
		/// <summary>
		/// Null means the message carried no usable date.
		/// </summary>
		private DateTime? dateUtc;
		private string mimeVersion;
		private string contentType;
		private string contentTransferEncoding;
		private string contentDescription;
		private string contentDisposition;
		private string body;
		private MailAttachmentCollection attachments;
		
		/// <summary>
		/// MailData constructor
		/// </summary>
		public MailData()
		{
			// Created here and exposed without a setter, so Attachments is never null and cannot
			// be replaced. Callers add and remove items through it.
			attachments = new MailAttachmentCollection();
		}
		
		/// <summary>
		/// Get メールのＨｅａｄｅｒ部を取得／設定する
		/// </summary>
		/// <remarks> The getter method returns null if header section 
		/// is not available</remarks>
		public string Headers
		{
			get{ return headers; }
			set{ headers = value; }
		}

		/// <summary>
		/// メールの本文を取得／設定する
		/// </summary>
		/// <remarks>The getter method returns null if this
		/// section is not available</remarks>
		public string Bodies
		{
			get{ return bodies; }
			set{ bodies = value; }
		}

		/// <summary>
		/// UTC Date メールの送信日時を取得／設定する
		/// </summary>
		/// <remarks>The getter method
		/// returns null if the date is not available</remarks>
		public DateTime? DateUtc
		{
			get{ return dateUtc; }
			set{ dateUtc = value; }
		}
		public string From
		{
			get{ return from; }
			set{ from = value; }
		}
		public string To
		{
			get{ return to; }
			set{ to = value; }
		}
		public string Cc
		{
			get{ return cc; }
			set{ cc = value; }
		}
		public string Bcc
		{
			get{ return bcc; }
			set{ bcc = value; }
		}

		/// <summary>
		/// Get/Set Senderの情報を持っている場合、その情報を返します
		/// </summary>
		/// <remarks>The getter method returns null if the email address
		/// is not available</remarks>
		public string Sender
		{
			get{ return sender; }
			set{ sender = value; }
		}
		/// <summary>
		/// Get/Set Reply-ToにあるEmailアドレスを返す
		/// </summary>
		/// <remarks>The getter returns null if the email address
		/// is not available</remarks>
		public string ReplyTo
		{
			get{ return replyTo; }
			set{ replyTo = value; }
		}
		public string Subject
		{
			get{ return subject; }
			set{ subject = value; }
		}
		public string MIMEVersion
		{
			get{ return mimeVersion; }
			set{ mimeVersion = value; }
		}

		/// <summary>
		/// メールの本文のコンテントタイプを取得／設定する
		/// </summary>
		/// <remarks> The getter method returns null if header section 
		/// is not available</remarks>
		public string ContentType
		{
			get{ return contentType; }
			set{ contentType = value; }
		}
		public string ContentTransferEncoding
		{
			get{ return contentTransferEncoding; }
			set{ contentTransferEncoding = value; }
		}
		public string ContentDescription
		{
			get{ return contentDescription; }
			set{ contentDescription = value; }
		}
		public string ContentDisposition
		{
			get{ return contentDisposition; }
			set{ contentDisposition = value; }
		}
		public string Body
		{
			get{ return body; }
			set{ body = value; }
		}

		/// <summary>
		/// Get メールの添付データのMailAttachmentCollectionを返す
		/// </summary>
		public MailAttachmentCollection Attachments
		{ 
			get{ return attachments; }
		}
	}

	#endregion

	#region MailAttachment class

	/// <summary>
	/// MailAttachment 添付ファイルの情報を保持する
	/// </summary>
	public class MailAttachment
	{
		// Variables
		private string contentType;
		private string contentTransferEncoding;
		private string contentDescription;
		private string contentDisposition;
		private string body;

		/// <summary>
		/// MailAttachment constructor
		/// </summary>
		public MailAttachment()
		{
		}

		/// <summary>
		/// 添付ファイルのコンテントタイプを取得／設定する
		/// </summary>
		public string ContentType
		{
			get{ return contentType; }
			set{ contentType = value; }
		}

		/// <summary>
		/// Get/Set 添付ファイルのContent-Transfer-Encodingを取得／設定する
		/// </summary>
		public string ContentTransferEncoding
		{
			get{ return contentTransferEncoding; }
			set{ contentTransferEncoding = value; }
		}

		/// <summary>
		/// Get/Set 添付ファイルのContent-Descriptionを取得／設定する
		/// </summary>
		public string ContentDescription
		{
			get{ return contentDescription; }
			set{ contentDescription = value; }
		}

		/// <summary>
		/// Get/Set 添付ファイルのContent-Dispositionを取得／設定する
		/// </summary>
		public string ContentDisposition
		{
			get{ return contentDisposition; }
			set{ contentDisposition = value; }
		}

		/// <summary>
		/// Get/Set 添付ファイルのBodyを取得／設定する
		/// </summary>
		public string Body
		{
			get{ return body; }
			set{ body = value; }
		}
	}

	#endregion

	#region MailAttachmentCollection class

	/// <summary>
	/// MailAttachmentCollection 添付ファイルの情報を保持する
	/// </summary>
	public class MailAttachmentCollection : CollectionBase
	{
		/// <summary>
		/// MailAttachmentCollection constructor
		/// </summary>
		public MailAttachmentCollection()
		{
		}

		/// <summary>
		/// Get/Set ＭａｉｌAttachmentの配列にindex番目でアクセスできるようにする
		/// </summary>
		public MailAttachment this[int index]
		{
			// The cast never fails, because the collection accepts only MailAttachment. An index
			// outside 0 to Count - 1 throws ArgumentOutOfRangeException.
			get{ return (MailAttachment)List[index]; }
			// CollectionBase rejects null with ArgumentNullException.
			set{ List[index] = value; }
		}
		
		/// <summary>
		/// 添付ファイルを配列に保存する
		/// </summary>
		/// <param name="attachment">MailAttachment オブジェクト</param>
		public void Add(MailAttachment attachment)
		{ 
			try 
			{ 
				// Null throws ArgumentNullException. The same attachment can be added more than
				// once.
				List.Add(attachment); 
			}
			catch
			{ 
				throw;
			}
		} 
 
		/// <summary>
		/// 添付ファイルを削除する
		/// </summary>
		/// <param name="attachment">
		/// MailAttachment オブジェクト
		/// </param>
		public void Remove(MailAttachment attachment)
		{ 
			try 
			{ 
				// Only the first matching entry is removed. An attachment that is not in the
				// collection throws ArgumentException.
				List.Remove(attachment);
			}
			catch
			{ 
				throw; 
			}
		} 
	}

	#endregion

	#region MailCollection class

	/// <summary>
	/// MailCollection メールの情報保持する
	/// </summary>
	public class MailCollection : CollectionBase 
	{ 
		/// <summary>
		/// MailCollection constructor
		/// </summary>
		public MailCollection()
		{
		}

		/// <summary>
		/// Get/Set ＭａｉｌDataの配列にindex番目でアクセスできるようにする
		/// </summary>
		public MailData this[int index] 
		{ 
			// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException.
			get { return (MailData)List[index]; }
			set { List[index] = value; }
		} 
 
		/// <summary>
		/// メールを配列に保存する
		/// </summary>
		/// <param name="message">MailData オブジェクト</param>
		public void Add(MailData message) 
		{ 
			// Null throws ArgumentNullException. Duplicates are allowed, so retrieving the same
			// message twice stores it twice.
			List.Add(message);
		} 

		/// <summary>
		/// メールを削除する
		/// </summary>
		/// <param name="message">MailData オブジェクト</param>
		public void Remove(MailData message) 
		{ 
			// Only the first matching entry is removed. A message that is not in the collection
			// throws ArgumentException.
			List.Remove(message); 
		} 
	} 

	#endregion
}
