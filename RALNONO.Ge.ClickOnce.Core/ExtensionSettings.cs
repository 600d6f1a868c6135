/*
 * Registers and removes Windows file-type associations that open files through a ClickOnce
 * application via dfshim.dll. AttachExtension writes an extension key, a file-kind key with an
 * open command and an icon handler, and a CLSID entry. It does this first under the current user's
 * Classes key, also in the 32-bit registry view when running as a 64-bit process, and then under
 * HKEY_CLASSES_ROOT, passing one GUID through every pass by reference. DetachAllExtensions finds
 * extensions by their AppId value, deletes them with their file-kind and CLSID keys, and clears
 * Explorer's per-user FileExts entries for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace RALNONO.Ge.ClickOnce.Core
{
	/// <summary>
    /// <para>
    /// ファイル拡張子に関連付けを行うクラスです.
    /// </para>
	/// </summary>
	public static class ExtensionSettings
	{
		/// <summary>
		/// {0} receives the association GUID; %1 is the shell placeholder for the path of the file
		/// being opened.
		/// </summary>
		private const string OpenCommandFormat = "rundll32.exe dfshim.dll, ShOpenVerbExtension {0} %1";


		/// <summary>
        /// <para>
        /// ファイルの拡張子の関連付けを行います.
        /// </para>
		/// </summary>
		/// <param name="extension">拡張子</param>
		/// <param name="fileKind">ファイルの種類</param>
		/// <param name="description">エクスプローラに表示される説明</param>
		/// <param name="iconFile">アイコンファイルのパス</param>
		/// <param name="appId">アプリケーションID</param>
		/// <param name="deploymentProviderUrl">マニュフェストファイルのURL</param>
		/// <exception cref="ArgumentNullException">パラメータでNULLが指定された場合</exception>
		/// <exception cref="ArgumentException">パラメータの値に不正がある場合</exception>
		public static void AttachExtension(string extension, string fileKind, string description, string iconFile, string appId, string deploymentProviderUrl)
		{
			// Starts empty so that the first registry pass looks up or creates the GUID and every
			// later pass reuses it.
			string guid = null;
            Exception ex = null;


			#region 32ビット環境のレジストリへの登録

			try
			{
				using (var currUserKey = Registry.CurrentUser.OpenSubKey(@"Software", true))
				{
					using (var classesKey = currUserKey.OpenSubKey(@"Classes", true))
					{
						AttachExtension(extension, fileKind, description,
							iconFile, appId, deploymentProviderUrl, ref guid, classesKey);
					}

					using (var key = currUserKey.CreateSubKey(@"Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension))
					{
						// Only makes sure the OpenWithList key exists; nothing is written to it.
						using (var subKey = key.CreateSubKey(@"OpenWithList")) {}//空

						using (var subKey = key.CreateSubKey(@"OpenWithProgids"))
						{
							// An empty binary value named after the file kind lists that file kind
							// under OpenWithProgids for the extension.
							subKey.SetValue(fileKind, new byte[0]);
						}
					}
				}


				// IntPtr.Size is 8 in a 64-bit process, whose default view is the 64-bit registry,
				// so the same keys are written again in the 32-bit view.
				if (IntPtr.Size == 8)
				{
					#region 64ビット環境の場合、32ビットアプリのレジストリへ保存するコードを実行する。

					using (var currUserKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(@"Software", true))
					{
						using (var classesKey = currUserKey32.OpenSubKey(@"Classes", true))
						{
							AttachExtension(extension, fileKind, description,
								iconFile, appId, deploymentProviderUrl, ref guid, classesKey);
						}

						using (var key = currUserKey32.CreateSubKey(@"Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension))
						{
							using (var subKey = key.CreateSubKey(@"OpenWithList")) {}//空

							using (var subKey = key.CreateSubKey(@"OpenWithProgids"))
							{
								subKey.SetValue(fileKind, new byte[0]);
							}
						}
					}


					#endregion

				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
                // The error is kept rather than thrown, so the HKEY_CLASSES_ROOT pass still runs.
                ex = e;
			}

			#endregion


			#region オリジナルのレジストリへの登録

			try
			{
				AttachExtension(extension, fileKind, description,
					iconFile, appId, deploymentProviderUrl, ref guid, Registry.ClassesRoot);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
                // The HKEY_CLASSES_ROOT error is thrown only if the per-user pass succeeded; if
                // both passes fail, the per-user error is the one thrown below.
                if (ex == null)
                {
                    throw e;
                }
			}

			#endregion

            if (ex != null)
            {
                throw ex;
            }
        }


		private static void AttachExtension(string extension, string fileKind, string description,
			string iconFile, string appId, string deploymentProviderUrl, ref string guid, RegistryKey clasessKey)
		{
			using (RegistryKey extensionKey = clasessKey.CreateSubKey(extension))
			using (RegistryKey fileKindKey = clasessKey.CreateSubKey(fileKind))
			using (RegistryKey clsidKey = clasessKey.CreateSubKey("CLSID")) // Global CLSID
			{
				var clsids = clsidKey.GetSubKeyNames();

				// A GUID found by an earlier pass is reused as is; otherwise the code checks the
				// extension key, then the file-kind key, then CLSID entries whose icon, AppId and
				// provider URL match without case, and only after that creates a new GUID.
				if (string.IsNullOrEmpty(guid))
				{
					// 既存のGUIDを探す
					guid = extensionKey.GetValue("Guid") as string;
					if (guid == null)
					{
						guid = fileKindKey.GetValue("Guid") as string;
						if (guid == null)
						{
							// 拡張子では見つからなかった、すでに登録してるGUIDをGlobalCLSIDで探す
							foreach (var item in clsids)
							{
								using (var clsKey = clsidKey.OpenSubKey(item)) // Global CLSID\{XXXXXXXXXX}
								{
									if (string.Compare(iconFile, clsKey.GetValue("IconFile") as string, true) == 0
									 && string.Compare(appId, clsKey.GetValue("AppId") as string, true) == 0
									 && string.Compare(deploymentProviderUrl, clsKey.GetValue("DeploymentProviderUrl") as string, true) == 0)
									{
										guid = item;
										break;
									}
								}
							}
							if (guid == null)
							{
								// Format B puts the GUID in braces, the form used for CLSID subkey
								// names.
								guid = Guid.NewGuid().ToString("B");
							}
						}
					}
				}

				extensionKey.SetValue(string.Empty, fileKind); // ペアリングされるファイル種別
				extensionKey.SetValue("AppId", appId); // 参照するApplicationBaseTemplateのGUID
				extensionKey.SetValue("DeploymentProviderUrl", deploymentProviderUrl); // 呼び出すdfshim.dllのパラメータ
				extensionKey.SetValue("Guid", guid);

				fileKindKey.SetValue(string.Empty, description); // 拡張子の種類の説明
				fileKindKey.SetValue("AppId", appId);
				fileKindKey.SetValue("DeploymentProviderUrl", deploymentProviderUrl);
				fileKindKey.SetValue("Guid", guid);

				using (RegistryKey shellKey = fileKindKey.CreateSubKey(@"shell"))
				{
					shellKey.SetValue(string.Empty, @"open");
					using (RegistryKey openKey = shellKey.CreateSubKey(@"open"))
					{
						using (RegistryKey commandKey = openKey.CreateSubKey(@"command"))
						{
							commandKey.SetValue(string.Empty, string.Format(OpenCommandFormat, guid));
						}
					}
				}

				using (RegistryKey shellexKey = fileKindKey.CreateSubKey(@"shellex"))
				{
					using (RegistryKey iconKey = shellexKey.CreateSubKey(@"IconHandler"))
					{
						iconKey.SetValue(string.Empty, guid);
					}
				}

				// 一覧とアイコンが一致しないCLSIDキーを検索する
				foreach (var item in clsids)
				{
					// Other CLSID entries with the same icon file (compared with case) and the
					// same provider URL (compared without case) are removed, so after this pass
					// only the entry for guid carries them; the name list is taken before that
					// entry is created, and deletion errors are ignored.
					if (item != guid)
					{
						bool isTarget = false;
						using (var clsKey = clsidKey.OpenSubKey(item)) // Global CLSID\{XXXXXXXXXX}
						{
							if (string.Compare(iconFile, clsKey.GetValue("IconFile") as string) == 0
							 && string.Compare(deploymentProviderUrl, clsKey.GetValue("DeploymentProviderUrl") as string, true) == 0)
							{
								isTarget = true;
							}
						}
						if (isTarget)
						{
							try
							{
								// 一覧のものと異なるアイコンは削除しておく
								clsidKey.DeleteSubKeyTree(item);
							}
							catch
							{
							}
						}
					}
				}


				// The entry for the chosen GUID is created or updated last; it registers
				// dfshim.dll as an in-process server with the apartment threading model.
				using (var clsKey = clsidKey.CreateSubKey(guid)) // Global CLSID\{XXXXXXXXXX}
				{
					clsKey.SetValue(string.Empty, @"Shell Icon Handler For " + description);
					clsKey.SetValue("AppId", appId);
					clsKey.SetValue("DeploymentProviderUrl", deploymentProviderUrl);
					clsKey.SetValue("IconFile", iconFile);

					using (RegistryKey inProcKey = clsKey.CreateSubKey(@"InProcServer32"))
					{
						inProcKey.SetValue(string.Empty, @"dfshim.dll");
						inProcKey.SetValue("ThreadingModel", @"Apartment");
					}
				}
			}
		}




		/// <summary>
        /// <para>
        /// 指定したアプリケーションが登録している全ての拡張子を削除する
        /// </para>
		/// </summary>
		/// <example>DetachAllExtensions("http://www.example.com/app.application")</example>
		/// <param name="appId">削除するアプリケーション名</param>
		public static void DetachAllExtensions(string appId)
		{
			Exception ex = null;

			#region オリジナルのレジストリの削除
			// Errors from this pass are held, so the per-user pass still runs; if both passes
			// fail, this error is the one thrown at the end.
			try
			{
				DetachAllExtensions(appId, Registry.ClassesRoot);
			}
			catch(Exception e)
			{
				ex = e;
			}
			#endregion


			#region 現在のユーザーのレジストリの削除

			try
			{
				string[] targetExtensions = null;

				using (var currUserKey = Registry.CurrentUser.OpenSubKey(@"Software", true))
				{
					using (var classesKey = currUserKey.OpenSubKey(@"Classes", true))
					{
						// 拡張子を探す
						targetExtensions = DetachAllExtensions(appId, classesKey);
					}

					// Explorer's FileExts entries are removed only for extensions found in the
					// per-user Classes key; failures for single entries are ignored.
					using (var fileExtsKey = currUserKey.OpenSubKey(@"Microsoft\Windows\CurrentVersion\Explorer\FileExts", true))
					{
						// 拡張子を削除する
						foreach (var item in targetExtensions)
						{
							try
							{
								fileExtsKey.DeleteSubKeyTree(item);
							}
							catch
							{
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				// A per-user error is thrown at once only if the HKEY_CLASSES_ROOT pass succeeded.
				if (ex == null)
				{
					throw e;
				}
			}

			#endregion



			if (ex != null)
			{
				throw ex;
			}
		}


		private static string[] DetachAllExtensions(string appId, RegistryKey clasessKey)
		{
			List<string> ret = new List<string>();
			List<string> delTarget = new List<string>();

			string[] keyNames = clasessKey.GetSubKeyNames();


			// 拡張子を探す
			foreach (var item in keyNames)
			{
				if (item.StartsWith("."))
				{
					using (var xKey = clasessKey.OpenSubKey(item))
					{
						var subAppId = xKey.GetValue("AppId") as string;
						// Extensions without an AppId value are left alone.
						if (subAppId == null) continue; // AppIdがない場合は削除しない

						// An extension matches when its stored AppId starts with appId, compared
						// without case, or contains one of two fixed application names, compared
						// with case.
						if (subAppId.StartsWith(appId, StringComparison.OrdinalIgnoreCase) || subAppId.Contains("hitoto.application") || subAppId.Contains("hitoto(x64).application"))
						{
							ret.Add(item);

							delTarget.Add(item);

							var fileKind = xKey.GetValue(string.Empty) as string;
							var guid = xKey.GetValue("Guid") as string;
							if (fileKind != null)
							{
								// The file-kind key named by the extension's default value and its
								// CLSID entry are queued too; when several extensions share them,
								// the later deletions find nothing and their errors are ignored.
								delTarget.Add(fileKind);
							}
							if (guid != null)
							{
								delTarget.Add(@"CLSID\" + guid); // Global CLSID
							}
						}
					}
				}
			}


			// 拡張子を削除する
			foreach (var item in delTarget)
			{
				// Deletions run one at a time after the scan, so one failure does not stop the
				// others.
				try
				{
					clasessKey.DeleteSubKeyTree(item);
				}
				catch
				{
				}
			}

			// Only extension names are returned, for the caller's FileExts cleanup.
			return ret.ToArray();
		}
	}
}
