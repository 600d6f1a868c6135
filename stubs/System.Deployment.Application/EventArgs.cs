// Stand-in for the event argument types of the ClickOnce runtime (System.Deployment.Application),
// which Mono does not have: only the members that this project's code reads.
using System.ComponentModel;

namespace System.Deployment.Application
{
    public enum DeploymentProgressState
    {
        DownloadingDeploymentInformation,
        DownloadingApplicationInformation,
        DownloadingApplicationFiles,
    }

    public delegate void DeploymentProgressChangedEventHandler(object sender, DeploymentProgressChangedEventArgs e);

    public delegate void DownloadFileGroupCompletedEventHandler(object sender, DownloadFileGroupCompletedEventArgs e);

    public class DeploymentProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DeploymentProgressChangedEventArgs(long bytesCompleted, long bytesTotal, DeploymentProgressState state, string group)
            : base(bytesTotal == 0 ? 100 : (int)(bytesCompleted * 100 / bytesTotal), null)
        {
            BytesCompleted = bytesCompleted;
            BytesTotal = bytesTotal;
            State = state;
            Group = group;
        }

        public long BytesCompleted { get; }

        public long BytesTotal { get; }

        public DeploymentProgressState State { get; }

        public string Group { get; }
    }

    public class DownloadFileGroupCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadFileGroupCompletedEventArgs(Exception error, bool cancelled, string group)
            : base(error, cancelled, null)
        {
            Group = group;
        }

        public string Group { get; }
    }

    public class UpdateCheckInfo
    {
        internal UpdateCheckInfo(bool updateAvailable, Version availableVersion, bool isUpdateRequired, Version minimumRequiredVersion, long updateSizeBytes)
        {
            UpdateAvailable = updateAvailable;
            AvailableVersion = availableVersion;
            IsUpdateRequired = isUpdateRequired;
            MinimumRequiredVersion = minimumRequiredVersion;
            UpdateSizeBytes = updateSizeBytes;
        }

        public bool UpdateAvailable { get; }

        public Version AvailableVersion { get; }

        public bool IsUpdateRequired { get; }

        public Version MinimumRequiredVersion { get; }

        public long UpdateSizeBytes { get; }
    }
}
