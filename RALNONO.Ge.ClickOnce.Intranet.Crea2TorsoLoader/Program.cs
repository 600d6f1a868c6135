/*
 * Lets one copy of the loader run at a time through a mutex named after this assembly; a second
 * copy shows an error and exits. The first copy runs Crea2TorsoLoader with the command-line
 * arguments, shows any exception that escapes in a message box, and writes a closing trace line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoLoader
{
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            using (Mutex mutex = new Mutex(false, Assembly.GetExecutingAssembly().GetName().Name))
            {
                // A zero timeout means this check never blocks: it returns false at once if
                // another copy already holds the mutex.
                if (!mutex.WaitOne(0, false))
                {
                    mutex.Close();
                    MessageBox.Show(string.Format(RALNONO.Ge.ClickOnce.Core.Properties.Resources.Program_cs_001, Path.GetFileName(Assembly.GetEntryAssembly().Location)),
                        Assembly.GetEntryAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    new Crea2TorsoLoader().Run(args);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), Assembly.GetEntryAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // This runs after success or failure, but not after the early return above, so
                    // only a copy that got the mutex writes this closing line.
                    Trace.WriteLine(string.Format(RALNONO.Ge.ClickOnce.Core.Properties.Resources.Program_cs_002, Assembly.GetEntryAssembly().GetName().Name));
                    Trace.Flush();
                }
            }
        }
    }
}
