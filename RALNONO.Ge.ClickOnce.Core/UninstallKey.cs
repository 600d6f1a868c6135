/*
 * Reads the per-user uninstall entries in the registry and wraps each subkey's values in an
 * UninstallKey object. FindByDisplayName returns the first HKCU entry that has a ShortcutAppId
 * value and a DisplayName matching case-insensitively. GetUninstallKeys returns every subkey under
 * the searched paths, and DeleteKeyTree removes the subkey named by KeyName. Instances come only
 * from the static methods because the constructor is private. Every string property turns null
 * into an empty string, so callers can read them without null checks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace RALNONO.Ge.ClickOnce.Core {
    public class UninstallKey {
        /// <summary>
        /// Both paths are opened relative to the HKEY_CURRENT_USER hive. The Wow6432Node path is
        /// read only by GetUninstallKeys, and only in a 64-bit process.
        /// </summary>
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string UninstallKey64Path = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// This is the name of the registry subkey itself, not its DisplayName. DeleteKeyTree uses
        /// it to locate what to delete, and it has no setter.
        /// </summary>
        string keyName = string.Empty;
        string displayName = string.Empty;
        string shortcutAppId = string.Empty;
        string displyVersion = string.Empty;
        string publisher = string.Empty;
        string shortcutFileName = string.Empty;
        string shortcutFolderName = string.Empty;
        string supportShortcutFileName = string.Empty;
        string uninstallString = string.Empty;

        string urlUpdateInfo = string.Empty;

        private UninstallKey(string keyName) {
            this.keyName = keyName ?? string.Empty;
        }

        public string KeyName { get { return this.keyName; } }
        public string DisplayName { get { return this.displayName; } set { this.displayName = value ?? string.Empty; } }
        public string ShortcutAppId { get { return this.shortcutAppId; } set { this.shortcutAppId = value ?? string.Empty; } }
        public string DisplyVersion { get { return this.displyVersion; } set { this.displyVersion = value ?? string.Empty; } }
        public string Publisher { get { return this.publisher; } set { this.publisher = value ?? string.Empty; } }
        public string ShortcutFileName { get { return this.shortcutFileName; } set { this.shortcutFileName = value ?? string.Empty; } }
        public string ShortcutFolderName { get { return this.shortcutFolderName; } set { this.shortcutFolderName = value ?? string.Empty; } }
        public string SupportShortcutFileName { get { return this.supportShortcutFileName; } set { this.supportShortcutFileName = value ?? string.Empty; } }
        public string UninstallString { get { return this.uninstallString; } set { this.uninstallString = value ?? string.Empty; } }
        public string UrlUpdateInfo { get { return this.urlUpdateInfo; } set { this.urlUpdateInfo = value ?? string.Empty; } }

        // MSI形式の場合、SubKeyが作成されないアプリケーションが存在するので、その場合は
        // 正常に動作しません。

        // このアプリケーションで設定したレジストリ情報を削除する。
        public void DeleteKeyTree() {
            // The parent key is opened writable because deleting a subkey needs write access to
            // its parent. The whole tree under KeyName is removed, including any nested subkeys.
            using (RegistryKey uninstKey = Registry.CurrentUser.OpenSubKey(
                UninstallKeyPath, true)
                ) {
                uninstKey.DeleteSubKeyTree(this.keyName);
            }
        }

        /// <summary>
        /// Returns null when no entry matches. Entries without a ShortcutAppId value are skipped.
        /// The first match ends the search, even if later subkeys carry the same display name.
        /// </summary>
        public static UninstallKey FindByDisplayName(string displayName) {
            UninstallKey result = null;

            // Only HKCU and only the non-Wow6432Node path are searched here, unlike
            // GetUninstallKeys. The arrays let more hives or paths be added without changing the
            // loops.
            RegistryKey[] hiveKeys = new RegistryKey[] { Registry.CurrentUser };
            string[] regsPath = new string[] { UninstallKeyPath };

            foreach (RegistryKey hiveKey in hiveKeys) {
                foreach (string reg in regsPath) {
                    RegistryKey regKey = hiveKey.OpenSubKey(reg);
                    try {
                        if (regKey == null)
                            continue;
                        foreach (string keyName in regKey.GetSubKeyNames()) {
                            RegistryKey subKey = regKey.OpenSubKey(keyName);
                            try {
                                // Array.IndexOf checks only for the value's name, so an entry
                                // whose ShortcutAppId exists but is empty still passes.
                                if (Array.IndexOf(subKey.GetValueNames(), "ShortcutAppId") == -1)
                                    continue;
                                // GetValue returns the supplied empty string when the value is
                                // missing. The as string cast yields null for non-string values,
                                // and the property setters then turn that null into an empty
                                // string.
                                string subKeyDisplayName = subKey.GetValue("DisplayName", string.Empty) as string;
                                // The third argument to string.Compare requests a case-insensitive
                                // comparison, so MyApp matches myapp.
                                if (string.Compare(displayName, subKeyDisplayName, true) == 0) {
                                    result = new UninstallKey(keyName);
                                    result.DisplayName = subKeyDisplayName;
                                    result.ShortcutAppId = subKey.GetValue("ShortcutAppId", string.Empty) as string;
                                    result.DisplyVersion = subKey.GetValue("DisplayVersion", string.Empty) as string;
                                    result.Publisher = subKey.GetValue("Publisher", string.Empty) as string;
                                    result.ShortcutFileName = subKey.GetValue("ShortcutFileName", string.Empty) as string;
                                    result.ShortcutFolderName = subKey.GetValue("ShortcutFolderName", string.Empty) as string;
                                    result.SupportShortcutFileName = subKey.GetValue("SupportShortcutFileName", string.Empty) as string;
                                    result.UninstallString = subKey.GetValue("UninstallString", string.Empty) as string;
                                    result.UrlUpdateInfo = subKey.GetValue("UrlUpdateInfo", string.Empty) as string;
                                    // Returning inside the try still runs both finally blocks, so
                                    // the subkey and its parent are disposed.
                                    return result;
                                }
                            } finally {
                                if (subKey != null) {
                                    subKey.Dispose();
                                }
                            }
                        }
                    } finally {
                        if (regKey != null)
                            regKey.Dispose();
                    }
                }
            }
            return result;
        }

        public static UninstallKey[] GetUninstallKeys() {
            List<UninstallKey> resultList = new List<UninstallKey>();
            string[] regsPath;
            // IntPtr.Size is 8 in a 64-bit process. In that case the Wow6432Node path is read
            // first and the standard path second, so an entry present under both paths appears
            // twice in the result.
            if (IntPtr.Size == 8) {
                regsPath = new string[] { UninstallKey64Path, UninstallKeyPath };
            } else {
                regsPath = new string[] { UninstallKeyPath };
            }

            // Originallay, it would be require to search registry key with HKLM hive too.
            // because HKU hive would be installed by This Computer administoration.
            // But In MS ClickOnce design, HKU install is more suitable. So we didn not use HKLM hive.
            foreach (string reg in regsPath) {
                using (RegistryKey regKeys = Registry.CurrentUser.OpenSubKey(reg)) {
                    if (regKeys == null)
                        continue;
                    foreach (string keyName in regKeys.GetSubKeyNames()) {
                        // Unlike FindByDisplayName, this method applies no ShortcutAppId filter.
                        // Every subkey becomes an entry, and any missing value is left as an empty
                        // string.
                        UninstallKey key = new UninstallKey(keyName);
                        using (RegistryKey subKey = regKeys.OpenSubKey(keyName)) {
                            key.DisplayName = subKey.GetValue("DisplayName", string.Empty) as string;
                            key.ShortcutAppId = subKey.GetValue("ShortcutAppId", string.Empty) as string;
                            key.DisplyVersion = subKey.GetValue("DisplayVersion", string.Empty) as string;
                            key.Publisher = subKey.GetValue("Publisher", string.Empty) as string;
                            key.ShortcutFileName = subKey.GetValue("ShortcutFileName", string.Empty) as string;
                            key.ShortcutFolderName = subKey.GetValue("ShortcutFolderName", string.Empty) as string;
                            key.SupportShortcutFileName = subKey.GetValue("SupportShortcutFileName", string.Empty) as string;
                            key.UninstallString = subKey.GetValue("UninstallString", string.Empty) as string;
                            key.UrlUpdateInfo = subKey.GetValue("UrlUpdateInfo", string.Empty) as string;
                        }

                        resultList.Add(key);
                    }
                }
            }
            return resultList.ToArray();
        }
    }
}
