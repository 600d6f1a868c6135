// Stand-in for System.Deployment.Application.InPlaceHostingManager, ClickOnce's installer API,
// which Mono does not have. It reads both manifests from the deployment URL and installs the
// application's required files into the stand-in's store (ClickOnceStore).
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace System.Deployment.Application
{
    public class DownloadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DownloadProgressChangedEventArgs(long bytesDownloaded, long totalBytesToDownload)
            : base(totalBytesToDownload == 0 ? 100 : (int)(bytesDownloaded * 100 / totalBytesToDownload), null)
        {
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
        }

        public long BytesDownloaded { get; }

        public long TotalBytesToDownload { get; }
    }

    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly ClickOnceStore manifests;

        internal GetManifestCompletedEventArgs(ClickOnceStore manifests, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            this.manifests = manifests;
        }

        public string ProductName => manifests?.Deploy.Product;

        public Version Version => manifests?.Version;

        public XmlReader DeploymentManifest => manifests == null ? null : XmlReader.Create(new MemoryStream(manifests.DeployBytes));

        public XmlReader ApplicationManifest => manifests == null ? null : XmlReader.Create(new MemoryStream(manifests.ApplicationBytes));
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadApplicationCompletedEventArgs(string shortcutAppId, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            ShortcutAppId = shortcutAppId;
        }

        public string ShortcutAppId { get; }
    }

    public class InPlaceHostingManager : IDisposable
    {
        private readonly Uri deploymentManifest;
        private ClickOnceStore manifests;
        private volatile bool cancelled;

        /// <summary>
        /// The launchInHostProcess argument is ignored in this stub; in the .NET Framework it
        /// chooses whether the downloaded application runs inside the hosting process.
        /// </summary>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            this.deploymentManifest = deploymentManifest;
        }

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        public void GetManifestAsync()
        {
            cancelled = false;
            var operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    manifests = ClickOnceStore.Fetch(deploymentManifest);
                }
                catch (Exception e)
                {
                    error = e;
                    ClickOnceStore.Log(e.ToString());
                }

                ClickOnceStore.Raise(operation, s => GetManifestCompleted?.Invoke(this, (GetManifestCompletedEventArgs)s),
                    new GetManifestCompletedEventArgs(error == null ? manifests : null, error, cancelled), true);
            });
        }

        /// <summary>Throws unless the manifests have been read.</summary>
        public void AssertApplicationRequirements(bool grantApplicationTrust)
        {
            // The grantApplicationTrust argument is ignored here, and nothing else is checked; in
            // the .NET Framework this method also checks the application's platform requirements
            // and trust, and throws when they are not met.
            if (manifests == null)
            {
                throw new InvalidOperationException("GetManifestAsync must complete before the application requirements can be checked.");
            }
        }

        public void DownloadApplicationAsync()
        {
            AssertApplicationRequirements(true);
            cancelled = false;
            var operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    manifests.DownloadFiles(null, ClickOnceStore.Installs(manifests.AppKey).LastOrDefault(), (done, total) => ClickOnceStore.Raise(operation, s => DownloadProgressChanged?.Invoke(this, (DownloadProgressChangedEventArgs)s),
                        new DownloadProgressChangedEventArgs(done, total)), () => cancelled);
                    manifests.Register();
                }
                catch (Exception e)
                {
                    error = e;
                    ClickOnceStore.Log(e.ToString());
                }

                var wasCancelled = error is OperationCanceledException;
                ClickOnceStore.Raise(operation, s => DownloadApplicationCompleted?.Invoke(this, (DownloadApplicationCompletedEventArgs)s),
                    new DownloadApplicationCompletedEventArgs(error == null ? manifests.ShortcutAppId : null, wasCancelled ? null : error, wasCancelled), true);
            });
        }

        public void CancelAsync()
        {
            cancelled = true;
        }

        public void Dispose()
        {
            manifests = null;
        }
    }
}
