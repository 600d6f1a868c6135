/*
 * Drives an in-place ClickOnce install from a deployment manifest URL: GetManifests loads both
 * manifests and the version, ConfirmApplicationInstall checks requirements, and InstallApplication
 * downloads the application under a progress dialog, then optionally a file group. Each
 * asynchronous step goes through Wait, which pumps Windows messages until a completion handler
 * calls Complete. Because the completed and error fields are shared by every step, only one step
 * may be in progress at a time. The installed version's store folder is found by matching the
 * application manifest's identity, and it is cached for the data-directory lookup, the file-group
 * check and the separate domain.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// <para>
    /// ClickOnceアプリケーションをインストールするクラスです（InPlaceHostingManager を使用）。
    /// </para>
    /// <para>
    /// ClickOnceInstallDialog shows the progress: step 1 is the install of the required files,
    /// step 2 the download of the file group. The installed version's folder is found in the
    /// ClickOnce store (Apps\2.0) as ManifestChecker and IntranetLoader find it: beside the
    /// "manifests" folder that holds its application manifest, and its data folder under Apps\2.0\Data;
    /// the file group is downloaded through WrappedApplicationDeployment in a domain that runs from it.
    /// </para>
    /// </summary>
    public class ClickOnceInstaller : IDisposable
    {
        private InPlaceHostingManager manager;
        private Uri installUri;
        /// <summary>
        /// Defaults to true, so InstallApplication fetches a missing file group unless the caller
        /// turns this off.
        /// </summary>
        private bool isDownloadFileGroup = true;
        /// <summary>
        /// Taken from the manifest result in GetManifestCompleted and passed to the install dialog,
        /// so it stays null until GetManifests succeeds.
        /// </summary>
        private string productName;
        /// <summary>
        /// Filled by FindApplicationFolder on its first match; once set, later lookups return it
        /// without searching the store again.
        /// </summary>
        private string applicationFolder;
        /// <summary>
        /// Reset by Wait and set by Complete; Wait spins until this becomes true.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Null after a step means success; a cancelled step leaves an OperationCanceledException
        /// here.
        /// </summary>
        private Exception error;

        /// <summary>
        /// インストーラーの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="installUri">デプロイマニフェストのURL</param>
        public ClickOnceInstaller(string installUri)
        {
            // A malformed string throws UriFormatException here, before any manager exists.
            this.installUri = new Uri(installUri);
            // Passing false means the application is not launched inside this host process.
            this.manager = new InPlaceHostingManager(this.installUri, false);
        }

        /// <summary>
        /// インストール時にファイルグループもダウンロードするかを設定します。
        /// </summary>
        public bool IsDownloadFileGroup
        {
            set { this.isDownloadFileGroup = value; }
        }

        /// <summary>
        /// 配置するアプリケーションのバージョン
        /// </summary>
        public Version Version { get; private set; }

        public XDocument DeploymentManifest { get; private set; }

        public XDocument ApplicationManifest { get; private set; }

        /// <summary>
        /// インストールしたアプリケーションを起動する.appref-msの内容
        /// </summary>
        public string ShortcutAppId { get; private set; }

        /// <summary>
        /// インストールしたバージョンのデータディレクトリ（見つからなければ空文字列）
        /// </summary>
        public string DataDirectory
        {
            get
            {
                // Gives an empty string when the manifests are not loaded yet, no store folder
                // matches, or Apps\2.0\Data does not exist.
                var folder = this.FindApplicationFolder();
                var data = Path.Combine(StoreRoot, "Data");
                if (folder == null || !Directory.Exists(data))
                {
                    return string.Empty;
                }

                // Searches every depth under Data for a directory with the same name as the
                // version folder and takes the first hit. For example, a version folder named
                // app_1 whose match is Data\x\app_1 gives Data\x\app_1\Data.
                var dirs = Directory.GetDirectories(data, Path.GetFileName(folder), SearchOption.AllDirectories);
                return dirs.Length > 0 ? Path.Combine(dirs[0], "Data") : string.Empty;
            }
        }

        private static string StoreRoot
        {
            // Resolves to the ClickOnce store under the user's local application data, as in
            // %LOCALAPPDATA%\Apps\2.0.
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps"), "2.0"); }
        }

        /// <summary>
        /// デプロイマニフェストとアプリケーションマニフェストを取得します。
        /// </summary>
        /// <returns>取得できた場合true</returns>
        public bool GetManifests()
        {
            // A null dialog means the manifest step cannot be cancelled from the UI. The handler
            // is detached afterwards so that a second call does not run it twice.
            this.Wait(() =>
            {
                this.manager.GetManifestCompleted += this.GetManifestCompleted;
                this.manager.GetManifestAsync();
            }, null);
            this.manager.GetManifestCompleted -= this.GetManifestCompleted;
            if (this.error != null)
            {
                Trace.WriteLine(this.error.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// アプリケーションの要件を確認し、インストールを許可します。
        /// </summary>
        public bool ConfirmApplicationInstall()
        {
            try
            {
                // Passing true grants the application trust. Any requirement that fails throws,
                // and the exception is traced and turned into false.
                this.manager.AssertApplicationRequirements(true);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// アプリケーションをインストールし、ファイルグループをダウンロードします。
        /// </summary>
        /// <returns>インストールできた場合true</returns>
        public bool InstallApplication(string group)
        {
            // The dialog stays open through both steps and is disposed when the method returns,
            // including after the file-group download.
            using (var dialog = new ClickOnceInstallDialog(this.productName, null))
            {
                dialog.Show();
                this.Wait(() =>
                {
                    // Step 1 of the dialog. These lambdas are added on every call and are never
                    // removed.
                    this.manager.DownloadProgressChanged += (s, e) => dialog.SetProgress(e.TotalBytesToDownload, e.BytesDownloaded, 1);
                    this.manager.DownloadApplicationCompleted += (s, e) =>
                    {
                        this.ShortcutAppId = e.ShortcutAppId;
                        // A cancelled download is turned into an exception so that the error check
                        // below treats it as a failure.
                        this.Complete(e.Cancelled ? new OperationCanceledException() : e.Error);
                    };
                    this.manager.DownloadApplicationAsync();
                }, dialog, this.manager.CancelAsync);
                if (this.error != null)
                {
                    Trace.WriteLine(this.error.ToString());
                    return false;
                }

                // The file group is downloaded only when this option is on and at least one of its
                // files is missing from the version folder.
                if (this.isDownloadFileGroup && !this.IsFileGroupDownloaded(group))
                {
                    return this.DownloadFileGroup(group, dialog);
                }

                return true;
            }
        }

        /// <summary>
        /// インストール済みのこのバージョンでファイルグループがダウンロード済みかを返します。
        /// </summary>
        public bool IsFileGroupDownloaded(string group)
        {
            var folder = this.FindApplicationFolder();
            // Without an installed folder the group counts as not downloaded.
            if (folder == null)
            {
                return false;
            }

            var manifest = (ApplicationManifest)ManifestReader.ReadManifest(ManifestPath(folder), false);
            // Gathers optional assembly and file references whose group matches case-insensitively
            // and requires every target file to exist under the folder, with backslashes converted
            // first. A group with no references makes All return true, so it counts as downloaded.
            return manifest.AssemblyReferences.Cast<BaseReference>().Concat(manifest.FileReferences.Cast<BaseReference>())
                .Where(r => r.IsOptional && string.Equals(r.Group, group, StringComparison.OrdinalIgnoreCase))
                .All(r => File.Exists(Path.Combine(folder, r.TargetPath.Replace('\\', Path.DirectorySeparatorChar))));
        }

        public void Dispose()
        {
            if (this.manager != null)
            {
                this.manager.Dispose();
                this.manager = null;
            }
        }

        /// <summary>
        /// The name, version and manifests are stored only on success. Complete is called in every
        /// case so that Wait always ends.
        /// </summary>
        private void GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                this.productName = e.ProductName;
                this.Version = e.Version;
                this.DeploymentManifest = XDocument.Load(e.DeploymentManifest);
                this.ApplicationManifest = XDocument.Load(e.ApplicationManifest);
            }

            this.Complete(e.Cancelled ? new OperationCanceledException() : e.Error);
        }

        /// <summary>
        /// ファイルグループをインストールしたバージョンのフォルダで実行するドメインからダウンロードします。
        /// </summary>
        private bool DownloadFileGroup(string group, ClickOnceInstallDialog dialog)
        {
            // The domain is named after the group and its base is the installed version's folder,
            // so the deployment object created in it runs from that folder.
            var domain = AppDomain.CreateDomain(group, null, new AppDomainSetup { ApplicationBase = this.FindApplicationFolder() });
            try
            {
                var type = typeof(WrappedApplicationDeployment);
                // Uses the type's non-public instance constructor; the result is a proxy into the
                // other domain.
                var deployment = (WrappedApplicationDeployment)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName, false,
                    BindingFlags.NonPublic | BindingFlags.Instance, null, null, null, null);
                BaseLoader.UseProxyOf(deployment, this.installUri);
                // The callbacks are held by a MarshalByRefObject, so the other domain calls back
                // into this one instead of receiving a copy.
                var events = new FileGroupEvents(this, dialog);
                deployment.DownloadFileGroupProgressChanged += events.ProgressChanged;
                deployment.DownloadFileGroupCompleted += events.Completed;
                // A cancel from the dialog is mapped to the group-specific cancel call.
                this.Wait(() => deployment.DownloadFileGroupAsync(group), dialog, () => deployment.DownloadFileGroupAsyncCancel(group));
                if (this.error != null)
                {
                    Trace.WriteLine(this.error.ToString());
                    return false;
                }

                return true;
            }
            finally
            {
                // Runs on success, failure and exceptions alike, so the domain never outlives this
                // call.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// このインストールのバージョンのフォルダ（manifests\&lt;フォルダ名&gt;.manifest が同じバージョンのもの）を探します。
        /// </summary>
        private string FindApplicationFolder()
        {
            // Returns the cached folder when there is one. Otherwise it returns null until the
            // application manifest is loaded and the store exists.
            if (this.applicationFolder != null || this.ApplicationManifest == null || !Directory.Exists(StoreRoot))
            {
                return this.applicationFolder;
            }

            // First throws if the manifest root has no assemblyIdentity child. Only its name and
            // version attributes are compared.
            var identity = this.ApplicationManifest.Root.Elements().First(e => e.Name.LocalName == "assemblyIdentity");
            // A version folder counts only when the sibling manifests folder holds a manifest
            // named after it; the first manifest with the same name and version wins.
            foreach (var manifests in Directory.GetDirectories(StoreRoot, "manifests", SearchOption.AllDirectories))
            {
                foreach (var folder in Directory.GetDirectories(Path.GetDirectoryName(manifests)).Where(d => File.Exists(ManifestPath(d))))
                {
                    var found = ManifestReader.ReadManifest(ManifestPath(folder), false).AssemblyIdentity;
                    if (found.Name == (string)identity.Attribute("name") && found.Version == (string)identity.Attribute("version"))
                    {
                        this.applicationFolder = folder;
                        return folder;
                    }
                }
            }

            return null;
        }

        private static string ManifestPath(string folder)
        {
            // For example, C:\S\a\app_1 maps to C:\S\a\manifests\app_1.manifest.
            return Path.Combine(Path.Combine(Path.GetDirectoryName(folder), "manifests"), Path.GetFileName(folder) + ".manifest");
        }

        /// <summary>
        /// 非同期処理を開始し、終わるまでメッセージを処理しながら待ちます。ダイアログの取消で cancel を呼びます。
        /// </summary>
        private void Wait(Action start, ClickOnceInstallDialog dialog, Action cancel = null)
        {
            // Both flags are reset before start runs, so a completion raised synchronously inside
            // start is not lost.
            this.completed = false;
            this.error = null;
            start();
            var cancelled = false;
            while (!this.completed)
            {
                // DoEvents keeps the dialog responsive and lets UI-thread callbacks such as
                // BeginInvoke progress updates run. The sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(50);
                // Cancel is invoked at most once, and the loop keeps waiting until the completion
                // handler reports the outcome.
                if (dialog != null && dialog.Canceled && !cancelled && cancel != null)
                {
                    cancelled = true;
                    cancel();
                }
            }
        }

        private void Complete(Exception exception)
        {
            // The error is stored before completed is set, so Wait never sees completion with a
            // stale error.
            this.error = exception;
            this.completed = true;
        }

        /// <summary>
        /// ファイルグループのダウンロードのイベントを別のドメインから受け取ります。
        /// </summary>
        private sealed class FileGroupEvents : MarshalByRefObject
        {
            /// <summary>
            /// Lets the other domain report progress and completion back to this installer and its
            /// dialog.
            /// </summary>
            private readonly ClickOnceInstaller installer;
            private readonly ClickOnceInstallDialog dialog;

            public FileGroupEvents(ClickOnceInstaller installer, ClickOnceInstallDialog dialog)
            {
                this.installer = installer;
                this.dialog = dialog;
            }

            public void ProgressChanged(object sender, SerializableProgressChangedEventArgs e)
            {
                // Marshalled with BeginInvoke because the callback does not arrive on the dialog's
                // thread; this updates step 2 of the progress.
                this.dialog.BeginInvoke((MethodInvoker)(() => this.dialog.SetProgress(e.BytesTotal, e.BytesCompleted, 2)));
            }

            public void Completed(object sender, SerializableDownloadFileGroupCompletedEventArgs e)
            {
                // Cancellation becomes an exception here too, matching the install step.
                this.installer.Complete(e.Cancelled ? new OperationCanceledException() : e.Error);
            }
        }
    }
}
