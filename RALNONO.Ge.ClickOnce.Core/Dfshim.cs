/*
 * Starts ClickOnce applications by running rundll32.exe with a dfshim.dll entry point, either from
 * a deployment manifest URL or from an .appref-ms shortcut path.
 */
using System.Diagnostics;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// ClickOnceアプリケーションを、Windowsと同じく rundll32.exe dfshim.dll のエントリポイントで開きます。
    /// </summary>
    public static class Dfshim
    {
        /// <summary>
        /// デプロイマニフェストのURLからアプリケーションを開きます。
        /// </summary>
        public static void ShOpenVerbApplication(string url)
        {
            Start("ShOpenVerbApplication", url);
        }

        /// <summary>
        /// .appref-ms のショートカットからアプリケーションを開きます。
        /// </summary>
        public static void ShOpenVerbShortcut(string path)
        {
            Start("ShOpenVerbShortcut", path);
        }

        private static void Start(string entryPoint, string argument)
        {
            // The argument is appended after one space without quoting. UseShellExecute false
            // starts rundll32 as a process directly.
            Process.Start(new ProcessStartInfo("rundll32.exe", "dfshim.dll," + entryPoint + " " + argument) { UseShellExecute = false });
        }
    }
}
