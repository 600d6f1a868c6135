/*
 * Entry point that lets only one instance per assembly name run at a time. A second instance shows
 * an error and exits. The first runs the setup with visual styles on, sets exit code 0 on success
 * or 1 after showing any exception, and always writes and flushes a closing trace line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RALNONO.Ge.ClickOnce.Core.Properties;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoSetup
{
    internal class Program
    {
        #region Private Methods

        [STAThread]
        private static void Main()
        {
            using (Mutex mutex = new Mutex(false, Assembly.GetExecutingAssembly().GetName().Name))
            {
                // A zero timeout tests the named mutex without blocking, and returns false when
                // another process already owns it.
                if (!mutex.WaitOne(0, false))
                {
                    mutex.Close();
                    string alreadyRunningMessage = String.Format(Resources.Program_cs_001,
                                                                 Path.GetFileName(
                                                                     Assembly.GetEntryAssembly().Location));
                    MessageBox.Show(alreadyRunningMessage, Assembly.GetEntryAssembly().GetName().Name,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Reports exceptions that escape on other threads, which the try block below
                    // cannot catch; it only shows them and does not stop the process from ending.
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                    try
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        Crea2TorsoSetup setup = new Crea2TorsoSetup();
                        setup.Run();

                        Environment.ExitCode = 0;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), Assembly.GetEntryAssembly().GetName().Name, MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        // A nonzero exit code tells the launching process that setup failed.
                        Environment.ExitCode = 1;
                    }
                    finally
                    {
                        // Forces collection and waits for pending finalizers, so they run before
                        // the final trace line is written and flushed.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        Trace.WriteLine(String.Format(Resources.Program_cs_002,
                                                      Assembly.GetEntryAssembly().GetName().Name));
                        Trace.Flush();
                    }
                }
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Trace.WriteLine("CurrentDomain_UnhandledException");

            // ExceptionObject need not be an Exception, and in that case only the first trace line
            // is written.
            Exception exception = e.ExceptionObject as Exception;

            if (exception != null)
            {
                Trace.WriteLine(exception.ToString());

                string message = exception.Message;
                // Only the first inner exception is added, on its own line, so deeper causes
                // appear in the trace output but not in the message box.
                message += exception.InnerException != null ? "\n" + exception.InnerException.Message : String.Empty;

                MessageBox.Show(message, Assembly.GetEntryAssembly().GetName().Name, MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
