/*
 * Describes the running application for shortcut handling. It is built once, on first access to
 * Current, and cached. When the application is network deployed, it reads the deployment's full
 * name and update URL. It then matches the URL against the uninstall entries to get the display
 * name and the paths of the desktop and Start menu .appref-ms shortcuts.
 */
using System;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 実行中のClickOnceアプリケーションの情報（現在の配置とそのアンインストール情報から）です。
    /// ClickOnceで配置されていない場合は、アプリケーション名のほかは空文字列です。
    /// </summary>
    public class ApplicationProperties
    {
        /// <summary>
        /// Filled lazily by Current and reused for the life of the process.
        /// </summary>
        private static ApplicationProperties current;

        private ApplicationProperties()
        {
            this.ApplicationName = Application.ProductName;
            this.ApplicationFullName = string.Empty;
            this.Url = string.Empty;
            this.DesktopApprefPath = string.Empty;
            this.MenuApprefPath = string.Empty;
            // Outside a network deployment, the name stays the product name and every other value
            // stays empty.
            if (!ApplicationDeployment.IsNetworkDeployed)
            {
                return;
            }

            var deployment = ApplicationDeployment.CurrentDeployment;
            this.ApplicationFullName = deployment.UpdatedApplicationFullName;
            this.Url = deployment.UpdateLocation.AbsoluteUri;
            // The first uninstall entry whose ShortcutAppId begins with the update URL followed by
            // "#", ignoring case, is taken as this application's entry.
            var uninstallKey = UninstallKey.GetUninstallKeys().FirstOrDefault(k => k.ShortcutAppId.StartsWith(this.Url + "#", StringComparison.OrdinalIgnoreCase));
            // With no matching entry, the name stays the product name and both shortcut paths stay
            // empty.
            if (uninstallKey != null)
            {
                this.ApplicationName = uninstallKey.DisplayName;
                // Example: ShortcutFileName "Foo" gives Foo.appref-ms on the desktop, and the same
                // file name under Programs in the ShortcutFolderName subfolder.
                var fileName = uninstallKey.ShortcutFileName + ".appref-ms";
                this.DesktopApprefPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName);
                // MonoにはProgramsフォルダーがないので、Windowsと同じくローミングのアプリケーションデータの下とする
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                // An empty result from GetFolderPath is treated as having no Programs folder.
                programs = programs.Length > 0 ? programs : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
                this.MenuApprefPath = Path.Combine(Path.Combine(programs, uninstallKey.ShortcutFolderName), fileName);
            }
        }

        /// <summary>
        /// 実行中のアプリケーションの情報
        /// </summary>
        public static ApplicationProperties Current
        {
            get { return current ?? (current = new ApplicationProperties()); }
        }

        /// <summary>
        /// アプリケーション名（アンインストール情報の表示名）
        /// </summary>
        public string ApplicationName { get; private set; }

        /// <summary>
        /// アプリケーションの完全な名前（"URL#配置ID/アプリケーションID"）
        /// </summary>
        public string ApplicationFullName { get; private set; }

        /// <summary>
        /// デプロイマニフェストのURL
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// デスクトップの.appref-msのパス
        /// </summary>
        public string DesktopApprefPath { get; private set; }

        /// <summary>
        /// スタートメニューの.appref-msのパス
        /// </summary>
        public string MenuApprefPath { get; private set; }
    }
}
