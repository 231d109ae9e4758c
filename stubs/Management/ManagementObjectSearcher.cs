// Stand-in for WMI (System.Management), a host these machines lack. A query on Win32_PnPEntity answers a
// ManagementObject a plug-and-play device, its DeviceID from the ';'-separated list in $STORAGEUTIL_PNP_DEVICES.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value) { m_properties[name] = value; }

        public object this[string name] { get { return m_properties[name]; } }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_query;

        public ManagementObjectSearcher(string query) { m_query = query; }

        public IEnumerable<ManagementObject> Get()
        {
            if (!Regex.IsMatch(m_query, @"\bFROM\s+Win32_PnPEntity\b", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException("Only Win32_PnPEntity is known here: " + m_query);
            }
            string devices = Environment.GetEnvironmentVariable("STORAGEUTIL_PNP_DEVICES") ?? "";
            foreach (string id in devices.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return new ManagementObject("DeviceID", id);
            }
        }
    }
}
