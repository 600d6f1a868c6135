/*
 * Applies a patch either to a server installation or to a client installation, with runs
 * serialized through a named mutex and a waiting form shown during the checks. When the server
 * setup wizard is found, several checks run first: that the wizard is not running, that the user
 * is an administrator, and that the version fits. The executable of the parent process is then
 * copied into a four-character subfolder of the wizard folder, older copies and stale ClickOnce
 * deployment folders are pruned, and the wizard is started elevated. Otherwise the first local
 * ClickOnce package found decides the product, and its version is compared with the installed
 * client and, in server mode, with the package served over HTTP. The setup config's host entry is
 * then rewritten and the product setup is run. WriteLog writes through a trace listener that
 * PrepareLog installs, and the two exception handlers log through it as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using RALNONO.Ge.Deployment.Patch.ClickOnce.Properties;
using Microsoft.Win32;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    /// <summary>
    /// Holds only static members: Main drives everything, the other private methods are helpers it
    /// calls, and the two exception handlers are registered by AttachUnhandledException.
    /// </summary>
    internal static class Program
    {
        #region Methods
        /// <summary>
        /// アプリケーションのメインエントリポイント．
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Both calls must come before the first window is created, which here is the waiting
            // form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without a Global\ prefix the mutex name is local to the session, so instances
            // started in the same session exclude each other.
            using (var appRunMonitor = new Mutex(false, "RALNONO.Ge.Deployment.Patch"))
            {
                // The mutex is requested without initial ownership, so WaitOne owns it once and a
                // second instance blocks here until the first one releases. Every exit path that
                // returns early keeps the mutex until the process ends and abandons it; the
                // waiting instance then owns it all the same.
                try
                {
                    appRunMonitor.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }

                // The form stays visible through every check and owns the message boxes so they
                // appear above it; it is closed before any setup process is started.
                using (var waitingForm = new WaitingForm())
                {
                    waitingForm.Show();
                    // Show alone does not paint the form; DoEvents pumps the pending messages so
                    // it appears before the blocking work that follows.
                    Application.DoEvents();

                    // Logging is set up before the handlers are attached, so exceptions that the
                    // handlers report reach the log file.
                    PrepareLog();
                    AttachUnhandledException();

                    string wizardFolder = string.Empty;
                    string exePath = string.Empty;

                    // A found wizard means this machine is a server; this branch ends in a return
                    // on every path, so the client steps further down run only when no wizard is
                    // found.
                    if (SearchWizardFolder(ref wizardFolder, ref exePath))
                    {
                        // Setup refuses to continue while the server wizard, or any Management
                        // process started from the wizard folder, is running. A process whose
                        // MainModule cannot be read, as an elevated one or one of another
                        // bitness, is taken as the running tool.
                        var processes = Process.GetProcessesByName("Wizard");
                        foreach (var process in processes)
                        {
                            string fileName;
                            try
                            {
                                fileName = process.MainModule.FileName;
                            }
                            catch (System.ComponentModel.Win32Exception)
                            {
                                fileName = exePath;
                            }
                            if (string.Compare(fileName, exePath, true) == 0)
                            {
                                string message = Resources.ServerSetupToolRunningError;
                                MessageBox.Show(waitingForm, message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }

                        processes = Process.GetProcessesByName("Management");
                        foreach (var process in processes)
                        {
                            string fileName;
                            try
                            {
                                fileName = process.MainModule.FileName;
                            }
                            catch (System.ComponentModel.Win32Exception)
                            {
                                fileName = exePath;
                            }
                            if (string.Compare(Path.GetDirectoryName(fileName), wizardFolder, true) == 0)
                            {
                                string message = Resources.ServerSetupToolRunningError;
                                MessageBox.Show(waitingForm, message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }

                        // The patch file is taken to be the executable of the process that started
                        // this one, looked up through WMI; it supplies the copy source, its file
                        // name and its version.
                        var mainModulePath = GetParentModulePath();
                        var applicationFile = Path.GetFileName(mainModulePath);

                        // IsInRole checks the token of the current process, so an unelevated run
                        // under an administrator account with UAC is refused here as well.
                        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            MessageBox.Show(waitingForm, Resources.NeedAdministrativeAccountToSetup, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        string applicationFolder = applicationFile.Substring(0, 4);
                        string serverApplicationFolder = Path.Combine(wizardFolder, applicationFolder);

                        string serverApplicationFile = Path.Combine(serverApplicationFolder, applicationFile);
                        if (File.Exists(serverApplicationFile))
                        {
                            MessageBox.Show(waitingForm, Resources.NewVersionAlreadyInstalled, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // An existing folder may hold earlier patches and is checked against them;
                        // a new folder skips every version check and the copy goes ahead.
                        if (Directory.Exists(serverApplicationFolder))
                        {
                            string[] arrayString = applicationFile.Split('_');
                            Version newVersion = new Version(arrayString[1]);
                            arrayString[1] = "*";
                            string filter = string.Join("_", arrayString);

                            string[] files = Directory.GetFiles(serverApplicationFolder, filter, SearchOption.TopDirectoryOnly);
                            Version maxVersion = new Version(0, 0, 0, 0);
                            string maxVersionFile = string.Empty;
                            List<string> patchFiles = new List<string>();

                            // Files whose version part does not parse are skipped silently and are
                            // never added to patchFiles, so they are never deleted.
                            foreach (string file in files)
                            {
                                try
                                {
                                    string fileName = Path.GetFileName(file);
                                    string[] splitedFileName = fileName.Split('_');
                                    Version version = new Version(splitedFileName[1]);

                                    patchFiles.Add(file);

                                    if (version >= newVersion)
                                    {
                                        MessageBox.Show(waitingForm, Resources.NewVersionAlreadyInstalled, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }

                                    if (maxVersion < version)
                                    {
                                        maxVersion = version;
                                        maxVersionFile = file;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            if (maxVersion.Major != newVersion.Major)
                            {
                                MessageBox.Show(waitingForm, string.Format(Resources.CanNotApplyPatch, newVersion.Major, newVersion.Minor, maxVersion), Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }

                            if (patchFiles.Count > 1)
                            {
                                patchFiles.Remove(maxVersionFile);

                                foreach (string patchFile in patchFiles)
                                {
                                    try
                                    {
                                        File.Delete(patchFile);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        else
                        {
                            Directory.CreateDirectory(serverApplicationFolder);
                        }

                        // The new file goes in only after all the checks above have passed.
                        File.Copy(mainModulePath, serverApplicationFile, true);

                        //クライアントアプリケーションの古いClickOnceインストーラの残骸を削除
                        try
                        {
                            // Each call prunes older deployment folders of one client product
                            // under the default web folder; any exception is ignored so that the
                            // wizard still starts.
                            ClearOldClickOnceInstallers("PM");
                            ClearOldClickOnceInstallers("MR");
                            ClearOldClickOnceInstallers("TS");
                        }
                        catch { }

                        // Releasing and then retaking the mutex with a zero timeout lets a waiting
                        // instance take over first. If one now owns the mutex, WaitOne(0) returns
                        // false and this instance exits without starting the wizard.
                        appRunMonitor.ReleaseMutex();
                        waitingForm.Close();

                        if (!appRunMonitor.WaitOne(0))
                        {
                            return;
                        }

                        // The RunAs verb asks for elevation and the wizard runs from its own
                        // folder; if Process.Start throws, for example when the elevation prompt
                        // is cancelled, the catch below logs the error and shows it.
                        var wizardStartInfo = new ProcessStartInfo
                        {
                            FileName = exePath,
                            Verb = "RunAs",
                            WorkingDirectory = wizardFolder,
                        };

                        try
                        {
                            using (var process = Process.Start(wizardStartInfo))
                            {
                                const string appDataFolder = @"C:\inetpub\Intranet\Backend\App_Data";
                                // Only when the web application's data folder exists does this
                                // process wait for the wizard to exit and then grant the account
                                // AppPoolUser full control of the folder, inherited by subfolders
                                // and files; otherwise it ends as soon as the wizard starts.
                                if (Directory.Exists(appDataFolder))
                                {
                                    process.WaitForExit();

                                    var directory = new DirectoryInfo(appDataFolder);
                                    var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                                    var propagation = PropagationFlags.None;
                                    var accessControl = directory.GetAccessControl(AccessControlSections.All);
                                    var rule = new FileSystemAccessRule("AppPoolUser", FileSystemRights.FullControl, inheritance, propagation,
                                        AccessControlType.Allow);

                                    // SetAccessRule replaces any allow rules the account already
                                    // holds on the folder instead of adding another; the change
                                    // takes effect only when SetAccessControl writes it back.
                                    accessControl.SetAccessRule(rule);
                                    directory.SetAccessControl(accessControl);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex.Message, ex);
                            // The waiting form is closed and disposed by now, so the box has no owner.
                            MessageBox.Show(ex.Message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        // The server branch ends here whether or not the wizard started; the
                        // enclosing using blocks then dispose the form and the mutex.
                        return;
                    }

                    // The client path releases the mutex right away, so another instance can start
                    // while this one is still checking or installing.
                    appRunMonitor.ReleaseMutex();

                    string applicationName = string.Empty;
                    string applicationPath = string.Empty;
                    string folder = string.Empty;
                    string clickOnceApplicationFile = string.Empty;
                    string executable = string.Empty;

                    // バージョン確認に使用するClickOnceパッケージを取得
                    string[] applications = new string[0];

                    // The package set depends on the OS bitness. The first of the three products
                    // whose package exists under Home\Application decides folder, clickOnceApplicationFile
                    // and executable.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        applications = new string[] { "PatternMagic II(x64).application", "MarkerMagic II(x64).application", "CREACOMPO II Torso(x64).application" };
                    }
                    else
                    {
                        applications = new string[] { "PatternMagic II.application", "MarkerMagic II.application", "CREACOMPO II Torso.application" };
                    }

                    string[] folders = { "PatternMagic2", "MarkerMagic2", "CREA2Torso" };
                    string[] setups = { "PatternMagicIISetup.exe", "MarkerMagicIISetup.exe", "CREACOMPOIITorsoSetup.exe" };
                    // The three arrays are parallel: index i pairs a product folder, its package
                    // file under Home\Application beside this executable, and the setup executable
                    // for that product.
                    string clickOnceApplicationFolder = Path.Combine(Application.StartupPath, "Home\\Application");
                    for (int index = 0; index < 3; index++)
                    {
                        folder = folders[index];
                        clickOnceApplicationFile = applications[index];
                        string path = Path.Combine(clickOnceApplicationFolder, folder, clickOnceApplicationFile);
                        if (File.Exists(path))
                        {
                            applicationPath = path;
                            applicationName = Path.GetFileNameWithoutExtension(path);
                            executable = setups[index];
                            break;
                        }
                    }

                    // applicationName stays empty only when none of the three packages exists.
                    if (applicationName == string.Empty)
                    {
                        MessageBox.Show(waitingForm, Resources.VersionInfoNotFound, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // The installed client is looked up by the package name without its extension,
                    // so a package named X(x64).application matches an entry displayed as X(x64);
                    // null means the client is not installed.
                    var uninstallKey = UninstallKey.FindByDisplayName(applicationName);
                    if (uninstallKey == null)
                    {
                        var message = string.Format(Resources.ApplicationNotInstalled, applicationName);
                        MessageBox.Show(waitingForm, message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    #region バージョン比較
                    // サーバーにインストールされているバージョン
                    var currentVersion = ClickOnceUtility.GetVersion(applicationPath);

                    // クライアントにインストールされているバージョン
                    Version clientVersion = null;
                    // A missing or unparsable DisplayVersion leaves clientVersion null, which the
                    // next check reports as missing version data, just like a null package
                    // version.
                    Version.TryParse(uninstallKey.DisplayVersion, out clientVersion);

                    if (currentVersion == null || clientVersion == null)
                    {
                        MessageBox.Show(waitingForm, Resources.VersionInfoNotFound, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // バージョン異なる
                    if (currentVersion.Major != clientVersion.Major)
                    {
                        MessageBox.Show(waitingForm, string.Format(Resources.CanNotApplyPatch, currentVersion.Major, currentVersion.Minor, clientVersion), Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // クライアントにインストールされているバージョンのほうが新しい
                    if (clientVersion > currentVersion)
                    {
                        MessageBox.Show(waitingForm, Resources.NewVersionAlreadyInstalled, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    #endregion

                    #region バージョン比較結果に応じた処理
                    // バージョン比較に問題が無いのでパッチを適用する……前にスタンドアロン／サーバー選択
                    var isStandAlone = false;
                    var serverName = string.Empty;
                    // Cancelling the dialog ends the program with nothing changed; only OK lets
                    // the mode and the server name through.
                    using (var chooseType = new ChooseTypeDialog())
                    {
                        if (chooseType.ShowDialog(waitingForm) != DialogResult.OK)
                        {
                            return;
                        }

                        isStandAlone = chooseType.IsStandAlone;
                        serverName = chooseType.ServerName;
                    }

                    // Standalone mode skips the server check and leaves the setup config
                    // untouched.
                    if (!isStandAlone)
                    {
                        // サーバーのバージョンが古いのは困る
                        Version serverVersion = null;

                        try
                        {
                            serverVersion = GetServerDeploymentVersion(serverName, folder, clickOnceApplicationFile);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex.Message, ex);

                            // ファイルダウンロード通信エラーだったら
                            string message = Resources.CanNotConnectServer + Environment.NewLine + Resources.NeedUpdateInstallerOnServer;
                            MessageBox.Show(waitingForm, message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        if (currentVersion > serverVersion)
                        {
                            string message = Resources.InstallerOnServerIsOlder + Environment.NewLine + Resources.NeedUpdateInstallerOnServer;
                            MessageBox.Show(waitingForm, message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // サーバーにインストールされているバージョンでパッチ適用
                        string configPath = Path.Combine(Application.StartupPath, executable + ".config");
                        var configXml = new XmlDocument();
                        // Clearing the resolver stops Load from fetching external resources such
                        // as DTDs referenced by the file.
                        configXml.XmlResolver = null;
                        configXml.Load(configPath);
                        // Only the first add element whose key is host gets the server name as its
                        // value, and the file is saved at once; with no such element the config
                        // file of the setup executable is left unchanged.
                        foreach (XmlElement node in configXml.SelectNodes(@"//configuration/appSettings/add"))
                        {
                            if (node.Attributes["key"].Value == "host")
                            {
                                node.Attributes["value"].Value = serverName;
                                configXml.Save(configPath);
                                break;
                            }
                        }
                    }

                    // The product setup is started from the program folder without elevation.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Application.StartupPath, executable),
                    };

                    // The waiting form is closed before setup runs, so the error dialog below is
                    // shown without an owner.
                    waitingForm.Close();

                    try
                    {
                        using (var process = Process.Start(startInfo))
                        {
                            // Main waits for setup to finish, so the program ends only after it; a
                            // start failure is logged and shown without an owner.
                            process.WaitForExit();
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog(ex.Message, ex);
                        MessageBox.Show(ex.Message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// ウィザードインストールファイルの格納場所と実行ファイルのパスを取得する。
        /// </summary>
        /// <param name="wizardFolder">ウィザードのインストール場所。</param>
        /// <param name="exePath">ウィザードの実行ファイルのパス。</param>
        /// <returns>ウィザードのインストールが見つかったらtrue、見つからなかったらfalse。</returns>
        private static bool SearchWizardFolder(ref string wizardFolder, ref string exePath)
        {
            // The default folder under Program Files wins whenever the wizard executable exists
            // there; for a 32-bit process on a 64-bit system this resolves to the x86 Program
            // Files folder.
            wizardFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Example Software, Inc\Crea2Server");
            exePath = Path.Combine(wizardFolder, "Wizard.exe");
            if (File.Exists(exePath))
            {
                return true;
            }

            // Both outputs are cleared first, so a failed registry search returns false with empty
            // strings.
            wizardFolder = string.Empty;
            exePath = string.Empty;

            try
            {
                // レジストリからウザードのインストール場所をサーチ。
                using (var key = Registry.LocalMachine)
                {
                    // Each uninstall entry is opened in turn. The first whose DisplayName matches
                    // the server product name case-insensitively, and whose InstallLocation names
                    // an existing folder, is taken; missing values read as empty.
                    using (var subKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (subKey != null)
                        {
                            var subKeyNames = subKey.GetSubKeyNames();

                            foreach (var subKeyName in subKeyNames)
                            {
                                using (var childKey = subKey.OpenSubKey(subKeyName))
                                {
                                    var displayName = childKey.GetValue("DisplayName", string.Empty) as string;
                                    if (string.Compare(displayName, "Crea2Server", true) == 0)
                                    {
                                        var installLocation = childKey.GetValue("InstallLocation", string.Empty) as string;
                                        if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
                                        {
                                            wizardFolder = installLocation;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry errors are logged with an empty message, and the checks below run with
                // whatever folder has been found so far.
                WriteLog(string.Empty, ex);
            }

            if (string.IsNullOrEmpty(wizardFolder) || !Directory.Exists(wizardFolder))
            {
                return false;
            }

            // A folder from the registry counts only if Wizard.exe is present in it.
            exePath = Path.Combine(wizardFolder, "Wizard.exe");
            if (File.Exists(exePath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 例外ハンドラを登録します。
        /// </summary>
        private static void AttachUnhandledException()
        {
            // ThreadException covers exceptions thrown while Windows Forms dispatches messages, as
            // during the modal dialogs; UnhandledException covers the rest, and the process still
            // ends after that handler returns.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += Application_UnhandledException;
        }

        /// <summary>
        /// ログ出力の準備を行います。
        /// </summary>
        private static void PrepareLog()
        {
            try
            {
                // Logs are kept in a logs folder beside the executable; a newly created folder
                // needs no pruning.
                var logFolder = Path.Combine(Application.StartupPath, "logs");

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }
                else
                {
                    // ログ数が上限を超えたら、古いものから削除
                    try
                    {
                        var logFiles = Directory.GetFiles(logFolder, "*.log", SearchOption.TopDirectoryOnly);
                        // Pruning starts only above 100 files. Names are timestamps, so sorting
                        // puts the oldest first; with 103 files the first 3 are deleted, leaving
                        // 100 before this run's file is added.
                        if (logFiles.Length > 100)
                        {
                            var logList = new List<string>();
                            logList.AddRange(logFiles);
                            logList.Sort();

                            for (int i = 0; i < logFiles.Length - 100; i++)
                            {
                                File.Delete(logList[i]);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // One file per run, named yyyyMMddHHmmss from the moment logging starts.
                var logFilePath = Path.Combine(logFolder, DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
                var textWriteTraceListener = new TextWriterTraceListener(logFilePath);
                Trace.AutoFlush = true;
                // The listener is inserted first, and AutoFlush makes each WriteLog line reach the
                // file at once, so entries survive a crash; any failure here leaves the program
                // running without a log file.
                Trace.Listeners.Insert(0, textWriteTraceListener);
            }
            catch
            {
            }
        }

        /// <summary>
        /// スレッドで発生した未処理の例外を処理します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The full exception text goes to the log, while the dialog shows only the label and
            // the exception message; the program keeps running after the dialog is closed.
            string message = "ThreadException";
            WriteLog(message, e.Exception);
            message += Environment.NewLine + e.Exception.Message;
            MessageBox.Show(message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// スレッド上で捕捉されなかった例外を処理します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string message = "UnhandledException";

            // ExceptionObject can be null or a non-Exception object; each case is logged in its
            // own form, and only a real Exception adds its message to the dialog.
            if (e.ExceptionObject == null)
            {
                WriteLog(message);
            }
            else
            {
                Exception exception = e.ExceptionObject as Exception;

                if (exception == null)
                {
                    WriteLog(message + Environment.NewLine + e.ExceptionObject.ToString());
                }
                else
                {
                    WriteLog(message, exception);
                    message += Environment.NewLine + exception.Message;
                }
            }

            MessageBox.Show(message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// トレースメッセージを記録し，必要であれば，例外の詳細をトレースメッセージに追記する。
        /// </summary>
        /// <param name="message">トレースメッセージ。</param>
        /// <param name="exception">例外。</param>
        public static void WriteLog(string message, Exception exception = null)
        {
            try
            {
                // Each entry is a blank line, a bracketed timestamp, the message and, when given,
                // the exception's ToString with its stack trace; logging errors are swallowed so
                // callers never fail because of the log.
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss]"));
                Trace.WriteLine(message);
                if (exception != null)
                {
                    Trace.WriteLine(exception.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// プロセスの親のモジュールパスを取得する
        /// </summary>
        /// <returns>モジュールパス。</returns>
        private static string GetParentModulePath()
        {
            var processId = GetParentProcessId();

            // Throws if the parent has exited or its main module cannot be read; Main does not
            // catch this, so it reaches the unhandled-exception handler.
            return Process.GetProcessById((int)processId).MainModule.FileName;
        }

        /// <summary>
        /// 親プロセスのプロセスIDを取得する。
        /// </summary>
        /// <returns>親プロセスID</returns>
        private static uint GetParentProcessId()
        {
            var processId = Process.GetCurrentProcess().Id;
            // Queries WMI for this process's own Win32_Process row; the id is an integer, so it
            // goes into the query without quoting.
            string q = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", processId);
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", q))
            using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    throw new ApplicationException("Couldn't Get ParrentProcessId.");
                }
                var managementBaseObject = enumerator.Current;

                // ParentProcessId is a uint32 WMI property that arrives boxed as uint, so it must
                // be unboxed to uint before the caller narrows it to int.
                return (uint)managementBaseObject["ParentProcessId"];
            }
        }

        /// <summary>
        /// クライアントアプリケーションのClickOnceインストーラの古いバージョンを検索して削除する
        /// </summary>
        /// <param name="targetApp">PM／MR／TS</param>
        /// <param name="applicationFolder">ClickOnce配布フォルダ。</param>
        /// <remarks>この機能は、サーバーセットアップツールが旧形式で（1.xx用に配置されたフォルダ名が6桁で配置されている）ファイルを削除しないので付けた機能。</remarks>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IO.File.Delete(System.String)")]
        private static void ClearOldClickOnceInstallers(string targetApp, string applicationFolder = @"C:\inetpub\Intranet\Home\Application")
        {
            // A missing folder and an unknown code both return quietly; codes are matched
            // case-insensitively through ToUpper.
            if (!Directory.Exists(applicationFolder))
            {
                return;
            }

            string searchPath = string.Empty;
            string[] applicationNames = null;

            switch (targetApp.ToUpper())
            {
                case "PM":
                    searchPath = Path.Combine(applicationFolder, "PatternMagic2");
                    applicationNames = new string[] { "PatternMagic II", "PatternMagic II(x64)" };
                    break;

                case "MR":
                    searchPath = Path.Combine(applicationFolder, "MarkerMagic2");
                    applicationNames = new string[] { "MarkerMagic II", "MarkerMagic II(x64)" };
                    break;

                case "TS":
                    searchPath = Path.Combine(applicationFolder, "CREA2Torso");
                    applicationNames = new string[] { "CREACOMPO II Torso", "CREACOMPO II Torso(x64)" };
                    break;

                default: // なにもしない
                    return;
            }

            if (!Directory.Exists(searchPath))
            {
                return;
            }

            foreach (string applicationName in applicationNames)
            {
                Version maxVersion = new Version(0, 0, 0, 0);
                string maxVersionFile = string.Empty;
                var targetFolders = new List<string>();

                // ClickOnceインストーラの検索・削除対象を収集
                string[] folders = Directory.GetDirectories(searchPath, applicationName + "_*", SearchOption.TopDirectoryOnly);
                foreach (string folder in folders)
                {
                    try
                    {
                        string folderName = Path.GetFileName(folder);
                        // フォルダ名からバージョン番号を推測
                        string parsedVersion = folderName.Substring(applicationName.Length + 1).Replace("_", ".");
                        Version version = new Version(parsedVersion);

                        targetFolders.Add(folder);
                        if (maxVersion < version)
                        {
                            maxVersion = version;
                            maxVersionFile = folder;
                        }
                    }
                    catch
                    {
                    }
                }

                if (targetFolders.Count > 1)
                {
                    // 一番新しいものは消さない
                    targetFolders.Remove(maxVersionFile);

                    // 古い残骸を削除
                    foreach (string folder in targetFolders)
                    {
                        try
                        {
                            Directory.Delete(folder, true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// サーバー上のClickOnceパッケージから現在のバージョンを取得します。
        /// </summary>
        /// <param name="serverName">サーバー名</param>
        /// <param name="clickOnceApplicationFolder">ClickOnceアプリケーションフォルダ。</param>
        /// <param name="clickOnceApplicationFile">ClickOnceアプリケーションファイル。</param>
        /// <returns>バージョン番号。</returns>
        private static Version GetServerDeploymentVersion(string serverName, string clickOnceApplicationFolder, string clickOnceApplicationFile)
        {
            var type = Uri.CheckHostName(serverName);
            switch (type)
            {
                case UriHostNameType.Unknown:
                    return new Version(0, 0, 0, 0);
                case UriHostNameType.Dns:
                    try
                    {
                        Dns.GetHostEntry(serverName);
                    }
                    catch
                    {
                        return new Version(0, 0, 0, 0);
                    }
                    break;
            }

            var remoteUri = new Uri("http://" + serverName + @"/Home/Application/" + clickOnceApplicationFolder + "/" + clickOnceApplicationFile);
            var webRequest = WebRequest.Create(remoteUri) as HttpWebRequest;
            using (var response = (HttpWebResponse)webRequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var clickOnceManifest = reader.ReadToEnd();
                // The whole response is read as UTF-8 text and handed to
                // ClickOnceUtility.GetVersionXml, whose result is returned as the server version.
                return ClickOnceUtility.GetVersionXml(clickOnceManifest);
            }
        }
        #endregion Methods
    }
}
