/*
 * Exercises the ClickOnce core library through its public calls, one xUnit test per job:
 * background download and unpacking, on-demand file access, manifest comparison, the saved
 * download list, file-extension registration, uninstalling, registry cleanup, update decisions and
 * the progress forms. Several tests build their inputs in a temp folder named by a fresh GUID, or
 * under a uniquely named registry key, and delete them at the end. Download tests wait for the
 * downloader's own work through the DownloadFinished event and a ManualResetEvent with a timeout.
 * The form tests run on a separate STA thread and answer modal windows from yet another thread
 * with xdotool key presses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using RALNONO.Ge.ClickOnce.Core;
using RALNONO.Ge.ClickOnce.Interface;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The jobs of the ClickOnce core (002), each from its public call.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Every download list here is tied to this manifest URL, and Url() resolves target paths
        /// against it.
        /// </summary>
        private const string ManifestUri = "http://clickonce.example/Home/Application/App/App.application";

        [Fact]
        public void AsyncDownloaderFetchesAndUnpacksEveryFileThenSavesTheList()
        {
            // The three payloads are 5, 6 and 5 UTF-8 bytes, keyed by the target path they are
            // served under.
            var files = new Dictionary<string, byte[]> { { "a.dll.deploy", Bytes("first") }, { "b.txt.deploy", Bytes("second") }, { "c.txt.deploy", Bytes("third") } };
            var items = new DownloadItems { ManifestUri = ManifestUri };
            // Each item's size is its uncompressed byte count, not the size of the gzip data the
            // provider serves.
            items.AddRange(files.Select(f => new DownloadItem(f.Key, "hash", false, null, f.Value.Length) { Updated = true }));
            // The "N" format gives a bare 32-hex-digit name, so each run gets its own download
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var finished = new ManualResetEvent(false);
            using (var downloader = new AsyncClickOnceDownloader(new TestFileProvider(files, CompressType.Gzip)) { DownloadDirectory = folder })
            {
                downloader.DownloadFinished += (s, e) => finished.Set();
                downloader.SetItems(items);
                downloader.Start();
                using (var first = new StreamReader(downloader.GetFile(Url("b.txt.deploy"))))
                {
                    Assert.Equal("second", first.ReadToEnd());
                }

                // WaitOne returns false after 30 s, which fails the test instead of hanging it.
                Assert.True(finished.WaitOne(30000));
                Assert.Equal(DownloaderState.Finished, downloader.State);
                // The list written here is read back with LoadInfo after the downloader is
                // disposed.
                downloader.SaveInfo();

                // After Finished, a file that can no longer be fetched gives null each time.
                files.Remove("a.dll.deploy");
                // Downloaded files sit in the folder under the item's Id, not under the target
                // path. With the provider entry also removed, nothing is left to serve
                // a.dll.deploy.
                File.Delete(Path.Combine(folder, items.Single(i => i.TargetPath == "a.dll.deploy").Id.ToString()));
                // The three calls run on a pool thread with a 20 s limit, so a GetFile that blocks
                // fails the assert rather than the run. An assert failing inside the task comes
                // out of Wait as an AggregateException.
                Assert.True(Task.Run(() =>
                {
                    for (var i = 0; i < 3; i++)
                    {
                        Assert.Null(downloader.GetFile(Url("a.dll.deploy")));
                    }
                }).Wait(20000));
            }

            // A fresh list loaded from disk shows that SaveInfo kept all three items, each marked
            // Downloaded.
            var saved = new DownloadItems();
            saved.LoadInfo(folder);
            Assert.Equal(3, saved.Count);
            Assert.All(saved, item => Assert.True(item.Downloaded));
            // The stored file holds the plain text "third", so files are kept unpacked rather than
            // in the gzip form they were served in.
            Assert.Equal("third", File.ReadAllText(Path.Combine(folder, saved.Single(i => i.TargetPath == "c.txt.deploy").Id.ToString())));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AsyncDownloaderStopsAfterThreeFailures()
        {
            var items = new DownloadItems { ManifestUri = ManifestUri };
            items.Add(new DownloadItem("missing.deploy", "hash", false, null, 10) { Updated = true });
            var finished = new ManualResetEvent(false);
            // The provider has no files, so every fetch of missing.deploy fails.
            using (var downloader = new AsyncClickOnceDownloader(new TestFileProvider(new Dictionary<string, byte[]>(), CompressType.None))
                { DownloadDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) })
            {
                downloader.DownloadFinished += (s, e) => finished.Set();
                downloader.SetItems(items);
                downloader.Start();
                Assert.True(finished.WaitOne(30000));
                // After the repeated failures the downloader is expected to end Stopped with
                // ErrorOccurred set, and still to raise DownloadFinished.
                Assert.Equal(DownloaderState.Stopped, downloader.State);
                Assert.True(downloader.ErrorOccurred);
            }
        }

        [Theory]
        [InlineData(CompressType.Zip)]
        [InlineData(CompressType.Gzip)]
        [InlineData(CompressType.Lzma)]
        [InlineData(CompressType.Uncompress)]
        public void DownloaderUnpacksEachCompression(CompressType type)
        {
            // "0,1,…,499" is 1390 digits plus 499 commas, giving 1889 ASCII bytes.
            var text = string.Join(",", Enumerable.Range(0, 500));
            var items = new DownloadItems { ManifestUri = ManifestUri };
            items.Add(new DownloadItem("data.bin", "hash", false, null, Bytes(text).Length) { Updated = true });
            using (var downloader = new AsyncClickOnceDownloader(new TestFileProvider(new Dictionary<string, byte[]> { { "data.bin", Bytes(text) } }, type))
                { DownloadDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) })
            {
                var finished = new ManualResetEvent(false);
                downloader.DownloadFinished += (s, e) => finished.Set();
                downloader.SetItems(items);
                downloader.Start();
                // Whatever the CompressType, GetFile is expected to return the decompressed text.
                using (var file = new StreamReader(downloader.GetFile(Url("data.bin"))))
                {
                    Assert.Equal(text, file.ReadToEnd());
                }

                Assert.True(finished.WaitOne(30000));
                // The folder is deleted only after DownloadFinished, once the downloader's work
                // has ended.
                Directory.Delete(downloader.DownloadDirectory, true);
            }
        }

        [Fact]
        public void FileDownloaderGetsAFileOfTheLocalFolderOnDemand()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The local copy mirrors the published layout: the .application sits beside an
            // "Application Files" folder.
            Directory.CreateDirectory(Path.Combine(folder, "Application Files"));
            File.WriteAllText(Path.Combine(folder, "Application Files", "a.txt.deploy"), "local");
            // App.application is never written; only its folder locates the local files.
            var local = new Uri(Path.Combine(folder, "App.application"));
            using (var downloader = new FileDownloader(new Uri(ManifestUri), local))
            using (var file = new StreamReader(downloader.GetFile("http://clickonce.example/Home/Application/App/Application%20Files/a.txt.deploy")))
            {
                Assert.Equal("local", file.ReadToEnd());
            }

            Directory.Delete(folder, true);
        }

        [Fact]
        public void ManifestCheckerListsTheFilesOfAnUpdateAndOfAFileGroup()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var deployment = ClickOnceServer.CreateWrapper(server.Install());
                // The deployment and application manifests are read from the publish folder.
                // Single() also checks that the one publish produced exactly one .manifest.
                var setupItems = ManifestChecker.GetDownloadItems(server.DeploymentUri,
                    XDocument.Load(Path.Combine(server.Folder, "publish", server.Name + ".application")),
                    XDocument.Load(Directory.GetFiles(Path.Combine(server.Folder, "publish"), "*.manifest", SearchOption.AllDirectories).Single()));
                Assert.Contains(setupItems, i => i.TargetPath.EndsWith("RALNONO.Ge.ClickOnce.Core.dll.deploy"));

                server.Publish("1.1.0.0", "changed");
                var update = ManifestChecker.GetDownloadItems(deployment, false);
                Assert.Equal(new Version(1, 1, 0, 0), update.NewVersion);
                Assert.DoesNotContain(update, i => i.TargetPath == "extra.txt.deploy");
                Assert.Contains(update, i => !i.Updated);

                // Asking by group name returns that group's files alone.
                var group = ManifestChecker.GetDownloadItems(deployment, "Extra");
                Assert.Equal("extra.txt.deploy", group.Single().TargetPath);
            }
        }

        [Fact]
        public void DownloadItemsKeepWhatIsDownloadedAndDropWhatChanged()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // "same.deploy" carries the Base64 SHA-1 of "same" and a size of 4. "changed.deploy"
            // carries hash "old". Both are saved as already downloaded.
            var saved = new DownloadItems { new DownloadItem("same.deploy", Sha1("same"), false, null, 4) { Downloaded = true }, new DownloadItem("changed.deploy", "old", false, null, 3) { Downloaded = true } };
            saved.ManifestUri = ManifestUri;
            saved.SaveInfo(folder);
            var loaded = new DownloadItems();
            loaded.LoadInfo(folder);
            Assert.Equal(ManifestUri, loaded.ManifestUri);
            File.WriteAllText(Path.Combine(folder, saved[0].Id.ToString()), "same");
            File.WriteAllText(Path.Combine(folder, saved[1].Id.ToString()), "old");

            // The new list keeps same.deploy's hash and gives changed.deploy the hash "new".
            var items = new DownloadItems { new DownloadItem("same.deploy", Sha1("same"), false, null, 4), new DownloadItem("changed.deploy", "new", false, null, 3) };
            // Merging is expected to carry Downloaded over where the hashes match, and to delete
            // the stored file of the item whose hash changed.
            items.MergeDownloaded(folder);
            Assert.True(items[0].Downloaded);
            Assert.False(items[1].Downloaded);
            Assert.False(File.Exists(Path.Combine(folder, saved[1].Id.ToString())));

            // "tampered" no longer hashes to Sha1("same"), so HashCheck is expected to delete the
            // file.
            File.WriteAllText(Path.Combine(folder, items[0].Id.ToString()), "tampered");
            items.HashCheck(folder);
            Assert.False(File.Exists(Path.Combine(folder, items[0].Id.ToString())));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExtensionIsAttachedAndDetached()
        {
            // CreateSubKey opens the key if it already exists; the handle is closed at once, so
            // only the key's presence matters.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes").Close();
            // A unique appId keeps DetachAllExtensions from touching registrations made by other
            // runs.
            var appId = "http://clickonce.example/Test" + Guid.NewGuid().ToString("N") + ".application";
            ExtensionSettings.AttachExtension(".tm9test", "Test.tm9test", "Test file", "icon.ico", appId, appId);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.tm9test"))
            {
                Assert.Equal(appId, key.GetValue("DeploymentProviderUrl"));
                var guid = (string)key.GetValue("Guid");
                using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Test.tm9test\shell\open\command"))
                {
                    // The open verb must call dfshim's ShOpenVerbExtension with the Guid stored on
                    // the extension key, followed by %1 for the opened file.
                    Assert.Equal("rundll32.exe dfshim.dll, ShOpenVerbExtension " + guid + " %1", command.GetValue(string.Empty));
                }
            }

            ExtensionSettings.DetachAllExtensions(appId);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.tm9test"));
        }

        [Fact]
        public void InstalledApplicationIsFoundAndUninstalled()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var folder = server.Install();
                var key = UninstallKey.FindByDisplayName(server.Name);
                Assert.Equal("1.0.0.0", key.DisplyVersion);

                var path = Environment.GetEnvironmentVariable("PATH");
                // The rundll32 build in the test tree comes first on PATH, so the maintenance
                // dialog's rundll32 call resolves there. The finally block restores PATH even when
                // the dialog throws.
                Environment.SetEnvironmentVariable("PATH", Rundll32Folder + Path.PathSeparator + path);
                try
                {
                    // This thread is inside ShowMaintenanceDialog while the window is open, so
                    // another thread answers it. It waits with --sync for the "<name> Maintenance"
                    // window and presses Return.
                    var answer = new Thread(() =>
                    {
                        GuiProcess.Xdotool("search --sync --onlyvisible --name \"" + server.Name + " Maintenance\"");
                        Thread.Sleep(500);
                        GuiProcess.Xdotool("key Return");
                    });
                    answer.Start();
                    new Uninstaller(server.Name).ShowMaintenanceDialog();
                    // The Join result is not checked; the asserts below decide the outcome.
                    answer.Join(10000);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                Assert.Null(UninstallKey.FindByDisplayName(server.Name));
                Assert.False(Directory.Exists(folder));
            }
        }

        [Fact]
        public void ClickOnceCleanerFindsAndRemovesTheApplicationsKeys()
        {
            // The per-user SideBySide 2.0 deployment store under HKCU\Software\Classes.
            const string root = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";
            var name = "cleanertest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var key = Registry.CurrentUser.CreateSubKey(root + @"\Visibility\" + name + "_1_0"))
            {
                key.SetValue("identity", Encoding.ASCII.GetBytes(name + ".application, Version=1.0.0.0"));
            }

            // The full name is the deployment URI, then '#', then the identities of the
            // .application and the .exe, separated by '/'.
            var cleaner = new ClickOnceCleaner("http://clickonce.example/" + name + ".application#" + name + ".application, Version=1.0.0.0/" + name + ".exe, Version=1.0.0.0", Path.GetTempPath())
            {
                ClickOnceFolder = Path.GetTempPath(),
            };
            // A full name with no name part matches no identity.
            var uriOnly = new ClickOnceCleaner("http://clickonce.example/other.application", Path.GetTempPath()) { ClickOnceFolder = Path.GetTempPath() };
            uriOnly.Load();
            Assert.DoesNotContain(root + @"\Visibility\" + name + "_1_0", uriOnly.RegistoryKeys);

            cleaner.Load();
            Assert.Contains(root + @"\Visibility\" + name + "_1_0", cleaner.RegistoryKeys);
            // CleanupRegistories is expected to return true and to delete the Visibility key it
            // listed.
            Assert.True(cleaner.CleanupRegistories());
            Assert.Null(Registry.CurrentUser.OpenSubKey(root + @"\Visibility\" + name + "_1_0"));
        }

        [Theory]
        [InlineData(true, false, 0, UpdateCheckFlags.CheckSuccess | UpdateCheckFlags.NeedUpdate)]
        [InlineData(true, true, 0, UpdateCheckFlags.CheckSuccess | UpdateCheckFlags.NeedUpdate | UpdateCheckFlags.ForceUpdate)]
        [InlineData(true, false, 2, UpdateCheckFlags.CheckSuccess | UpdateCheckFlags.ExistBackground)]
        [InlineData(false, false, 0, UpdateCheckFlags.CheckSuccess)]
        public void UpdateInfoDecidesFromTheCheckAndTheUpdateSetting(bool available, bool required, int daysToUpdate, UpdateCheckFlags expected)
        {
            var path = Path.GetTempFileName();
            new UpdateSetting { Version = new Version(2, 0, 0, 0), DownloadStartDate = DateTime.Now.AddDays(-1), UpdateStartDate = DateTime.Now.AddDays(daysToUpdate) }.Save(path);
            var setting = new UpdateSetting();
            setting.Load(path);
            File.Delete(path);

            // available and required come from the theory data for the offered version 2.0.0.0.
            // The installed version is 1.0.0.0.
            var check = new SerializableUpdateCheckInfo(available, required, new Version(2, 0, 0, 0), null, 0);
            var info = new UpdateInfo(check, new Uri(ManifestUri), new Version(1, 0, 0, 0));
            // LoadUpdateSetting reads the file beside the entry assembly, which a test host does not have.
            typeof(UpdateInfo).GetField("setting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(info, setting);
            Assert.Equal(expected, info.Flags);
        }

        [Fact]
        public void TimeCheckReportsAnErrorWhenNoTimeServerAnswers()
        {
            // With no server given, the time check is expected to return Error rather than throw.
            Assert.Equal(TimeSettingUtil.SyncNtpResult.Error, TimeSettingUtil.SyncNtpServer(null));
        }

        [Fact]
        public void DriverMaintenanceReadsTheDriversRegistry()
        {
            // With no driver registry entry on the test machine, the driver maintenance class
            // should report not installed and version 0.
            Assert.False(HitotoDriverMaintenance.IsInstalled());
            Assert.Equal(0, HitotoDriverMaintenance.GetVersion());
        }

        [Fact]
        public void ProgressFormsShowProgressAndReportCancel()
        {
            RunOnUiThread(() =>
            {
                using (var form = new BackgroundDownloadForm("App", null))
                {
                    var cancelled = false;
                    form.CancelClick += (s, e) => cancelled = true;
                    form.Show();
                    form.SetProgress(40);
                    // The bar is found by control name, searching nested controls too.
                    Assert.Equal(40, ((ProgressBar)form.Controls.Find("progressBar", true)[0]).Value);
                    ((Button)form.Controls.Find("buttonCancel", true)[0]).PerformClick();
                    Assert.True(cancelled && form.Canceled);
                }

                using (var form = new InstallForm("App", null))
                {
                    form.Show();
                    // 500 of 1000 gives 50 percent.
                    form.SetProgress(1000, 500);
                    Assert.Equal(50, form.CompletedPercentage);
                    // Cancel opens a confirmation window titled exactly "App". Shift+Tab moves the
                    // focus to the previous button, and Return presses it.
                    var answer = new Thread(() =>
                    {
                        GuiProcess.Xdotool("search --sync --onlyvisible --name \"^App$\"");
                        Thread.Sleep(500);
                        GuiProcess.Xdotool("key shift+Tab Return");
                    });
                    answer.Start();
                    ((Button)form.Controls.Find("btnCancel", true)[0]).PerformClick();
                    Assert.True(form.Canceled);
                }

                using (var dialog = new InstallErrorDialog { ApplicationName = "App", Message = "failed", Detail = "trace", CanRetry = false })
                {
                    dialog.Show();
                    ((Button)dialog.Controls.Find("btnDetail", true)[0]).PerformClick();
                    // Pressing btnDetail is expected to grow the dialog to 600 px and show the
                    // detail control.
                    Assert.Equal(600, dialog.Height);
                    Assert.True(dialog.Controls.Find("detail", true)[0].Visible);
                }
            });
        }

        /// <summary>
        /// Four levels above the test binaries' folder, then into the rundll32 build output.
        /// </summary>
        private static string Rundll32Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "rundll32", "bin", "Debug");

        /// <summary>
        /// WinForms needs an STA thread. An exception thrown there is captured and rethrown on the
        /// caller's thread, so xUnit sees the failure.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw error;
            }
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Base64 of the SHA-1 of the UTF-8 bytes, the hash format the download items in these
        /// tests carry.
        /// </summary>
        private static string Sha1(string text) => Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Bytes(text)));

        private static string Url(string targetPath) => Uri.UnescapeDataString(new Uri(new Uri(ManifestUri), targetPath).AbsoluteUri).ToLower();
    }
}
