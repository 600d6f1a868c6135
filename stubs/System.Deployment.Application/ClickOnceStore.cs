// Stand-in for the ClickOnce store and download engine behind System.Deployment.Application (the
// dfsvc host), which Mono does not have. Installed applications live under
// <LocalApplicationData>/Apps/2.0 in ClickOnce's shape:
//   <app>/store/<key form>/            the files of one version (the application folder)
//   <app>/store/manifests/<key form>.application and .manifest   the manifests it was installed from
//   <app>/store/manifests/<key form>.source  the URL it was installed from
//   Data/<app>/store/<key form>/Data    its data folder
// (two folder levels below Apps\2.0, where ClickOnce has two random names, as IntranetLoader expects)
// and each install writes the HKCU Uninstall entry and SideBySide Visibility key that ClickOnce writes.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using Microsoft.Win32;

namespace System.Deployment.Application
{
    internal sealed class ClickOnceStore
    {
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DeploymentPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment";

        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");

        public string AppKey { get; private set; }

        public string KeyForm { get; private set; }

        public string ApplicationFolder => Path.Combine(Root, AppKey, Store, KeyForm);

        public string DataDirectory => Path.Combine(Root, "Data", AppKey, Store, KeyForm, "Data");

        private const string Store = "store";

        public DeployManifest Deploy { get; private set; }

        public ApplicationManifest Application { get; private set; }

        public byte[] DeployBytes { get; private set; }

        public byte[] ApplicationBytes { get; private set; }

        public Uri Source { get; private set; }

        public Version Version => new Version(Deploy.AssemblyIdentity.Version);

        /// <summary>The deployment provider URL, or where it was installed from when the manifest names none.</summary>
        public Uri UpdateLocation => string.IsNullOrEmpty(Deploy.DeploymentUrl) ? Source : new Uri(Deploy.DeploymentUrl);

        private string Product => string.IsNullOrEmpty(Deploy.Product) ? Path.GetFileNameWithoutExtension(Deploy.AssemblyIdentity.Name) : Deploy.Product;

        public string DeployIdentity => Identity(Deploy.AssemblyIdentity);

        public string ApplicationIdentity => Identity(Application.AssemblyIdentity);

        private static string ManifestsFolder(string appKey) => Path.Combine(Root, appKey, Store, "manifests");

        /// <summary>The install whose application folder holds this folder, or null.</summary>
        public static ClickOnceStore FindByFolder(string folder)
        {
            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var root = Path.GetFullPath(Root);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }

            var parts = full.Substring(root.Length + 1).Split(Path.DirectorySeparatorChar);
            return parts.Length >= 3 && parts[1] == Store ? Load(parts[0], parts[2]) : null;
        }

        /// <summary>The newest install of a deployment, found by the name in its deployment identity.</summary>
        public static ClickOnceStore FindNewest(string deployName)
        {
            return Installs(AppKeyOf(deployName)).LastOrDefault();
        }

        public static List<ClickOnceStore> Installs(string appKey)
        {
            var folder = ManifestsFolder(appKey);
            if (!Directory.Exists(folder))
            {
                return new List<ClickOnceStore>();
            }

            return Directory.GetFiles(folder, "*.application")
                .Select(p => Load(appKey, Path.GetFileNameWithoutExtension(p)))
                .Where(i => i != null && Directory.Exists(i.ApplicationFolder))
                .OrderBy(i => i.Version)
                .ToList();
        }

        public static ClickOnceStore Load(string appKey, string keyForm)
        {
            var manifests = ManifestsFolder(appKey);
            var deployPath = Path.Combine(manifests, keyForm + ".application");
            if (!File.Exists(deployPath))
            {
                return null;
            }

            var install = FromBytes(new Uri(File.ReadAllText(Path.Combine(manifests, keyForm + ".source"))),
                File.ReadAllBytes(deployPath), File.ReadAllBytes(Path.Combine(manifests, keyForm + ".manifest")));
            return install;
        }

        /// <summary>Reads the deployment manifest at a URL (http or file) and the application manifest it names.</summary>
        public static ClickOnceStore Fetch(Uri deployUri)
        {
            Log("Downloading deployment manifest " + deployUri);
            var deployBytes = Download(deployUri);
            var deploy = (DeployManifest)ManifestReader.ReadManifest("DeployManifest", new MemoryStream(deployBytes), false);
            var applicationUri = new Uri(deployUri, deploy.EntryPoint.TargetPath.Replace('\\', '/'));
            Log("Downloading application manifest " + applicationUri);
            var applicationBytes = Download(applicationUri);
            Check(applicationBytes, deploy.EntryPoint, applicationUri);
            return FromBytes(deployUri, deployBytes, applicationBytes);
        }

        private static ClickOnceStore FromBytes(Uri source, byte[] deployBytes, byte[] applicationBytes)
        {
            var deploy = (DeployManifest)ManifestReader.ReadManifest("DeployManifest", new MemoryStream(deployBytes), false);
            var application = (ApplicationManifest)ManifestReader.ReadManifest("ApplicationManifest", new MemoryStream(applicationBytes), false);
            return new ClickOnceStore
            {
                Source = source,
                Deploy = deploy,
                Application = application,
                DeployBytes = deployBytes,
                ApplicationBytes = applicationBytes,
                AppKey = AppKeyOf(deploy.AssemblyIdentity.Name),
                KeyForm = Safe(application.AssemblyIdentity.Name + "_" + deploy.AssemblyIdentity.Version.Replace('.', '_')),
            };
        }

        /// <summary>The files of the application: the required ones, or those of one optional group.</summary>
        public IEnumerable<BaseReference> Files(string group)
        {
            return AllFiles().Where(r => group == null ? !r.IsOptional : r.IsOptional && string.Equals(r.Group, group, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<BaseReference> AllFiles()
        {
            return Application.AssemblyReferences.Cast<BaseReference>().Concat(Application.FileReferences.Cast<BaseReference>())
                .Where(r => !string.IsNullOrEmpty(r.TargetPath) && !(r is AssemblyReference && ((AssemblyReference)r).IsPrerequisite));
        }

        public bool HasGroup(string group)
        {
            return Files(group).Any();
        }

        public string LocalPath(BaseReference reference)
        {
            return Path.Combine(ApplicationFolder, reference.TargetPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Downloads the files (required ones, or one group) into the application folder, taking the
        /// ones whose hash is unchanged from another install, and checks each against its hash.
        /// </summary>
        public void DownloadFiles(string group, ClickOnceStore previous, Action<long, long> progress, Func<bool> cancelled)
        {
            var files = Files(group).ToList();
            var total = files.Sum(f => f.Size);
            long done = 0;
            progress(done, total);
            var applicationUri = new Uri(Source, Deploy.EntryPoint.TargetPath.Replace('\\', '/'));
            foreach (var file in files)
            {
                if (cancelled())
                {
                    throw new OperationCanceledException();
                }

                var local = LocalPath(file);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                var old = previous?.AllFiles().FirstOrDefault(r => r.TargetPath == file.TargetPath && r.Hash == file.Hash && File.Exists(previous.LocalPath(r)));
                byte[] bytes;
                if (old != null)
                {
                    bytes = File.ReadAllBytes(previous.LocalPath(old));
                }
                else
                {
                    var fileUri = new Uri(applicationUri, file.TargetPath.Replace('\\', '/') + (Deploy.MapFileExtensions ? ".deploy" : string.Empty));
                    Log("Downloading " + fileUri);
                    bytes = Download(fileUri);
                    Check(bytes, file, fileUri);
                }

                File.WriteAllBytes(local, bytes);
                done += file.Size;
                progress(done, total);
            }
        }

        /// <summary>Writes the manifests, the data folder and the registry entries of this install.</summary>
        public void Register()
        {
            var manifests = ManifestsFolder(AppKey);
            Directory.CreateDirectory(manifests);
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllBytes(Path.Combine(manifests, KeyForm + ".application"), DeployBytes);
            File.WriteAllBytes(Path.Combine(manifests, KeyForm + ".manifest"), ApplicationBytes);
            File.WriteAllText(Path.Combine(manifests, KeyForm + ".source"), Source.AbsoluteUri);
            File.WriteAllText(Path.Combine(manifests, KeyForm + ".firstrun"), string.Empty);

            using (var key = Registry.CurrentUser.CreateSubKey(DeploymentPath + @"\SideBySide\2.0\Visibility\" + KeyForm + @"\Applications"))
            {
                key.SetValue(KeyForm, Deploy.AssemblyIdentity.Version);
            }

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallPath + @"\" + UninstallKeyName))
            {
                key.SetValue("DisplayName", Product);
                key.SetValue("DisplayVersion", Deploy.AssemblyIdentity.Version);
                key.SetValue("DisplayIcon", "dfshim.dll,2");
                key.SetValue("Publisher", Deploy.Publisher ?? string.Empty);
                key.SetValue("ShortcutAppId", ShortcutAppId);
                key.SetValue("ShortcutFileName", Product);
                key.SetValue("ShortcutFolderName", Deploy.Publisher ?? string.Empty);
                key.SetValue("SupportShortcutFileName", Product + " online support");
                key.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain " + DeployIdentity);
                key.SetValue("UrlUpdateInfo", UpdateLocation.AbsoluteUri);
            }

            foreach (var shortcut in Shortcuts())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                File.WriteAllText(shortcut, ShortcutAppId, Encoding.Unicode);
            }

            Log("Installed " + DeployIdentity + " into " + ApplicationFolder);
        }

        /// <summary>
        /// The .appref-ms shortcuts ClickOnce makes: <Programs>\<publisher>\<product> in the start menu, and
        /// one on the desktop when the manifest asks for it. Mono has no Programs folder; it is then where
        /// Windows keeps it below the roaming application data.
        /// </summary>
        private IEnumerable<string> Shortcuts()
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            programs = programs.Length > 0 ? programs : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            yield return Path.Combine(programs, Deploy.Publisher ?? string.Empty, Product + ".appref-ms");
            if (Deploy.CreateDesktopShortcut)
            {
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product + ".appref-ms");
            }
        }

        /// <summary>Copies the data folder of the version this one updates, as ClickOnce does on an update.</summary>
        public void CopyDataFrom(ClickOnceStore previous)
        {
            foreach (var file in Directory.GetFiles(previous.DataDirectory, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(DataDirectory, file.Substring(previous.DataDirectory.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }
            }
        }

        /// <summary>Removes every version of the application, its data and its registry entries.</summary>
        public void Uninstall()
        {
            foreach (var install in Installs(AppKey))
            {
                Registry.CurrentUser.DeleteSubKeyTree(DeploymentPath + @"\SideBySide\2.0\Visibility\" + install.KeyForm, false);
            }

            Registry.CurrentUser.DeleteSubKeyTree(UninstallPath + @"\" + UninstallKeyName, false);
            foreach (var shortcut in Shortcuts().Where(File.Exists))
            {
                File.Delete(shortcut);
            }

            foreach (var folder in new[] { Path.Combine(Root, AppKey), Path.Combine(Root, "Data", AppKey) })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            Log("Uninstalled " + DeployIdentity);
        }

        private string UninstallKeyName => BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(AppKey))).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();

        /// <summary>What an .appref-ms holds: the deployment URL and the deployment identity.</summary>
        public string ShortcutAppId => UpdateLocation.AbsoluteUri + "#" + DeployIdentity;

        /// <summary>True once per install: on the first start of the version.</summary>
        public bool TakeFirstRun()
        {
            var marker = Path.Combine(ManifestsFolder(AppKey), KeyForm + ".firstrun");
            if (!File.Exists(marker))
            {
                return false;
            }

            File.Delete(marker);
            return true;
        }

        /// <summary>Writes a line to the ClickOnce log when its path is set (Deployment\LogFilePath).</summary>
        public static void Log(string line)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(DeploymentPath))
                {
                    var path = key?.GetValue("LogFilePath") as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        File.AppendAllText(path, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Raises an event of an asynchronous call where its caller's synchronization context
        /// wants it (the UI thread of a form); without one, at once, so that the events keep their order.
        /// </summary>
        public static void Raise(AsyncOperation operation, SendOrPostCallback raise, object args, bool completed = false)
        {
            if (operation.SynchronizationContext.GetType() != typeof(SynchronizationContext))
            {
                if (completed)
                {
                    operation.PostOperationCompleted(raise, args);
                }
                else
                {
                    operation.Post(raise, args);
                }

                return;
            }

            raise(args);
            if (completed)
            {
                operation.OperationCompleted();
            }
        }

        public static byte[] Download(Uri uri)
        {
            using (var client = new WebClient())
            {
                return client.DownloadData(uri);
            }
        }

        private static void Check(byte[] bytes, BaseReference reference, Uri uri)
        {
            if (string.IsNullOrEmpty(reference.Hash))
            {
                return;
            }

            // The digest's length tells its method: 32 bytes for SHA-256, 20 for SHA-1.
            var algorithm = Convert.FromBase64String(reference.Hash).Length == 32 ? (HashAlgorithm)SHA256.Create() : SHA1.Create();
            if (Convert.ToBase64String(algorithm.ComputeHash(bytes)) != reference.Hash)
            {
                Log("Hash mismatch: " + uri);
                throw new InvalidDataException("File " + uri + " has a different computed hash than specified in the manifest.");
            }
        }

        private static string Identity(AssemblyIdentity identity)
        {
            return identity.Name + ", Version=" + identity.Version + ", Culture=" + (identity.Culture ?? "neutral")
                + ", PublicKeyToken=" + (identity.PublicKeyToken ?? "0000000000000000") + ", processorArchitecture=" + (identity.ProcessorArchitecture ?? "msil");
        }

        private static string AppKeyOf(string deployName)
        {
            return Safe(deployName.EndsWith(".application", StringComparison.OrdinalIgnoreCase) ? deployName.Substring(0, deployName.Length - 12) : deployName);
        }

        private static string Safe(string name)
        {
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c).ToArray());
        }
    }
}
