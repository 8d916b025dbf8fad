// Stand-in for WMI (System.Management), which Mono does not implement: answers the classes HardwareInfo asks for from this machine's /proc and /sys.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI class by name
    /// </summary>
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        /// <summary>
        /// Get the instances of the class found on this machine
        /// </summary>
        /// <returns></returns>
        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            // Class names other than these three give an empty collection in this stub, whereas
            // WMI reports an invalid class with a ManagementException.
            switch (className)
            {
                case "Win32_Processor":
                    string processorId = GetProcessorId();
                    if (!string.IsNullOrEmpty(processorId))
                    {
                        instances.Add(new ManagementObject("ProcessorId", processorId));
                    }
                    break;
                case "Win32_DiskDrive":
                    string signature = GetDiskSignature();
                    if (!string.IsNullOrEmpty(signature))
                    {
                        // Here Signature is a serial or id string, whereas WMI's
                        // Win32_DiskDrive.Signature is an unsigned 32-bit number.
                        instances.Add(new ManagementObject("Signature", signature));
                    }
                    break;
                case "Win32_NetworkAdapterConfiguration":
                    if (Directory.Exists("/sys/class/net"))
                    {
                        foreach (string adapter in Directory.GetDirectories("/sys/class/net").OrderBy(d => d).Where(d => Path.GetFileName(d) != "lo"))
                        {
                            ManagementObject obj = new ManagementObject("MACAddress", ReadLine(Path.Combine(adapter, "address")).ToUpperInvariant());
                            obj.Properties["IPEnabled"] = ReadLine(Path.Combine(adapter, "operstate")) == "up";
                            instances.Add(obj);
                        }
                    }
                    break;
            }
            return new ManagementObjectCollection(instances);
        }

        /// <summary>
        /// Identifying fields of the first processor in /proc/cpuinfo (x86 and Arm)
        /// </summary>
        private static string GetProcessorId()
        {
            string[] fields = { "vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
            if (!File.Exists("/proc/cpuinfo"))
            {
                return null;
            }
            Dictionary<string, string> first = new Dictionary<string, string>();
            foreach (string line in File.ReadLines("/proc/cpuinfo"))
            {
                if (line.Trim().Length == 0 && first.Count > 0)
                {
                    break;
                }
                int pos = line.IndexOf(':');
                string name = pos > 0 ? line.Substring(0, pos).Trim() : null;
                if (name != null && !first.ContainsKey(name))
                {
                    first.Add(name, line.Substring(pos + 1).Trim());
                }
            }
            return string.Join("-", fields.Where(first.ContainsKey).Select(f => first[f]));
        }

        /// <summary>
        /// Serial or id of the first real disk under /sys/block
        /// </summary>
        private static string GetDiskSignature()
        {
            if (!Directory.Exists("/sys/block"))
            {
                return null;
            }
            foreach (string disk in Directory.GetDirectories("/sys/block").OrderBy(d => d))
            {
                string name = Path.GetFileName(disk);
                if (name.StartsWith("loop") || name.StartsWith("ram") || name.StartsWith("zram"))
                {
                    continue;
                }
                string[] sources = { "serial", "device/serial", "device/wwid", "wwid" };
                return sources.Select(s => ReadLine(Path.Combine(disk, s))).FirstOrDefault(s => s.Length > 0);
            }
            return null;
        }

        private static string ReadLine(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }

    /// <summary>
    /// The instances of a WMI class
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    /// <summary>
    /// One instance of a WMI class with its properties
    /// </summary>
    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ManagementObject(string property, object value)
        {
            Properties[property] = value;
        }

        /// <summary>
        /// Value of a property, null when the instance lacks it
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                // A missing property gives null in this stub, unlike System.Management, whose
                // indexer throws a ManagementException for a property the class lacks.
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
