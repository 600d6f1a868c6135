using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RALNONO.Ge.ClickOnce.Interface;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// <para>
    /// ClickOnceで配置したアプリケーションのローダーの基本クラスです。
    /// </para>
    /// <para>
    /// The client starts the loader from its own folder with
    /// the activation data and /id:"&lt;identity&gt;" (BaseClient.CreateLoaderArguments). Run writes the
    /// trace log as BaseClient does, creates WrappedApplicationDeployment in another domain that runs
    /// from that folder (it is a MarshalByRefObject with a private constructor and an endless lease;
    /// Mono cannot hand an activation context to a new domain, so the domain's base is set instead),
    /// and asks CreateForwarder (IntranetLoader) for the intranet server of the update location; it is
    /// null for a stand-alone install or without location.xml, and then the main program starts at
    /// once. With a forwarder it checks for an update (UpdateInfo with UpdateSetting.xml), lets the
    /// downloader from CreateDownloader(ForwardUrl) fetch the files of the download list
    /// (ManifestChecker.GetDownloadItems) for the ClickOnce update or the "MainGroup" file group
    /// (the group that BaseSetup and BaseClient name), with InstallForm showing the progress, and
    /// then starts the main program from the application folder with the file arguments.
    /// ReadRecievedStream, which reads a status and three strings from a stream, is declared for the
    /// derived loaders; Run does not call it.
    /// </para>
    /// </summary>
    public abstract class BaseLoader
    {
        private const string groupName = "MainGroup";
        private string logFilePath = string.Empty;
        private bool completed;
        private Exception error;

        #region 抽象メンバー
        /// <summary>
        /// メインプログラムの実行ファイル名を取得します。
        /// </summary>
        protected abstract string MainExeName { get; }

        /// <summary>
        /// 表示するアプリケーション名を取得します。
        /// </summary>
        protected abstract string ApplicationName { get; }

        /// <summary>
        /// ダイアログで使用するアイコンを取得します。
        /// </summary>
        protected abstract Icon Icon { get; }

        protected abstract IForwarder CreateForwarder(Uri updateLocation);

        protected abstract IDownloader CreateDownloader(Uri forwardUri);

        protected abstract bool ReadRecievedStream(Stream stream);
        #endregion

        public BaseLoader()
        {
            this.logFilePath = Path.Combine(Application.LocalUserAppDataPath, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
        }

        /// <summary>
        /// ローダーの処理：更新の確認と取得、メインプログラムの起動
        /// </summary>
        /// <param name="args">起動引数（ファイルと /id:"..."）</param>
        public void Run(string[] args)
        {
            try
            {
                var listener = new LogListener(new FileStream(this.logFilePath, FileMode.Create, FileAccess.Write, FileShare.Read));
                Trace.AutoFlush = true;
                Trace.Listeners.Insert(0, listener);
                Trace.WriteLine(DateTime.Now);
            }
            catch
            {
            }

            var files = args.Where(a => !a.StartsWith("/id:", StringComparison.OrdinalIgnoreCase)).ToArray();
            var domain = AppDomain.CreateDomain("deployment", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                var type = typeof(WrappedApplicationDeployment);
                var deployment = (WrappedApplicationDeployment)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName, false,
                    BindingFlags.NonPublic | BindingFlags.Instance, null, null, null, null);
                if (deployment.IsNetworkDeployed)
                {
                    var forwarder = this.CreateForwarder(deployment.UpdateLocation);
                    if (forwarder != null)
                    {
                        this.Update(deployment, forwarder);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            this.StartMainProgram(files);
        }

        /// <summary>
        /// 更新があれば更新し、ファイルグループがなければダウンロードします。
        /// </summary>
        private void Update(WrappedApplicationDeployment deployment, IForwarder forwarder)
        {
            forwarder.Start();
            UseProxyOf(deployment, deployment.UpdateLocation);

            try
            {
                var info = new UpdateInfo(deployment.CheckForDetailedUpdate(false), deployment.UpdateLocation, deployment.CurrentVersion);
                try
                {
                    info.LoadUpdateSetting();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                }

                Trace.WriteLine("Update check: " + info.Flags);
                if ((info.Flags & UpdateCheckFlags.NeedUpdate) != 0)
                {
                    this.Download(deployment, forwarder, ManifestChecker.GetDownloadItems(deployment, false), true);
                }
                else if (!deployment.IsFileGroupDownloaded(groupName))
                {
                    this.Download(deployment, forwarder, ManifestChecker.GetDownloadItems(deployment, groupName), false);
                }
            }
            finally
            {
                deployment.ResetWebProxy();
                forwarder.Stop();
            }
        }

        /// <summary>
        /// ダウンローダーでファイルを先に取得しながら、ClickOnceの更新またはファイルグループのダウンロードを行います。
        /// </summary>
        private void Download(WrappedApplicationDeployment deployment, IForwarder forwarder, DownloadItems items, bool update)
        {
            using (var form = new InstallForm(this.ApplicationName, this.Icon))
            using (var downloader = this.CreateDownloader(new Uri(forwarder.ForwardUrl)))
            {
                form.Show();
                forwarder.Downloader = downloader;
                downloader.DownloadDirectory = Path.Combine(Path.GetTempPath(), this.ApplicationName);
                items.MergeDownloaded(downloader.DownloadDirectory);
                downloader.SetItems(items);
                downloader.Start();
                form.ChangeStep(update ? InstallForm.UpdateSteps.Step1_ClickOnceInstalling : InstallForm.UpdateSteps.Step2_GroupInstalling);
                var events = new DeploymentEvents(this, form);
                if (update)
                {
                    deployment.UpdateProgressChanged += events.ProgressChanged;
                    deployment.UpdateCompleted += events.Completed;
                    this.Wait(deployment.UpdateAsync, form, deployment.UpdateAsyncCancel);
                }
                else
                {
                    deployment.DownloadFileGroupProgressChanged += events.ProgressChanged;
                    deployment.DownloadFileGroupCompleted += events.GroupCompleted;
                    this.Wait(() => deployment.DownloadFileGroupAsync(groupName), form, () => deployment.DownloadFileGroupAsyncCancel(groupName));
                }

                downloader.Stop();
                Trace.WriteLine(this.error == null ? "Download finished." : this.error.ToString());
                forwarder.Downloader = null;
            }
        }

        /// <summary>
        /// このドメインで更新場所への要求が通るプロキシ（フォワーダー）を、配置のドメインでも使います。
        /// </summary>
        internal static void UseProxyOf(WrappedApplicationDeployment deployment, Uri updateLocation)
        {
            var proxy = System.Net.WebRequest.DefaultWebProxy;
            if (proxy != null && !proxy.IsBypassed(updateLocation))
            {
                // The proxy login as the setup keeps it (proxyAuthenticateInfo.xml in the data
                // folder), which SetWebProxy then puts the forwarder in front of.
                deployment.SetAuthenticatableWebProxy(new System.Collections.Generic.Dictionary<string, string>(),
                    Path.Combine(deployment.DataDirectory, "proxyAuthenticateInfo.xml"), "<entropy>");
                deployment.SetWebProxy(proxy.GetProxy(updateLocation).AbsoluteUri);
            }
        }

        /// <summary>
        /// メインプログラムをアプリケーションフォルダから起動します。
        /// </summary>
        private void StartMainProgram(string[] files)
        {
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.MainExeName);
            var arguments = new StringBuilder();
            foreach (var file in files)
            {
                arguments.Append(" \"" + file.Replace("\"", "\"\"") + "\"");
            }

            var starter = new ApplicationStarter(exePath);
            if (!starter.StartApplication("open", arguments.ToString().Trim(), 0, Path.GetFileNameWithoutExtension(this.MainExeName)))
            {
                Trace.WriteLine(string.Format(Properties.Resources.BeginingError_BootFailed, this.MainExeName));
                Trace.WriteLine(starter.ErrorLog);
                MessageBox.Show(string.Format(Properties.Resources.BeginingError_BootFailed, this.MainExeName) + Environment.NewLine + starter.ErrorLog,
                    this.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Wait(Action start, InstallForm form, Action cancel)
        {
            this.completed = false;
            this.error = null;
            start();
            var cancelled = false;
            while (!this.completed)
            {
                Application.DoEvents();
                Thread.Sleep(50);
                if (form.Canceled && !cancelled)
                {
                    cancelled = true;
                    cancel();
                }
            }
        }

        /// <summary>
        /// 更新とファイルグループのイベントを別のドメインから受け取ります。
        /// </summary>
        private sealed class DeploymentEvents : MarshalByRefObject
        {
            private readonly BaseLoader loader;
            private readonly InstallForm form;

            public DeploymentEvents(BaseLoader loader, InstallForm form)
            {
                this.loader = loader;
                this.form = form;
            }

            public void ProgressChanged(object sender, SerializableProgressChangedEventArgs e)
            {
                this.form.BeginInvoke((MethodInvoker)(() => this.form.SetProgress(e.BytesTotal, e.BytesCompleted)));
            }

            public void Completed(object sender, SerializableAsyncCompletedEventArgs e)
            {
                this.loader.error = e.Cancelled ? new OperationCanceledException() : e.Error;
                this.loader.completed = true;
            }

            public void GroupCompleted(object sender, SerializableDownloadFileGroupCompletedEventArgs e)
            {
                this.loader.error = e.Cancelled ? new OperationCanceledException() : e.Error;
                this.loader.completed = true;
            }
        }
    }
}
