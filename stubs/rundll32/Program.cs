// Stand-in for "rundll32.exe dfshim.dll,<entry point>", the way Windows opens a ClickOnce
// application, for the three entry points this project uses:
//   ShOpenVerbShortcut <.appref-ms path>   ShOpenVerbApplication <deployment URL>
//   ShOpenVerbExtension {CLSID} <file>     (the file association that ExtensionSettings writes)
//   ShArpMaintain <deployment identity>    (the Uninstall entry's command: a dialog that removes the application)
// It finds the newest install in the ClickOnce stand-in's store and runs its entry exe the way the
// ClickOnce host does: in an application domain whose base is the application folder and whose
// activation context (the application's full identity) and activation data (the opened file) are
// set, so that AppDomain.ActivationContext and SetupInformation.ActivationArguments answer.
using System;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace RALNONO.Stubs.Rundll32
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var line = string.Join(" ", args).Trim();
            var comma = line.IndexOf(',');
            // Only dfshim.dll is accepted here, whereas Windows rundll32 loads whatever DLL the
            // command names and calls the named export. The arguments are rejoined with spaces,
            // and the text after the first comma is split at its first space, so
            // "dfshim.dll,ShOpenVerbShortcut a.appref-ms" gives the verb ShOpenVerbShortcut and
            // the argument a.appref-ms.
            if (comma < 0 || !line.Substring(0, comma).Trim().Equals("dfshim.dll", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: rundll32 dfshim.dll,<ShOpenVerbShortcut|ShOpenVerbApplication|ShOpenVerbExtension> <argument>");
                return 2;
            }

            var rest = line.Substring(comma + 1).Trim();
            var space = rest.IndexOf(' ');
            var verb = space < 0 ? rest : rest.Substring(0, space);
            var argument = space < 0 ? string.Empty : rest.Substring(space + 1).Trim().Trim('"');
            string[] activationData = null;
            ClickOnceStore install;
            switch (verb)
            {
                case "ShOpenVerbShortcut":
                    var appId = File.ReadAllText(argument, Encoding.Unicode).Trim();
                    install = ClickOnceStore.FindNewest(appId.Substring(appId.IndexOf('#') + 1).Split(',')[0].Trim());
                    break;
                case "ShOpenVerbApplication":
                    install = FindByUrl(argument);
                    break;
                case "ShOpenVerbExtension":
                    var clsid = argument.Substring(0, argument.IndexOf('}') + 1);
                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid))
                    {
                        install = key == null ? null : FindByUrl(key.GetValue("DeploymentProviderUrl") as string);
                    }

                    activationData = new[] { argument.Substring(clsid.Length).Trim().Trim('"') };
                    break;
                case "ShArpMaintain":
                    install = ClickOnceStore.FindNewest(argument.Split(',')[0].Trim());
                    if (install != null && MaintenanceDialog.Confirm(install.Deploy.Product ?? install.AppKey))
                    {
                        install.Uninstall();
                    }

                    return install == null ? 1 : 0;
                default:
                    Console.Error.WriteLine("rundll32: unknown entry point " + verb);
                    return 2;
            }

            if (install == null)
            {
                Console.Error.WriteLine("rundll32: the application is not installed: " + argument);
                return 1;
            }

            var entry = install.Application.EntryPoint.TargetPath.Replace('\\', Path.DirectorySeparatorChar);
            var setup = new AppDomainSetup
            {
                ApplicationBase = install.ApplicationFolder,
                ConfigurationFile = Path.Combine(install.ApplicationFolder, entry + ".config"),
            };
            // The application runs in a new domain inside this process and its exit code is
            // returned from here, whereas Windows starts a ClickOnce application in a process of
            // its own.
            var domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(entry), null, setup);
            var host = (Host)domain.CreateInstanceFromAndUnwrap(typeof(Host).Assembly.Location, typeof(Host).FullName);
            return host.Run(Path.Combine(install.ApplicationFolder, entry),
                install.UpdateLocation.AbsoluteUri + "#" + install.DeployIdentity + "/" + install.ApplicationIdentity, activationData);
        }

        private static ClickOnceStore FindByUrl(string url)
        {
            if (!Directory.Exists(ClickOnceStore.Root))
            {
                return null;
            }

            return Directory.GetDirectories(ClickOnceStore.Root)
                .Select(d => ClickOnceStore.Installs(Path.GetFileName(d)).LastOrDefault())
                .FirstOrDefault(i => i != null && (string.Equals(i.UpdateLocation.AbsoluteUri, new Uri(url).AbsoluteUri, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(i.Source.AbsoluteUri, new Uri(url).AbsoluteUri, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Runs inside the application's domain.</summary>
        private sealed class Host : MarshalByRefObject
        {
            public int Run(string exePath, string fullName, string[] activationData)
            {
                var domain = AppDomain.CurrentDomain;
                var context = ActivationContext.CreatePartialActivationContext(new ApplicationIdentity(fullName));
                typeof(AppDomain).GetField("_activation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(domain, context);
                var setup = (AppDomainSetup)typeof(AppDomain).GetMethod("getSetup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(domain, null);
                setup.ActivationArguments = new System.Runtime.Hosting.ActivationArguments(context, activationData);
                return domain.ExecuteAssembly(exePath);
            }
        }
    }
}
