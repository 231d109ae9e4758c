/*
 * Holds one disk entry of the configuration (its name, status and type name) and renders it as a
 * [Disk name] block with CRLF-terminated Status and Type lines.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class Disk
    {
        private string m_diskName;
        private string m_status;
        private string m_diskType;
        public Disk(string diskName, string status, string diskType)
        {
            m_diskName = diskName;
            m_status = status;
            m_diskType = diskType;
        }

        public string GetDiskName()
        {
            return m_diskName;
        }

        public string GetDiskType()
        {
            return m_diskType;
        }

        public string GetStatus()
        {
            return m_status;
        }

        public override string ToString()
        {
            // Only the local metadata disk gets an extra DeviceName line pointing at the local
            // metadata file.
            if (m_diskName == CvfsUtils.STRLOCALMETADATA)
            {
            return "[Disk " + m_diskName + "]\r\nStatus " + m_status + "\r\nType " + m_diskType + "\r\nDeviceName " + CvfsUtils.STRLOCALMETAFILE + "\r\n";
            }
            else
            {
                return "[Disk " + m_diskName + "]\r\nStatus " + m_status + "\r\nType " + m_diskType + "\r\n";
            }
        }
    }
}
