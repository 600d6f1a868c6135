// Stand-in for System.Deployment.Application.ApplicationDeployment, the ClickOnce runtime's view of
// the running application, which Mono does not have. A program counts as network deployed when its
// application domain runs from an application folder of the stand-in's store (ClickOnceStore).
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private static ApplicationDeployment current;

        private readonly ClickOnceStore install;
        private readonly bool isFirstRun;
        private readonly SubState _subState;
        private volatile bool updateCancelled;
        private volatile string groupCancelled;

        private ApplicationDeployment(ClickOnceStore install)
        {
            this.install = install;
            this.isFirstRun = install.TakeFirstRun();
            this._subState = new SubState(ClickOnceStore.Installs(install.AppKey).LastOrDefault(i => i.Version < install.Version));
        }

        public static bool IsNetworkDeployed => current != null || ClickOnceStore.FindByFolder(AppDomain.CurrentDomain.BaseDirectory) != null;

        public static ApplicationDeployment CurrentDeployment
        {
            get
            {
                if (current == null)
                {
                    var install = ClickOnceStore.FindByFolder(AppDomain.CurrentDomain.BaseDirectory);
                    if (install == null)
                    {
                        // This stub throws InvalidOperationException outside its store, whereas
                        // the real ApplicationDeployment throws InvalidDeploymentException with
                        // this message when the application is not network deployed.
                        throw new InvalidOperationException("Application identity is not set.");
                    }

                    current = new ApplicationDeployment(install);
                }

                return current;
            }
        }

        public bool IsFirstRun => isFirstRun;

        public Uri UpdateLocation => install.UpdateLocation;

        public Version CurrentVersion => install.Version;

        public string UpdatedApplicationFullName => install.UpdateLocation.AbsoluteUri + "#" + install.DeployIdentity + "/" + install.ApplicationIdentity;

        public string DataDirectory => install.DataDirectory;

        public event DeploymentProgressChangedEventHandler UpdateProgressChanged;

        public event AsyncCompletedEventHandler UpdateCompleted;

        public event DeploymentProgressChangedEventHandler DownloadFileGroupProgressChanged;

        public event DownloadFileGroupCompletedEventHandler DownloadFileGroupCompleted;

        /// <summary>
        /// persistUpdateCheckResult is never read in this stub, unlike the real method, which acts
        /// on it.
        /// </summary>
        public UpdateCheckInfo CheckForDetailedUpdate(bool persistUpdateCheckResult)
        {
            var online = ClickOnceStore.Fetch(install.UpdateLocation);
            var minimum = string.IsNullOrEmpty(online.Deploy.MinimumRequiredVersion) ? null : new Version(online.Deploy.MinimumRequiredVersion);
            var available = online.Version > install.Version;
            var size = available ? online.Files(null).Where(f => !install.Files(null).Any(o => o.TargetPath == f.TargetPath && o.Hash == f.Hash)).Sum(f => f.Size) : 0;
            return new UpdateCheckInfo(available, online.Version, available && minimum != null && minimum > install.Version, minimum, size);
        }

        /// <summary>Installs the newer version from the update location beside this one; it runs from the next start.</summary>
        public void UpdateAsync()
        {
            updateCancelled = false;
            var operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    var online = ClickOnceStore.Fetch(install.UpdateLocation);
                    if (online.Version > install.Version)
                    {
                        online.DownloadFiles(null, install, (done, total) => ClickOnceStore.Raise(operation, s => UpdateProgressChanged?.Invoke(this, (DeploymentProgressChangedEventArgs)s),
                            new DeploymentProgressChangedEventArgs(done, total, DeploymentProgressState.DownloadingApplicationFiles, null)), () => updateCancelled);
                        online.Register();
                        online.CopyDataFrom(install);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                    ClickOnceStore.Log(e.ToString());
                }

                var cancelled = error is OperationCanceledException;
                ClickOnceStore.Raise(operation, s => UpdateCompleted?.Invoke(this, (AsyncCompletedEventArgs)s),
                    new AsyncCompletedEventArgs(cancelled ? null : error, cancelled, null), true);
            });
        }

        public void UpdateAsyncCancel()
        {
            updateCancelled = true;
        }

        public bool IsFileGroupDownloaded(string groupName)
        {
            if (!install.HasGroup(groupName))
            {
                throw new InvalidOperationException("The file group " + groupName + " is not in the application manifest.");
            }

            return install.Files(groupName).All(f => File.Exists(install.LocalPath(f)));
        }

        public void DownloadFileGroupAsync(string groupName)
        {
            if (!install.HasGroup(groupName))
            {
                throw new InvalidOperationException("The file group " + groupName + " is not in the application manifest.");
            }

            groupCancelled = null;
            var operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    install.DownloadFiles(groupName, null, (done, total) => ClickOnceStore.Raise(operation, s => DownloadFileGroupProgressChanged?.Invoke(this, (DeploymentProgressChangedEventArgs)s),
                        new DeploymentProgressChangedEventArgs(done, total, DeploymentProgressState.DownloadingApplicationFiles, groupName)), () => groupCancelled == groupName);
                }
                catch (Exception e)
                {
                    error = e;
                    ClickOnceStore.Log(e.ToString());
                }

                var cancelled = error is OperationCanceledException;
                ClickOnceStore.Raise(operation, s => DownloadFileGroupCompleted?.Invoke(this, (DownloadFileGroupCompletedEventArgs)s),
                    new DownloadFileGroupCompletedEventArgs(cancelled ? null : error, cancelled, groupName), true);
            });
        }

        public void DownloadFileGroupAsyncCancel(string groupName)
        {
            groupCancelled = groupName;
        }

        /// <summary>
        /// ClickOnce keeps the previous version's binding in a private _subState field
        /// (PreviousBind.ApplicationIdentity.KeyForm), which the wrapper reads by reflection.
        /// </summary>
        private sealed class SubState
        {
            public SubState(ClickOnceStore previous)
            {
                PreviousBind = previous == null ? null : new Bind(previous.KeyForm);
            }

            public Bind PreviousBind { get; }
        }

        private sealed class Bind
        {
            public Bind(string keyForm)
            {
                ApplicationIdentity = new Identity(keyForm);
            }

            public Identity ApplicationIdentity { get; }
        }

        private sealed class Identity
        {
            public Identity(string keyForm)
            {
                KeyForm = keyForm;
            }

            public string KeyForm { get; }
        }
    }
}
