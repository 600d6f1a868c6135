using System;
using System.Deployment.Application;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    /// <summary>
    /// Serializable snapshot of an UpdateCheckInfo. It is built in this domain and handed to the
    /// caller by value.
    /// </summary>
    [Serializable]
    public class SerializableUpdateCheckInfo
    {
        #region Properties & Indexers

        private bool updateAvailable;
        /// <summary>
        /// Gets a value indicating whether an update is available.
        /// </summary>
        public bool UpdateAvailable
        {
            get { return updateAvailable; }
            set { updateAvailable = value; }
        }

        bool isUpdateRequired;
        /// <summary>
        /// Gets a value indicating  whether a required update is available.
        /// </summary>
        public bool IsUpdateRequired
        {
            get { return isUpdateRequired; }
            set { isUpdateRequired = value; }
        }

        Version availableVersion;
        /// <summary>
        /// Gets the version of the update that is available.
        /// </summary>
        public Version AvailableVersion
        {
            get { return availableVersion; }
            set { availableVersion = value; }
        }

        Version minimumRequiredVersion;
        /// <summary>
        /// Gets the minimum required version of the deployment if available.
        /// </summary>
        public Version MinimumRequiredVersion
        {
            get { return minimumRequiredVersion; }
            set { minimumRequiredVersion = value; }
        }

        long updateSizeBytes;
        /// <summary>
        /// Gets the size of the update, in bytes.
        /// </summary>
        public long UpdateSizeBytes
        {
            get { return updateSizeBytes; }
            set { updateSizeBytes = value; }
        }

        #endregion

        #region Constructors

        public SerializableUpdateCheckInfo() { }

        /// <summary>
        /// Initializes a new instance of the SerializableUpdateCheckInfo class from an UpdateCheckInfo.
        /// </summary>
        public SerializableUpdateCheckInfo(UpdateCheckInfo checkInfo)
        {
            // Fields are copied only when an update is available. A null checkInfo, or one that
            // reports no update, leaves every field at its default: false, null and 0.
            if (checkInfo != null && checkInfo.UpdateAvailable)
            {
                this.updateAvailable = checkInfo.UpdateAvailable;
                this.isUpdateRequired = checkInfo.IsUpdateRequired;
                this.availableVersion = checkInfo.AvailableVersion;
                this.minimumRequiredVersion = checkInfo.MinimumRequiredVersion;
                this.updateSizeBytes = checkInfo.UpdateSizeBytes;
            }
        }

        /// <summary>
        /// Stores every value as given, with no check that the values agree with one another.
        /// </summary>
        public SerializableUpdateCheckInfo(bool updateAvailable, bool isUpdateRequired, Version availableVersion, Version minimumRequiredVersion, long updateSizeBytes)
        {
            this.updateAvailable = updateAvailable;
            this.isUpdateRequired = isUpdateRequired;
            this.availableVersion = availableVersion;
            this.minimumRequiredVersion = minimumRequiredVersion;
            this.updateSizeBytes = updateSizeBytes;
        }
        #endregion
    }
}
