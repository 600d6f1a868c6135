/*
 * Logs off, shuts down or restarts Windows by starting shutdown.exe.
 */
using System.Diagnostics;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// Windowsの終了・再起動を行います（ExitWindowsEx のオプション：0 ログオフ、1 シャットダウン、2 再起動）。
    /// </summary>
    public static class ShutdownLib
    {
        public static bool DoExitWindows(int options)
        {
            // Option 2 restarts and 1 shuts down, both with no delay. Any other value, including
            // 0, logs off.
            var arguments = options == 2 ? "/r /t 0" : options == 1 ? "/s /t 0" : "/l";
            try
            {
                // Returns true as soon as the process starts, without waiting for it. A failure to
                // start is traced and returns false.
                using (Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Trace.WriteLine(e.ToString());
                return false;
            }
        }
    }
}
