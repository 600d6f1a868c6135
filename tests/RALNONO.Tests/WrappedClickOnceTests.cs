using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The jobs of the ClickOnce wrapper (006) on the ClickOnce stand-in, from a domain that runs
    /// from an installed application folder.
    /// </summary>
    public class WrappedClickOnceTests
    {
        [Fact]
        public void WrapperReadsTheDeploymentAndThePreviousVersionsDataFolder()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var first = server.Install();
                server.Publish("1.1.0.0");
                var second = server.Install();

                var deployment = ClickOnceServer.CreateWrapper(second);
                Assert.True(deployment.IsNetworkDeployed);
                Assert.True(deployment.IsFirstRun);
                Assert.Equal(new Version(1, 1, 0, 0), deployment.CurrentVersion);
                Assert.Equal(server.DeploymentUri, deployment.UpdateLocation);
                Assert.StartsWith(server.DeploymentUri + "#" + server.Name + ".application, Version=1.1.0.0", deployment.UpdatedApplicationFullName);
                Assert.True(Directory.Exists(deployment.DataDirectory));
                Assert.Equal(Path.GetFileName(first), deployment.KerForm);
                Assert.Equal(Path.Combine(ClickOnceServer.StoreRoot, "Data", server.Name, "store", Path.GetFileName(first), "Data"), deployment.PreviousDataDirectory);
                // The manifest bytes are read as UTF-8 and must name the entry exe at the new
                // version.
                Assert.Contains("name=\"RALNONO.Ge.Deployment.Patch.ClickOnce.exe\" version=\"1.1.0.0\"", System.Text.Encoding.UTF8.GetString(deployment.ApplicationManifestBytes));
            }
        }

        [Fact]
        public void WrapperChecksForAnUpdateAndInstallsItWithProgress()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var first = server.Install();
                server.Publish("2.0.0.0", "changed");

                var deployment = ClickOnceServer.CreateWrapper(first);
                var info = deployment.CheckForDetailedUpdate(false);
                Assert.True(info.UpdateAvailable);
                Assert.Equal(new Version(2, 0, 0, 0), info.AvailableVersion);
                Assert.Equal("2.0.0.0", deployment.OnlineDeployManifestInfo.Version);

                var events = new EventSink();
                deployment.UpdateProgressChanged += events.Progress;
                deployment.UpdateCompleted += events.Completed;
                // A second subscriber: each handler hears the completion once.
                var other = new EventSink();
                deployment.UpdateCompleted += other.Completed;
                // The event handlers are attached before UpdateAsync so no progress or completion
                // is missed.
                deployment.UpdateAsync();
                Assert.True(events.Done.WaitOne(60000));
                // After the first completion, the pause leaves time for a repeated completion to
                // arrive before the counts are checked.
                Thread.Sleep(500);
                Assert.Equal(1, events.Completions);
                Assert.Equal(1, other.Completions);
                Assert.Null(events.Error);
                // The last progress report must be 100 percent.
                Assert.Equal(100, events.LastPercentage);
                // The new version is installed beside the old one, in a folder whose name differs
                // only in the version suffix.
                Assert.True(Directory.Exists(first.Replace("_1_0_0_0", "_2_0_0_0")));
            }
        }

        [Fact]
        public void WrapperDownloadsAFileGroupOnDemand()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var folder = server.Install();
                var deployment = ClickOnceServer.CreateWrapper(folder);
                Assert.False(deployment.IsFileGroupDownloaded("Extra"));
                // An unknown group name must throw rather than report false.
                Assert.ThrowsAny<Exception>(() => deployment.IsFileGroupDownloaded("NoSuchGroup"));

                var events = new EventSink();
                deployment.DownloadFileGroupProgressChanged += events.Progress;
                deployment.DownloadFileGroupCompleted += events.GroupCompleted;
                deployment.DownloadFileGroupAsync("Extra");
                Assert.True(events.Done.WaitOne(30000));

                Assert.Null(events.Error);
                Assert.Equal("Extra", events.Group);
                Assert.True(deployment.IsFileGroupDownloaded("Extra"));
                // The group's file lands in the installed folder with its published content.
                Assert.Equal("extra", File.ReadAllText(Path.Combine(folder, "extra.txt")));
            }
        }

        [Fact]
        public void WrapperReportsAFileWhoseHashDoesNotMatch()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var folder = server.Install();
                File.WriteAllText(Path.Combine(server.Publish("1.0.0.0"), "extra.txt.deploy"), "tampered");

                var deployment = ClickOnceServer.CreateWrapper(folder);
                var events = new EventSink();
                deployment.DownloadFileGroupCompleted += events.GroupCompleted;
                deployment.DownloadFileGroupAsync("Extra");
                Assert.True(events.Done.WaitOne(30000));

                Assert.NotNull(events.Error);
                Assert.False(deployment.IsFileGroupDownloaded("Extra"));
            }
        }

        [Fact]
        public void WrapperSetsUpTheProxyLoginWithEncryptedCredentials()
        {
            using (var server = new ClickOnceServer())
            {
                server.Publish("1.0.0.0");
                var deployment = ClickOnceServer.CreateWrapper(server.Install());
                var settings = Path.Combine(server.Folder, "proxy.xml");
                // An empty dictionary, a settings file in the server folder and an entropy string;
                // afterwards the online manifest must still be readable.
                deployment.SetAuthenticatableWebProxy(new Dictionary<string, string>(), settings, "entropy");

                Assert.Equal("1.0.0.0", deployment.OnlineDeployManifestInfo.Version);
            }
        }

        /// <summary>Receives the wrapper's events across the application domains.</summary>
        private sealed class EventSink : MarshalByRefObject
        {
            /// <summary>
            /// Once set, Done stays set, so each sink serves one operation.
            /// </summary>
            public ManualResetEvent Done { get; } = new ManualResetEvent(false);

            public int LastPercentage { get; private set; }

            public Exception Error { get; private set; }

            public int Completions { get; private set; }

            public string Group { get; private set; }

            public void Progress(object sender, SerializableProgressChangedEventArgs e)
            {
                LastPercentage = e.ProgressPercentage;
            }

            /// <summary>
            /// Counts every call, so a handler invoked twice shows 2 instead of 1.
            /// </summary>
            public void Completed(object sender, SerializableAsyncCompletedEventArgs e)
            {
                Error = e.Error;
                Completions++;
                Done.Set();
            }

            /// <summary>
            /// Unlike Completed, this does not count calls; it keeps the last error and group name.
            /// </summary>
            public void GroupCompleted(object sender, SerializableDownloadFileGroupCompletedEventArgs e)
            {
                Error = e.Error;
                Group = e.Group;
                Done.Set();
            }
        }
    }
}
