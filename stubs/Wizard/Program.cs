// Stand-in for the Crea2Server setup wizard (Wizard.exe), another product that the deployment
// patch (009) starts after it has copied a patch file into the wizard's folder. It is not rebuilt:
// it prints that it started, its working folder and the patch files in the subfolders of its own
// folder, and ends.
using System;
using System.IO;

namespace RALNONO.Stubs.Wizard
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Wizard stand-in started");
            Console.WriteLine("working folder: " + Environment.CurrentDirectory);
            foreach (var folder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    Console.WriteLine("patch file: " + file);
                }
            }
        }
    }
}
