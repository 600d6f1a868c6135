/*
 * Holds the result of a ClickOnce update check and combines it with an optional update schedule to
 * decide what the caller should do. The constructor stores the check result, the deployment
 * location and the running version. LoadUpdateSetting then fills an UpdateSetting from a local
 * file or from the deployment location. Flags reads that setting through CanSkipUpdateDate and
 * ExistBackground, so until LoadUpdateSetting succeeds, any available update is reported as
 * needed.
 */
using RALNONO.Ge.ClickOnce.WrappedClickOnce;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace RALNONO.Ge.ClickOnce.Core {
    /// <summary>
    /// ClickOnceで更新があるかどうかを確認した結果を格納するためのクラスです。
    /// </summary>
    public class UpdateInfo {
        const string UPDATESETTING_FILENAME = "UpdateSetting.xml";

        bool useIphm;

        Uri updateLocation;
        Version currentVersion;
        UpdateSetting setting;

        SerializableUpdateCheckInfo serializableInfo;

        /// <summary>
        /// Example: a successful check with an available, required update and no setting yields
        /// CheckSuccess, NeedUpdate and ForceUpdate. If the setting names that same version with a
        /// future UpdateStartDate, only CheckSuccess remains. A null check result leaves
        /// CheckFailed, though ExistBackground can still be added.
        /// </summary>
        public UpdateCheckFlags Flags {
            get {
                UpdateCheckFlags flags = UpdateCheckFlags.CheckFailed;
                if (serializableInfo != null) {
                    flags = UpdateCheckFlags.CheckSuccess;
                    if (serializableInfo.UpdateAvailable && !this.CanSkipUpdateDate()) {
                        flags |= UpdateCheckFlags.NeedUpdate;
                        if (serializableInfo.IsUpdateRequired) {
                            flags |= UpdateCheckFlags.ForceUpdate;
                        }
                    }
                }
                if (this.ExistBackground()) {
                    flags |= UpdateCheckFlags.ExistBackground;
                }
                return flags;
            }
        }

        public Version UpdateAvalableVersion {
            get {
                if (serializableInfo != null && serializableInfo.UpdateAvailable) {
                    return serializableInfo.AvailableVersion;
                }
                return null;
            }
        }

        public bool UseIphm {
            get { return useIphm; }
            set { useIphm = value; }
        }

        public bool IsUpdateSettingLoaded { get { return this.setting != null; } }
        public UpdateSetting UpdateSetting { get { return this.setting; } }

        public UpdateInfo(SerializableUpdateCheckInfo info, Uri updateLocation, Version currentVersion) {
            this.serializableInfo = info;
            this.updateLocation = updateLocation;
            this.currentVersion = currentVersion;
        }

        public void LoadUpdateSetting() {
            // A file next to the entry assembly takes precedence over the copy at the deployment
            // location. Both copies are read as UTF-16.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), UPDATESETTING_FILENAME);
            this.setting = new UpdateSetting();
            Exception exception = null;
            if (File.Exists(path)) {
                try {
                    this.setting.Load(path);
                } catch (Exception e) {
                    exception = e;
                }
            } else {
                try {
                    // Uri resolution replaces the last path segment of updateLocation. For
                    // example, a location ending in /app/app.application resolves to
                    // /app/UpdateSetting.xml.
                    Uri uri = new Uri(this.updateLocation, UPDATESETTING_FILENAME);
                    // A file share or local path gives a file request, not an HTTP one.
                    WebRequest request = WebRequest.Create(uri);
                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
                    using (XmlReader xmlReader = XmlReader.Create(reader)) {
                        this.setting.ReadXml(xmlReader);
                    }
                } catch (Exception e) {
                    exception = e;
                }
            }
            if (exception != null) {
                // Setting the field to null makes IsUpdateSettingLoaded false and removes the
                // schedule from Flags. Throwing the saved exception resets its stack trace to this
                // line.
                this.setting = null;    // cause reload
                throw exception;
            }
        }

        /// <summary>
        /// Returns true only when the available version is exactly the scheduled one and its
        /// UpdateStartDate has not yet arrived. That condition holds the update back until that
        /// date.
        /// </summary>
        bool CanSkipUpdateDate() {
            if (this.setting == null || this.serializableInfo == null) {
                return false;
            }

            return this.serializableInfo.AvailableVersion == this.setting.Version && this.setting.UpdateStartDate > DateTime.Now;
        }

        /// <summary>
        /// Returns true while a newer scheduled version is inside its window: after
        /// DownloadStartDate and before UpdateStartDate, both compared with local time.
        /// </summary>
        bool ExistBackground() {
            if (this.setting == null || this.currentVersion == null) {
                return false;
            }

            return this.setting.Version > this.currentVersion && DateTime.Now > this.setting.DownloadStartDate && this.setting.UpdateStartDate > DateTime.Now;
        }
    }
}
