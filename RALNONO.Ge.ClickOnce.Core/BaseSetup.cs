/*
 * Runs a ClickOnce setup. Run turns on newer TLS versions, starts a file trace log, moves to the
 * executable's folder and installs a proxy wrapper whose saved credentials are protected per user.
 * It then gets a forwarder from the subclass and starts it. Once the system requirements pass, it
 * compares the uninstall registry entry with the manifests and installs through
 * ClickOnceInstaller. Patch subclasses either hand off to an installed server wizard or refuse on
 * a missing install or a major-version mismatch. Any escaping exception ends in an error dialog
 * that carries the ClickOnce and trace logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using RALNONO.Common.Net;
using RALNONO.Ge.ClickOnce.Interface;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;
using RALNONO.Ge.ClickOnce.Core.Properties;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// ClickOnce配置する際に使用する基本クラスのクラスです。
    /// </summary>
    public abstract class BaseSetup
    {
        #region メンバー変数
        /// <summary>
        /// The ClickOnce log path. Run deletes it before installing, and GetClickOnceLog reads it
        /// back into error reports, so the report only shows this run.
        /// </summary>
        private string clickOnceLogFilePath = string.Empty;
        /// <summary>
        /// The trace log path. Run recreates this file on each run, and GetTraceLog appends its
        /// text to both error dialogs.
        /// </summary>
        private string logFilePath = string.Empty;
        /// <summary>
        /// Temp file that holds the proxy credential settings. After a successful install,
        /// InstallAndStartup copies it into the application's data directory.
        /// </summary>
        private string proxySettingPath = string.Empty;
        /// <summary>
        /// Recipient of Run's error report. ShowStartupErrorDialog sends its report through the
        /// overload that takes no recipient.
        /// </summary>
        private const string mailTo = "setup-report@mail.example";
        /// <summary>
        /// File group name. It is passed to InstallApplication, and it is checked with
        /// IsFileGroupDownloaded to decide whether an install of the same version is still
        /// incomplete.
        /// </summary>
        private const string groupName = "MainGroup";
        /// <summary>
        /// Run assigns this before InstallAndStartup is called. InstallAndStartup attaches a
        /// downloader to it, and Run's cleanup reads that downloader's directory, so the three
        /// steps share this field.
        /// </summary>
        private IForwarder forwarder;
        /// <summary>
        /// Runs IphmInstallerDispose on the installer. Run's finally waits for it only when both
        /// this and the start time are set, which happens only if Start succeeded.
        /// </summary>
        private Thread iphmDisposeThread;
        /// <summary>
        /// Set just after the disposal thread starts. It is the reference point for the 60-second
        /// wait in Run.
        /// </summary>
        private DateTime? iphmDisposeThreadStart = null;
        /// <summary>
        /// Copied into ClickOnceInstaller.IsDownloadFileGroup when Run creates the installer. It
        /// defaults to true.
        /// </summary>
        private bool isDownloadFileGroup = true;
        #endregion
        #region　抽象プロパティ
        /// <summary>
        /// インストール対象のアプリケーションのダウンロードリンクを取得します。
        /// </summary>
        protected abstract string InstallUri { get; }
        /// <summary>
        /// インストール済みのアプリケーション名を取得します。
        /// </summary>
        protected abstract string DisplayName { get; }
        /// <summary>
        /// ファイルの格納先ディレクトリに使用するアプリケーション名を取得します。
        /// </summary>
        protected abstract string ApplicationName { get; }
        /// <summary>
        /// インストーラー実行時の表示対象のアプリケーション名を取得します。
        /// </summary>
        protected abstract string SetupName { get; }
        /// <summary>
        /// ダイアログで使用するアプリーケションのアイコンを取得します。
        /// </summary>
        protected abstract Icon Icon { get; }
        #endregion
        #region 抽象メソッド
        /// <summary>
        /// IForwarderオブジェクトを生成します。
        /// </summary>
        /// <param name="updateLocation">インストール対象のアプリケーションのダウンロードリンク</param>
        /// <returns>IForwarderクラスのオブジェクト</returns>
        protected abstract IForwarder CreateForwarder(Uri updateLocation);
        /// <summary>
        /// IDownLoaderオブジェクトを生成します。
        /// </summary>
        /// <param name="forwardUri"></param>
        /// <returns>IDownLoaderクラスのオブジェクト</returns>
        protected abstract IDownloader CreateDownLoader(Uri forwardUri);
        /// <summary>
        /// システム要件を満たすかどうかをチェックする
        /// </summary>
        /// <returns>システム要件を満たす場合True</returns>
        protected abstract bool CheckSystemRequirement();
        #endregion
        #region セッター
        /// <summary>
        /// フォルダIDに含まれるファイルをダウンロードするかどうかを設定します。
        /// 上級フォルダIDに含まれるファイルは無条件にダウンロードします。
        /// </summary>
        protected bool IsDownloadFileGroup
        {
            // Write-only. The value takes effect only if it is set before Run creates the
            // installer, because Run copies it at that point.
            set
            {
                this.isDownloadFileGroup = value;
            }
        }
        #endregion
        #region プロパティ

        /// <summary>
        /// アプリケーションのパッチを適用するかを取得します。
        /// クイックスとマニュアルは親アプリケーションのパッチ適用を期待するのでoverrideしてください。
        /// </summary>
        public virtual bool IsPatch
        {
            get
            {
                // The base returns false. The patch branches in Run (server wizard handoff,
                // refusing when nothing is installed, and the major-version check) only run in
                // subclasses that override this.
                return false;
            }
        }

        #endregion
        #region コンストラクタ

        /// <summary>
        /// 基本セットアップクラスの新しいインスタンスを初期化します。
        /// </summary>
        public BaseSetup()
        {
            //ClickOnceInstaller内のログファイル名の変更
            this.clickOnceLogFilePath = string.Format("{0}\\ClickOnce{1}SetupLog.txt", Path.GetTempPath(), this.ApplicationName);
            // These paths call the abstract ApplicationName from the base constructor. The
            // override therefore runs before the derived constructor body and must not depend on
            // fields that body sets.
            this.logFilePath = string.Format("{0}\\{1}SetupLog.txt", Path.GetTempPath(), this.ApplicationName);
            //プロキシ認証情報の出力ファイル
            this.proxySettingPath = string.Format("{0}\\proxyAuthenticateInfo.xml", Path.GetTempPath());
        }
        #endregion
        #region 基本メソッド
        /// <summary>
        /// セットアップ処理
        /// </summary>
        public void Run()
        {
            //TLS1.1とTLS1.2が有効でないなら追加
            try
            {
                // OR-ing adds TLS 1.1 and 1.2 while keeping whatever protocols are already
                // enabled. If the assignment fails, the failure is ignored and setup continues
                // with the existing protocols.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }

            //.NETのTraceログを作成
            FileStream fileStream = null;
            LogListener logListener = null;
            try
            {
                // FileMode.Create truncates any log left by an earlier run. If opening the file
                // fails, setup continues without a file log.
                fileStream = new FileStream(this.logFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                logListener = new LogListener(fileStream);
                Trace.AutoFlush = true;
                // Inserting at index 0 puts this listener ahead of the existing ones. AutoFlush
                // pushes each line to the file as it is written, so the error report includes the
                // latest entries.
                Trace.Listeners.Insert(0, logListener);
                Trace.WriteLine(DateTime.Now);
            }
            catch
            {
            }

            //カレントディレクトリを初回実行ファイルと同じフォルダに変更する
            string currentDirectory = string.Empty;
            try
            {
                // The old directory is saved so the outer finally can restore it. If this call
                // throws, currentDirectory stays empty, the restore later fails, and that failure
                // is only logged.
                currentDirectory = Directory.GetCurrentDirectory();
                // Switching to the executable's folder makes relative paths used during setup
                // resolve next to the setup program.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            // Any exception that escapes from here on ends in the error dialog. The finally always
            // restores the working directory.
            try
            {
                //サーバー起動だけのパッチ処理のインストールを行う。
                if (this.IsPatch)
                {
                    try
                    {
                        string exePath = null;
                        // If a patch subclass finds the server installed, it starts the wizard and
                        // returns before any proxy or forwarder is created. Exceptions are only
                        // logged, and setup then falls through to the normal install path.
                        if (this.CheckServerInstalled(out exePath))
                        {
                            this.StartServerWizard(exePath);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                }

                //認証情報を保持するProxy設定の基本設定
                var userNameSettings = new Dictionary<string, string>();
                // Wraps the system default proxy. The user-name dictionary starts empty.
                AuthenticatableWebProxy proxy = new AuthenticatableWebProxy(WebRequest.DefaultWebProxy, userNameSettings);
                NetworkCredentialSettings settings = new NetworkCredentialSettings();
                // Credentials entered for the proxy are persisted in the temp file.
                settings.FilePath = this.proxySettingPath;
                // Decryption uses per-user data protection with a fixed entropy string. On failure
                // it logs and returns an empty string, so unreadable saved credentials are treated
                // as empty instead of aborting setup.
                settings.Decrypt = (s) =>
                {
                    try
                    {
                        return RALNONO.Common.Cryptography.DataDecryptor.Decrypt(s, "<entropy>", System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                    return string.Empty;
                };
                // The same per-user protection and entropy as decryption. On failure the value
                // written is an empty string.
                settings.Encrypt = (s) =>
                {
                    try
                    {
                        return RALNONO.Common.Cryptography.DataEncryptor.Encrypt(s, "<entropy>", System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                    return string.Empty;
                };
                proxy.Settings = settings;
                // Replaces the process-wide default proxy, so every later WebRequest in this
                // process goes through the credential-keeping wrapper.
                WebRequest.DefaultWebProxy = new ClickOnceProxy(proxy);

                //アップデート情報のダウンロードリンク先へつなぐForwarderの生成
                forwarder = CreateForwarder(new Uri(InstallUri));
                if (forwarder == null)
                {
                    Trace.WriteLine(Resources.BaseSetup_cs_001);
                    MessageBox.Show(string.Format(Resources.BaseSetup_cs_002, Path.GetFileName(InstallUri)));
                    return;
                }
                //Forwarder先の認証情報の入力を事前に行う
                try
                {
                    // Called only for its side effect, and the result is discarded. The wrapped
                    // proxy may ask for credentials for the forward URL here. Cancelling raises
                    // CancelProxyAuthenticateException, which ends setup quietly before the
                    // forwarder is started.
                    WebRequest.DefaultWebProxy.IsBypassed(new Uri(forwarder.ForwardUrl));
                }
                catch (CancelProxyAuthenticateException)
                {
                    Trace.WriteLine(Resources.BaseSetup_cs_003);
                    return;
                }
                //Forwarder開始
                forwarder.Start();
                Trace.WriteLine(Resources.BaseSetup_cs_004);

                // システム要件チェック
                if (this.CheckSystemRequirement())
                {
                    // Reached only when the requirement check passes. When it fails, Run skips
                    // straight to stopping the forwarder, and this class shows no message.
                    try
                    {
                        //クリックワンスのログの場所のリセット
                        if (File.Exists(clickOnceLogFilePath))
                        {
                            // The old log is deleted so that GetClickOnceLog reports only this
                            // run.
                            File.Delete(clickOnceLogFilePath);
                        }
                        // Points ClickOnce logging at the temp file, recording error-level
                        // messages. The finally below clears it again.
                        Utilities.SetClickOnceLogFilePath(clickOnceLogFilePath, MessageType.Error);
                        Trace.WriteLine(Resources.BaseSetup_cs_005);
                        //ClickOnce用インストーラーの生成
                        ClickOnceInstaller installer = new ClickOnceInstaller(this.InstallUri);
                        // The flag is copied now, so setting IsDownloadFileGroup later has no
                        // effect on this run.
                        installer.IsDownloadFileGroup = this.isDownloadFileGroup;
                        try
                        {
                            //レジストリの情報をもとにインストール状況をチェックする
                            var installInfo = UninstallKey.FindByDisplayName(this.DisplayName);
                            // Null means no uninstall entry matches DisplayName exactly, so the
                            // application is treated as not installed.
                            if (installInfo == null)
                            {
                                //パッチを適用する場合インストール済み以外は適用しない
                                if (this.IsPatch)
                                {
                                    // A patch needs an existing install, so setup stops the
                                    // forwarder and returns. The finally below still saves the
                                    // location, deletes the temp folder and clears the log path.
                                    MessageBox.Show(string.Format(Resources.IsNotInstalledApplication, this.DisplayName), this.DisplayName);
                                    forwarder.Stop();
                                    return;
                                }

                                //アプリケーションがインストールされていない
                                //クリックワンスアプリのインストール確認
                                if (installer.GetManifests())
                                {
                                    // If GetManifests fails here, nothing is installed and no
                                    // message is shown.
                                    this.InstallAndStartup(this.DisplayName, InstallUri, installer);
                                }
                                //処理を終了
                            }
                            else
                            {
                                //プログラム対象のインストール情報(マニュイフェスト情報の取得)
                                if (installer.GetManifests())
                                {
                                    //既にインストールされている場合はバージョン情報を取得
                                    Version installedVersion = new Version(installInfo.DisplyVersion);

                                    //パッチを適用する場合はメジャーバージョンを比較
                                    if (this.IsPatch && installedVersion.Major != installer.Version.Major)
                                    {
                                        MessageBox.Show(
                                            string.Format(Resources.CanNotApplyPatch, installer.Version.Major, installer.Version.Minor, installedVersion.ToString()),
                                            this.DisplayName);
                                        forwarder.Stop();
                                        return;
                                    }

                                    //インストールされているアプリのバージョンと比較し、バージョンが高い場合に処理
                                    if (
                                        installedVersion < installer.Version ||
                                        (installedVersion == installer.Version && !installer.IsFileGroupDownloaded(BaseSetup.groupName)))
                                    {
                                        InstallAndStartup(this.DisplayName, this.InstallUri, installer);
                                    }
                                    else
                                    {
                                        //処理を終了
                                        MessageBox.Show(string.Format(Resources.Alert_NoNeedSetup, this.DisplayName));
                                    }
                                }
                            }

                            // installer was created with new, so this branch always runs. Disposal
                            // moves to a background thread, and the start time is recorded only
                            // after Start succeeds.
                            if (installer != null)
                            {
                                //IPHMのDispose延期化
                                this.iphmDisposeThread = new Thread(this.IphmInstallerDispose);
                                try
                                {
                                    this.iphmDisposeThread.Start(installer);
                                    this.iphmDisposeThreadStart = DateTime.Now;
                                }
                                catch { }
                            }
                        }
                        catch (Exception e)
                        {
                            // Passes the exception on to the handler below, which logs it and
                            // rethrows it to Run's error dialog after this finally runs.
                            throw e;
                        }
                        finally
                        {
                            //起動時情報の保存
                            if (forwarder != null && installer != null && !string.IsNullOrEmpty(installer.DataDirectory) && Directory.Exists(installer.DataDirectory))
                            {
                                Uri forwardUri = new Uri(forwarder.ForwardUrl);
                                string host = "localhost";
                                if (forwardUri.IsUnc || forwardUri.IsFile)
                                {
                                    try
                                    {
                                        System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                                        System.Configuration.KeyValueConfigurationElement element = config.AppSettings.Settings["host"];
                                        if (element != null && !string.IsNullOrEmpty(element.Value))
                                        {
                                            host = element.Value;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // Uri.Host carries no port or scheme, so only the machine name
                                    // is stored.
                                    host = forwardUri.Host;
                                }
                                LocationSetting setting = new LocationSetting() { Host = host };
                                string location = Path.Combine(installer.DataDirectory, "location.xml");
                                try
                                {
                                    // A failed save is ignored, and the install result stands.
                                    setting.Save(location);
                                    Trace.WriteLine(Resources.BaseSetup_cs_006);
                                }
                                catch
                                {
                                }
                            }

                            //テンポラリの削除
                            if (forwarder != null && forwarder.Downloader != null && Directory.Exists(forwarder.Downloader.DownloadDirectory))
                            {
                                try
                                {
                                    // Recursive delete of the folder the downloader filled. It
                                    // runs only if a downloader was attached in InstallAndStartup.
                                    Directory.Delete(forwarder.Downloader.DownloadDirectory, true);
                                    Trace.WriteLine(Resources.BaseSetup_cs_007);
                                }
                                catch { }
                            }

                            try
                            {
                                // Undoes SetClickOnceLogFilePath from earlier, even when the
                                // install failed.
                                Utilities.ClearClickOnceLogFilePath();
                            }
                            catch
                            {
                            }

                            //IPHMのDispose遅延化に対する処理
                            if (this.iphmDisposeThread != null && this.iphmDisposeThreadStart != null)
                            {
                                // Waits, pumping window messages, for at most 60 seconds after the
                                // thread started, checking once a second. For example, a disposal
                                // that takes 5 seconds ends the loop after about five or six
                                // passes.
                                while (this.iphmDisposeThread.IsAlive &&
                                    (DateTime.Now - ((DateTime)this.iphmDisposeThreadStart)).TotalSeconds < 60)
                                {
                                    Application.DoEvents();
                                    Thread.Sleep(1000);
                                }

                                try
                                {
                                    // If the thread is still alive after the 60-second limit, it
                                    // is aborted so setup can finish.
                                    if (this.iphmDisposeThread.IsAlive)
                                    {
                                        //こちらが制限したタイムアウトより長い時間Threadが稼働しているので強制的に終了させる
                                        this.iphmDisposeThread.Abort();
                                    }
                                    this.iphmDisposeThread = null;
                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine(e.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                        // Logged here and rethrown, so the outer handler shows the error dialog.
                        // The forwarder is not stopped on this path.
                        throw;
                    }
                }

                //Forwarder終了
                forwarder.Stop();
                Trace.WriteLine(Resources.BaseSetup_cs_008);

            }
            catch (Exception e)
            {
                // Trace.Close flushes and closes the trace listeners before the log files are read
                // into the report.
                Trace.Close();
                // The report layout is: time, blank line, exception text, blank line, then a
                // [ClickOnceLog] section and a [TraceLog] section, each only if its file exists.
                var message = new StringBuilder();
                message.AppendLine(DateTime.Now.ToString());
                message.AppendLine("");
                message.AppendLine(e.ToString());
                message.AppendLine("");
                this.GetClickOnceLog(message);
                this.GetTraceLog(message);
                //エラー(エラー終了ダイアログを表示する)
                using (InstallErrorDialog dialog = new InstallErrorDialog())
                {
                    dialog.ApplicationName = this.DisplayName;
                    dialog.Icon = this.Icon;
                    // No retry is offered. The report is mailed only if the user ticks the option
                    // in the dialog.
                    dialog.CanRetry = false;
                    dialog.Message = e.Message;
                    dialog.Detail = message.ToString();
                    dialog.ShowDialog();
                    if (dialog.SendMailReport)
                    {
                        Utilities.SendMail(mailTo, message);
                    }
                }
            }
            finally
            {
                try
                {
                    // Restores the directory saved at the start. If none was captured, the empty
                    // string makes this throw, and the failure is only logged.
                    Directory.SetCurrentDirectory(currentDirectory);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// インストールの確認後、アプリケーションをインストールして起動する
        /// </summary>
        private void InstallAndStartup(string applicationDisplayName, string applicationInstallUri, ClickOnceInstaller installer)
        {
            // If the user declines, nothing is downloaded or installed, and Run goes on to its
            // normal cleanup.
            if (!installer.ConfirmApplicationInstall())
            {
                return;
            }

            //ダウンロード処理
            var downloadDirectory = Path.Combine(Path.GetTempPath(), applicationDisplayName);

            //ダウンローダーの生成
            forwarder.Downloader = this.CreateDownLoader(new Uri(forwarder.ForwardUrl));
            using (var downloader = forwarder.Downloader)
            {
                if (forwarder.Downloader != null)
                {
                    forwarder.Downloader.DownloadDirectory = downloadDirectory;
                    //アプリケーションのダウンロードリンクかつダウンロード対象のファイル一覧の作成
                    var items = ManifestChecker.GetDownloadItems(new Uri(applicationInstallUri), installer.DeploymentManifest, installer.ApplicationManifest);
                    forwarder.Downloader.SetItems(items);
                    //ダウンロードの開始
                    forwarder.Downloader.Start();
                }

                //MainGroupと名付けしてManifestをインストールする。
                if (installer.InstallApplication(groupName))
                {
                    //プロキシ認証情報ファイルを一時ファイルからデータディレクトリへコピー
                    if (File.Exists(proxySettingPath))
                    {
                        // File.Copy does not overwrite. If the data directory already has this
                        // file, the copy throws, the error is ignored and the existing file is
                        // kept.
                        string fileName = string.Format("{0}\\proxyAuthenticateInfo.xml", installer.DataDirectory);
                        try
                        {
                            File.Copy(proxySettingPath, fileName);
                        }
                        catch { }
                    }
                    // Search order for the shortcut: the desktop directory, then the Desktop
                    // folder, then a new file in the data directory. Each step runs only if the
                    // previous one gave no existing file.
                    var shortcutName = applicationDisplayName + ".appref-ms";
                    var shortcutPath = string.Empty;
                    try
                    {
                        shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutName);
                    }
                    catch { }
                    if (string.IsNullOrEmpty(shortcutPath) || !File.Exists(shortcutPath))
                    {
                        try
                        {
                            shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), shortcutName);
                        }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(shortcutPath) || !File.Exists(shortcutPath))
                    {
                        try
                        {
                            // The fallback shortcut holds ShortcutAppId, written as little-endian
                            // UTF-16 with a byte order mark.
                            var filePath = Path.Combine(installer.DataDirectory, shortcutName);
                            var content = installer.ShortcutAppId;
                            using (var writer = new StreamWriter(filePath, false, new UnicodeEncoding(false, true)))
                            {
                                writer.Write(content);
                                writer.Flush();
                            }
                            shortcutPath = filePath;
                        }
                        catch { }
                    }
                    // With no usable shortcut, the application is opened by its install URI.
                    // Otherwise it is opened through the shortcut file.
                    if (string.IsNullOrEmpty(shortcutPath) || !File.Exists(shortcutPath))
                    {
                        // ショートカットが開けるかどうかはともかく、起動経由で起動することは正常な挙動なのでこの形で起動する
                        Dfshim.ShOpenVerbApplication(applicationInstallUri);
                    }
                    else
                    {
                        Dfshim.ShOpenVerbShortcut(shortcutPath);
                    }
                }
                try
                {
                    // The downloader is stopped whether or not the install succeeded. Errors are
                    // ignored, so disposal still follows.
                    if (forwarder.Downloader != null)
                    {
                        forwarder.Downloader.Stop();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// クリックワンスのログを取得する
        /// </summary>
        private void GetClickOnceLog(StringBuilder message)
        {
            // Nothing is added if the file is missing. A read failure after the header has been
            // appended leaves the header without content.
            if (File.Exists(clickOnceLogFilePath))
            {
                try
                {
                    message.AppendLine("[ClickOnceLog]");
                    message.AppendLine(File.ReadAllText(clickOnceLogFilePath));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// トレースログを取得する
        /// </summary>
        /// <param name="message"></param>
        private void GetTraceLog(StringBuilder message)
        {
            // Used by both Run's error report and ShowStartupErrorDialog. Read failures are
            // ignored, so the report is still produced.
            if (File.Exists(logFilePath))
            {
                try
                {
                    message.AppendLine("[TraceLog]");
                    message.AppendLine(File.ReadAllText(logFilePath));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// IPHMのDesposeを遅延化させるための呼び出しメソッド
        /// </summary>
        /// <param name="args"></param>
        private void IphmInstallerDispose(object args)
        {
            // Runs on the thread started in Run. The type check also rejects null, and exceptions
            // are logged so they do not escape the thread and end the process.
            if (args != null && args is ClickOnceInstaller)
            {
                var installer = args as ClickOnceInstaller;
                try
                {
                    installer.Dispose();
                    installer = null;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// アプリケーションのパッチを適用する場合はサーバーがインストールされているかチェックする
        /// </summary>
        /// <param name="exePath">サーバーパネル(wizard.exe)がインストールされているパスを返す</param>
        /// <returns>サーバーがインストールされていればTrue</returns>
        private bool CheckServerInstalled(out string exePath)
        {
            // exePath is always assigned, and it stays empty whenever the method returns false.
            exePath = string.Empty;
            try
            {
                using (var registry = Microsoft.Win32.Registry.LocalMachine)
                using (var key = registry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // Scans every uninstall subkey for an exact match on a fixed server display
                    // name. It returns the first match whose InstallLocation is non-empty and
                    // contains wizard.exe. Any registry error is logged and gives false.
                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(name))
                        {
                            string value = (subKey.GetValue("DisplayName") ?? string.Empty).ToString();
                            if (value == "Crea2Server")
                            {
                                string sValue = (subKey.GetValue("InstallLocation") ?? string.Empty).ToString();
                                if (sValue != string.Empty)
                                {
                                    string path = Path.Combine(sValue, "wizard.exe");
                                    if (File.Exists(path))
                                    {
                                        exePath = path;
                                        return true;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Crea²サーバーパネルを起動する
        /// </summary>
        /// <param name="exePath">Crea²サーバーパネルの起動パス</param>
        private void StartServerWizard(string exePath)
        {
            var starter = new ApplicationStarter(exePath);
            // The argument points the wizard at the HOME folder beside the setup program, quoted
            // so spaces survive. For example, C:\Setup gives /clickonce:"C:\Setup\HOME".
            var arguments = string.Format("/clickonce:\"{0}\"", Path.Combine(Application.StartupPath, "HOME"));
            // The executable name without its extension, "wizard", is passed along with the launch
            // request.
            var name = Path.GetFileNameWithoutExtension(exePath);
            if (starter.StartApplication("open", arguments, 0, name))
            {
                //成功した場合
                Trace.WriteLine(string.Format(Resources.BaseClient_cs_009, Application.ProductName));
            }
            else
            {
                //失敗した場合
                Trace.WriteLine(string.Format(Resources.BaseClient_cs_010, Application.ProductName));
                // On failure the starter's own error text is logged first, then CheckWizardError
                // looks for known causes.
                if (!string.IsNullOrEmpty(starter.ErrorLog))
                {
                    Trace.WriteLine(starter.ErrorLog);
                }
                string procMonitorError;
                bool hasError = this.CheckWizardError(out procMonitorError);
                // Both branches show the same dialog. The only difference is that the
                // unknown-cause text is appended when no known cause was found.
                if (hasError)
                {
                    //プロセスモニターのエラーがあれば、その情報を出力し、終了する。
                    this.ShowStartupErrorDialog(procMonitorError);

                    return;
                }
                else
                {
                    string error = procMonitorError + Environment.NewLine + Resources.UnknownStartupError;
                    this.ShowStartupErrorDialog(error);
                }
            }
        }

        /// <summary>
        /// 起動エラーのダイアログを表示する。
        /// </summary>
        /// <param name="message">message</param>
        private void ShowStartupErrorDialog(string message)
        {
            // OSバージョンの表示
            StringBuilder detail = new StringBuilder();
            // The details start with the OS description, followed by the trace log.
            this.GetOSVersionString(detail);

            // スタートアップトレースログ情報を取得し、レポートする
            this.GetTraceLog(detail);

            using (InstallErrorDialog dialog = new InstallErrorDialog())
            {
                dialog.Icon = this.Icon;
                // SetupName is used for both the caption and the application name, unlike Run's
                // dialog, which uses DisplayName.
                dialog.ApplicationName = this.SetupName;
                dialog.Text = this.SetupName;
                dialog.Message = message;
                dialog.Detail = detail.ToString();
                dialog.CanRetry = false;
                dialog.ShowDialog();
                if (dialog.SendMailReport)
                {
                    // Mailed only when the user opts in. The overload used takes no recipient.
                    Utilities.SendMail(detail);
                }
            }
        }

        /// <summary>
        /// OSバージョン文字列を取得する
        /// </summary>
        /// <param name="builder">OSのバージョン情報の出力先</param>
        private void GetOSVersionString(StringBuilder builder)
        {
            try
            {
                System.OperatingSystem os = Environment.OSVersion;
                builder.Append(os.ToString());

                bool has = false;
                // Extra OS details are added only for Windows NT with major version 5 and minor 1
                // or 2, or with major version 6 and any minor. For example, 6.1 qualifies, while
                // 5.0 and 10.0 get only the first line.
                if (os.Platform == PlatformID.Win32NT && os.Version.Major > 4)
                {
                    switch (Environment.OSVersion.Version.Major)
                    {
                        case 5:
                            if (os.Version.Minor == 1)
                            {
                                has = true;
                            }
                            else if (os.Version.Minor == 2)
                            {
                                has = true;
                            }
                            break;
                        case 6:
                            has = true;
                            break;
                    }
                }

                if (has)
                {
                    string oSName = string.Empty;
                    // The defaults remain if the lookups throw. With both failing, the line reads
                    // "(;-1)".
                    int servicePackVersion = -1;
                    try
                    {
                        oSName = Utilities.GetOperatingSystemName();
                        servicePackVersion = Utilities.GetServicePackVersion();
                    }
                    catch { }
                    builder.AppendLine();
                    builder.AppendLine("[OS Information]");
                    builder.Append(string.Concat("(", oSName, ";", servicePackVersion, ")"));

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// wizardの終了原因判別
        /// </summary>
        /// <param name="errorLog">エラー原因の出力</param>
        /// <returns>エラーあればTrue（プロセスモニター起動など）</returns>
        private bool CheckWizardError(out string errorLog)
        {
            bool result = false;
            // The log starts with the boot-failure message formatted with "wizard.exe", followed
            // by a line break.
            System.Text.StringBuilder builder = new StringBuilder(
                string.Format(Resources.BeginingError_BootFailed, "wizard.exe")
                );
            builder.AppendLine();
            // Checks only the text built so far, which is the formatted resource message.
            if (builder.ToString().Contains("TypeInitializationException"))
            {
                result = true;
                Trace.WriteLine(Resources.BaseClient_cs_012);
                // 64 when pointers are 8 bytes, otherwise 32. It is inserted into the
                // type-initialization message together with ApplicationName.
                int platformWidth = (IntPtr.Size == 8 ? 64 : 32);
                string message = string.Format(
                    Resources.Exception_TypeInitialization,
                    this.ApplicationName,
                    platformWidth
                    );
                builder.AppendLine(message);
            }
            try
            {
                // ノートン関係
                if (Utilities.ExistNorton())
                {
                    result = true;
                    Trace.WriteLine(Resources.BaseClient_cs_013);
                    builder.AppendLine(Resources.NortonInstalled);
                }
            }
            catch
            {
            }
            try
            {
                // ウィルスバスター関係
                if (Utilities.ExistVirsBuster())
                {
                    result = true;
                    Trace.WriteLine(Resources.BaseClient_cs_014);
                    builder.AppendLine(Resources.VirusBusterInstalled);
                }
            }
            catch
            {
            }
            try
            {
                // Avast関係
                if (Utilities.ExistAvastSoft())
                {
                    result = true;
                    Trace.WriteLine(Resources.BaseClient_cs_015);
                    builder.AppendLine(Resources.AvastInstalled);
                }
            }
            catch
            {
            }
            // Unlike the checks above, this one is not guarded. An exception here passes through
            // StartServerWizard to the patch handler in Run, which only logs it.
            if (Utilities.IsRunProcessMonitor())
            {
                //プロセスモニターの終了が失敗している
                result = true;
                Trace.WriteLine(Resources.BaseClient_cs_016);
                builder.AppendLine(Resources.QCamInstalled);
            }

            // errorLog is always filled, even when result is false, so the caller can put its text
            // before the unknown-cause message.
            errorLog = builder.ToString();
            return result;
        }
        #endregion
    }
}
