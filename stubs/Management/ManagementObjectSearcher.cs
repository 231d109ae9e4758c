using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject
    {
        public object this[string name] { get { throw new NotImplementedException(); } }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string query) { throw new NotImplementedException(); }
        public IEnumerable<ManagementObject> Get() { throw new NotImplementedException(); }
    }
}
