// Stand-in for WMI (System.Management), a host these machines lack. A query on Win32_PnPEntity answers a
// ManagementObject a plug-and-play device, its DeviceID from the ';'-separated list in $STORAGEUTIL_PNP_DEVICES.
// They hold nothing to release: Dispose does nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value) { m_properties[name] = value; }

        /// <summary>
        /// Here an unknown property throws KeyNotFoundException, while the real class throws
        /// ManagementException.
        /// </summary>
        public object this[string name] { get { return m_properties[name]; } }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly IEnumerable<ManagementObject> m_objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) { m_objects = objects; }

        public IEnumerator<ManagementObject> GetEnumerator() { return m_objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string m_query;

        public ManagementObjectSearcher(string query) { m_query = query; }

        public ManagementObjectCollection Get()
        {
            // Real WMI runs any WQL query, but this stub throws unless the query reads
            // Win32_PnPEntity, and its objects carry only DeviceID.
            if (!Regex.IsMatch(m_query, @"\bFROM\s+Win32_PnPEntity\b", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException("Only Win32_PnPEntity is known here: " + m_query);
            }
            string devices = Environment.GetEnvironmentVariable("STORAGEUTIL_PNP_DEVICES") ?? "";
            return new ManagementObjectCollection(devices.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => new ManagementObject("DeviceID", id)).ToList());
        }

        public void Dispose() { }
    }
}
