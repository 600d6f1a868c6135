/*
 * Exposes the ClickOnce ApplicationDeployment of the current domain as a MarshalByRefObject with a
 * lease that does not expire, so callers in another domain can query deployment state, start
 * updates and file-group downloads, read manifests and change this domain's default web proxy.
 * CurrentDeployment throws InvalidDeploymentException when the application is not network
 * deployed, and members that reach it without a catch pass that exception on, so IsNetworkDeployed
 * is the check to make first. The event accessors keep caller handlers in one EventHandlerList and
 * attach private forwarders to the ClickOnce events, which re-raise them with the Serializable
 * argument copies. The online deployment manifest info is cached per instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using RALNONO.Common.Cryptography;
using RALNONO.Common.Net;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using Microsoft.Win32;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    /// <summary>
    /// Make sure that the Manifest of the wrapped and the wrapper assembly is the same.
    /// </summary>
    public class WrappedApplicationDeployment : MarshalByRefObject
    {
        #region Initialize & release resource

        /// <summary>
        /// Holds one combined delegate per event, keyed by the four key objects below; a key's
        /// entry is null when its event has no handlers, which the accessors use to decide when to
        /// attach or detach a forwarder.
        /// </summary>
        private EventHandlerList events = new EventHandlerList();
        private readonly object updateProgressChangedKey = new object();
        private readonly object updateCompletedKey = new object();
        private readonly object downloadFileGroupProgressChangedKey = new object();
        private readonly object downloadFileGroupCompletedKey = new object();

        /// <summary>
        /// No public constructor exists, so types outside this class cannot create an instance with
        /// new.
        /// </summary>
        private WrappedApplicationDeployment() { }

        /// <summary>
        /// Gives this object an unlimited .NET remoting lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = base.InitializeLifetimeService() as ILease;
            // Lease times can only be changed while the lease is in its Initial state, where a
            // zero initial time stands for a lease that never expires.
            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        #endregion

        #region Proxy Properties 

        /// <summary>
        /// Gets a value indicating whether the application was deployed using ClickOnce.
        /// </summary>
        public bool IsNetworkDeployed { get { return ApplicationDeployment.IsNetworkDeployed; } }

        /// <summary>
        /// Gets a value that indicates whether this is the first time the application has run on this machine.
        /// </summary>
        public bool IsFirstRun { get { return ApplicationDeployment.CurrentDeployment.IsFirstRun; } }

        /// <summary>
        /// Gets the URL from which the current application deployment manifest was downloaded.
        /// </summary>
        public Uri UpdateLocation { get { return ApplicationDeployment.CurrentDeployment.UpdateLocation; } }

        /// <summary>
        /// Gets a four-part version number for the last update installed for an application.
        /// </summary>
        public Version CurrentVersion { get { return ApplicationDeployment.CurrentDeployment.CurrentVersion; } }

        /// <summary>
        /// Gets a unique version identifier for the application based on the current application manifest.
        /// </summary>
        public string UpdatedApplicationFullName { get { return ApplicationDeployment.CurrentDeployment.UpdatedApplicationFullName; } }

        /// <summary>
        /// Gets the full path of the writable ClickOnce data directory that can be used by an application to store local data.
        /// </summary>
        public string DataDirectory { get { return ApplicationDeployment.CurrentDeployment.DataDirectory; } }

        /// <summary>
        /// Returns the key form of the previous version's application identity
        /// </summary>
        public string KerForm
        {
            // Reads the non-public _subState field of the current deployment and walks
            // PreviousBind, ApplicationIdentity and KeyForm by reflection. PreviousBind is null
            // when no earlier version is bound, which gives null here; if the runtime's types lack
            // these members, GetField or GetProperty returns null and the walk throws
            // NullReferenceException.
            get
            {
                ApplicationDeployment appDep = ApplicationDeployment.CurrentDeployment;
                object subState = appDep
                    .GetType()
                    .GetField("_subState", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(appDep);
                PropertyInfo prevBindInfo = subState.GetType().GetProperty("PreviousBind");
                object appInfo = prevBindInfo.GetValue(subState, null);
                if (appInfo != null)
                {
                    PropertyInfo appIdentityInfo = appInfo.GetType().GetProperty("ApplicationIdentity");
                    object appIdentity = appIdentityInfo.GetValue(appInfo, null);
                    PropertyInfo keyFormInfo = appIdentity.GetType().GetProperty("KeyForm");
                    return keyFormInfo.GetValue(appIdentity, null).ToString();
                }

                return null;
            }
        }


        /// <summary>
        /// Returns the Data Directory of the previous version
        /// </summary>
        public string PreviousDataDirectory
        {
            get
            {
                string registry = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0\Visibility";
                string keyForm = KerForm;
                // KerForm runs outside the try below, so its reflection errors still propagate; a
                // null key form gives an empty string rather than null.
                if (keyForm == null)
                {
                    return string.Empty;
                }

                // For key form K the key read is ...\Visibility\K\Applications under
                // HKEY_CURRENT_USER.
                registry = registry + @"\" + keyForm + @"\Applications";
                // A missing key makes OpenSubKey return null and the next access throws; the empty
                // catch turns that and any registry or path error into an empty string.
                try
                {
                    using (RegistryKey appKey = Registry.CurrentUser.OpenSubKey(registry))
                    {
                        // Only a key with exactly one value is used, its value name taken as the
                        // previous version's folder name; zero or several values fall through to
                        // an empty result.
                        if (appKey.ValueCount == 1)
                        {
                            string appVersion = appKey.GetValueNames()[0];
                            // Dropping the last two segments of the current DataDirectory and
                            // appending the value name plus Data builds the sibling path: for
                            // a\b\cur\Data and value name prev the result is a\b\prev\Data.
                            string[] dataDirNodes = DataDirectory.Split(new char[] { Path.DirectorySeparatorChar });
                            string prevDataDir = string.Join(Path.DirectorySeparatorChar.ToString(), dataDirNodes, 0, dataDirNodes.Length - 2)
                                + Path.DirectorySeparatorChar + appVersion + Path.DirectorySeparatorChar + "Data";
                            return prevDataDir;
                        }
                    }
                }
                catch { }

                return string.Empty;
            }
        }
        #endregion

        #region Proxy Method

        /// <summary>
        /// Gets the current Application Domain
        /// </summary>
        public AppDomain CurrentDomain { get { return AppDomain.CurrentDomain; } }

        /// <summary>
        /// Gets the bytes of the manifest
        /// </summary>
        public byte[] ApplicationManifestBytes { get { return ActivationManifestBytes("ApplicationManifestBytes", ".manifest"); } }

        /// <summary>
        /// Gets the deployment manifest bytes
        /// </summary>
        public byte[] DeployManifestBytes { get { return ActivationManifestBytes("DeploymentManifestBytes", ".application"); } }

        /// <summary>
        /// Reads a manifest of the activation context. Mono's ActivationContext has no manifest
        /// bytes; then the copy that the ClickOnce store keeps in the "manifests" folder beside the
        /// application folder (where ManifestChecker also finds the previous version's) is read.
        /// </summary>
        private static byte[] ActivationManifestBytes(string property, string extension)
        {
            PropertyInfo bytes = typeof(ActivationContext).GetProperty(property);
            if (bytes != null)
            {
                // AppDomain.ActivationContext is null when the domain was not activated through a
                // manifest, and reflection then throws TargetException.
                return (byte[])bytes.GetValue(AppDomain.CurrentDomain.ActivationContext, null);
            }

            // TrimEnd removes a trailing separator so GetDirectoryName and GetFileName see the
            // application folder itself: a base directory of C:\s\app_1\ becomes C:\s\app_1, and
            // the file read is C:\s\manifests\app_1.manifest, or app_1.application for the
            // deployment manifest.
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            return File.ReadAllBytes(Path.Combine(Path.Combine(Path.GetDirectoryName(folder), "manifests"), Path.GetFileName(folder) + extension));
        }

        /// <summary>
        /// Cache for OnlineDeployManifestInfo; it stays set only after a manifest parses as a
        /// DeployManifest, so a failed or non-matching download leaves null and the next get
        /// downloads again.
        /// </summary>
        private SerializableDeployManifestInfo onlineDeployInfo = null;

        /// <summary>
        /// Gets the information of the deployment manifest at the update location
        /// </summary>
        public SerializableDeployManifestInfo OnlineDeployManifestInfo
        {
            get
            {
                if (onlineDeployInfo == null)
                {
                    try
                    {
                        // WebRequest.Create gives an HttpWebRequest only for http and https
                        // locations; for other schemes the as-cast gives null and the call below
                        // throws into the catch, so the property returns null.
                        HttpWebRequest webRequest = WebRequest.Create(ApplicationDeployment.CurrentDeployment.UpdateLocation) as HttpWebRequest;
                        using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                        {
                            using (Stream webStream = webResponse.GetResponseStream())
                            {
                                using (MemoryStream manifestStream = new MemoryStream())
                                {
                                    // The response is copied in 1024-byte chunks until Read
                                    // returns 0, so the whole manifest is in memory before
                                    // parsing.
                                    byte[] buffer = new byte[1024];
                                    int bytesRead = 0;

                                    while ((bytesRead = webStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        manifestStream.Write(buffer, 0, bytesRead);
                                    }

                                    // Writing left the position at the end; without the rewind the
                                    // reader would start past the data.
                                    manifestStream.Position = 0L;
                                    // The as-cast gives null for a manifest that is not a
                                    // deployment manifest, and nothing is cached then.
                                    DeployManifest manifest = ManifestReader.ReadManifest(manifestStream, false) as DeployManifest;
                                    if (manifest != null)
                                    {
                                        // Only these eight values are copied; null strings go
                                        // through the setters, which store empty strings instead.
                                        this.onlineDeployInfo = new SerializableDeployManifestInfo();
                                        this.onlineDeployInfo.Publickeytoken = manifest.AssemblyIdentity.PublicKeyToken;
                                        this.onlineDeployInfo.EntryTargetPath = manifest.EntryPoint.TargetPath;
                                        this.onlineDeployInfo.EntryHash = manifest.EntryPoint.Hash;
                                        this.onlineDeployInfo.EntrySize = manifest.EntryPoint.Size;
                                        this.onlineDeployInfo.Version = manifest.AssemblyIdentity.Version;
                                        this.onlineDeployInfo.Product = manifest.Product;
                                        this.onlineDeployInfo.Culture = manifest.AssemblyIdentity.Culture;
                                        this.onlineDeployInfo.ProcessorArchitecture = manifest.AssemblyIdentity.ProcessorArchitecture;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Resets the cache even when the exception comes after the new object was
                        // assigned, for example when EntryPoint is null, so a half-filled result
                        // is not kept.
                        this.onlineDeployInfo = null;
                    }
                }

                return this.onlineDeployInfo;
            }
        }

        #endregion


        #region Replace delegate/events

        /// <summary>
        /// The first add attaches a forwarder to the ClickOnce event and each add stores the
        /// caller's handler; the remove of the last handler detaches the forwarder again. The
        /// forwarder turns the ClickOnce event args into serializable copies before raising the
        /// event to callers in another domain.
        /// </summary>
        public event EventHandler<SerializableProgressChangedEventArgs> UpdateProgressChanged
        {
            add
            {
                // The check runs before AddHandler so the forwarder is attached on the first add
                // only; checked after AddHandler, the entry would never be null and the forwarder
                // would never attach.
                if (events[updateProgressChangedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(CurrentDeployment_UpdateProgressChanged);
                }
                events.AddHandler(updateProgressChangedKey, value);
            }

            remove
            {
                // Removing first means the entry reads null only once the last handler is gone,
                // and only then is the forwarder detached.
                events.RemoveHandler(updateProgressChangedKey, value);
                if (events[updateProgressChangedKey] == null)
                {
                    // A new delegate detaches the one added earlier because delegates compare
                    // equal when target and method match.
                    ApplicationDeployment.CurrentDeployment.UpdateProgressChanged -= new DeploymentProgressChangedEventHandler(CurrentDeployment_UpdateProgressChanged);
                }
            }
        }
        /// <summary>
        /// Same pattern as UpdateProgressChanged, with AsyncCompletedEventArgs copied into
        /// SerializableAsyncCompletedEventArgs.
        /// </summary>
        public event EventHandler<SerializableAsyncCompletedEventArgs> UpdateCompleted
        {
            add
            {
                if (events[updateCompletedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.UpdateCompleted += new AsyncCompletedEventHandler(CurrentDeployment_UpdateCompleted);
                }
                events.AddHandler(updateCompletedKey, value);
            }
            remove
            {
                events.RemoveHandler(updateCompletedKey, value);
                if (events[updateCompletedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.UpdateCompleted -= new AsyncCompletedEventHandler(CurrentDeployment_UpdateCompleted);
                }
            }
        }

        /// <summary>
        /// Same pattern for file-group progress; the forwarder reuses
        /// SerializableProgressChangedEventArgs, whose Group tells which group is reporting.
        /// </summary>
        public event EventHandler<SerializableProgressChangedEventArgs> DownloadFileGroupProgressChanged
        {
            add
            {
                if (events[downloadFileGroupProgressChangedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.DownloadFileGroupProgressChanged += new DeploymentProgressChangedEventHandler(CurrentDeployment_DownloadFileGroupProgressChanged);
                }
                events.AddHandler(downloadFileGroupProgressChangedKey, value);
            }
            remove
            {
                events.RemoveHandler(downloadFileGroupProgressChangedKey, value);
                if (events[downloadFileGroupProgressChangedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.DownloadFileGroupProgressChanged -= new DeploymentProgressChangedEventHandler(CurrentDeployment_DownloadFileGroupProgressChanged);
                }
            }
        }

        /// <summary>
        /// Same pattern for a finished file-group download, with Cancelled, Error and Group copied.
        /// </summary>
        public event EventHandler<SerializableDownloadFileGroupCompletedEventArgs> DownloadFileGroupCompleted
        {
            add
            {
                if (events[downloadFileGroupCompletedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.DownloadFileGroupCompleted += new DownloadFileGroupCompletedEventHandler(CurrentDeployment_DownloadFileGroupCompleted);
                }
                events.AddHandler(downloadFileGroupCompletedKey, value);
            }
            remove
            {
                events.RemoveHandler(downloadFileGroupCompletedKey, value);
                if (events[downloadFileGroupCompletedKey] == null)
                {
                    ApplicationDeployment.CurrentDeployment.DownloadFileGroupCompleted -= new DownloadFileGroupCompletedEventHandler(CurrentDeployment_DownloadFileGroupCompleted);
                }
            }
        }

        #endregion

        #region Publish Update / ClickOnce Methods

        public SerializableUpdateCheckInfo CheckForDetailedUpdate(bool persistUpdateCheckResult)
        {
            // The SerializableUpdateCheckInfo constructor copies values only when UpdateAvailable
            // is true, so a no-update answer comes back with false flags, null versions and a size
            // of 0.
            return new SerializableUpdateCheckInfo(ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate(persistUpdateCheckResult));
        }

        public void UpdateAsync()
        {
            // Progress and completion arrive only through the events above; with no handler added
            // yet, no forwarder is attached and reports raised before the first add are lost.
            ApplicationDeployment.CurrentDeployment.UpdateAsync();
        }

        protected void OnUpdateProgressChanged(SerializableProgressChangedEventArgs e)
        {
            // The list holds the combined delegate of all handlers, so one call reaches each of
            // them; null means nobody is subscribed.
            EventHandler<SerializableProgressChangedEventArgs> eh = events[updateProgressChangedKey] as EventHandler<SerializableProgressChangedEventArgs>;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        protected void OnUpdateCompleted(SerializableAsyncCompletedEventArgs e)
        {
            EventHandler<SerializableAsyncCompletedEventArgs> eh = events[updateCompletedKey] as EventHandler<SerializableAsyncCompletedEventArgs>;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        public void UpdateAsyncCancel()
        {
            ApplicationDeployment.CurrentDeployment.UpdateAsyncCancel();
        }

        public bool IsFileGroupDownloaded(string groupName)
        {
            return ApplicationDeployment.CurrentDeployment.IsFileGroupDownloaded(groupName);
        }

        public void DownloadFileGroupAsync(string groupName)
        {
            ApplicationDeployment.CurrentDeployment.DownloadFileGroupAsync(groupName);
        }

        /// <summary>
        /// Gets the PublicKeyToken of the current deployment's bootstrapper key.
        /// </summary>
        /// <returns>A System.String value of the PublicKeyToken of the current deployment's bootstrapper key. The function may also return an empty string.</returns>
        public string GetCurrentPublicKeyToken()
        {
            // Builds the application's security info from this domain's activation context and
            // reads the public key token of its application identity.
            ApplicationSecurityInfo securityInfo = new ApplicationSecurityInfo(AppDomain.CurrentDomain.ActivationContext);
            byte[] pkt = securityInfo.ApplicationId.PublicKeyToken;
            StringBuilder token = new StringBuilder();
            // Each byte becomes two lowercase, zero-padded hex digits: bytes 0x0A and 0xFF give
            // 0aff, and a token with no bytes gives an empty string.
            for (int i = 0; i < pkt.GetLength(0); i++)
            {
                token.Append(string.Format("{0:x2}", pkt[i]));
            }

            return token.ToString();
        }

        protected void OnDownloadFileGroupProgressChanged(SerializableProgressChangedEventArgs e)
        {
            EventHandler<SerializableProgressChangedEventArgs> eh = events[downloadFileGroupProgressChangedKey] as EventHandler<SerializableProgressChangedEventArgs>;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        protected void OnDownloadFileGroupCompleted(SerializableDownloadFileGroupCompletedEventArgs e)
        {
            EventHandler<SerializableDownloadFileGroupCompletedEventArgs> eh = events[downloadFileGroupCompletedKey] as EventHandler<SerializableDownloadFileGroupCompletedEventArgs>;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        public void DownloadFileGroupAsyncCancel(string groupName)
        {
            ApplicationDeployment.CurrentDeployment.DownloadFileGroupAsyncCancel(groupName);
        }
        #endregion

        #region Proxy Settings

        public void SetAuthenticatableWebProxy(Dictionary<string, string> hosts, string filePath, string entropy)
        {
            // The current default proxy is wrapped together with the host map; the result is then
            // wrapped in ClickOnceProxy and made the default for this domain.
            AuthenticatableWebProxy authProxy = new AuthenticatableWebProxy(WebRequest.DefaultWebProxy, hosts);
            NetworkCredentialSettings hostCredSetting = new NetworkCredentialSettings();
            hostCredSetting.FilePath = filePath;
            // Decryption passes the captured entropy and CurrentUser scope to DataDecryptor; any
            // exception is written to Trace and an empty string is returned instead.
            hostCredSetting.Decrypt = s =>
            {
                try
                {
                    return DataDecryptor.Decrypt(s, entropy, DataProtectionScope.CurrentUser);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
                return string.Empty;
            };

            // Encryption mirrors Decrypt: same entropy and scope, and an empty string on failure.
            hostCredSetting.Encrypt = s =>
            {
                try
                {
                    return DataEncryptor.Encrypt(s, entropy, DataProtectionScope.CurrentUser);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
                return string.Empty;
            };
            authProxy.Settings = hostCredSetting;
            // Because ClickOnceProxy discards assignments to Credentials, later writes to
            // DefaultWebProxy.Credentials leave the wrapped proxy's credentials unchanged.
            WebRequest.DefaultWebProxy = new ClickOnceProxy(authProxy);
        }
        public void SetProxyCredential(string userName, string password)
        {
            // Both branches pass the credential through SetCredentials to the inner proxy; a
            // default that is not yet a ClickOnceProxy is wrapped first, so later Credentials
            // assignments are discarded.
            if (WebRequest.DefaultWebProxy is ClickOnceProxy)
            {
                (WebRequest.DefaultWebProxy as ClickOnceProxy).SetCredentials(new NetworkCredential(userName, password));
            }
            else
            {
                ClickOnceProxy newProxy = new ClickOnceProxy(WebRequest.DefaultWebProxy);
                newProxy.SetCredentials(new NetworkCredential(userName, password));
                WebRequest.DefaultWebProxy = newProxy;
            }
        }

        /// <summary>
        /// The default proxy that SetWebProxy replaced, kept for ResetWebProxy; it is not cleared
        /// after a reset.
        /// </summary>
        private IWebProxy original = null;
        public void SetWebProxy(string endPoint)
        {
            // Only a default that is not already a WebProxy is replaced, so a second call keeps
            // the first endpoint: SetWebProxy(a) then SetWebProxy(b) still routes through a. A
            // ClickOnceProxy set earlier is not a WebProxy and is replaced.
            if (!(WebRequest.DefaultWebProxy is WebProxy))
            {
                original = WebRequest.DefaultWebProxy;
                // The false argument is bypassOnLocal, so local addresses also go through the
                // endpoint.
                WebRequest.DefaultWebProxy = new WebProxy(endPoint, false);
            }
        }
        public void ResetWebProxy()
        {
            // Restores only when a proxy was saved and the default is still a WebProxy; if other
            // code has set a different proxy type meanwhile, that one stays.
            if (original != null && WebRequest.DefaultWebProxy is WebProxy)
            {
                WebRequest.DefaultWebProxy = original;
            }
        }
        #endregion

        #region Deployment event handlers

        /// <summary>
        /// Forwarders attached by the event accessors; each raise builds a fresh copy of the
        /// ClickOnce args and passes it to the matching On method.
        /// </summary>
        private void CurrentDeployment_UpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
        {
            OnUpdateProgressChanged(new SerializableProgressChangedEventArgs(e));
        }

        private void CurrentDeployment_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            OnUpdateCompleted(new SerializableAsyncCompletedEventArgs(e));
        }

        private void CurrentDeployment_DownloadFileGroupProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
        {
            OnDownloadFileGroupProgressChanged(new SerializableProgressChangedEventArgs(e));
        }

        private void CurrentDeployment_DownloadFileGroupCompleted(object sender, DownloadFileGroupCompletedEventArgs e)
        {
            OnDownloadFileGroupCompleted(new SerializableDownloadFileGroupCompletedEventArgs(e));
        }

        #endregion
    }
}
