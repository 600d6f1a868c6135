/*
 * Reads and appends license-server addresses in a per-vendor INI file named hasp_ plus the vendor
 * id plus .ini, in a fixed folder under local application data. ReadLicenseServerIni collects
 * distinct, upper-cased SERVERADDR values. SaveLicenseServerIni creates the file with one entry,
 * or appends one unless that server is already listed. ChooseTypeDialog uses the read method to
 * fill its server list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    /// <summary>
    /// HASP(SafeNet Sentinel) utility.
    /// </summary>
    internal static class HaspUtility
    {
        /// <summary>
        /// Reads the license server in the INI file.
        /// </summary>
        /// <param name="vendorId">The HASP vendor id.</param>
        /// <returns>The license server name array.</returns>
        public static string[] ReadLicenseServerIni(string vendorId)
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string dir = Path.Combine(localApplicationData, @"SafeNet Sentinel\Sentinel LDK");

            // A missing folder or file yields an empty array, not null.
            if (Directory.Exists(dir))
            {
                string file = Path.Combine(dir, "hasp_" + vendorId + ".ini");

                if (File.Exists(file))
                {
                    List<string> servers = new List<string>();

                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string line = string.Empty;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Only lines that begin exactly with upper-case SERVERADDR, before any
                            // trimming, are considered.
                            if (line.StartsWith("SERVERADDR"))
                            {
                                line = line.Trim();
                                string[] keyValue = line.Split('=');

                                // Exactly one '=' is required; "SERVERADDR = srv01" gives "SRV01",
                                // while "SERVERADDR=a=b" splits into three parts and is skipped.
                                if (keyValue.Length == 2)
                                {
                                    string sv = keyValue[1].Trim().ToUpper();
                                    // Duplicates are removed after upper-casing, keeping the order
                                    // in which values first appear.
                                    if (!servers.Contains(sv))
                                    {
                                        servers.Add(sv);
                                    }
                                }
                            }
                        }
                    }

                    return servers.ToArray();
                }
            }

            return new string[0];
        }

        /// <summary>
        /// Saves the license server ini file.
        /// </summary>
        /// <param name="server">The server name.</param>
        /// <param name="vendorId">The HASP vendor id.</param>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IO.Directory.CreateDirectory(System.String)")]
        public static void SaveLicenseServerIni(string server, string vendorId)
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string dir = Path.Combine(localApplicationData, @"SafeNet Sentinel\Sentinel LDK");
            string file = Path.Combine(dir, "hasp_" + vendorId + ".ini");

            // True only when the file does not exist yet; in that case the folder is created first
            // if it is missing.
            bool createNew = true;

            if (File.Exists(file))
            {
                createNew = false;
            }
            else if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (createNew)
            {
                // CreateNew writes a single entry with no trailing line break.
                using (FileStream fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write("SERVERADDR=");
                    sw.Write(server);
                }
            }
            else
            {
                // ReadWrite with FileShare.None keeps the file exclusive across both the scan and
                // the append.
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string line = string.Empty;
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();

                            // Here the line is trimmed and the key is matched ignoring case, so
                            // more lines qualify than when reading.
                            if (line.StartsWith("SERVERADDR", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] keyValue = line.Split('=');
                                if (keyValue.Length == 2)
                                {
                                    // A server already listed, compared ignoring case, leaves the
                                    // file unchanged; e.g. "srv01" in the file and "SRV01" passed
                                    // in returns at once.
                                    if (string.Compare(server, keyValue[1].Trim(), true) == 0)
                                    {
                                        // readonly
                                        return;
                                    }
                                }
                            }
                        }

                        // current pointer is at the end
                        fs.Seek(0, SeekOrigin.End);

                        // A line break is written first because an entry written by the create
                        // branch ends without one; otherwise the new entry would join the last
                        // line.
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.WriteLine();
                            sw.Write("SERVERADDR=");
                            sw.Write(server);
                        }
                    }
                }
            }
        }
    }
}
