/*
 * Reads facts about the Windows machine and sends error reports by mail. The OS, its product name
 * and its service pack number come from the HKLM CurrentVersion key. Installed antivirus products
 * are found by a substring search of uninstall entries' display names, first in HKLM and then in
 * HKCU, and Process Monitor is found by process name. SetClickOnceLogFilePath writes two per-user
 * Deployment values, and ClearClickOnceLogFilePath removes those same two values. The one-argument
 * SendMail passes a built-in address to the two-argument overload.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using RALNONO.Common.Net;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// Windowsのバージョン（OS）
    /// </summary>
    public enum OS
    {
        /// <summary>
        /// Zero, so it is the enum's default; GetOperatingSystem also returns it for a missing key
        /// or an unmatched version.
        /// </summary>
        Unknown = 0,
        Win2k,
        WinXP,
        Win2k3,
        WinXpX64,
        WinVista,
        Win2008,
        Win7,
        /// <summary>
        /// Each alias shares the value of the name before it, so the two compare equal; which name
        /// ToString gives for such a value is not defined.
        /// </summary>
        Windows7 = Win7,
        Win2008R2,
        Windows2008R2 = Win2008R2,
        Win8,
        Windows8 = Win8,
        Windows2012,
        Windows2012R2,
        Windows10,
        Windows2016,
    }

    /// <summary>
    /// ClickOnceのログに書くメッセージの種類
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Its integer value is written as LogVerbosityLevel by SetClickOnceLogFilePath, so Error
        /// writes "0".
        /// </summary>
        Error = 0,
    }

    /// <summary>
    /// セットアップとクライアントが使うユーティリティです。
    /// </summary>
    public static class Utilities
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the log settings affect only the current user.
        /// </summary>
        private const string DeploymentKey = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment";
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DefaultMailTo = "setup-report@mail.example";

        /// <summary>
        /// Windowsのバージョン情報（HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion）からOSを判定します。
        /// </summary>
        public static OS GetOperatingSystem()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                if (key == null)
                {
                    return OS.Unknown;
                }

                // Windows 10 and later keep CurrentVersion at "6.3" and hold the real version in
                // the DWORD values CurrentMajorVersionNumber and CurrentMinorVersionNumber. This
                // is why the major value is tried first: major 10 with minor 0 gives "10.0". When
                // the major value is absent, CurrentVersion is used as it stands.
                var major = key.GetValue("CurrentMajorVersionNumber");
                var version = major != null ? major + "." + key.GetValue("CurrentMinorVersionNumber") : key.GetValue("CurrentVersion") as string;
                var productName = key.GetValue("ProductName") as string ?? string.Empty;
                var installationType = key.GetValue("InstallationType") as string;
                // When InstallationType exists, any value other than "Client" counts as a server.
                // Without that value, a ProductName containing "Server" counts as one.
                var server = installationType != null ? !installationType.Equals("Client", StringComparison.OrdinalIgnoreCase)
                    : productName.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
                switch (version)
                {
                    case "5.0": return OS.Win2k;
                    case "5.1": return OS.WinXP;
                    case "5.2": return server ? OS.Win2k3 : OS.WinXpX64;
                    case "6.0": return server ? OS.Win2008 : OS.WinVista;
                    case "6.1": return server ? OS.Win2008R2 : OS.Win7;
                    case "6.2": return server ? OS.Windows2012 : OS.Win8;
                    // There is no member for the client edition of version 6.3, so that case gives
                    // Unknown.
                    case "6.3": return server ? OS.Windows2012R2 : OS.Unknown;
                    // Every server edition reporting 10.0 maps to Windows2016.
                    case "10.0": return server ? OS.Windows2016 : OS.Windows10;
                    default: return OS.Unknown;
                }
            }
        }

        /// <summary>
        /// OSの製品名（ProductName）を返します。
        /// </summary>
        public static string GetOperatingSystemName()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                // A missing key, or a ProductName that is absent or not a string, gives an empty
                // string rather than null.
                return key == null ? string.Empty : key.GetValue("ProductName") as string ?? string.Empty;
            }
        }

        /// <summary>
        /// サービスパックの番号（CSDVersion の "Service Pack n"）を返します。ない場合は0です。
        /// </summary>
        public static int GetServicePackVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                var csdVersion = key == null ? null : key.GetValue("CSDVersion") as string;
                int number;
                // Takes the text after the last space, so "Service Pack 3" gives 3. With no space,
                // LastIndexOf returns -1 and the whole string is parsed. A value that is absent or
                // not a number gives 0.
                return csdVersion != null && int.TryParse(csdVersion.Substring(csdVersion.LastIndexOf(' ') + 1), out number) ? number : 0;
            }
        }

        public static bool ExistNorton()
        {
            return ExistInstalledProduct("Norton");
        }

        public static bool ExistVirsBuster()
        {
            // The product is matched under both its English and its Japanese display name.
            return ExistInstalledProduct("Virus Buster") || ExistInstalledProduct("ウイルスバスター");
        }

        public static bool ExistAvastSoft()
        {
            return ExistInstalledProduct("Avast");
        }

        /// <summary>
        /// Process Monitor が動いているかを返します。
        /// </summary>
        public static bool IsRunProcessMonitor()
        {
            // GetProcessesByName takes the name without ".exe". Both the 32-bit and the 64-bit
            // Process Monitor process names are checked.
            return Process.GetProcessesByName("Procmon").Length > 0 || Process.GetProcessesByName("Procmon64").Length > 0;
        }

        /// <summary>
        /// ClickOnceのログファイルの場所を設定します。
        /// </summary>
        public static void SetClickOnceLogFilePath(string path, MessageType type)
        {
            // CreateSubKey creates the key if it is missing and opens it writable, so both values
            // can be set on a first run.
            using (var key = Registry.CurrentUser.CreateSubKey(DeploymentKey))
            {
                key.SetValue("LogFilePath", path);
                key.SetValue("LogVerbosityLevel", ((int)type).ToString());
            }
        }

        /// <summary>
        /// ClickOnceのログファイルの場所の設定を消します。
        /// </summary>
        public static void ClearClickOnceLogFilePath()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(DeploymentKey, true))
            {
                if (key != null)
                {
                    // The false argument keeps DeleteValue from throwing when a value is already
                    // absent. A missing key deletes nothing.
                    key.DeleteValue("LogFilePath", false);
                    key.DeleteValue("LogVerbosityLevel", false);
                }
            }
        }

        /// <summary>
        /// エラーレポートをメールで送ります。
        /// </summary>
        public static void SendMail(StringBuilder message)
        {
            SendMail(DefaultMailTo, message);
        }

        /// <summary>
        /// エラーレポートを指定したアドレスへメールで送ります。SMTPサーバーは設定 "smtpServer"（既定は localhost:25）です。
        /// </summary>
        public static void SendMail(string mailTo, StringBuilder message)
        {
            // The setting is read as "host:port": "host:2525" gives port 2525, and a value without
            // a colon gives port 25. A port that is not a number makes int.Parse throw.
            var server = (ConfigurationManager.AppSettings["smtpServer"] ?? "localhost:25").Split(':');
            var smtp = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25);
            // The sender is built from the logged-on user and the machine name, not from any
            // configured address.
            var from = Environment.UserName + "@" + Environment.MachineName;
            // The subject names the running program: its first command-line argument, without
            // folder or extension.
            var subject = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]) + " error report";
            smtp.CreateMailMessage(from, new[] { mailTo }, subject, message.ToString(), string.Empty);
            smtp.Open();
            try
            {
                smtp.SendMessageToServer(new[] { mailTo }, from, SmtpMessageCreator.CreateSendMail(smtp.MailBox[0]));
            }
            finally
            {
                // Quit runs in finally, so the SMTP session is closed even when sending throws.
                smtp.Quit();
            }
        }

        /// <summary>
        /// インストール済みの製品（Uninstall の DisplayName）に name を含むものがあるかを返します。
        /// </summary>
        private static bool ExistInstalledProduct(string name)
        {
            // Machine-wide entries are searched before per-user ones, and the first match in
            // either returns true at once.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var uninstall = hive.OpenSubKey(UninstallKeyPath))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }

                    foreach (var subKeyName in uninstall.GetSubKeyNames())
                    {
                        using (var subKey = uninstall.OpenSubKey(subKeyName))
                        {
                            // Entries without a string DisplayName are skipped. The match is a
                            // case-insensitive substring, so "Norton Security" matches "Norton".
                            var displayName = subKey.GetValue("DisplayName") as string;
                            if (displayName != null && displayName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
