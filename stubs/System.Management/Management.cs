// Stand-in for Windows' WMI (System.Management): Mono's own assembly throws NotImplementedException.
// Only the members EnvHelper calls; each WMI class is answered from this machine (/etc, /proc, /sys).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;
        public ManagementObjectSearcher(string queryString) : this(new SelectQuery(queryString)) { }
        public ManagementObjectSearcher(SelectQuery query)
        {
            // Only the class name after FROM is used. A WHERE clause or a property list is ignored
            // here, while WMI filters by them.
            _className = Regex.Match(query.QueryString, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }
        public ManagementObjectCollection Get() => new ManagementObjectCollection(_className);
        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;
        public ManagementClass(string path) { _className = path; }
        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(_className);
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items = new List<ManagementObject>();

        internal ManagementObjectCollection(string className)
        {
            var values = Read(className);
            if (values != null)
            {
                _items.Add(new ManagementObject(values));
            }
        }

        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }

        private static Dictionary<string, object> Read(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem":
                    var release = FileText("/etc/os-release");
                    var name = Regex.Match(release, "^PRETTY_NAME=\"?([^\"\\n]*)", RegexOptions.Multiline).Groups[1].Value;
                    return new Dictionary<string, object> { ["Caption"] = name };
                case "win32_processor":
                    // ProcessorId is the CPUID signature (family, model, stepping) as hex, as WMI gives it.
                    var cpu = FileText("/proc/cpuinfo");
                    int family = CpuField(cpu, "cpu family"), model = CpuField(cpu, "model"), stepping = CpuField(cpu, "stepping");
                    int signature = ((family > 15 ? family - 15 : 0) << 20) | ((model >> 4) << 16) | ((family > 15 ? 15 : family) << 8) | ((model & 15) << 4) | stepping;
                    return new Dictionary<string, object> { ["ProcessorId"] = signature.ToString("X8").PadLeft(16, '0') };
                case "win32_computersystemproduct":
                    var uuid = FileText("/sys/class/dmi/id/product_uuid").Trim();
                    if (uuid.Length == 0)
                    {
                        uuid = FileText("/etc/machine-id").Trim();
                    }
                    return new Dictionary<string, object> { ["UUID"] = uuid.ToUpperInvariant() };
                case "win32_physicalmemory":
                    var kb = Regex.Match(FileText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value;
                    // This gives a single object holding the total memory (MemTotal kB × 1024),
                    // where WMI gives one Win32_PhysicalMemory per module with that module's own
                    // capacity.
                    return new Dictionary<string, object> { ["Capacity"] = (long.Parse(kb.Length > 0 ? kb : "0") * 1024).ToString() };
                case "win32_bios":
                    return new Dictionary<string, object> { ["SerialNumber"] = FileText("/sys/class/dmi/id/product_serial").Trim() };
                default:
                    return null;
            }
        }

        private static int CpuField(string cpuinfo, string field)
        {
            var m = Regex.Match(cpuinfo, "^" + field + @"\s*:\s*(\d+)", RegexOptions.Multiline);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        private static string FileText(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _values;
        internal ManagementObject(Dictionary<string, object> values) { _values = values; }
        public object this[string propertyName] => _values[propertyName];
        public PropertyDataCollection Properties => new PropertyDataCollection(_values);
        public void Dispose() { }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;
        internal PropertyDataCollection(Dictionary<string, object> values) { _values = values; }
        public PropertyData this[string propertyName] => new PropertyData(_values[propertyName]);
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }
        public object Value { get; }
    }
}
