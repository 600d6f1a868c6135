using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The programs as a user starts them: the setup (008) installs CREACOMPO II Torso from the
    /// intranet server stand-in and starts it; the entry client (007), opened through the rundll32
    /// stand-in, starts the loader (010), which updates the install and starts the main program.
    /// </summary>
    public class IntranetDeploymentTests
    {
        /// <summary>
        /// Path under the publish root that Publish targets, the same path the deployment URL names
        /// on the server.
        /// </summary>
        private const string AppFolder = "Home/Application/Crea2Torso";

        [Fact]
        public void SetupInstallsFromTheIntranetServerAndTheClientStartsTheMainProgramThroughTheLoader()
        {
            using (var installation = new Installation())
            {
                // The uninstall subkey is found by a recursive search because its name is not
                // fixed here; Single fails the test unless exactly one values.xml was written.
                var uninstall = Directory.GetFiles(installation.Folder.Combine(".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall"), "values.xml", SearchOption.AllDirectories);
                Assert.Contains("CREACOMPO II Torso(x64)", File.ReadAllText(uninstall.Single()));
                Assert.Contains("<Host>127.0.0.1</Host>", File.ReadAllText(installation.LocationFile));

                // The first run of the version puts the support shortcut beside the desktop and start-menu .appref-ms.
                var shortcuts = Directory.GetFiles(installation.Folder.Path, "*.appref-ms", SearchOption.AllDirectories).Where(f => !f.Contains(".local")).ToArray();
                Assert.Equal(2, shortcuts.Length);
                // Each shortcut's folder must hold exactly one .url file, the support shortcut.
                Assert.All(shortcuts, f => Assert.Single(Directory.GetFiles(Path.GetDirectoryName(f), "*.url")));
                // Tm2ClassId waits up to 30 seconds for the association file and throws if it
                // lacks a Guid value, so this checks that the client wrote the association.
                Assert.NotNull(installation.Tm2ClassId());
            }
        }

        [Fact]
        public void SetupWithTheServerDownAndNoLocalCopySaysTheInstallFileIsMissing()
        {
            using (var folder = Prepare())
            using (var setup = new GuiProcess(folder.Combine("setup", "CREACOMPOIITorsoSetup.exe"), folder.Path))
            {
                // The setup shows a message box with an OK button; Return closes it, after which
                // the setup must exit without creating the ClickOnce store folder.
                Assert.True(setup.WaitForWindow("OK"));
                setup.Press("Return");
                Assert.True(setup.WaitForExit());
                Assert.False(Directory.Exists(folder.Combine(".local", "share", "Apps")));
            }
        }

        [Fact]
        public void ATm2FileOpenedThroughItsAssociationReachesTheMainProgram()
        {
            using (var installation = new Installation())
            {
                // With the main program stopped, the opened file has to start it anew, and the
                // process started through rundll32 prints "started: " with the file path.
                installation.StopMainProgram();
                using (var client = installation.OpenTm2File())
                {
                    Assert.True(WaitFor(() => client.Output.Contains("started: " + installation.Tm2File), 60));
                }
            }
        }

        [Fact]
        public void ATm2FileOpenedWhileTheMainProgramRunsGoesToItOverThePipe()
        {
            using (var installation = new Installation())
            using (installation.OpenTm2File())
            {
                // Here the main program started by the setup is still running, so the file must
                // reach it instead; the setup's output shows the quoted path as received.
                Assert.True(WaitFor(() => installation.Setup.Output.Contains("received: \"" + installation.Tm2File + "\""), 30));
            }
        }

        [Fact]
        public void ClientStartedOutsideClickOnceSaysItIsNotNetworkDeployed()
        {
            using (var folder = new TestFolder())
            {
                // The client is run straight from its build folder, not from an installation, so
                // it is not network deployed.
                var client = Path.Combine(Repository, "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient", "bin", "Debug", "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe");
                using (var process = new GuiProcess(client, folder.Path))
                {
                    // The dialog is titled with the exe name; Return closes it and the process
                    // must then end.
                    Assert.True(process.WaitForWindow("RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe"));
                    process.Press("Return");
                    Assert.True(process.WaitForExit());
                }
            }
        }

        [Fact]
        public void ClientShowsTheStartupErrorDialogWhenTheLoaderIsMissing()
        {
            using (var installation = new Installation())
            {
                installation.StopMainProgram();
                // The loader is deleted from the newest version folder, so the client cannot start
                // it and must show the dialog and log "did not start.".
                File.Delete(Path.Combine(installation.ApplicationFolder, "CREACOMPOIITorsoLoader.exe"));
                using (var client = installation.Open("ShOpenVerbShortcut \"" + installation.DesktopShortcut + "\""))
                {
                    Assert.True(client.WaitForWindow("RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe"));
                    Assert.Contains(Directory.GetFiles(installation.Folder.Combine(".local", "share", "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient"), "*.log", SearchOption.AllDirectories),
                        log => File.ReadAllText(log).Contains("CREACOMPOIITorsoLoader.exe did not start."));
                }
            }
        }

        [Fact]
        public void LoaderInstallsAPublishedUpdateAndCarriesTheDataFolderOver()
        {
            using (var installation = new Installation())
            {
                installation.StopMainProgram();
                installation.Publish("1.1.0.0");
                using (var client = installation.Open("ShOpenVerbShortcut \"" + installation.DesktopShortcut + "\""))
                {
                    // The longer wait leaves time for downloading and installing the update before
                    // the main program starts.
                    Assert.True(WaitFor(() => client.Output.Contains("started: "), 120));
                }

                // ApplicationFolder takes the last folder in name order, so the _1_1_0_0 folder
                // wins over _1_0_0_0 once the update is installed.
                Assert.EndsWith("_1_1_0_0", installation.ApplicationFolder);
                Assert.Equal(2, Directory.GetFiles(installation.Folder.Combine(".local", "share", "Apps", "2.0", "Data"), "location.xml", SearchOption.AllDirectories).Length);
            }
        }

        [Fact]
        public void LoaderWithoutLocationXmlStartsTheMainProgramWithoutAskingTheServer()
        {
            using (var installation = new Installation())
            {
                installation.StopMainProgram();
                File.Delete(installation.LocationFile);
                installation.Publish("1.1.0.0");
                using (var client = installation.Open("ShOpenVerbShortcut \"" + installation.DesktopShortcut + "\""))
                {
                    Assert.True(WaitFor(() => client.Output.Contains("started: "), 60));
                }

                Assert.EndsWith("_1_0_0_0", installation.ApplicationFolder);
            }
        }

        [Fact]
        public void LoaderWithTheServerDownLogsTheUnreachableManifestAndStartsTheMainProgram()
        {
            using (var installation = new Installation())
            {
                installation.StopMainProgram();
                // With the server killed the deployment manifest cannot be fetched; the loader
                // must still start the main program and log "cannot be reached.".
                installation.StopServer();
                using (var client = installation.Open("ShOpenVerbShortcut \"" + installation.DesktopShortcut + "\""))
                {
                    Assert.True(WaitFor(() => client.Output.Contains("started: "), 60));
                }

                Assert.Contains(Directory.GetFiles(installation.Folder.Combine(".local", "share", "CREACOMPOIITorsoLoader"), "*.log", SearchOption.AllDirectories),
                    log => File.ReadAllText(log).Contains("cannot be reached."));
            }
        }

        /// <summary>
        /// Four levels above the test assembly's folder; every project, stub and bin/Debug path in
        /// these tests is built from it.
        /// </summary>
        internal static string Repository => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>Publishes the client, the loader and the main program, and lays out the setup with host=127.0.0.1.</summary>
        private static TestFolder Prepare()
        {
            var folder = new TestFolder();
            // The "x" only makes Combine create folder/build; the files are copied into its
            // parent, folder/build, which Publish reads.
            var build = folder.Combine("build", "x");
            foreach (var project in new[] { "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient", "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoLoader", Path.Combine("stubs", "CREACOMPOIITorso") })
            {
                // Debug symbols are skipped; a file of the same name from a later project
                // overwrites the earlier one.
                foreach (var file in Directory.GetFiles(Path.Combine(Repository, project, "bin", "Debug")).Where(f => !f.EndsWith(".pdb")))
                {
                    File.Copy(file, Path.Combine(Path.GetDirectoryName(build), Path.GetFileName(file)), true);
                }
            }

            Publish(folder, "1.0.0.0");
            foreach (var file in Directory.GetFiles(Path.Combine(Repository, "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoSetup", "bin", "Debug")))
            {
                File.Copy(file, folder.Combine("setup", Path.GetFileName(file)), true);
            }

            var config = folder.Combine("setup", "CREACOMPOIITorsoSetup.exe.config");
            // Only the exact text key="host" value="" is replaced; if the config holds anything
            // else, it is left unchanged.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"host\" value=\"\"", "key=\"host\" value=\"127.0.0.1\""));

            // The stand-in for Windows' version record, which the system requirement check reads.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("CurrentVersion", "6.1");
                key.SetValue("ProductName", "Windows 7 Professional");
                key.SetValue("InstallationType", "Client");
            }

            // The stub folder goes first on PATH of this process, and child processes inherit it,
            // so a started rundll32 resolves to the stub.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs", "rundll32", "bin", "Debug") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return folder;
        }

        private static void Publish(TestFolder folder, string version)
        {
            // Runs the publishing tool under Mono on the build folder, with the product names,
            // version, entry exe, deployment URL and main group; Combine with "x" creates the
            // Crea2Torso folder and "/.." points back at it.
            Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClickOncePublish.exe") + "\" \"" + folder.Combine("build") + "\" \"" + folder.Combine("root", AppFolder, "x") + "/..\" "
                + "\"CREACOMPO II Torso(x64);CREACOMPO II Torso\" " + version + " RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe "
                + "\"http://clickonce.example/Home/Application/Crea2Torso/CREACOMPO II Torso(x64).application\" MainGroup=CREACOMPOIITorso.exe");
        }

        private static string Ps()
        {
            // Lists every process with its parent, elapsed time and state, for the report when the
            // setup times out.
            using (var process = Process.Start(new ProcessStartInfo("ps", "-eo pid,ppid,etime,stat,args") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The output is read to the end before WaitForExit so a full pipe cannot block the
                // child; the exit code is not checked.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Polls every 500 ms until the condition holds or the time is up, so 60 seconds gives
        /// about 120 checks; an exception from the condition is not caught.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (condition())
                {
                    return true;
                }

                Thread.Sleep(500);
            }

            return false;
        }

        /// <summary>
        /// Version 1.0.0.0 installed by the setup from the intranet server stand-in, which goes on
        /// serving; the main program that the setup started is still running.
        /// </summary>
        private sealed class Installation : IDisposable
        {
            private readonly Process server;

            public Installation()
            {
                Folder = Prepare();
                // "x/.." resolves to folder/root, which Combine has created; the server serves it
                // on 127.0.0.1.
                server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Repository, "stubs", "IntranetServer", "bin", "Debug", "IntranetServer.exe") + "\" \"" + Folder.Combine("root", "x") + "/..\" 127.0.0.1")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the server writes its first line, taken as the sign it is ready
                // before the setup starts.
                server.StandardOutput.ReadLine();
                Setup = new GuiProcess(Folder.Combine("setup", "CREACOMPOIITorsoSetup.exe"), Folder.Path);
                // Any output line starting with "started:" counts; null lines are skipped.
                var started = WaitFor(() => Setup.Output.Any(l => l != null && l.StartsWith("started:")), 120);

                // The loader waits two seconds for the main program to settle before it ends.
                Thread.Sleep(4000);
                // A constructor that throws never reaches the using's Dispose, so it gathers the
                // temp folder's setup logs and a process list, then cleans up itself.
                if (!started)
                {
                    // What was running, and the setup's log, for a run that hangs.
                    var report = string.Join("\n", Directory.GetFiles(Path.GetTempPath(), "*SetupLog.txt").Select(File.ReadAllText)) + Ps();
                    Dispose();
                    throw new TimeoutException("the setup did not start the main program\n" + report);
                }
            }

            public TestFolder Folder { get; }

            public GuiProcess Setup { get; }

            /// <summary>
            /// Each read rewrites folder/sample.tm2 with "torso" and returns its path.
            /// </summary>
            public string Tm2File => Folder.Write("sample.tm2", "torso");

            /// <summary>
            /// Single throws unless exactly one location.xml exists, e.g. after it was deleted or
            /// after an update left two.
            /// </summary>
            public string LocationFile => Directory.GetFiles(Folder.Combine(".local", "share", "Apps", "2.0", "Data"), "location.xml", SearchOption.AllDirectories).Single();

            /// <summary>The folder of the newest installed version.</summary>
            public string ApplicationFolder => Directory.GetDirectories(Folder.Combine(".local", "share", "Apps", "2.0", "CREACOMPO II Torso(x64)", "store"), "RALNONO*").OrderBy(d => d).Last();

            public string DesktopShortcut => Folder.Combine("Desktop", "CREACOMPO II Torso(x64).appref-ms");

            /// <summary>The class the client's .tm2 association names, once the client has attached it.</summary>
            public string Tm2ClassId()
            {
                // Mono keeps each registry key as a values.xml in a lower-case folder path under
                // ~/.mono/registry.
                var values = Folder.Combine(".mono", "registry", "CurrentUser", "software", "classes", ".tm2", "values.xml");
                WaitFor(() => File.Exists(values), 30);
                // If the file did not appear within 30 seconds Load throws; Single throws if the
                // Guid value is missing or repeated.
                return XDocument.Load(values).Root.Elements("value").Single(v => (string)v.Attribute("name") == "Guid").Value;
            }

            /// <summary>Opens the application the way Windows does, through rundll32.exe dfshim.dll.</summary>
            public GuiProcess Open(string entryPoint)
            {
                // The stub gets "dfshim.dll," plus the entry point as one argument, as rundll32
                // receives it.
                return new GuiProcess(Path.Combine(Repository, "stubs", "rundll32", "bin", "Debug", "rundll32.exe"), Folder.Path, "dfshim.dll," + entryPoint);
            }

            public GuiProcess OpenTm2File()
            {
                // The class id comes from the association the client wrote; the file path is
                // quoted for paths with spaces.
                return Open("ShOpenVerbExtension " + Tm2ClassId() + " \"" + Tm2File + "\"");
            }

            public void Publish(string version)
            {
                IntranetDeploymentTests.Publish(Folder, version);
            }

            public void StopServer()
            {
                // Kills only a running server, so a test can stop it and Dispose can call this
                // again.
                if (!server.HasExited)
                {
                    server.Kill();
                    server.WaitForExit();
                }
            }

            /// <summary>Stops the main program and a loader that is still running.</summary>
            public void StopMainProgram()
            {
                // Under Mono a managed exe runs as mono-sgen, which GetProcessesByName does not name.
                Run("pkill", "-f CREACOMPOIITorso");
                // Gives the killed processes time to end before the test goes on.
                Thread.Sleep(500);
            }

            public void Dispose()
            {
                // The wait first lets a loader or main program that is still starting be caught by
                // pkill; the folder is deleted last, after the processes using it are stopped.
                Thread.Sleep(4000);
                StopMainProgram();
                StopServer();
                Setup.Dispose();
                Folder.Dispose();
            }
        }
    }
}
