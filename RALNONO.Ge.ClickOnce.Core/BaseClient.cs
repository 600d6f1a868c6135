/*
 * Runs a network-deployed launcher that starts a separate loader executable and reports startup
 * failures. Run is the single entry point. It enables TLS, opens a per-run trace log file and
 * checks the deployment. If the main executable is already running, it forwards the activation
 * data over a named pipe and stops. Otherwise it may show a progress dialog on a second thread,
 * runs a one-time settings upgrade, and attaches extensions asynchronously. Then it starts the
 * loader and, on failure, shows an error dialog with OS details and the trace log.
 * checkDialogClose is the only link between the two threads, and logFilePath ties the log writer,
 * the log reader and log cleanup together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Deployment.Application;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RALNONO.Ge.ClickOnce.Interface;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// ClickOnce 어플리케이션 메인클래스
    /// </summary>
    public abstract class BaseClient
    {
        #region 변수 선언 -------------------------------------------
        /// <summary>
        /// Target written into the .url shortcut files during the one-time settings upgrade.
        /// </summary>
        private const string SUPPORT_URL2 = "http://support.example/support/index/";
        #endregion

        #region 추상 속성 선언 -------------------------------------------
        /// <summary>
        /// 메인 실행파일 이름.
        /// </summary>
        protected abstract string MainExeName { get; }

        /// <summary>
        /// 프로그램의 기본 아이콘.
        /// </summary>
        protected abstract Icon MainIcon { get; }

        /// <summary>
        /// 로더 실행 파일 이름.
        /// </summary>
        protected abstract string LoaderExeName { get; }

        #endregion

        #region 뷰어 하위 클래스 구현 속성 선언 -------------------------------------------

        /// <summary>
        /// 명명된 파이프 이름을 반환.
        /// </summary>
        protected abstract string ArgumentPipeName { get; }
        #endregion

        #region 뷰어 하위 클래스 구현 추상 메서드 선언 -------------------------------------------
        /// <summary>
        /// 클라이언트 시스템 요구 사항을 확인합니다.
        /// </summary>
        protected abstract bool CheckSystemRequirement();
        /// <summary>
        /// 재첨부 가능한 확장자
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="url"></param>
        protected abstract void AttachExtention(string appId, string url);
        #endregion

        #region 클래스 멤버 변수 선언 -------------------------------------------

        /// <summary>
        /// Polled every 100 ms by the dialog thread, which exits its loop once the flag is true.
        /// Set by ShowStartupErrorDialog and by Run's finally block.
        /// </summary>
        private bool checkDialogClose = false;

        /// <summary>
        /// Full path of this run's log file: the entry executable's name without extension, a
        /// 14-digit yyyyMMddHHmmss stamp, and ".log", placed in the per-user local application data
        /// folder.
        /// </summary>
        private string logFilePath = string.Empty;

        #endregion

        #region 공개 속성 선언 -------------------------------------------

        private string appName = string.Empty;

        private string clientExeName = string.Empty;

        #endregion

        #region 어플리케이션 명령 함수 선언 -------------------------------------------


        /// <summary>
        /// BaseClient 생성자
        /// </summary>
        public BaseClient()
        {
            //==============================================================
            this.appName = ApplicationProperties.Current.ApplicationName;
            //==============================================================
            this.clientExeName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // The 14-digit stamp is the same length as the run of ? wildcards that DeleteOldLog
            // searches for, so cleanup finds these files.
            this.logFilePath = Application.LocalUserAppDataPath + "\\" + Path.GetFileNameWithoutExtension(clientExeName) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            //==============================================================
        }


        public void Run()
        {
            //==============================================================
            // Initialize Tls version
            try
            {
                // The OR adds TLS 1.1 and 1.2 while keeping whatever protocols are already
                // enabled. Any exception is swallowed, so startup continues with the existing
                // setting.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
            }
            //==============================================================
            Thread checkDialogThread = new Thread(ShowStartupCheckDialog);
            // The thread is created here but started only when the MainGroup files are already
            // downloaded. The finally block handles both cases.
            checkDialogThread.Priority = ThreadPriority.Highest;

            try
            {
                //==============================================================
                try
                {
                    // A failure to open the log file is ignored. Tracing still works, but
                    // GetTraceLog then finds no file to read.
                    StartLogListening();
                }
                catch
                {
                }
                //==============================================================
                Trace.WriteLine(string.Format(Properties.Resources.BaseClient_cs_002, Path.GetFileNameWithoutExtension(this.clientExeName)));
                //==============================================================
                ApplicationDeployment ad = null;
                // The || short-circuits, so CurrentDeployment is read only for a network-deployed
                // application; reading it otherwise throws.
                if (!System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed ||
                    (ad = ApplicationDeployment.CurrentDeployment) == null)
                {
                    Trace.WriteLine(Properties.Resources.BaseClient_cs_003);
                    MessageBox.Show(Properties.Resources.BaseClient_cs_004, this.clientExeName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // This return, like the later ones, still passes through the finally block,
                    // which closes the check dialog.
                    return;
                }
                //==============================================================
                try
                {
                    // Check already running main executable process. 
                    if (this.IsApplicationRunning())
                    {
                        Trace.WriteLine(string.Format(Properties.Resources.BaseClient_cs_005, this.MainExeName));

                        string parameter = string.Empty;
                        // Starts from an empty string, so the result stays empty when there is no
                        // activation data to forward.
                        parameter = this.CreateArguments(parameter);

                        // With nothing to forward, the user is only warned. Otherwise the data
                        // goes to the running instance. In both cases this launcher stops without
                        // starting the loader.
                        if (string.IsNullOrEmpty(parameter))
                        {
                            MessageBox.Show(string.Format(Properties.Resources.AlreadyRunMainExe, this.MainExeName), Assembly.GetEntryAssembly().GetName().Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            this.SendArguments(parameter);
                        }

                        Trace.WriteLine(Properties.Resources.BaseClient_cs_006);

                        return;
                    }
                }
                catch (Exception e)
                {
                    // A failed process check, or a pipe that cannot connect within its timeout, is
                    // only logged. Startup then continues and launches the loader anyway.
                    Trace.WriteLine(e.ToString());
                }
                //==============================================================
                if (ad.IsFileGroupDownloaded("MainGroup"))
                {
                    // 다운로드 상태를 확인하는 창을 표시 합니다. 
                    // The flag is cleared before the thread starts, so a close set early by this
                    // thread is not undone by the dialog thread.
                    this.checkDialogClose = false;
                    checkDialogThread.Start();
                }
                //==============================================================
                // 시스템 요구 사항 확인
                if (!this.CheckSystemRequirement())
                {
                    // No dialog is shown here. Any message about unmet requirements is left to the
                    // subclass's CheckSystemRequirement.
                    return;
                }
                //==============================================================
                try
                {
                    // Runs while SettingsUpgraded is false and sets it at the end. The shortcut
                    // decision is made from the pre-upgrade UrlLinkCreated value, before Upgrade
                    // copies the previous version's settings in.
                    if (!Properties.Settings.Default.SettingsUpgraded)
                    {
                        //==============================================================
                        // 바로가기 아이콘(인터넷 링크) 생성.
                        //=================================================
                        bool internetLinkCreated = false;
                        //=================================================
                        // 인터넷 링크 생성.
                        if (!Properties.Settings.Default.UrlLinkCreated)
                        {
                            try
                            {
                                // Exceptions are ignored here, and the flag stays false when
                                // this call throws.
                                CreateInternetShortcut(SUPPORT_URL2, Properties.Resources.SUPPORT_URL_FILENAME2);

                                internetLinkCreated = true;
                            }
                            catch
                            {
                            }
                        }
                        else
                            internetLinkCreated = true;
                        //=================================================
                        Properties.Settings.Default.Upgrade();

                        // 설정이 업그레이드 되면 rebooted 값을 초기화 한다.
                        if (Properties.Settings.Default.Rebooted)
                        {
                            // Rebooted is cleared after Upgrade, so a value copied from the
                            // previous version does not carry over.
                            Properties.Settings.Default.Rebooted = false;
                        }
                        //==============================================================
                        // Extention의 Attach의 설치가 필요 하다는 설정
                        Properties.Settings.Default.ExtentionAttached = false;
                        //==============================================================
                        Properties.Settings.Default.SettingsUpgraded = true;
                        // These assignments come after Upgrade, so the values computed in this run
                        // override the ones copied by Upgrade.
                        Properties.Settings.Default.UrlLinkCreated = internetLinkCreated;
                        Properties.Settings.Default.Save();

                        Trace.WriteLine(Properties.Resources.BaseClient_cs_007);
                    }
                    //==============================================================
                    // 확장자 재첨부
                    if (!Properties.Settings.Default.ExtentionAttached)
                    {
                        // Runs on a thread-pool thread, alongside the loader launch.
                        // ExtentionAttached is saved as true only when AttachExtention returns
                        // normally, so a failure leaves it false and the attach is tried again on
                        // the next run.
                        Action attachAction = () =>
                            {
                                string appId = ApplicationProperties.Current.ApplicationFullName;

                                string url = ApplicationProperties.Current.Url;

                                try
                                {
                                    this.AttachExtention(appId, url);

                                    Trace.WriteLine(Properties.Resources.BaseClient_cs_008);

                                    Properties.Settings.Default.ExtentionAttached = true;
                                    Properties.Settings.Default.Save();
                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine(e.ToString());
                                }
                            };

                        // Started without a callback, and EndInvoke is never called. Exceptions
                        // are handled inside the lambda instead.
                        attachAction.BeginInvoke(null, null);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }

                //==============================================================
                // 실행함.
                try
                {
                    // Example: a single file activation of C:\a.txt gives "C:\a.txt"
                    // /id:"<identity>". With no activation data the string starts with a space
                    // before /id.
                    string arguments = this.CreateLoaderArguments();

                    // The loader must sit in the launcher's own application folder (the ClickOnce host makes it the domain's base).
                    string processPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.LoaderExeName);

                    // processPath is the loader inside the application folder, and it is the
                    // process that StartApplication starts.
                    ApplicationStarter starter = new ApplicationStarter(processPath);

                    string mainWindowTitle = Path.GetFileNameWithoutExtension(this.MainExeName);

                    //==============================================================
                    if (starter.StartApplication("open", arguments, 0, mainWindowTitle))
                    {
                        Trace.WriteLine(string.Format(Properties.Resources.BaseClient_cs_009, this.LoaderExeName));
                    }
                    else
                    {
                        //==============================================================
                        Trace.WriteLine(string.Format(Properties.Resources.BaseClient_cs_010, this.LoaderExeName));
                        // The starter's own error text goes into the trace, so it appears in the
                        // dialog's trace-log section.
                        if (!string.IsNullOrEmpty(starter.ErrorLog))
                        {
                            Trace.WriteLine(starter.ErrorLog);
                        }
                        //
                        // 실행 실패
                        //

                        //==============================================================
                        // 로그 확인 및 출력
                        string errorLog = null;
                        // The result is true when a known cause was found. Either way the dialog
                        // is shown; for an unknown cause the generic startup-error text is
                        // appended.
                        bool load = this.CheckLoaderError(out errorLog);

                        if (load)
                        {
                            this.ShowStartupErrorDialog(errorLog);
                        }
                        else
                        {
                            errorLog = errorLog + Environment.NewLine + Properties.Resources.UnknownStartupError;

                            this.ShowStartupErrorDialog(errorLog);
                        }
                        //==============================================================
                        //==============================================================
                    }
                }
                catch (Exception e)
                {
                    // Shows the full exception text and returns, which skips old-log cleanup.
                    this.ShowStartupErrorDialog(e.ToString());
                    return;
                }
                //==============================================================
                // 옛날 로그 삭제
                try
                {
                    // Cleanup runs only after a launch attempt that threw no exception, whether or
                    // not the loader started.
                    DeleteOldLog();
                }
                catch
                {
                }
                Trace.WriteLine(Properties.Resources.BaseClient_cs_011);
            }
            finally
            {
                // Skips this if ShowStartupErrorDialog already set the flag. Otherwise it sets the
                // flag and waits up to 2 s for the dialog thread. Join throws on a thread that was
                // never started, and the empty catch covers that case.
                if (!this.checkDialogClose)
                {
                    this.checkDialogClose = true;
                    try
                    {
                        checkDialogThread.Join(2000);
                    }
                    catch
                    {
                    }
                }
            }
        }


        #endregion

        #region Trace 함수 선언 -------------------------------------------
        /// <summary>
        /// FileMode.Create truncates any file with the same name, and FileShare.Read lets others
        /// read it while it is open. The listener is inserted at index 0 and AutoFlush is turned
        /// on, so each trace line reaches the file before GetTraceLog reads it.
        /// </summary>
        private void StartLogListening()
        {
            if (!string.IsNullOrEmpty(logFilePath))
            {
                FileStream fs = new FileStream(logFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                LogListener listener = new LogListener(fs);
                Trace.AutoFlush = true;
                Trace.Listeners.Insert(0, listener);
            }
        }

        /// <summary>
        /// Keeps at most the 10 newest logs and removes any log created more than 7 days ago. Files
        /// are sorted newest first by creation time. With 12 recent files, indices 10 and 11 are
        /// deleted. A 9-day-old file is deleted at any index. Each failed delete is skipped.
        /// </summary>
        private void DeleteOldLog()
        {
            //load log files older than 7 days.
            DateTime olderThan = DateTime.Now.AddDays(-7);

            //log file format string:"<exe name>YYYYMMDDhhmmss.log"       
            DirectoryInfo di = new DirectoryInfo(Application.LocalUserAppDataPath);

            // Only the top level of the folder is searched. The prefix is the entry executable's
            // name, as used in the constructor.
            FileInfo[] logFileInfoArray = di.GetFiles(Path.GetFileNameWithoutExtension(this.clientExeName) + "??????????????.log", SearchOption.TopDirectoryOnly);

            if (logFileInfoArray != null && logFileInfoArray.Length > 0)
            {
                //sort desc.
                List<FileInfo> fileList = new List<FileInfo>(logFileInfoArray);
                fileList.Sort(delegate(FileInfo p1, FileInfo p2) { return p2.CreationTime.CompareTo(p1.CreationTime); });

                for (int i = 0; i < fileList.Count; i++)
                {
                    //1 delete logfiles more than 10files.
                    //2 logfiles older than 7days.                                         
                    if (i >= 10 || fileList[i].CreationTime < olderThan)
                    {
                        if (File.Exists(fileList[i].FullName))
                        {
                            try
                            {
                                File.Delete(fileList[i].FullName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region 어플리케이션 Sub-함수 선언 -------------------------------------------
        /// <summary>
        /// [Trace Log]를 포함한 시스템 로그 정보를 보여주는 시스템 오류 다이얼로그를 보여줍니다.
        /// </summary>
        /// <param name="message"> 에러 메세지 </param>
        private void ShowStartupErrorDialog(string message)
        {
            // Set first, so the check dialog thread leaves its loop and closes before the modal
            // error dialog appears.
            this.checkDialogClose = true;

            StringBuilder dialogMessage = new StringBuilder();

            this.GetOSVersionString(dialogMessage);

            // The OS details come before the trace log in the detail text.
            this.GetTraceLog(dialogMessage);

            using (InstallErrorDialog dialog = new InstallErrorDialog())
            {
                dialog.Icon = this.MainIcon;
                dialog.ApplicationName = this.appName;
                dialog.Text = this.clientExeName;
                dialog.Message = message;
                dialog.Detail = dialogMessage.ToString();
                dialog.CanRetry = false;

                dialog.ShowDialog();

                // The report sends the detail text (OS details and trace log), not the message
                // shown at the top of the dialog.
                if (dialog.SendMailReport)
                {
                    Utilities.SendMail(dialogMessage);
                }
            }
        }

        /// <summary>
        /// 메인 실행 프로세스가 실행중인지 확인.
        /// </summary>        
        private bool IsApplicationRunning()
        {
            //==============================================================
            string procName = Path.GetFileNameWithoutExtension(this.MainExeName);
            //==============================================================
            var ps = Process.GetProcessesByName(procName);

            // True when any process on the local machine has the main executable's name without
            // extension, whoever started it.
            return ps != null && ps.Length > 0;
            //==============================================================
        }

        /// <summary>
        /// 명명된 파이프를 이용하여 실행중인 프로세스에 파라미터 값 보내기
        /// </summary>
        /// <param name="arguments"> 실행 파라미터</param>        
        private void SendArguments(string arguments)
        {
            //==============================================================
            if (arguments != string.Empty)
            {
                //==============================================================
                using (NamedPipeClientStream clientStream = new NamedPipeClientStream(this.ArgumentPipeName))
                {
                    // Waits up to 5 s for the server end on the local machine. A timeout throws,
                    // and Run's catch logs it.
                    clientStream.Connect(5 * 1000);

                    using (StreamWriter sw = new StreamWriter(clientStream))
                    {
                        // Disposing the writer flushes it and closes the pipe stream, which ends
                        // the data the receiving process reads.
                        sw.Write(arguments);
                    }
                }
                //==============================================================
            }
            //==============================================================
        }

        /// <summary>
        /// 입력 문자열과 어플리케이션 기본 실행 문자열로 아규멘트 생성.
        /// </summary>
        /// <param name="defaultArgs"> 입력 문자열 </param>
        /// <returns> 실행 문자열을 반환 </returns>
        private string CreateArguments(string defaultArgs)
        {
            // Each non-empty activation item is appended as " \"...\"", and the final Trim removes
            // the leading space.
            string args = defaultArgs;
            //==============================================================
            string[] activationData = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData;
            //==============================================================
            if (activationData != null)
            {
                //==============================================================
                string tempUriString;
                //==============================================================
                foreach (string item in activationData)
                {
                    tempUriString = item.Trim();
                    if (!string.IsNullOrEmpty(tempUriString))
                    {
                        //==============================================================
                        try
                        {
                            // A string that is not an absolute URI throws here and falls through
                            // to the general quoting below.
                            Uri uri = new Uri(tempUriString);

                            if (uri.IsFile && !string.IsNullOrEmpty(uri.LocalPath))
                            {
                                args += " \"" + uri.LocalPath + "\"";
                                continue;
                            }

                        }
                        catch
                        {
                        }

                        // Embedded quotes are doubled. For example, the item ab"c is appended as
                        // "ab""c".
                        args += " \"" + (tempUriString.Replace("\"", "\"\"")) + "\"";
                        //==============================================================
                    }
                }
                //==============================================================
                args = args.Trim();
                //==============================================================
            }
            //==============================================================
            return args;
        }

        /// <summary>
        /// 로더 파일의 아규멘트 생성.
        /// </summary>
        /// <returns> 로더 파일 실행 문자열을 반환 </returns>
        private string CreateLoaderArguments()
        {
            // Starts from the same activation-derived arguments that would otherwise go to a
            // running instance.
            string args = this.CreateArguments(string.Empty);

            // Clicked한 링크 정보.
            string urlFullTypeName = AppDomain.CurrentDomain.ActivationContext.Identity.FullName;

            // 로더 실행파일(Launcher) 실행 옵션 : [/id]
            args += " /id:\"" + urlFullTypeName + "\"";

            return args;
        }

        /// <summary>
        /// 실행 시 발생된 에러가 토레이스되었을 경우, 에러 사유 분석.
        /// </summary>
        /// <returns>
        /// 에러 메시지 출력 여부
        /// </returns>
        private bool CheckLoaderError(out string errorLog)
        {
            // Becomes true when any probe below finds a known cause. errorLog always holds at
            // least the boot-failure heading.
            bool check = false;
            //==============================================================
            StringBuilder builder = new StringBuilder(string.Format(Properties.Resources.BeginingError_BootFailed, this.LoaderExeName));
            builder.AppendLine();
            // The search covers only the builder's current text, which at this point is the
            // formatted resource heading.
            if (builder.ToString().Contains("TypeInitializationException"))
            {
                check = true;
                Trace.WriteLine(Properties.Resources.BaseClient_cs_012);
                // A pointer size of 8 bytes means a 64-bit process, and anything else is reported
                // as 32.
                int platform = (IntPtr.Size == 8) ? 64 : 32;
                string message = string.Format(Properties.Resources.Exception_TypeInitialization, this.appName, platform);
                builder.AppendLine(message);
            }
            //==============================================================
            // 노턴인 경우
            try
            {
                // Each security-software probe has its own try, so a failing probe neither stops
                // the others nor clears an earlier match.
                if (Utilities.ExistNorton())
                {
                    check = true;
                    Trace.WriteLine(Properties.Resources.BaseClient_cs_013);
                    builder.AppendLine(Properties.Resources.NortonInstalled);
                }
            }
            catch
            {
            }
            //==============================================================
            // 바이러스 버스터인 경우
            try
            {
                if (Utilities.ExistVirsBuster())
                {
                    check = true;
                    Trace.WriteLine(Properties.Resources.BaseClient_cs_014);
                    builder.AppendLine(Properties.Resources.VirusBusterInstalled);
                }
            }
            catch
            {
            }
            //==============================================================
            // AVAST인 경우
            try
            {
                if (Utilities.ExistAvastSoft())
                {
                    check = true;
                    Trace.WriteLine(Properties.Resources.BaseClient_cs_015);
                    builder.AppendLine(Properties.Resources.AvastInstalled);
                }
            }
            catch
            {
            }
            //==============================================================
            // ProcessMonitor인 경우
            if (Utilities.IsRunProcessMonitor())
            {
                check = true;
                Trace.WriteLine(Properties.Resources.BaseClient_cs_016);
                builder.AppendLine(Properties.Resources.QCamInstalled);
            }
            //==============================================================
            errorLog = builder.ToString();
            //==============================================================
            return check;
            //==============================================================
        }

        /// <summary>
        /// 재시작
        /// </summary>
        private void Reboot()
        {
            try
            {
                // Rebooted is saved before the exit call. A save failure is ignored, so the
                // restart request still goes ahead.
                Properties.Settings.Default.Rebooted = true;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }

            int rebootOptions = 2;

            ShutdownLib.DoExitWindows(rebootOptions);
        }

        /// <summary>
        /// Gets OS version information.
        /// </summary>
        private void GetOSVersionString(StringBuilder builder)
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;
                builder.Append(os.ToString());

                bool needMoreInfo = false;

                // Extra details are gathered only on NT-family systems for major version 5 with
                // minor 1 or 2, or major version 6. Other versions get just the OSVersion string.
                if (os.Platform == PlatformID.Win32NT && os.Version.Major > 4)
                {
                    switch (Environment.OSVersion.Version.Major)
                    {
                        case 5:
                            if (os.Version.Minor == 1 || os.Version.Minor == 2)
                                needMoreInfo = true;
                            break;
                        case 6:
                            needMoreInfo = true;
                            break;
                    }
                }

                if (needMoreInfo)
                {
                    string os_name = string.Empty;
                    // -1 remains in the output when the service-pack lookup throws, and the name
                    // then remains empty.
                    int sp_version = -1;

                    try
                    {
                        os_name = Utilities.GetOperatingSystemName();
                        sp_version = Utilities.GetServicePackVersion();
                    }
                    catch
                    {
                    }

                    builder.AppendLine();
                    builder.AppendLine("[OS Information]");
                    builder.Append("(" + os_name + ";" + sp_version + ")");
                }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// 시스템 로그를 표시
        /// </summary>
        private void GetTraceLog(StringBuilder builder)
        {
            builder.AppendLine();
            builder.AppendLine("[Trace Log]");

            // Closing the trace listeners releases the log file, so it can be opened below with
            // FileShare.None. Trace lines written after this point are not in the text read here.
            Trace.Close();

            if (File.Exists(this.logFilePath))
            {
                try
                {
                    using (FileStream fileStream = new FileStream(this.logFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        using (StreamReader streamReader = new StreamReader(fileStream))
                        {
                            builder.AppendLine();
                            builder.AppendLine(streamReader.ReadToEnd());
                        }
                    }
                }
                catch
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// 어플리케이션 파일 다운로드 상태를 확인하는 창을 표시 합니다.
        /// </summary>
        /// <remarks>
        /// 반드시 백그라운드 스레드에서 처리.
        /// </remarks>
        private void ShowStartupCheckDialog()
        {
            // The dialog is created on this thread, which has no message loop of its own. The loop
            // below pumps messages with DoEvents every 100 ms until checkDialogClose is set, and
            // the using then disposes the dialog.
            using (ClickOnceInstallDialog checkDialog = new ClickOnceInstallDialog())
            {
                checkDialog.StartPosition = FormStartPosition.WindowsDefaultLocation;
                checkDialog.ShowInTaskbar = true;
                checkDialog.CanCancel = false;

                checkDialog.Show();

                while (true)
                {
                    if (this.checkDialogClose)
                    {
                        break;
                    }

                    Application.DoEvents();

                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 지정한 파일(.url)명으로 ICON(인터넷 링크)을 생성한다.
        /// </summary>
        private void CreateInternetShortcut(string url, string fileName)
        {
            try
            {
                // INI-style .url text holding the target under both [Default] BASEURL and
                // [InternetShortcut] URL, plus an icon file and index.
                string urlFileContents = "[Default]" + System.Environment.NewLine
                                + string.Format("BASEURL={0}", url) + System.Environment.NewLine
                                + "[InternetShortcut]" + System.Environment.NewLine
                                + string.Format("URL={0}", url)
                                + System.Environment.NewLine
                                + System.Environment.NewLine + "IconFile=C:\\Windows\\system32\\SHELL32.dll"
                                + System.Environment.NewLine + "IconIndex=23" + System.Environment.NewLine;

                // UTF-16 little-endian with a byte-order mark.
                UnicodeEncoding encoding = new UnicodeEncoding(false, true);

                //바로가기 아이콘 
                string shortcutPath = Path.Combine(Path.GetDirectoryName(ApplicationProperties.Current.DesktopApprefPath), fileName);
                // An existing file is left unchanged. The shortcut is written into the folder that
                // holds the desktop appref file, and below into the folder of the Start menu
                // appref.
                if (!File.Exists(shortcutPath))
                {
                    using (StreamWriter writer = new StreamWriter(shortcutPath, false, encoding))
                    {
                        writer.Write(urlFileContents);
                        writer.Flush();
                    }
                }
                //시작메뉴 아이콘
                shortcutPath = Path.Combine(Path.GetDirectoryName(ApplicationProperties.Current.MenuApprefPath), fileName);
                if (!File.Exists(shortcutPath))
                {
                    using (StreamWriter writer = new StreamWriter(shortcutPath, false, encoding))
                    {
                        writer.Write(urlFileContents);
                        writer.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are traced and rethrown, so the caller does not mark the link as created.
                Trace.WriteLine(e.ToString());
                throw;
            }
        }
        
        #endregion ------------------------------------ 어플리케이션 Sub-함수 선언
    }
}
