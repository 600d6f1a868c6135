/*
 * Detects, installs and removes the Hitoto driver by reading HKLM registry keys whose paths depend
 * on whether the process is 32-bit or 64-bit (IntPtr.Size). IsInstalled and GetVersion only read
 * the registry. Install opens the installer URL in the shell, while InstallHitotoDriver downloads
 * the installer and runs it elevated. UnInstall deletes the log folder, registry keys and driver
 * files. Both UnInstall and InstallHitotoDriver judge their result by calling IsInstalled again
 * afterwards rather than by whether their own steps succeeded.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core
{
    public static class HitotoDriverMaintenance
    {
        /// <summary>
        /// GUID used as the key name under the Uninstall registry path; IsInstalled and UnInstall
        /// both build their key path from it.
        /// </summary>
        private const string InstallApp = "{485539FF-9DD8-45D4-BF96-0DBCF467C8F2}";

        /// <summary>
        /// Installer for 32-bit processes; InstallHitotoDriver takes the text after the last '/' as
        /// the saved file name.
        /// </summary>
        private const string Url32 = @"https://downloads.example"
                                    + @"/ClickOnce/Bootstrappers/HitotoDriver/HitotoDriver[Japanese].exe";
        private const string Url64 = @"https://downloads.example"
                                    + @"/ClickOnce/Bootstrappers/HitotoDriver64/HitotoDriver64[Japanese].exe";

        public static bool IsInstalled()
        {
            bool installed = false;

            string subKey;
            // A 32-bit process uses the plain path, while a 64-bit process (size 8) names
            // Wow6432Node explicitly to reach the 32-bit registry view.
            if (IntPtr.Size == 4)
            {
                subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallApp;
            }
            else
            {
                subKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallApp;
            }

            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(subKey))
            {
                if (baseKey != null)
                {
                    var displayName = baseKey.GetValue("DisplayName", null) as string;
                    // The key existing is not enough: DisplayName must also be present as a
                    // string.
                    installed = (displayName != null);
                }
            }

            return installed;
        }
        public static int GetVersion()
        {
            // Stays 0 when the key or value is missing, and UpdateAvailable treats that as out of
            // date.
            int version = 0;
            string subKey;
            if (IntPtr.Size == 4)
            {
                subKey = @"SOFTWARE\DORLATIX\RALNONO\HitotoDriver";
            }
            else
            {
                subKey = @"SOFTWARE\Wow6432Node\DORLATIX\RALNONO\HitotoDriver64";
            }

            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(subKey))
            {
                if (baseKey != null)
                {
                    version = (int)baseKey.GetValue("DRIVER_VERSION", 0);
                }
            }
            return version;
        }
        private static void ShowMaintenanceDialog()
        {
            // Builds an Uninstaller form labelled with the driver's display name and shows its
            // maintenance dialog.
            Uninstaller form = new Uninstaller("Hitoto Driver");
            form.ShowMaintenanceDialog();
        }

        /// <summary>
        /// x64かx86を判定してインストーラのURLを開く
        /// </summary>
        public static void Install()
        {

            string url = Url32;
            if (IntPtr.Size == 8)
            {
                url = Url64;
            }

            // Hands the URL to the shell, so the browser handles the download, and nothing waits
            // for it or checks the result.
            Process.Start(url);
        }

        public static bool UnInstall()
        {
            //レジストリキー
            const string AppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\HtsysmNT.sys";
            const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\Htsysm";
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);

            string regDataPath = string.Empty;
            string regUninstall = string.Empty;
            string[] deleteFiles = { };
            switch (IntPtr.Size)
            {
                case 4:
                    regDataPath = @"SOFTWARE\DORLATIX\RALNONO\HitotoDriver";
                    regUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallApp;
                    //削除するファイル
                    deleteFiles = new[] {Path.Combine(systemPath, "ppGrid.ocx"),
                                                Path.Combine(systemPath, "HtsysmNT.sys")};
                    break;
                case 8:
                    regDataPath = @"SOFTWARE\Wow6432Node\DORLATIX\RALNONO\HitotoDriver64";
                    regUninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallApp;
                    // Redirects file deletion from System32 to the 32-bit folder, e.g.
                    // "C:\Windows\System32" becomes "c:\windows\syswow64"; only ppGrid.ocx is
                    // removed in this case.
                    systemPath = systemPath.ToLower().Replace("system32", "syswow64");
                    //削除するファイル
                    deleteFiles = new[] { Path.Combine(systemPath, "ppGrid.ocx") };
                    break;
                default:
                    // Any other pointer size returns before anything is deleted.
                    return false;
            }

            // The log folder is removed before the uninstall key is deleted, because the LogFile
            // path is read from that key.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regUninstall))
                {
                    string logfile = key.GetValue("LogFile") as string ?? string.Empty;
                    if (logfile != string.Empty && File.Exists(logfile))
                    {
                        string logFilePath = Path.GetDirectoryName(logfile);
                        // Deletes the whole directory that holds the log file, recursively, not
                        // just the file.
                        Directory.Delete(logFilePath, true);
                    }
                }
            }
            catch
            {
                //ignore
            }
            //レジストリの削除
            try
            {
                // Missing keys are ignored, but any exception here, such as from a key that still
                // has subkeys, skips the remaining key and file deletions.
                Registry.LocalMachine.DeleteSubKey(regUninstall, false);
                Registry.LocalMachine.DeleteSubKey(ServiceKey, false);
                Registry.LocalMachine.DeleteSubKey(regDataPath, false);
                Registry.LocalMachine.DeleteSubKey(AppPathKey, false);
                //ファイル削除
                foreach (string s in deleteFiles)
                {
                    if (File.Exists(s))
                    {
                        File.Delete(s);
                    }
                }
            }
            catch
            {
                //ignore
            }
            // Success means the DisplayName check now fails, whatever happened in the steps above.
            return !IsInstalled();
        }

        /// <summary>
        /// アップデートが必要な時はtrueを返す。
        /// </summary>
        public static bool UpdateAvailable
        {
            get
            {
                int localVersion = GetVersion();
                // Versions 0 and 1 count as needing an update, e.g. a missing version key gives 0,
                // so this returns true.
                return localVersion < 2;
            }
        }

        /// <summary>
        /// インストーラをダウンロードし、管理者権限で実行する
        /// </summary>
        /// <returns></returns>
        public static bool InstallHitotoDriver()
        {
            //32か64かでダウンロード先を決める
            string url = (IntPtr.Size == 8) ? Url64 : Url32;
            //urlから最後のパスを取り出す
            string filename = url.Substring(url.LastIndexOf('/') + 1);
            //一時フォルダ
            string cacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            //保存先のファイル名
            string SavedName = Path.Combine(cacheFolder, filename);

            //ダウンロードを開始
            var req = WebRequest.Create(url) as HttpWebRequest;
            // The download runs synchronously, and exceptions from the request or the file write
            // are not caught here, so they reach the caller.
            using (HttpWebResponse res = req.GetResponse() as HttpWebResponse)
            {
                using (Stream rStream = res.GetResponseStream())
                {
                    // FileMode.Create overwrites any installer left from an earlier download.
                    using (FileStream wStream =
                        new FileStream(SavedName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ダウンロードした内容をファイルに出力
                        int size;
                        // Copies in 1024-byte chunks until Read returns 0 at end of stream.
                        byte[] bytes = new byte[1024];

                        while ((size = rStream.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            wStream.Write(bytes, 0, size);
                        }
                    }
                }
            }

            if (File.Exists(SavedName))
            {
                // 特権昇格で起動
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = SavedName;
                    p.StartInfo.CreateNoWindow = false;
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.WorkingDirectory = cacheFolder;
                    // Major version above 5 means Vista or later; the runas verb asks for
                    // elevation and only works with UseShellExecute set to true.
                    if (Environment.OSVersion.Version.Major > 5) // Vista以降
                    {
                        p.StartInfo.Verb = "runas";
                    }

                    bool started;
                    try
                    {
                        // Declining the elevation prompt raises Win32Exception, which is treated
                        // as not started.
                        started = p.Start();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // The user declined the elevation prompt.
                        started = false;
                    }
                    if (started)
                    {
                        // Polls every 100 ms while pumping window messages, so the calling form
                        // keeps repainting while the installer runs.
                        while (!p.HasExited)
                        {
                            //終了を待つ
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                        // The installer's exit code is ignored; only the registry check decides
                        // the result.
                        if (IsInstalled())
                        {
                            return true;
                        }

                    }
                }
            }
            // Reached when the file is missing, the launch is declined, or the install is not
            // detected afterwards.
            return false;
        }
    }

}
