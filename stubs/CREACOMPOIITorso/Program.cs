// Stand-in for the main program CREACOMPOIITorso.exe, another program that is not part of this
// source: it prints the arguments it was started with, then each set of arguments that a client
// hands over on the named pipe CREACOMPOIITorso.dorlatix-ralnono, until it is closed.
using System;
using System.IO;
using System.IO.Pipes;

namespace RALNONO.Stubs.CREACOMPOIITorso
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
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
