/*
 * Holds a named disk geometry, made of a sector count and a sector size, and renders it as a
 * [DiskType name] block.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class DiskType
    {
        private string m_diskType;
        /// <summary>
        /// Kept as strings, so ConfigFile matches disks to types by exact text equality, not by
        /// numeric value.
        /// </summary>
        private string  m_sectors;
        private string m_sectorSize;
        public DiskType(string diskType, string sectors, string sectorSize)
        {
            m_diskType = diskType;
            m_sectors = sectors;
            m_sectorSize = sectorSize;
        }

        public string GetDiskType()
        {
            return m_diskType;
        }

        public string GetSectors()
        {
            return m_sectors;
        }

        public string GetSectorSize()
        {
            return m_sectorSize;
        }

        public override string ToString()
        {
            return "[DiskType " + m_diskType + "]\r\nSectors " + m_sectors + "\r\nSectorSize " + m_sectorSize + "\r\n";
        }
    }
}
