using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    /// <summary>
    /// The uninstall key.
    /// </summary>
    public class UninstallKey
    {
        /// <summary>
        /// The uninstall key path.
        /// </summary>
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The uninstall key 64 path.
        /// </summary>
        public const string UninstallKey64Path = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Every field starts as an empty string, and every setter maps null to empty, so no
        /// property ever returns null.
        /// </summary>
        private string keyName = string.Empty;
        private string displayName = string.Empty;
        private string shortcutAppId = string.Empty;
        private string displayVersion = string.Empty;
        private string publisher = string.Empty;
        private string shortcutFileName = string.Empty;
        private string shortcutFolderName = string.Empty;
        private string supportShortcutFileName = string.Empty;
        private string uninstallString = string.Empty;
        private string urlUpdateInfo = string.Empty;

        /// <summary>
        /// The constructor is private, so instances come only from the registry scans below. A null
        /// key name is stored as an empty string.
        /// </summary>
        private UninstallKey(string keyName)
        {
            this.keyName = keyName ?? string.Empty;
        }

        #region Properties

        /// <summary>
        /// Gets the key name.
        /// </summary>
        /// <value>
        /// The key name.
        /// </value>
        public string KeyName
        {
            get { return keyName; }
        }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the shortcut app id.
        /// </summary>
        /// <value>
        /// The shortcut app id.
        /// </value>
        public string ShortcutAppId
        {
            get { return shortcutAppId; }
            set { shortcutAppId = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the disply version.
        /// </summary>
        /// <value>
        /// The disply version.
        /// </value>
        public string DisplayVersion
        {
            get { return displayVersion; }
            set { displayVersion = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the publisher.
        /// </summary>
        /// <value>
        /// The publisher.
        /// </value>
        public string Publisher
        {
            get { return publisher; }
            set { publisher = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the name of the shortcut file.
        /// </summary>
        /// <value>
        /// The name of the shortcut file.
        /// </value>
        public string ShortcutFileName
        {
            get { return shortcutFileName; }
            set { shortcutFileName = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the name of the shortcut folder.
        /// </summary>
        /// <value>
        /// The name of the shortcut folder.
        /// </value>
        public string ShortcutFolderName
        {
            get { return shortcutFolderName; }
            set { shortcutFolderName = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the name of the support shortcut file.
        /// </summary>
        /// <value>
        /// The name of the support shortcut file.
        /// </value>
        public string SupportShortcutFileName
        {
            get { return supportShortcutFileName; }
            set { supportShortcutFileName = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the uninstall string.
        /// </summary>
        /// <value>
        /// The uninstall string.
        /// </value>
        public string UninstallString
        {
            get { return uninstallString; }
            set { uninstallString = value ?? string.Empty; }
        }

        /// <summary>
        /// Gets or sets the URL update info.
        /// </summary>
        /// <value>
        /// The URL update info.
        /// </value>
        public string UrlUpdateInfo
        {
            get { return urlUpdateInfo; }
            set { urlUpdateInfo = value ?? string.Empty; }
        }

        #endregion Properties

        /// <summary>
        /// Deletes the key tree.
        /// </summary>
        public void DeleteKeyTree()
        {
            // The key is opened writable, which deletion requires.
            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(UninstallKeyPath, true))
            {
                // KeyName is the subkey name directly under the current user's Uninstall path. The
                // whole subtree goes, with every value and nested key, so nothing of the entry is
                // left to read afterwards.
                regkey.DeleteSubKeyTree(keyName);
            }
        }

        /// <summary>
        /// Finds the by display name.
        /// </summary>
        /// <param name="displayName">Display name.</param>
        /// <returns>The display name.</returns>
        public static UninstallKey FindByDisplayName(string displayName)
        {
            // Stays null when no entry matches, and callers get null in that case.
            UninstallKey key = null;

            // The lists of hives and paths each hold a single entry, so only the current user's
            // Uninstall path is searched here.
            foreach (RegistryKey baseKey in new[] { Registry.CurrentUser })
            {
                foreach (string regPath in new[] { UninstallKeyPath })
                {
                    using (RegistryKey regkey = baseKey.OpenSubKey(regPath))
                    {
                        // A missing Uninstall key means there is nothing to search, so that path
                        // is passed over rather than failing.
                        if (regkey == null) continue;

                        foreach (string subKeyName in regkey.GetSubKeyNames())
                        {
                            using (RegistryKey subkey = regkey.OpenSubKey(subKeyName))
                            {
                                // Only entries that carry a ShortcutAppId value are treated as
                                // click-once installs. An entry without it is skipped even when
                                // its display name matches.
                                if (Array.IndexOf(subkey.GetValueNames(), "ShortcutAppId") == -1) continue;

                                // A DisplayName stored as a non-string registry type comes back as
                                // null through "as string". The property setter then turns it into
                                // an empty string.
                                var dspName = subkey.GetValue("DisplayName", string.Empty) as string;
                                // The comparison ignores case, and the first matching subkey wins.
                                // For example, "my app" matches a stored "My App". Later entries
                                // with the same name are never read.
                                if (string.Compare(displayName, dspName, true) == 0)
                                {
                                    // KeyName is the registry subkey name. It is what
                                    // DeleteKeyTree later removes, not the display name.
                                    key = new UninstallKey(subKeyName);

                                    key.DisplayName = dspName;
                                    // A missing value falls back to an empty string through the
                                    // GetValue default.
                                    key.ShortcutAppId = subkey.GetValue("ShortcutAppId", string.Empty) as string;
                                    key.DisplayVersion = subkey.GetValue("DisplayVersion", string.Empty) as string;
                                    key.Publisher = subkey.GetValue("Publisher", string.Empty) as string;
                                    key.ShortcutFileName = subkey.GetValue("ShortcutFileName", string.Empty) as string;
                                    key.ShortcutFolderName = subkey.GetValue("ShortcutFolderName", string.Empty) as string;
                                    key.SupportShortcutFileName = subkey.GetValue("SupportShortcutFileName", string.Empty) as string;
                                    key.UninstallString = subkey.GetValue("UninstallString", string.Empty) as string;
                                    key.UrlUpdateInfo = subkey.GetValue("UrlUpdateInfo", string.Empty) as string;

                                    return key;
                                }
                            }
                        }
                    }
                }
            }

            return key;
        }

        /// <summary>
        /// Gets the uninstall keys.
        /// </summary>
        /// <returns>The uninstall keys.</returns>
        public static UninstallKey[] GetUninstallKeys()
        {
            List<UninstallKey> list = new List<UninstallKey>();

            // IntPtr.Size is 4 only in a 32-bit process, so then just the normal path is read. In
            // a 64-bit process, the Wow6432Node path is read first and the normal path second.
            // Both are read under the current user.
            string[] regPaths = IntPtr.Size == 4 ? new[] { UninstallKeyPath } : new[] { UninstallKey64Path, UninstallKeyPath };
            foreach (string regPath in regPaths)
            {
                using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(regPath))
                {
                    if (regkey == null) continue;

                    // KeyName holds only the subkey name, not the path it came from. An entry read
                    // from either path keeps no record of which one.
                    foreach (string subKeyName in regkey.GetSubKeyNames())
                    {
                        // Unlike FindByDisplayName, this does not filter on ShortcutAppId. Every
                        // subkey under each path is returned, whatever kind of install it is.
                        UninstallKey key = new UninstallKey(subKeyName);

                        using (RegistryKey subkey = regkey.OpenSubKey(subKeyName))
                        {
                            key.DisplayName = subkey.GetValue("DisplayName", string.Empty) as string;
                            key.ShortcutAppId = subkey.GetValue("ShortcutAppId", string.Empty) as string;
                            key.DisplayVersion = subkey.GetValue("DisplayVersion", string.Empty) as string;
                            key.Publisher = subkey.GetValue("Publisher", string.Empty) as string;
                            key.ShortcutFileName = subkey.GetValue("ShortcutFileName", string.Empty) as string;
                            key.ShortcutFolderName = subkey.GetValue("ShortcutFolderName", string.Empty) as string;
                            key.SupportShortcutFileName = subkey.GetValue("SupportShortcutFileName", string.Empty) as string;
                            key.UninstallString = subkey.GetValue("UninstallString", string.Empty) as string;
                            key.UrlUpdateInfo = subkey.GetValue("UrlUpdateInfo", string.Empty) as string;
                        }

                        list.Add(key);
                    }
                }
            }

            // The array follows registry enumeration order, path by path. It is empty when neither
            // path exists.
            return list.ToArray();
        }
    }
}
