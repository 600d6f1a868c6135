// Stand-in for Visual Studio's ClickOnce publish, which does not run here. From a folder of built
// files it writes a ClickOnce publish folder with Microsoft.Build.Tasks.Core's ManifestWriter:
//   <publish>/<deploy name>.application                       the deployment manifest
//   <publish>/Application Files/<name>_<version>/<entry>.manifest   the application manifest
//   <publish>/Application Files/<name>_<version>/<file>.deploy     each file
// Usage: ClickOncePublish <build folder> <publish folder> <deploy name>[;<deploy name>...] <version>
//        <entry exe> <deployment provider URL> [<group>=<file>[,<file>...] ...]
// Files named in a group are optional files of that group; the others are required.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
using ManifestIdentity = Microsoft.Build.Tasks.Deployment.ManifestUtilities.AssemblyIdentity;

namespace RALNONO.Stubs.ClickOncePublish
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: ClickOncePublish <build folder> <publish folder> <deploy name>[;...] <version> <entry exe> <provider URL> [<group>=<file>,... ...]");
                return 2;
            }

            string build = Path.GetFullPath(args[0]), publish = Path.GetFullPath(args[1]), version = args[3], entry = args[4];
            var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in args.Skip(6))
            {
                var parts = spec.Split('=');
                foreach (var file in parts[1].Split(','))
                {
                    groups[file] = parts[0];
                }
            }

            var folderName = Path.GetFileNameWithoutExtension(entry) + "_" + version.Replace('.', '_');
            var target = Path.Combine(publish, "Application Files", folderName);
            Directory.CreateDirectory(target);

            // The target framework is fixed at v4.8 here, whereas Visual Studio's publish takes it
            // from the project.
            var application = new ApplicationManifest { TargetFrameworkVersion = "v4.8" };
            application.AssemblyIdentity = new ManifestIdentity(entry, version, null, "neutral", "msil") { Type = "win32" };
            foreach (var path in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                var relative = path.Substring(build.Length + 1);
                File.Copy(path, Path.Combine(target, relative) + ".deploy", true);
                BaseReference reference;
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".exe" || extension == ".dll")
                {
                    var name = AssemblyName.GetAssemblyName(path);
                    var token = name.GetPublicKeyToken();
                    var identity = new ManifestIdentity(name.Name, name.Version.ToString(),
                        token == null || token.Length == 0 ? null : BitConverter.ToString(token).Replace("-", string.Empty), "neutral", "msil");
                    var assembly = new AssemblyReference(path) { AssemblyIdentity = identity, TargetPath = relative };
                    application.AssemblyReferences.Add(assembly);
                    if (string.Equals(relative, entry, StringComparison.OrdinalIgnoreCase))
                    {
                        application.EntryPoint = assembly;
                    }

                    reference = assembly;
                }
                else
                {
                    reference = application.FileReferences.Add(path);
                    reference.TargetPath = relative;
                }

                string group;
                if (groups.TryGetValue(relative, out group))
                {
                    reference.Group = group;
                    reference.IsOptional = true;
                }
            }

            application.ResolveFiles();
            application.UpdateFileInfo("v3.5");
            var applicationPath = Path.Combine(target, entry + ".manifest");
            ManifestWriter.WriteManifest(application, applicationPath, "v3.5");

            foreach (var deployName in args[2].Split(';'))
            {
                // Publisher, install mode, desktop shortcut and file-extension mapping are fixed,
                // and no minimum required version is ever written. Visual Studio's publish takes
                // all of these from the project's publish settings.
                var deploy = new DeployManifest(".NETFramework,Version=v4.8")
                {
                    DeploymentUrl = new Uri(new Uri(args[5]), Uri.EscapeUriString(deployName + ".application")).AbsoluteUri,
                    Install = true,
                    MapFileExtensions = true,
                    CreateDesktopShortcut = true,
                    Product = deployName,
                    Publisher = "RALNONO",
                    MinimumRequiredVersion = null,
                };
                deploy.AssemblyIdentity = new ManifestIdentity(deployName + ".application", version, "0000000000000000", "neutral", "msil");
                var manifestReference = new AssemblyReference(applicationPath)
                {
                    ReferenceType = AssemblyReferenceType.ClickOnceManifest,
                    AssemblyIdentity = application.AssemblyIdentity,
                    TargetPath = Path.Combine("Application Files", folderName, entry + ".manifest").Replace('/', '\\'),
                };
                deploy.AssemblyReferences.Add(manifestReference);
                deploy.EntryPoint = manifestReference;
                deploy.ResolveFiles();
                deploy.UpdateFileInfo("v3.5");
                ManifestWriter.WriteManifest(deploy, Path.Combine(publish, deployName + ".application"), "v3.5");
                Console.WriteLine("published " + deployName + " " + version);
            }

            return 0;
        }
    }
}
