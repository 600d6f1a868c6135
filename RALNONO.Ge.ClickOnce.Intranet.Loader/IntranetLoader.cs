/*
 * Supplies the intranet-specific parts of a BaseLoader: it decides where the deployment manifest
 * should come from, builds the forwarder and downloader for that location, and parses a status
 * reply read from a stream. CreateForwarder must run before CreateDownloader, because only
 * CreateForwarder sets the update location and manifest URI that the local file provider needs.
 * The manifest host is read from a location.xml file in the ClickOnce per-application data folder.
 * When that folder cannot be found, the local user app-data path is used instead.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using RALNONO.Ge.ClickOnce.Core;
using RALNONO.Ge.ClickOnce.Core.Properties;
using System.Windows.Forms;
using RALNONO.Ge.ClickOnce.Interface;

namespace RALNONO.Ge.ClickOnce.Intranet.Loader
{
	/// <summary>
	/// 通常イントラネット用のローダー
	/// </summary>
	public abstract class IntranetLoader : BaseLoader
	{
		private Uri updateLocation;
		private Uri deployManifestUri;

		protected sealed override IForwarder CreateForwarder(Uri updateLocation)
		{
			// Stored for CreateDownloader, which passes it to LocalFileProvider when the forward
			// URI is a file.
			this.updateLocation = updateLocation;

			deployManifestUri = GetDeployManifestUri(updateLocation);

			// The result is null when location.xml is absent, when it selects stand-alone mode, or
			// when the rewritten manifest does not answer.
			if (deployManifestUri == null)
				return null;

			return new HttpForwarder(this.updateLocation, deployManifestUri);
		}

		/// <summary>
		/// デプロイマニュフェストのURIを取得する
		/// </summary>
		/// <param name="updateLocation"></param>
		/// <returns></returns>
		private Uri GetDeployManifestUri(Uri updateLocation)
		{
			string filePath = Path.Combine(GetUserDataDirectory(), "location.xml");
			if (File.Exists(filePath))
			{
				LocationSetting locSetting = LocationSetting.Load(filePath);
				if (locSetting.IsStandAlone)
				{
					// スタンドアロン動作
					Trace.WriteLine(Resources.IntranetLoader_cs_001);
				}
				else
				{
					// 設定ファイルを読んで、そのホストから取得
					// Only the host part is replaced, the first occurrence, not the same text in the path.
					Uri manifest = new Uri(new Regex(Regex.Escape(updateLocation.Host)).Replace(updateLocation.AbsoluteUri, locSetting.Host, 1));
					if (UriExists(manifest))
					{
						return manifest;
					}
					else
					{
						Trace.WriteLine(string.Format(Resources.IntranetLoader_cs_002, manifest.ToString()));
					}
				}
			}

			return null;
		}

		/// <summary>
		/// ユーザデータストアを返す
		/// 
		/// ClickOnceの制限により、共通フォルダを取得する場合、
		/// アプリケーションの起動が完了していなくてはならない.（実質、個別用のローカルはユーザ単位であり、
		/// 問題になるケースはないと思われるが、一応念のためのロジックを組み込む）
		/// </summary>
		/// <returns></returns>
		private static string GetUserDataDirectory()
		{
			// 起動オプションから個別用のローカルストアをもとめる.
			string str = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);

			// \Apps\2.0\Data\RQRUBM9F.16T\JZ1LW1NG.98S\bulea..tion_eae1b81aae937778_0001.0000_845c1c53fd3de956       
			// 上記フォルダ構造で、アプリケーション名の前に７桁（J.Z1LW1NG.98S）のランダムなサブフォルダが作成されているので
			// ルートから見つける
			string[] strs = str.Split(Path.DirectorySeparatorChar);
			// Paths with fewer than four segments cannot contain the Apps\2.0\x\y\app layout, so
			// the fallback is returned at once.
			if (strs.Length < 4)
			{
				return Application.LocalUserAppDataPath;
			}
			for (int i = 0; i < strs.Length; i++)
			{
				if (strs[i].Equals("Apps", StringComparison.CurrentCultureIgnoreCase) && strs[i + 1].Equals("2.0", StringComparison.CurrentCultureIgnoreCase))
				{
					// Dataディレクトリ
					string dataDir = string.Join("\\", strs, 0, i + 2) + @"\Data";
					if (Directory.Exists(dataDir))
					{
						// 表示用の親ディレクトリ名
						string dispName = strs[i + 4];

						// 念のため、一定回数のリトライ
						for (int j = 0; j < 5; j++ )
						{
							try 
							{
								string[] dirs = Directory.GetDirectories(dataDir, dispName, SearchOption.AllDirectories);
								if (dirs.Length > 0)
								{
									return Path.Combine(dirs[0], "Data");
								}
							}
							catch (Exception ex)
							{
								// A failed search is logged and retried rather than stopping the
								// loop.
								Trace.WriteLine(ex);
							}

							Thread.Sleep(1000);
						}
					}
				}
			}

			// ここまで来たら、見つかっていないのでローカルを返す（個別は出来ないが・・・）
			return Application.LocalUserAppDataPath;
		}

		private static bool UriExists(Uri uri)
		{
			// File URIs are checked on disk; for other URIs a HEAD request must return 200, and
			// any exception, including an error status thrown by GetResponse, counts as missing.
			if (uri.IsFile)
			{
				return File.Exists(uri.LocalPath);
			}
			else
			{
				try
				{
					HttpWebRequest head = WebRequest.Create(uri) as HttpWebRequest;
					head.Method = "HEAD";
					using (var res = head.GetResponse() as HttpWebResponse)
					{
						return (res.StatusCode == HttpStatusCode.OK);
					}
				}
				catch
				{
					return false;
				}
			}
		}


		protected sealed override IDownloader CreateDownloader(Uri forwardUri)
		{
			// A file URI is read through the stored update location and manifest URI; any other
			// URI is fetched through the WCF provider on its host.
			if (forwardUri.IsFile)
			{
				IFileProvider local = new LocalFileProvider(updateLocation, deployManifestUri);
				return new FileDownloader(local);
			}
			else
			{
				var noauth = new NoAuthFileProvider(forwardUri.Host);
				return new AsyncClickOnceDownloader(noauth);
			}
		}


		protected sealed override bool ReadRecievedStream(Stream stream)
		{
			// Status byte: 0 returns false at once, 1 means success, and any other value (an end
			// of stream gives 255) continues with false.
			var b = (byte)stream.ReadByte();

			bool result = false;
			switch (b)
			{
				case 0: return false;
				case 1: result = true; break;
			}

			var buffer = new byte[1024];

			// Three fields follow, each prefixed by a 4-byte length in machine byte order (05 00
			// 00 00 is 5 on little-endian). They are read in order so the whole reply is consumed.
			if (4 == stream.Read(buffer, 0, 4))
				ReadStream(stream, BitConverter.ToInt32(buffer, 0));

			if (4 == stream.Read(buffer, 0, 4))
				ReadStream(stream, BitConverter.ToInt32(buffer, 0));

			if (4 == stream.Read(buffer, 0, 4))
				ReadStream(stream, BitConverter.ToInt32(buffer, 0));

			return result;
		}

		private string ReadStream(Stream stream, int length)
		{
			var buffer = new byte[1024];

			// Text is decoded as code page 932 (Shift_JIS) only when exactly length bytes were
			// read; otherwise an empty string is returned.
			if (length == stream.Read(buffer, 0, length))
			{
				return Encoding.GetEncoding(932).GetString(buffer, 0, length);
			}
			return string.Empty;
		}
	}
}
