// Stand-in for the main program CREACOMPOIITorso.exe, another program that is not part of this
// source: it prints the arguments it was started with, then each set of arguments that a client
// hands over on the named pipe CREACOMPOIITorso.dorlatix-ralnono, until it is closed.
// Windows names the process CREACOMPOIITorso, which the client looks for; Mono names every managed
// program after its runtime (mono-sgen), so under Mono it runs itself again under a copy of the
// runtime named CREACOMPOIITorso (in the temporary folder) and waits for that copy.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace RALNONO.Stubs.CREACOMPOIITorso
{
    internal static class Program
    {
        private const string ProcessName = "CREACOMPOIITorso";

        private static void Main(string[] args)
        {
            var runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (Type.GetType("Mono.Runtime") != null && Path.GetFileName(runtime) != ProcessName)
            {
                var copy = Path.Combine(Path.GetTempPath(), ProcessName + "-runtime", ProcessName);
                if (!File.Exists(copy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(runtime, copy + ".part", true);
                    File.Move(copy + ".part", copy);
                }

                var arguments = new[] { typeof(Program).Assembly.Location }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"");
                using (var process = Process.Start(new ProcessStartInfo(copy, string.Join(" ", arguments)) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return;
                }
            }

            Console.WriteLine("started: " + string.Join(" ", args));
            while (true)
            {
                using (var pipe = new NamedPipeServerStream("CREACOMPOIITorso.dorlatix-ralnono"))
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe))
                    {
                        Console.WriteLine("received: " + reader.ReadToEnd());
                    }
                }
            }
        }
    }
}
