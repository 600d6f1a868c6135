/*
 * Starts the client as a single-instance Windows Forms process. Main first hooks a handler that
 * traces and shows unhandled exceptions. It then deletes a per-user configuration file that fails
 * to load. Next it takes a named mutex keyed on the entry assembly name before running
 * Crea2TorsoClient, and a second instance shows an error and returns. Exceptions from Run are
 * shown in a message box, and shutdown forces a collection, then writes and flushes a final trace
 * line.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Threading;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient
{
    class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain domain = AppDomain.CurrentDomain;
            // Registered first so exceptions that escape the try blocks below, for instance on
            // other threads, are still traced and shown.
            domain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);


            // Any failure in the cleanup is swallowed, so it cannot stop startup.
            try
            {
                //アプリケーション設定を削除
                DeleteErrorConfig();
            }
            catch { }

            try
            {
                // Windows フォーム アプリケーションを有効にする
                Application.EnableVisualStyles();

                // テキスト レンダリング互換性を既定値に設定
                Application.SetCompatibleTextRenderingDefault(false);

                // Created with initiallyOwned false, so ownership is taken only by the WaitOne
                // below; the name is shared by every copy of the same entry assembly.
                using (var mutex = new Mutex(false, Assembly.GetEntryAssembly().GetName().Name))
                {
                    // A zero timeout tests without blocking; false means another instance holds
                    // the mutex, so this one reports its file name and exits.
                    if (!mutex.WaitOne(0, false))
                    {
                        mutex.Close();
                        MessageBox.Show(string.Format(RALNONO.Ge.ClickOnce.Core.Properties.Resources.Program_cs_001,
                            Path.GetFileName(Assembly.GetEntryAssembly().Location)),
                            Assembly.GetEntryAssembly().GetName().Name
                            , MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    Crea2TorsoClient app = new Crea2TorsoClient();
                    app.Run();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), Assembly.GetEntryAssembly().GetName().Name,
                 MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs a full collection and pending finalizers before the closing trace line is
                // written and flushed.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Trace.WriteLine(string.Format(RALNONO.Ge.ClickOnce.Core.Properties.Resources.Program_cs_002, Assembly.GetEntryAssembly().GetName().Name));
                Trace.Flush();
            }
        }

        /// <summary>
        /// 未処理エラー対応
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Trace.WriteLine("CurrentDomain_UnhandledException");
            // ExceptionObject need not be an Exception; in that case only the first trace line is
            // written and nothing is shown.
            Exception error = (e.ExceptionObject as Exception);
            if (error != null)
            {
                Trace.WriteLine(error.ToString());

                string message = error.Message;
                // Only one level of inner message is appended, after a newline; deeper inner
                // exceptions appear only in the traced ToString output.
                message += error.InnerException != null ? "\n" + error.InnerException.Message : string.Empty;

                MessageBox.Show(message,
                    Assembly.GetEntryAssembly().GetName().Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opening the per-user roaming and local configuration throws ConfigurationException when
        /// that file cannot be loaded. The exception's file name is used, or the inner
        /// ConfigurationErrorsException's file name when the outer one has none, and that file is
        /// deleted; the opened configuration itself is discarded.
        /// </summary>
        static void DeleteErrorConfig()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationException configEx)
            {
                string filepath = configEx.Filename;
                if (filepath == null
                   && configEx.InnerException != null
                   && configEx.InnerException is ConfigurationErrorsException)
                {
                    filepath = (configEx.InnerException as ConfigurationErrorsException).Filename;
                }

                // Skips deletion when no file name was found or the file no longer exists.
                if (!string.IsNullOrEmpty(filepath) && File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
        }
    }
}
