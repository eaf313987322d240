// Stand-in for Windows' WMI (System.Management), which Mono does not implement: serves
// Win32_NetworkAdapter and Win32_PnPEntity from the device table that the DOCK_DEVICE_TABLE
// variable names (see ../devices.txt), with only the members that the Dock Utility calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002)
    }

    public class ManagementException : Exception
    {
        public ManagementException(ManagementStatus errorCode) : base(errorCode.ToString()) { ErrorCode = errorCode; }
        public ManagementStatus ErrorCode { get; }
    }

    public class ManagementPath
    {
        public ManagementPath(string className, string deviceId) { ClassName = className; DeviceId = deviceId; }
        public string ClassName { get; }
        internal string DeviceId { get; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class ManagementObject
    {
        List<PropertyData> properties;

        public ManagementObject(ManagementPath path) { Path = path; }
        internal ManagementObject(ManagementPath path, List<PropertyData> properties) : this(path) { this.properties = properties; }
        public ManagementPath Path { get; }
        public ManagementPath ClassPath { get { return Path; } }

        public List<PropertyData> Properties
        {
            get
            {
                if (null == properties) Get();
                return properties;
            }
        }

        public object this[string name]
        {
            get
            {
                PropertyData property = Properties.FirstOrDefault(p => p.Name == name);
                if (null == property) throw new ManagementException(ManagementStatus.NotFound);
                return property.Value;
            }
        }

        /// <summary>
        /// Reads the device again; a device that is gone throws NotFound and keeps its last values.
        /// </summary>
        public void Get()
        {
            properties = properties ?? new List<PropertyData>();
            string[] device = DeviceTable.Read().FirstOrDefault(d => d[DeviceTable.WmiClass] == Path.ClassName && d[DeviceTable.DeviceId] == Path.DeviceId);
            if ((null == device) || (device[DeviceTable.Present] != "1"))
            {
                DeviceTable.ForgetAddress(Path.DeviceId);
                throw new ManagementException(ManagementStatus.NotFound);
            }
            properties = DeviceTable.Properties(device);
        }

        /// <summary>
        /// Enable and Disable set the device's enabled field.
        /// </summary>
        public object InvokeMethod(string methodName, object inParameters, object options)
        {
            DeviceTable.SetEnabled(Path.DeviceId, methodName == "Enable");
            return null;
        }
    }

    /// <summary>
    /// A search's objects; it holds nothing to release.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex wql = new Regex(@"^select \* from (\w+)(?: where (.*))?$", RegexOptions.IgnoreCase);
        static readonly Regex condition = new Regex(@"^\s*(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""|(\S+))\s*$");
        readonly string scope;
        readonly string query;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }
        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }

        /// <summary>
        /// Answers "select * from Class [WHERE Property=value [AND ...]]" in root\cimv2.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = wql.Match(query.Trim());
            if (!match.Success) throw new ArgumentException("Invalid query: " + query);
            string className = match.Groups[1].Value;
            var filters = new List<KeyValuePair<string, string>>();
            if (match.Groups[2].Success)
            {
                foreach (string part in Regex.Split(match.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match c = condition.Match(part);
                    if (!c.Success) throw new ArgumentException("Invalid query: " + query);
                    string value = c.Groups[2].Success ? c.Groups[2].Value : c.Groups[3].Success ? c.Groups[3].Value : c.Groups[4].Value;
                    filters.Add(new KeyValuePair<string, string>(c.Groups[1].Value, Regex.Replace(value, @"\\(.)", "$1")));
                }
            }
            var found = new ManagementObjectCollection();
            if (!scope.EndsWith("cimv2", StringComparison.OrdinalIgnoreCase)) return found;
            foreach (string[] device in DeviceTable.Read())
            {
                if (!device[DeviceTable.WmiClass].Equals(className, StringComparison.OrdinalIgnoreCase) || (device[DeviceTable.Present] != "1")) continue;
                List<PropertyData> properties = DeviceTable.Properties(device);
                if (filters.All(f => properties.Any(p => p.Name.Equals(f.Key, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Convert.ToString(p.Value), f.Value, StringComparison.OrdinalIgnoreCase))))
                {
                    found.Add(new ManagementObject(new ManagementPath(device[DeviceTable.WmiClass], device[DeviceTable.DeviceId]), properties));
                }
            }
            return found;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The device table: a device a line, fields split by '|', '#' starting a comment line.
    /// </summary>
    static class DeviceTable
    {
        internal const int InstanceId = 0, Parent = 1, WmiClass = 2, DeviceId = 3, Name = 4, BurntInMac = 5, AdapterTypeId = 6,
            PhysicalAdapter = 7, Present = 8, Enabled = 9, Connected = 10;
        const string driverKeyFormat = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{{4d36e972-e325-11ce-bfc1-08002be10318}}\{0:D4}";
        /// <summary>
        /// An adapter takes its driver key's NetworkAddress when it is enabled and keeps it until it
        /// is disabled or gone.
        /// </summary>
        static readonly Dictionary<string, string> addressInUse = new Dictionary<string, string>();

        static string FileName { get { return Environment.GetEnvironmentVariable("DOCK_DEVICE_TABLE"); } }

        internal static List<string[]> Read()
        {
            return File.ReadAllLines(FileName).Where(line => line.Length > 0 && !line.StartsWith("#")).Select(line => line.Split('|')).ToList();
        }

        internal static List<PropertyData> Properties(string[] device)
        {
            var properties = new List<PropertyData>
            {
                new PropertyData("DeviceID", device[DeviceId]),
                new PropertyData("Name", device[Name]),
                new PropertyData("PNPDeviceID", device[InstanceId])
            };
            if (device[WmiClass] == "Win32_NetworkAdapter")
            {
                bool enabled = device[Enabled] == "1";
                properties.Add(new PropertyData("MACAddress", AddressInUse(device)));
                properties.Add(new PropertyData("AdapterTypeId", ushort.Parse(device[AdapterTypeId])));
                properties.Add(new PropertyData("PhysicalAdapter", device[PhysicalAdapter] == "1"));
                // NetConnectionStatus: 0 disconnected (disabled), 2 connected, 7 media disconnected
                properties.Add(new PropertyData("NetConnectionStatus", (ushort)(!enabled ? 0 : device[Connected] == "1" ? 2 : 7)));
            }
            return properties;
        }

        static string AddressInUse(string[] device)
        {
            lock (addressInUse)
            {
                string address = null;
                if (device[Enabled] != "1")
                {
                    addressInUse.Remove(device[DeviceId]);
                }
                else if (!addressInUse.TryGetValue(device[DeviceId], out address))
                {
                    string networkAddress = Registry.GetValue(string.Format(driverKeyFormat, int.Parse(device[DeviceId])), "NetworkAddress", null) as string;
                    address = (null == networkAddress) ? device[BurntInMac]
                        : string.Join(":", Enumerable.Range(0, networkAddress.Length / 2).Select(i => networkAddress.Substring(i * 2, 2)));
                    addressInUse[device[DeviceId]] = address;
                }
                return address;
            }
        }

        internal static void ForgetAddress(string deviceId)
        {
            lock (addressInUse)
            {
                addressInUse.Remove(deviceId);
            }
        }

        /// <summary>
        /// Rewrites the device's enabled field; the file is replaced whole, so a reader never sees
        /// half of it.
        /// </summary>
        internal static void SetEnabled(string deviceId, bool enabled)
        {
            ForgetAddress(deviceId);
            string[] lines = File.ReadAllLines(FileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] device = lines[i].Split('|');
                if (!lines[i].StartsWith("#") && device.Length > Enabled && device[DeviceId] == deviceId)
                {
                    device[Enabled] = enabled ? "1" : "0";
                    lines[i] = string.Join("|", device);
                }
            }
            string newFile = FileName + ".new";
            File.WriteAllLines(newFile, lines);
            File.Replace(newFile, FileName, null);
        }
    }
}
