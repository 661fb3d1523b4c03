// Stand-in for WMI's System.Management, built where the build is not on Windows: Mono's own
// System.Management throws NotImplementedException. It holds only the members that LibPC calls.
// Win32_OperatingSystem is answered from this machine's own facts; the event watcher has no
// power events to watch here, so it never raises EventArrived by itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown property name adds and returns an empty PropertyData here, so its Value is
        /// null; the real System.Management collection throws a ManagementException for a name it
        /// does not find.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data;
                if (!items.TryGetValue(propertyName, out data))
                    items[propertyName] = data = new PropertyData();
                return data;
            }
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Only the Win32_OperatingSystem query, in any spacing or case, returns an object here;
        /// any other query gives an empty collection instead of WMI's answer.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementObject> result = new List<ManagementObject>();
            string query = string.Join(" ", queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (string.Equals(query, "SELECT * FROM Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
                result.Add(OperatingSystem());
            return new ManagementObjectCollection(result);
        }

        private static ManagementObject OperatingSystem()
        {
            ManagementObject os = new ManagementObject();
            Version version = Environment.OSVersion.Version;
            os.Properties["Caption"].Value = ReadKeyValue("/etc/os-release", "PRETTY_NAME", '=') ?? Environment.OSVersion.VersionString;
            os.Properties["Version"].Value = version.ToString();
            os.Properties["CSDVersion"].Value = null;
            os.Properties["BuildNumber"].Value = version.Build.ToString();
            os.Properties["OSArchitecture"].Value = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            string memTotal = ReadKeyValue("/proc/meminfo", "MemTotal", ':');
            os.Properties["TotalVisibleMemorySize"].Value = memTotal == null ? 0UL : ulong.Parse(memTotal.Split(' ')[0]);
            return os;
        }

        private static string ReadKeyValue(string file, string key, char separator)
        {
            if (!File.Exists(file))
                return null;
            string line = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith(key + separator));
            return line == null ? null : line.Substring(key.Length + 1).Trim().Trim('"');
        }
    }

    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string eventClassName)
        {
            EventClassName = eventClassName;
        }

        public string EventClassName { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : System.ComponentModel.Component
    {
        public EventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Empty here: nothing is watched, unlike the real watcher, which starts listening for the
        /// query's events.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
