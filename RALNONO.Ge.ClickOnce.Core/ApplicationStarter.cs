/*
 * Starts an executable directly, with standard error captured into ErrorLog, and decides whether
 * the start worked. A process that exits with a nonzero code within two seconds, or a start that
 * throws, counts as failure. Otherwise the method can wait for a given main window title, but it
 * returns true whether or not that window appears.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 実行ファイルを起動し、起動できたかを判定します。失敗の内容は ErrorLog に残ります。
    /// </summary>
    public class ApplicationStarter
    {
        private readonly string exePath;

        public ApplicationStarter(string exePath)
        {
            this.exePath = exePath;
            this.ErrorLog = string.Empty;
        }

        /// <summary>
        /// 起動に失敗した内容
        /// </summary>
        public string ErrorLog { get; private set; }

        /// <summary>
        /// 実行ファイルを起動します。
        /// </summary>
        /// <param name="verb">動詞（"open"）</param>
        /// <param name="arguments">引数</param>
        /// <param name="timeout">メインウィンドウが出るまで待つ秒数（0なら待たない）</param>
        /// <param name="mainWindowTitle">待つメインウィンドウのタイトル</param>
        /// <returns>起動できた場合true（すぐにエラーで終了した場合はfalse）</returns>
        public bool StartApplication(string verb, string arguments, int timeout, string mainWindowTitle)
        {
            try
            {
                // UseShellExecute must be false for RedirectStandardError, and the working
                // directory is set to the executable's folder.
                var startInfo = new ProcessStartInfo(this.exePath, arguments)
                {
                    Verb = verb,
                    WorkingDirectory = Path.GetDirectoryName(this.exePath),
                    UseShellExecute = false,
                    RedirectStandardError = true,
                };
                var process = Process.Start(startInfo);
                // Lines arrive on a background thread, and a null Data marks the end of the error
                // stream, so only real lines are logged.
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        this.ErrorLog += e.Data + Environment.NewLine;
                    }
                };
                process.BeginErrorReadLine();
                // Failure needs both an exit within 2 s and a nonzero code. A zero exit, or a
                // process still running, goes on to the window wait.
                if (process.WaitForExit(2000) && process.ExitCode != 0)
                {
                    this.ErrorLog += string.Format("{0} exited with code {1}.", Path.GetFileName(this.exePath), process.ExitCode);
                    return false;
                }

                // The loop polls every 100 ms, up to timeout × 10 times; for example, timeout 5
                // allows about 5 s. It stops early when the title matches or the process exits,
                // and timeout 0 skips it.
                for (var waited = 0; waited < timeout * 10 && process.MainWindowTitle != mainWindowTitle && !process.HasExited; waited++)
                {
                    System.Threading.Thread.Sleep(100);
                    // Refresh is needed because Process caches MainWindowTitle and HasExited state
                    // between reads.
                    process.Refresh();
                }

                return true;
            }
            catch (Exception e)
            {
                // A failed start, such as a missing file, is logged with its full stack trace.
                this.ErrorLog += e.ToString();
                return false;
            }
        }
    }
}
