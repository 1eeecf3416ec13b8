// Stand-in for WMI (System.Management), which these machines lack: it reports the Win32_SerialPort instances
// listed in the setting WIN32_SERIALPORT, entries "DeviceID=PNPDeviceID" separated by ';', read at each Get().
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementScope
    {
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
        }

        /// <summary>
        /// The query is ignored, unlike WMI, which evaluates it; every listed port is returned.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            string ports = Environment.GetEnvironmentVariable("WIN32_SERIALPORT") ?? string.Empty;
            foreach (string entry in ports.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split('=', 2);
                yield return new ManagementObject(new Dictionary<string, object> { ["DeviceID"] = pair[0], ["PNPDeviceID"] = pair[1] });
            }
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] { get { return properties[propertyName]; } }
    }
}
