// Stand-in for WMI (System.Management), which Mono does not implement: its searcher throws
// NotImplementedException. It answers the one query the deployment patch (009) makes,
// "SELECT ... FROM Win32_Process WHERE ProcessId = N", from this machine's process table
// (/proc/N/stat), with the CIM uint32 property ParentProcessId as WMI gives it.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(queryString, @"^\s*SELECT\s+.+\s+FROM\s+Win32_Process\s+WHERE\s+ProcessId\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException("The WMI stand-in answers only Win32_Process by ProcessId: " + queryString);
            }

            var objects = new List<ManagementBaseObject>();
            var statPath = Path.Combine("/proc", match.Groups[1].Value, "stat");
            if (File.Exists(statPath))
            {
                // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so the fields are
                // read after its last ')'.
                var stat = File.ReadAllText(statPath);
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                objects.Add(new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "ParentProcessId", uint.Parse(fields[1]) },
                }));
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementBaseObject>.Enumerator enumerator;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator enumerator)
            {
                this.enumerator = enumerator;
            }

            public ManagementBaseObject Current
            {
                get { return enumerator.Current; }
            }

            public bool MoveNext()
            {
                return enumerator.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
