using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace RALNONO.Tests
{
    /// <summary>
    /// A temporary folder that serves as a program's folder and as its HOME, so that what the program
    /// reads from Mono's registry (~/.mono/registry) and local application data is the test's own.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralnono-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Combine(params string[] parts)
        {
            var path = System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            return path;
        }

        public string Write(string relativePath, string text)
        {
            var path = Combine(relativePath);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Copies a built program and the files beside it into this folder.</summary>
        public string CopyProgram(string exeName)
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Combine(System.IO.Path.GetFileName(file)), true);
            }

            return Combine(exeName);
        }

        /// <summary>Writes string values of a HKEY_CURRENT_USER key in the Mono registry under this HOME.</summary>
        public void WriteUserRegistry(string keyPath, IDictionary<string, string> values)
        {
            var folder = System.IO.Path.Combine(".mono", "registry", "CurrentUser", keyPath.ToLowerInvariant().Replace('\\', '/'));
            var xml = "<values>";
            foreach (var value in values)
            {
                xml += "<value name=\"" + SecurityElement.Escape(value.Key) + "\" type=\"string\">" + SecurityElement.Escape(value.Value) + "</value>";
            }

            Write(System.IO.Path.Combine(folder, "values.xml"), xml + "</values>");
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
