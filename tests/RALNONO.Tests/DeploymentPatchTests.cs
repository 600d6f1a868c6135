/*
 * Runs the patch program under mono as a GUI process, with HOME pointed at a temp folder. That
 * folder holds the published .application, the setup script and its config, and the license file,
 * and the installed version goes into a per-user Uninstall entry. An HttpListener on localhost
 * answers every request under /Home/Application/ with a manifest of a chosen version. Each test
 * answers the dialogs with key presses, then checks only the setup config's host value and the
 * setup-ran marker the script leaves. The server-side tests register a wizard folder under HKLM
 * and start the patch through a copy of /bin/sh named as a patch file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace RALNONO.Tests
{
    /// <summary>
    /// The client path of the deployment patch (009): from a publish tree and an installed app, it
    /// asks for the license server, checks the server's installer and points the setup at it. Its
    /// server path: with the Crea2Server wizard installed, it copies the patch file that started it
    /// into the wizard's folder and starts the wizard.
    /// </summary>
    public class DeploymentPatchTests
    {
        /// <summary>
        /// Title of the patch's message boxes; the stop cases wait for a second visible window with
        /// this title.
        /// </summary>
        private const string Caption = "ClickOnce Deployment Patch";
        /// <summary>
        /// The path of the published .application under HOME.
        /// </summary>
        private const string AppFile = "Home/Application/CREA2Torso/CREACOMPO II Torso(x64).application";
        /// <summary>
        /// The setup config starts with an empty host; success rewrites it to the chosen server.
        /// </summary>
        private const string Config = "<configuration><appSettings><add key=\"host\" value=\"\" /></appSettings></configuration>";

        [Fact]
        public void PatchPointsTheSetupAtTheChosenServerAndRunsIt()
        {
            using (var folder = Prepare("1.2.0.3", "1.2.0.5"))
            using (ServeApplication("1.2.0.7"))
            using (var patch = new GuiProcess(folder.Combine("RALNONO.Ge.Deployment.Patch.ClickOnce.exe"), folder.Path))
            {
                Assert.True(patch.WaitForWindow("Choose the type"));
                // Return accepts the default choice in the type dialog.
                patch.Press("Return");
                Assert.True(patch.WaitForExit());

                // The config is expected to hold "LOCALHOST" in upper case, although the license
                // file says "localhost".
                Assert.Contains("value=\"LOCALHOST\"", File.ReadAllText(folder.Combine("CREACOMPOIITorsoSetup.exe.config")));
                Assert.True(File.Exists(folder.Combine("setup-ran")));
            }
        }

        [Theory]
        [InlineData(null, "1.2.0.5", null)]           // not installed
        [InlineData("1.2.0.3", null, null)]           // no .application: version info not found
        [InlineData("1.2.0.9", "1.2.0.5", null)]      // a newer version is installed
        [InlineData("1.2.0.3", "1.2.0.5", "1.2.0.4")] // the installer on the server is older
        [InlineData("1.2.0.3", "1.2.0.5", "none")]    // the server does not answer
        public void PatchStopsWithAMessageAndLeavesTheSetupAlone(string installed, string published, string onServer)
        {
            // Both null and "none" start no listener; a using over null simply disposes nothing.
            using (var folder = Prepare(installed, published))
            using (onServer == null || onServer == "none" ? null : ServeApplication(onServer))
            using (var patch = new GuiProcess(folder.Combine("RALNONO.Ge.Deployment.Patch.ClickOnce.exe"), folder.Path))
            {
                // The type dialog appears whenever a server is named, including the unanswered
                // "none".
                if (onServer != null)
                {
                    Assert.True(patch.WaitForWindow("Choose the type"));
                    patch.Press("Return");
                }

                Assert.True(patch.WaitForWindow(Caption, 2));
                patch.Press("Return");
                Assert.True(patch.WaitForExit());

                // The host stays empty and the setup script never runs.
                Assert.Contains("value=\"\"", File.ReadAllText(folder.Combine("CREACOMPOIITorsoSetup.exe.config")));
                Assert.False(File.Exists(folder.Combine("setup-ran")));
            }
        }

        [Fact]
        public void ServerPatchLandsInTheWizardFolderBesideTheNewestOlderCopyAndStartsTheWizard()
        {
            using (var wizard = new Crea2Server("TS01_2.0.0.1_Patch.exe", "TS01_2.0.0.2_Patch.exe"))
            using (var patch = wizard.StartPatch("TS01_2.0.1.0_Patch.exe"))
            {
                Assert.True(patch.WaitForExit());
                // Output arrives asynchronously, so it is polled for up to 30 s after exit.
                Assert.True(IntranetDeploymentTests.WaitFor(() => patch.Output.Contains("patch file: " + wizard.Folder.Combine("TS01", "TS01_2.0.1.0_Patch.exe")), 30));
                Assert.Equal(new[] { "TS01_2.0.0.2_Patch.exe", "TS01_2.0.1.0_Patch.exe" }, wizard.PatchFiles());
            }
        }

        [Theory]
        [InlineData("TS01_2.0.1.0_Patch.exe")] // the same file
        [InlineData("TS01_2.0.2.0_Patch.exe")] // a newer version
        public void ServerPatchStopsWhenTheSameOrANewerVersionIsThere(string there)
        {
            using (var wizard = new Crea2Server(there))
            using (var patch = wizard.StartPatch("TS01_2.0.1.0_Patch.exe"))
            {
                Assert.True(patch.WaitForWindow(Caption, 2));
                patch.Press("Return");
                Assert.True(patch.WaitForExit());
                // The existing copy stays the only file, and its "old copy" content shows it was
                // not overwritten.
                Assert.Equal(new[] { there }, wizard.PatchFiles());
                Assert.Equal("old copy", File.ReadAllText(wizard.Folder.Combine("TS01", there)));
                Assert.DoesNotContain("Wizard stand-in started", patch.Output);
            }
        }

        /// <summary>
        /// A null installed skips the registry entry, and a null published skips the .application.
        /// </summary>
        private static TestFolder Prepare(string installed, string published)
        {
            var folder = new TestFolder();
            folder.CopyProgram("RALNONO.Ge.Deployment.Patch.ClickOnce.exe");
            if (published != null)
            {
                folder.Write(AppFile, Manifest(published));
            }

            if (installed != null)
            {
                folder.WriteUserRegistry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\0123456789abcdef", new Dictionary<string, string>
                {
                    { "DisplayName", "CREACOMPO II Torso(x64)" },
                    { "DisplayVersion", installed },
                    { "ShortcutAppId", "http://localhost/Home/Application/CREA2Torso/CREACOMPO II Torso(x64).application#CREACOMPO II Torso(x64).application" },
                });
            }

            folder.Write(".local/share/SafeNet Sentinel/Sentinel LDK/hasp_114771.ini", "SERVERADDR = localhost\n");
            folder.Write("CREACOMPOIITorsoSetup.exe.config", Config);
            // The setup is a shell script that creates setup-ran beside itself; it needs chmod +x
            // to be executable.
            var setup = folder.Write("CREACOMPOIITorsoSetup.exe", "#!/bin/sh\ntouch \"$(dirname \"$0\")/setup-ran\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + setup + "\"").WaitForExit();
            return folder;
        }

        private static string Manifest(string version)
        {
            // A minimal deployment manifest: only the assemblyIdentity name and version.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><asmv1:assembly manifestVersion=\"1.0\" xmlns:asmv1=\"urn:schemas-microsoft-com:asm.v1\">"
                + "<assemblyIdentity name=\"CREACOMPO II Torso(x64).application\" version=\"" + version + "\" xmlns=\"urn:schemas-microsoft-com:asm.v1\" /></asmv1:assembly>";
        }

        /// <summary>The license server's web server: port 80, since the patch builds http://server/... URLs.</summary>
        private static HttpListener ServeApplication(string version)
        {
            var listener = new HttpListener();
            // The same body goes back for any path under this prefix.
            listener.Prefixes.Add("http://localhost:80/Home/Application/");
            listener.Start();
            var body = Encoding.UTF8.GetBytes(Manifest(version));
            new Thread(() =>
            {
                try
                {
                    // The loop ends when the listener is disposed: GetContext then throws, and the
                    // exception is swallowed. As a background thread it does not keep the test
                    // process alive.
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException)
                {
                }
                catch (System.ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// The Crea2Server wizard (stand-in) installed where its HKLM Uninstall entry says, with copies
        /// of patch files in its TS01 folder; the patch program is started by a patch file, a copy of
        /// /bin/sh, as its parent process.
        /// </summary>
        private sealed class Crea2Server : IDisposable
        {
            private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Crea2Server";

            /// <summary>
            /// Copies the wizard's build output into Folder, then writes each named patch file into
            /// TS01 with the text "old copy".
            /// </summary>
            public Crea2Server(params string[] copies)
            {
                foreach (var file in Directory.GetFiles(Path.Combine(IntranetDeploymentTests.Repository, "stubs", "Wizard", "bin", "Debug")))
                {
                    File.Copy(file, Folder.Combine(Path.GetFileName(file)));
                }

                foreach (var copy in copies)
                {
                    Folder.Write(Path.Combine("TS01", copy), "old copy");
                }

                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", "Crea2Server");
                    // InstallLocation is where the patch finds the wizard folder.
                    key.SetValue("InstallLocation", Folder.Path);
                }
            }

            public TestFolder Folder { get; } = new TestFolder();

            private TestFolder PatchFolder { get; } = new TestFolder();

            public GuiProcess StartPatch(string patchFile)
            {
                // The program sits in its own folder, apart from the wizard's. The launcher is
                // /bin/sh copied under the patch file's name, so that name is the parent process.
                var program = PatchFolder.CopyProgram("RALNONO.Ge.Deployment.Patch.ClickOnce.exe");
                var launcher = PatchFolder.Combine(patchFile);
                File.Copy("/bin/sh", launcher);
                System.Diagnostics.Process.Start("chmod", "+x \"" + launcher + "\"").WaitForExit();
                // The trailing "; :" keeps sh from replacing itself with mono, so the shell stays
                // running as the program's parent.
                return new GuiProcess(program, PatchFolder.Path, "-c \"mono '" + program + "'; :\"", launcher);
            }

            public string[] PatchFiles()
            {
                // Ordinal sorting gives a stable order to compare against.
                return Directory.GetFiles(Folder.Combine("TS01")).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            }

            public void Dispose()
            {
                // Passing false means no exception if the key is already gone.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                Folder.Dispose();
                PatchFolder.Dispose();
            }
        }
    }
}
