using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RALNONO.Tests
{
    /// <summary>
    /// Runs one of the project's programs under mono on the tests' X display, as a user starts it,
    /// and answers its windows with xdotool.
    /// </summary>
    internal sealed class GuiProcess : IDisposable
    {
        private readonly Process process;
        private string window;

        /// <param name="launcher">The file that starts the program; by default mono, with the program as its first argument.</param>
        public GuiProcess(string exePath, string home, string arguments = "", string launcher = null)
        {
            var startInfo = new ProcessStartInfo(launcher ?? "mono", launcher == null ? "\"" + exePath + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["HOME"] = home;
            startInfo.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(startInfo);
            process.OutputDataReceived += (s, e) => Output.Add(e.Data);
            process.ErrorDataReceived += (s, e) => Output.Add(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public List<string> Output { get; } = new List<string>();

        /// <summary>Waits until this many windows with this title are shown; keys then go to the newest of them.</summary>
        public bool WaitForWindow(string title, int count = 1, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until && !process.HasExited)
            {
                var windows = Xdotool("search --onlyvisible --pid " + process.Id + " --name \"^" + title + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (windows.Length >= count)
                {
                    window = windows[windows.Length - 1];
                    Thread.Sleep(500);
                    return true;
                }

                Thread.Sleep(300);
            }

            return false;
        }

        /// <summary>Presses a key in the window that WaitForWindow found, whichever window has the focus.</summary>
        public void Press(string key)
        {
            Xdotool("key --window " + window + " " + key);
            Thread.Sleep(500);
        }

        public bool WaitForExit(int seconds = 30)
        {
            return process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            process.Dispose();
        }

        public static string Xdotool(string arguments)
        {
            var startInfo = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var xdotool = Process.Start(startInfo))
            {
                var output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
