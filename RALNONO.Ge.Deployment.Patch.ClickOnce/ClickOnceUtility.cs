/*
 * Reads ClickOnce manifest data and locates a per-user ClickOnce installation through the
 * registry. The GetVersion overloads and GetVersionXml load a manifest from a stream, a file or a
 * string, then share GetDeployVersion; GetManifestCodebase reads the codebase of a dependency.
 * GetInstallDirectory and GetDataDirectory both start from GetUrlUpdateInfo, which finds the
 * uninstall entry by display name. They then match a family and an application in the deployment
 * state store and build a folder path under local application data. SetUpdateLocation uses
 * GetDataDirectory to rewrite the host element of location.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    /// <summary>
    /// ClickOnce Utility.
    /// </summary>
    public class ClickOnceUtility
    {
        /// <summary>
        /// Gets the version of manifest file.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>The File Version.</returns>
        public static Version GetVersion(Stream stream)
        {
            // load the application
            XmlDocument application = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities the manifest
            // refers to.
            application.XmlResolver = null;
            application.Load(stream);

            return GetDeployVersion(application);
        }

        /// <summary>
        /// Gets the version of manifest file.
        /// </summary>
        /// <param name="applicationFilePath">The application file path.</param>
        /// <returns>The File Version.</returns>
        public static Version GetVersion(string applicationFilePath)
        {
            // load the application
            XmlDocument application = new XmlDocument();
            application.XmlResolver = null;
            application.Load(applicationFilePath);

            return GetDeployVersion(application);
        }

        /// <summary>
        /// Gets the version of manifest file.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>
        /// The ClickOnce version.
        /// </returns>
        public static Version GetVersionXml(string xml)
        {
            // load the application
            XmlDocument application = new XmlDocument();
            application.XmlResolver = null;
            application.LoadXml(xml);

            return GetDeployVersion(application);
        }

        /// <summary>
        /// Gets the deploy version.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <returns>The ClickOnce Version.</returns>
        private static Version GetDeployVersion(XmlDocument application)
        {
            // add the namespace
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(application.NameTable);
            // Binding the asmv1 prefix lets the XPath match the root assembly element by
            // namespace, whatever prefix the file itself uses.
            nsMgr.AddNamespace("asmv1", "urn:schemas-microsoft-com:asm.v1");

            // add the namespace prefix
            string version = application.SelectSingleNode("//asmv1:assembly/asmv1:assemblyIdentity", nsMgr).Attributes["version"].Value;

            Version ver = null;
            try
            {
                ver = new Version(version);
            }
            catch
            {
            }

            return ver;
        }

        /// <summary>
        /// Gets the manifest codebase.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>The code base.</returns>
        public static string GetManifestCodebase(Stream stream)
        {
            // load the application
            XmlDocument application = new XmlDocument();
            application.XmlResolver = null;
            application.Load(stream);

            // add the namespace
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(application.NameTable);
            // Dependency elements live in the asm.v2 namespace, so both prefixes are needed for
            // the path below.
            nsMgr.AddNamespace("asmv1", "urn:schemas-microsoft-com:asm.v1");
            // SelectSingleNode returns the first dependentAssembly in document order, and its
            // codebase attribute is returned unchanged.
            nsMgr.AddNamespace("asmv2", "urn:schemas-microsoft-com:asm.v2");

            // add the namespace prefix
            string updateLocation = application.SelectSingleNode("//asmv1:assembly/asmv2:dependency/asmv2:dependentAssembly", nsMgr).Attributes["codebase"].Value;
            return updateLocation;
        }

        /// <summary>
        /// Gets the install directory.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <returns>The install directory.</returns>
        public static string GetInstallDirectory(string displayName)
        {
            // Any exception inside this block, such as a missing registry key or an unexpected
            // value type, ends in the empty string returned at the bottom.
            try
            {
                // try to find the version info
                string urlStart = GetUrlUpdateInfo(displayName);

                // A family is matched when its LastRunVersion identity starts with the
                // UrlUpdateInfo of the uninstall entry. If no entry is found, nothing matches.
                if (urlStart == string.Empty)
                {
                    return string.Empty;
                }
                // All four keys come from the per-user SideBySide 2.0 store; the using chain
                // disposes them when the block ends.
                using (RegistryKey sideBySideKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0"))
                using (RegistryKey stateManagerKey = sideBySideKey.OpenSubKey("StateManager"))
                using (RegistryKey familiesKey = stateManagerKey.OpenSubKey("Families"))
                using (RegistryKey applicationsKey = stateManagerKey.OpenSubKey("Applications"))
                {
                    // The component-store folder names are derived from this value on the
                    // SideBySide key.
                    string componentStore_RandomString = sideBySideKey.GetValue("ComponentStore_RandomString", string.Empty) as string;

                    // Families are visited in the order GetSubKeyNames gives, and the first one
                    // whose application matches decides the result.
                    foreach (string familyKeyName in familiesKey.GetSubKeyNames())
                    {
                        byte[] identity;
                        using (RegistryKey familyKey = familiesKey.OpenSubKey(familyKeyName))
                        {
                            // Declared outside the using block so the application loop below can
                            // compare against this family's LastRunVersion bytes.
                            identity = familyKey.GetValue("LastRunVersion") as byte[];

                            // The identity bytes are read as ASCII text and matched by prefix,
                            // ignoring case, against the update URL from the uninstall entry.
                            string updateLocation = System.Text.Encoding.ASCII.GetString(identity).ToLower();
                            if (!updateLocation.StartsWith(urlStart, StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;
                            }
                        }

                        // Looks for the application key whose identity value equals the family's
                        // LastRunVersion byte for byte; that key's name becomes the last folder of
                        // the path.
                        foreach (string appKeyname in applicationsKey.GetSubKeyNames())
                        {
                            using (RegistryKey appKey = applicationsKey.OpenSubKey(appKeyname))
                            {
                                if (!identity.SequenceEqual(appKey.GetValue("identity") as byte[]))
                                {
                                    continue;
                                }

                                // get version
                                string part1 = componentStore_RandomString.Substring(0, 8) + "." + componentStore_RandomString.Substring(8, 3);
                                // The random string is cut into two dotted folder names:
                                // characters 0-7 and 8-10, then 11-18 and 19-21, e.g.
                                // "AAAAAAAABBBCCCCCCCCDDD" gives "AAAAAAAA.BBB" and
                                // "CCCCCCCC.DDD". A string shorter than 22 characters throws, and
                                // the catch turns that into an empty result.
                                string part2 = componentStore_RandomString.Substring(11, 8) + "." + componentStore_RandomString.Substring(19, 3);

                                // The result is
                                // LocalApplicationData\Apps\2.0\part1\part2\appKeyName.
                                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                    + @"\Apps\2.0\" + part1 + @"\" + part2 + @"\" + appKeyname;
                                var installLocation = path;

                                return installLocation;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the data directory.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <returns>The data directory.</returns>
        public static string GetDataDirectory(string displayName)
        {
            // Follows the same matching as GetInstallDirectory but reads its random string from a
            // different key and builds a path under the Data folder.
            try
            {
                // try to find the version info
                string urlStart = GetUrlUpdateInfo(displayName);
                if (urlStart == string.Empty)
                {
                    return string.Empty;
                }

                // Get installed files
                using (RegistryKey sideBySideKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0"))
                using (RegistryKey stateManagerKey = sideBySideKey.OpenSubKey("StateManager"))
                using (RegistryKey familiesKey = stateManagerKey.OpenSubKey("Families"))
                using (RegistryKey applicationsKey = stateManagerKey.OpenSubKey("Applications"))
                {
                    // Unlike the component-store value, this one is read from the StateManager
                    // key, not the SideBySide key.
                    string stateStore_RandomString = stateManagerKey.GetValue("StateStore_RandomString", string.Empty) as string;

                    foreach (string familyKeyName in familiesKey.GetSubKeyNames())
                    {
                        byte[] identity;
                        using (RegistryKey familyKey = familiesKey.OpenSubKey(familyKeyName))
                        {
                            identity = familyKey.GetValue("LastRunVersion") as byte[];

                            string updateLocation = System.Text.Encoding.ASCII.GetString(identity).ToLower();
                            if (!updateLocation.StartsWith(urlStart, StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;
                            }
                        }

                        foreach (string appKeyname in applicationsKey.GetSubKeyNames())
                        {
                            using (RegistryKey appKey = applicationsKey.OpenSubKey(appKeyname))
                            {
                                if (!identity.SequenceEqual(appKey.GetValue("identity") as byte[]))
                                {
                                    continue;
                                }

                                // get version
                                string part1 = stateStore_RandomString.Substring(0, 8) + "." + stateStore_RandomString.Substring(8, 3);
                                string part2 = stateStore_RandomString.Substring(11, 8) + "." + stateStore_RandomString.Substring(19, 3);

                                // The result is
                                // LocalApplicationData\Apps\2.0\Data\part1\part2\appKeyName\Data,
                                // with part1 and part2 cut as in GetInstallDirectory.
                                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                    + @"\Apps\2.0\Data\" + part1 + @"\" + part2 + @"\" + appKeyname + @"\Data";
                                var installLocation = path;

                                return installLocation;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the Url Update Information.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <returns>The Url update info.</returns>
        private static string GetUrlUpdateInfo(string displayName)
        {
            using (RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser)
            using (RegistryKey key = currentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // Each per-user uninstall entry is checked in turn; the first one matching both
                // conditions supplies the result.
                foreach (string keyName in key.GetSubKeyNames())
                {
                    RegistryKey subkey = key.OpenSubKey(keyName);

                    try
                    {
                        string dn = subkey.GetValue("DisplayName", string.Empty) as string;
                        // The display name is compared ignoring case, and the entry must also have
                        // a ShortcutAppId value; entries without it are skipped even if the name
                        // matches.
                        if (string.Compare(displayName, dn, true) == 0 && subkey.GetValueNames().Contains("ShortcutAppId"))
                        {
                            // Returns the entry's UrlUpdateInfo, or an empty string if it has
                            // none, which callers treat as no match.
                            return subkey.GetValue("UrlUpdateInfo", string.Empty) as string;
                        }
                    }
                    finally
                    {
                        // The finally block disposes each subkey, also on the early return above.
                        if (subkey != null)
                        {
                            subkey.Dispose();
                        }
                    }
                }
            }

            // No matching entry yields an empty string, so both directory lookups stop early.
            return string.Empty;
        }

        /// <summary>
        /// Sets the update location.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <param name="server">The server.</param>
        public static void SetUpdateLocation(string displayName, string server)
        {
            // When no matching installation is found, the returned path fails Directory.Exists and
            // nothing is written.
            string dataDirectory = GetDataDirectory(displayName);
            if (!Directory.Exists(dataDirectory))
            {
                return;
            }

            string path = Path.Combine(dataDirectory, "location.xml");
            if (!File.Exists(path))
            {
                return;
            }

            // load the application
            XmlDocument application = new XmlDocument();
            application.XmlResolver = null;
            application.Load(path);

            // Only the first host element anywhere in the document is changed; if none exists the
            // file is left untouched.
            XmlElement codeBase = application.SelectSingleNode("//host") as XmlElement;
            if (codeBase != null)
            {
                // add the namespace prefix
                codeBase.InnerText = server;
                // The whole document is saved back over location.xml.
                application.Save(path);
            }
        }
    }
}
