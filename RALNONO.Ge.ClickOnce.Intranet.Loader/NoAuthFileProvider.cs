/*
 * Fetches files over WCF from a host's file provider service without authentication, implementing
 * IFileProvider. The Proxy property creates the channel factory and channel on first use and
 * rebuilds either one after it has faulted, so each GetFileByStream call goes through a fresh or
 * working channel. Dispose closes the channel before the factory, falls back to Abort when Close
 * throws, and clears both fields.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace RALNONO.Ge.ClickOnce.Intranet.Loader
{
	/// <summary>
	/// HTTP通信（無証明書）クライアント アクセス機能を提供します。
	/// </summary>
	public class NoAuthFileProvider : RALNONO.Ge.ClickOnce.Interface.IFileProvider, IDisposable
	{
		private IFileProviderService proxy;
		private ChannelFactory<IFileProviderService> factory;

		/// <summary>
		/// ホスト。
		/// </summary>
		private string host = string.Empty;

		/// <summary>
		/// HTTP通信（無証明書）クライアント アクセス機能を提供する <see cref="NoAuthFileProvider" />クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="host"></param>
		public NoAuthFileProvider(string host)
		{
			this.host = host;
		}

		/// <summary>
		/// HTTP通信（無証明書）クライアント アクセス機能接続オブジェクトを取得します。
		/// </summary>
		public IFileProviderService Proxy
		{
			get
			{
				// The factory is checked first so that a channel rebuilt below comes from a
				// factory that is not faulted.
				if (this.factory != null && this.factory.State == CommunicationState.Faulted)
				{
					try
					{
						// Abort is used because a faulted object cannot be closed gracefully; any
						// error is ignored since the object is dropped anyway.
						this.factory.Abort();
					}
					catch
					{
					}
					this.factory = null;
				}

				if (this.proxy != null && ((IClientChannel)this.proxy).State == CommunicationState.Faulted)
				{
					try
					{
						((IClientChannel)this.proxy).Abort();
					}
					catch
					{
					}
					this.proxy = null;
				}

				if (this.factory == null)
				{
					this.factory = this.CreateFileProviderFactory();
				}

				if (this.proxy == null)
				{
					this.proxy = this.factory.CreateChannel();
				}
				return this.proxy;
			}
		}

		#region プロキシ接続
		/// <summary>
		/// HTTP通信（無証明書）クライアント アクセス機能を提供する<see cref="ChannelFactory"/>を作成します。
		/// </summary>
		/// <returns><see cref="ChannelFactory"/>が返却されます。</returns>
		private ChannelFactory<IFileProviderService> CreateFileProviderFactory()
		{
			//プロキシ接続設定
			BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None);

			// The size limits are raised to their maximum so large files fit in one message, and
			// the send timeout is ten minutes.
			binding.MaxReceivedMessageSize = Int32.MaxValue;
			binding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
			binding.SendTimeout = new TimeSpan(0, 0, 10, 0);
			// MTOM encoding with streamed transfer lets GetFileByStream deliver the file body as a
			// stream.
			binding.MessageEncoding = WSMessageEncoding.Mtom;
			binding.TransferMode = TransferMode.Streamed;
			// The system default web proxy is bypassed, so calls go directly to the intranet host.
			binding.UseDefaultWebProxy = false;

			Uri address = new Uri(String.Format(@"http://{0}/Home/FileProviderService/FileProviderService.svc/stream", host));
			EndpointAddress endpoint = new EndpointAddress(address);

			return new ChannelFactory<IFileProviderService>(binding, endpoint);
		}
		#endregion

		#region IFileProviderインターフェイスメソッド

		/// <summary>
		/// 指定したパスのファイルを取得する。
		/// </summary>
		/// <param name="url">ファイルパス。</param>
		/// <returns>ストリームが返却されます。</returns>
		public Stream GetFileByStream(string url)
		{
			return this.Proxy.GetFileByStream(url);
		}

		/// <summary>
		/// 認証が必要か判断する。
		/// </summary>
		/// <returns>認証が必要だとtrueが返却されます。</returns>
		public bool NeedAuthenticate()
		{
			// This provider always reports that no authentication is needed.
			return false;
		} 
		#endregion


		#region IDisposeインターフェイスメソッド
		/// <summary>
		/// 解放する。
		/// </summary>
		public void Dispose()
		{
			if (this.proxy != null)
			{
				IClientChannel channel = (IClientChannel)this.proxy;
				try
				{
					// A graceful Close is tried first; Abort is the fallback when Close throws,
					// for example on a faulted channel.
					channel.Close();
				}
				catch
				{
					try
					{
						channel.Abort();
					}
					catch
					{
					}
				}
			}
			// Both fields are cleared, so a later Proxy access builds a new factory and channel.
			this.proxy = null;

			if (this.factory != null)
			{
				try
				{
					factory.Close();
				}
				catch
				{
					try
					{
						factory.Abort();
					}
					catch
					{
					}
				}
			}
			this.factory = null;
		} 
		#endregion
	}
}
