/*
 * Resolves where an intranet ClickOnce deployment manifest lives and builds the forwarder and
 * downloader that fetch from it. CreateForwarder stores the update location and the resolved
 * manifest URI in fields, and CreateDownLoader reads fields that only CreateForwarder sets. The
 * lookup tries the running ClickOnce deployment's update host, then a "host" appSetting, then a
 * file beside the executing assembly. CheckSystemRequirement stops setup with an error box when
 * the OS version is not in the accepted list.
 */
using RALNONO.Ge.ClickOnce.Core;
using RALNONO.Ge.ClickOnce.Interface;
using RALNONO.Ge.ClickOnce.Intranet.Loader;
using System;
using System.Deployment.Application;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Configuration;
using System.Text.RegularExpressions;

namespace RALNONO.Ge.ClickOnce.Intranet.Setup
{
    public abstract class IntranetSetup : BaseSetup
    {
        /// <summary>
        /// Set only by CreateForwarder and handed to LocalFileProvider when downloading from a file
        /// URI.
        /// </summary>
        private Uri updateLocation;

        /// <summary>
        /// Holds null when none of the three lookups found a manifest.
        /// </summary>
        private Uri deployManifestUri;

        protected sealed override IForwarder CreateForwarder(Uri updateLocation)
        {
            this.updateLocation = updateLocation;
            this.deployManifestUri = this.GetDeployManifestUri(updateLocation);
            //如果部置清单Uri为空，则程序进入请求更新状态
            if (deployManifestUri == null)
            {
                return null;
            }
            return new HttpForwarder(this.updateLocation, this.deployManifestUri);
        }

        private Uri GetDeployManifestUri(Uri updateLocation)
        {
            Uri deployManifestUri = null;
            //检查是否为网络部置
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                var deployment = ApplicationDeployment.CurrentDeployment;
                // Only the host part is replaced, the first occurrence, not the same text in the path.
                deployManifestUri = new Uri(new Regex(Regex.Escape(updateLocation.Host)).Replace(updateLocation.AbsoluteUri, deployment.UpdateLocation.Host, 1));
                return deployManifestUri;
            }
            //通过配置文件获取网址
            string host = GetHostByConfig();
            // A missing key or "localhost" in any letter case skips the configured host and falls
            // through to the local file lookup.
            if (host != null && !host.Equals("localhost", StringComparison.CurrentCultureIgnoreCase))
            {
                deployManifestUri = new Uri(new Regex(Regex.Escape(updateLocation.Host)).Replace(updateLocation.AbsoluteUri, host, 1));
                // The configured host is used only if a HEAD request answers 200, or the file
                // exists for a file URI.
                if (deployManifestUri != null && UriExists(deployManifestUri))
                {
                    return deployManifestUri;
                }
            }
            Uri deployManifestDir = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            if (deployManifestDir != null)
            {
                var absolutePath = updateLocation.AbsolutePath;
                deployManifestUri = new Uri(deployManifestDir + absolutePath);
                if (deployManifestUri != null && deployManifestUri.IsFile && File.Exists(deployManifestUri.LocalPath))
                {
                    return deployManifestUri;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the executable's own config file and returns null when there is no "host" key.
        /// </summary>
        public static string GetHostByConfig()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var element = config.AppSettings.Settings["host"];
            return element != null ? element.Value : null;
        }

        /// <summary>
        /// File URIs are checked on disk. Other URIs get a HEAD request that counts only status
        /// 200. Any exception, including the WebException that GetResponse throws for error
        /// statuses, gives false.
        /// </summary>
        private bool UriExists(Uri uri)
        {
            if (uri.IsFile)
            {
                return File.Exists(uri.LocalPath);
            }
            try
            {
                var httpWebRequest = WebRequest.Create(uri) as HttpWebRequest;
                httpWebRequest.Method = "HEAD";
                using (HttpWebResponse response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        protected sealed override IDownloader CreateDownLoader(Uri forwardUri)
        {
            // File URIs are read through the stored update location and manifest URI. Any other
            // scheme uses an unauthenticated provider keyed on the forward URI's host.
            if (forwardUri.IsFile)
            {
                var fileProvider = new LocalFileProvider(this.updateLocation, this.deployManifestUri);
                return new FileDownloader(fileProvider);
            }
            var httpAuthProvider = new NoAuthFileProvider(forwardUri.Host);
            return new AsyncClickOnceDownloader(httpAuthProvider);
        }

        protected sealed override bool CheckSystemRequirement()
        {
            Trace.WriteLine(Core.Properties.Resources.IntranetSetup_cs_001);
            if (!CheckOSRequirement())
            {
                MessageBox.Show(Core.Properties.Resources.Alert_SystemRequirement, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 检查操作系统版本
        /// </summary>
        private bool CheckOSRequirement()
        {
            // Win2k, WinXP and any value not listed return false. Only the listed versions from
            // Win2k3 through Win8 return true.
            bool flag = false;
            switch (Utilities.GetOperatingSystem())
            {
                case OS.Win2k:
                    flag = false;
                    break;
                case OS.WinXP:
                    flag = false;
                    break;
                case OS.Win2k3:
                case OS.WinXpX64:
                case OS.WinVista:
                case OS.Win2008:
                case OS.Win7:
                case OS.Win2008R2:
                case OS.Win8:
                    flag = true;
                    break;
                default:
                    flag = false;
                    break;
            }
            return flag;
        }
    }
}
