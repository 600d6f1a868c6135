/*
 * Sets up a private ClickOnce deployment for one test. The constructor copies the test output into
 * a build folder. Publish writes the Extra file and runs the publish tool under mono into the
 * publish folder that StaticServer serves. Install downloads the deployment from DeploymentUri
 * into the per-user store. Publish must run before Install and can be called again with a newer
 * version. The random Name keeps each instance's temp folder, store folders and uninstall entry
 * apart, and Dispose removes all three.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using RALNONO.Ge.ClickOnce.WrappedClickOnce;

namespace RALNONO.Tests
{
    /// <summary>
    /// A ClickOnce intranet server on 127.0.0.1 for the tests: it publishes versions of an application
    /// (the tests' own assemblies, with the optional file group "Extra") with the publish stand-in,
    /// serves the publish folder over HTTP, and installs through the ClickOnce stand-in.
    /// </summary>
    internal sealed class ClickOnceServer : IDisposable
    {
        private readonly StaticServer server;
        private readonly string build;

        public ClickOnceServer()
        {
            // Takes eight hex digits of a new GUID, giving a name like TestApp1a2b3c4d; the same
            // name becomes the temp folder, the deployment file, the store folders and the
            // DisplayName that Dispose looks for.
            Name = "TestApp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Folder = Path.Combine(Path.GetTempPath(), Name);
            build = Path.Combine(Folder, "build");
            Directory.CreateDirectory(build);
            // Copies the test output's assemblies and programs but leaves out the xunit and test
            // platform files, so only the tests' own code and its references are published.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe"))
                .Where(f => !Path.GetFileName(f).StartsWith("xunit") && !Path.GetFileName(f).StartsWith("Microsoft.TestPlatform") && !Path.GetFileName(f).StartsWith("Microsoft.VisualStudio")))
            {
                File.Copy(file, Path.Combine(build, Path.GetFileName(file)));
            }

            server = new StaticServer(Path.Combine(Folder, "publish"));
        }

        public string Name { get; }

        public string Folder { get; }

        public Uri DeploymentUri => new Uri(server.Url + Name + ".application");

        public string Publish(string version, string extra = "extra")
        {
            // extra.txt is rewritten before every publish, so each version carries the given text
            // in its Extra file group.
            File.WriteAllText(Path.Combine(build, "extra.txt"), extra);
            var publish = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClickOncePublish.exe");
            // Passes the build folder, the publish folder, the name, the version, the entry
            // program, the deployment URL and the Extra group made of extra.txt, in that order.
            var startInfo = new ProcessStartInfo("mono", "\"" + publish + "\" \"" + build + "\" \"" + Path.Combine(Folder, "publish") + "\" " + Name + " " + version
                + " RALNONO.Ge.Deployment.Patch.ClickOnce.exe " + DeploymentUri + " Extra=extra.txt") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                // Reads the redirected output to its end before WaitForExit, so a full output pipe
                // cannot block the tool while the test waits for it to exit.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            return Path.Combine(Folder, "publish", "Application Files", "RALNONO.Ge.Deployment.Patch.ClickOnce_" + version.Replace('.', '_'));
        }

        /// <summary>Installs the published version as the setup does, and returns its application folder.</summary>
        public string Install()
        {
            var done = new ManualResetEvent(false);
            Exception error = null;
            // The false argument asks for the application not to be launched in a host process,
            // only downloaded.
            using (var manager = new InPlaceHostingManager(DeploymentUri, false))
            {
                manager.GetManifestCompleted += (s, e) => { error = e.Error; done.Set(); };
                manager.GetManifestAsync();
                done.WaitOne(30000);
                if (error != null)
                {
                    throw error;
                }

                // Without the reset, the event still set by the manifest step would let the next
                // WaitOne return before the download has finished.
                done.Reset();
                manager.DownloadApplicationCompleted += (s, e) => { error = e.Error; done.Set(); };
                manager.DownloadApplicationAsync();
                done.WaitOne(60000);
                if (error != null)
                {
                    throw error;
                }
            }

            // Skips the manifests folder and returns the store subfolder whose name sorts last.
            return Directory.GetDirectories(Path.Combine(StoreRoot, Name, "store")).Where(d => Path.GetFileName(d) != "manifests").OrderBy(d => d).Last();
        }

        public static string StoreRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");

        /// <summary>Creates the wrapper in a domain that runs from an application folder, as the loader does.</summary>
        public static WrappedApplicationDeployment CreateWrapper(string applicationFolder)
        {
            var domain = AppDomain.CreateDomain("deployment", null, new AppDomainSetup { ApplicationBase = applicationFolder });
            var type = typeof(WrappedApplicationDeployment);
            // BindingFlags.NonPublic is needed because the wrapper's constructor is not public;
            // the instance is created inside the new domain, so it loads from applicationFolder.
            return (WrappedApplicationDeployment)domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName, false,
                BindingFlags.NonPublic | BindingFlags.Instance, null, null, null, null);
        }

        public void Dispose()
        {
            server.Dispose();
            // Removes the temp folder with build and publish, the application's store folder and
            // its data folder, skipping any that do not exist.
            foreach (var folder in new[] { Folder, Path.Combine(StoreRoot, Name), Path.Combine(StoreRoot, "Data", Name) })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            {
                // An absent Uninstall key gives an empty list instead of a null reference.
                foreach (var key in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    using (var entry = uninstall.OpenSubKey(key))
                    {
                        // The entry's handle is closed by its using block before DeleteSubKeyTree
                        // removes the key, and only keys whose DisplayName is this Name are
                        // deleted.
                        if (entry.GetValue("DisplayName") as string != Name)
                        {
                            continue;
                        }
                    }

                    uninstall.DeleteSubKeyTree(key);
                }
            }
        }
    }
}
