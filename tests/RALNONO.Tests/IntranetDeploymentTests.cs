using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The programs as a user starts them: the setup (008) installs CREACOMPO II Torso from the
    /// intranet server stand-in and starts it; the entry client (007) starts the loader (010), which
    /// starts the main program.
    /// </summary>
    public class IntranetDeploymentTests
    {
        private const string AppFolder = "Home/Application/Crea2Torso";

        [Fact]
        public void SetupInstallsFromTheIntranetServerAndTheClientStartsTheMainProgramThroughTheLoader()
        {
            using (var folder = Prepare())
            using (Serve(folder))
            using (var setup = new GuiProcess(folder.Combine("setup", "CREACOMPOIITorsoSetup.exe"), folder.Path))
            {
                Assert.True(WaitFor(() => setup.Output.Any(l => l != null && l.StartsWith("started:")), 120));

                var uninstall = Directory.GetFiles(folder.Combine(".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall"), "values.xml", SearchOption.AllDirectories);
                Assert.Contains("CREACOMPO II Torso(x64)", File.ReadAllText(uninstall.Single()));
                var location = Directory.GetFiles(folder.Combine(".local", "share", "Apps", "2.0", "Data"), "location.xml", SearchOption.AllDirectories).Single();
                Assert.Contains("<Host>127.0.0.1</Host>", File.ReadAllText(location));
            }

            // The loader waits two seconds for the main program to settle before it ends.
            Thread.Sleep(4000);
            StopMainProgram();
        }

        [Fact]
        public void SetupWithTheServerDownAndNoLocalCopySaysTheInstallFileIsMissing()
        {
            using (var folder = Prepare())
            using (var setup = new GuiProcess(folder.Combine("setup", "CREACOMPOIITorsoSetup.exe"), folder.Path))
            {
                Assert.True(setup.WaitForWindow("OK"));
                setup.Press("Return");
                Assert.True(setup.WaitForExit());
                Assert.False(Directory.Exists(folder.Combine(".local", "share", "Apps")));
            }
        }

        [Fact]
        public void ClientStartedOutsideClickOnceSaysItIsNotNetworkDeployed()
        {
            using (var folder = new TestFolder())
            {
                var client = Path.Combine(Repository, "007_RALNONOGeClickOnceIntranetCrea2T", "bin", "Debug", "RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe");
                using (var process = new GuiProcess(client, folder.Path))
                {
                    Assert.True(process.WaitForWindow("RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe"));
                    process.Press("Return");
                    Assert.True(process.WaitForExit());
                }
            }
        }

        private static string Repository => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        /// <summary>Publishes the client, the loader and the main program, and lays out the setup with host=127.0.0.1.</summary>
        private static TestFolder Prepare()
        {
            var folder = new TestFolder();
            var build = folder.Combine("build", "x");
            foreach (var project in new[] { "007_RALNONOGeClickOnceIntranetCrea2T", "010_RALNONOGeClickOnceIntranetCrea2T", Path.Combine("stubs", "CREACOMPOIITorso") })
            {
                foreach (var file in Directory.GetFiles(Path.Combine(Repository, project, "bin", "Debug")).Where(f => !f.EndsWith(".pdb")))
                {
                    File.Copy(file, Path.Combine(Path.GetDirectoryName(build), Path.GetFileName(file)), true);
                }
            }

            Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClickOncePublish.exe") + "\" \"" + Path.GetDirectoryName(build) + "\" \"" + folder.Combine("root", AppFolder, "x") + "/..\" "
                + "\"CREACOMPO II Torso(x64);CREACOMPO II Torso\" 1.0.0.0 RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.exe "
                + "\"http://clickonce.example/Home/Application/Crea2Torso/CREACOMPO II Torso(x64).application\" MainGroup=CREACOMPOIITorso.exe");
            foreach (var file in Directory.GetFiles(Path.Combine(Repository, "008_RALNONOGeClickOnceIntranetCrea2T", "bin", "Debug")))
            {
                File.Copy(file, folder.Combine("setup", Path.GetFileName(file)), true);
            }

            var config = folder.Combine("setup", "CREACOMPOIITorsoSetup.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"host\" value=\"\"", "key=\"host\" value=\"127.0.0.1\""));

            // The stand-in for Windows' version record, which the system requirement check reads.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("CurrentVersion", "6.1");
                key.SetValue("ProductName", "Windows 7 Professional");
                key.SetValue("InstallationType", "Client");
            }

            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs", "rundll32", "bin", "Debug") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return folder;
        }

        private static IDisposable Serve(TestFolder folder)
        {
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Repository, "stubs", "IntranetServer", "bin", "Debug", "IntranetServer.exe") + "\" \"" + folder.Combine("root", "x") + "/..\" 127.0.0.1")
                { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            return new Stopper(server);
        }

        private static void StopMainProgram()
        {
            // Under Mono a managed exe started by another program runs as mono-sgen, which GetProcessesByName does not name.
            Run("pkill", "-f CREACOMPOIITorso.exe");
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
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

        private sealed class Stopper : IDisposable
        {
            private readonly Process process;

            public Stopper(Process process)
            {
                this.process = process;
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
