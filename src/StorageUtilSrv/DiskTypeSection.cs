using System;
using System.Collections;
using IxmeZo.Utility.SnfsCommonUtil;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Holds the DiskType entries parsed from "[DiskType&lt;name&gt;]" blocks.
    /// </summary>
    internal class DiskTypeSection
    {
        private ArrayList m_diskTypeList;

        public DiskTypeSection()
        {
            m_diskTypeList = new ArrayList();
        }

        /// <summary>
        /// Each block needs a Sectors line and then a SectorSize line, each ending in "\r\n".
        /// Blocks missing either are skipped. A missing SectorSize empties the remainder and ends
        /// parsing.
        /// </summary>
        public DiskTypeSection(string diskTypeSection)
        {
            m_diskTypeList = new ArrayList();
            int iTypeIndex = diskTypeSection.IndexOf("[DiskType");
            while (iTypeIndex >= 0)
            {
                // 9 is the length of "[DiskType".
                diskTypeSection = diskTypeSection.Substring(iTypeIndex + 9, diskTypeSection.Length - iTypeIndex - 9);
                int iDiskTypeIndex = diskTypeSection.IndexOf("]\r\n");
                if (iDiskTypeIndex > 0)
                {
                    string diskType = diskTypeSection.Substring(0, iDiskTypeIndex);
                    diskType = diskType.Trim();

                    int iSecIndex = diskTypeSection.IndexOf("Sectors");
                    if (iSecIndex > 0)
                    {
                        diskTypeSection = diskTypeSection.Substring(iSecIndex + 7, diskTypeSection.Length - iSecIndex - 7);
                        int iSecEnd = diskTypeSection.IndexOf("\r\n");
                        if (iSecEnd > 0)
                        {
                            string strSector = diskTypeSection.Substring(0, iSecEnd);
                            strSector = strSector.Trim();

                            int iSectSizeIndex = diskTypeSection.IndexOf("SectorSize");

                            diskTypeSection = (iSectSizeIndex < 0) ? "" : diskTypeSection.Substring(iSectSizeIndex + 10, diskTypeSection.Length - iSectSizeIndex - 10);
                            int iSectSizeEnd = diskTypeSection.IndexOf("\r\n");
                            if (iSectSizeEnd > 0)
                            {
                                string strSectorSize = diskTypeSection.Substring(0, iSectSizeEnd);
                                strSectorSize = strSectorSize.Trim();

                                DiskType newDiskType = new DiskType(diskType, strSector, strSectorSize);
                                m_diskTypeList.Add(newDiskType);
                            }
                        }
                    }
                }
                iTypeIndex = diskTypeSection.IndexOf("[DiskType");
            }
        }

        /// <summary>
        /// Every type other than "localtype" must be named CvfsUtils.STRDISKTYPE followed by a
        /// number, or Remove or Convert.ToInt32 throws. Returns the highest number plus one, or 0
        /// when there are none. Example: suffixes 0 and 3 give 4.
        /// </summary>
        public int GetNextTypeIndex()
        {
            int iMaxTypeIndex = -1;

            // Parse through the sections to determine it's type
            foreach (DiskType diskType in m_diskTypeList)
            {
                if (!diskType.GetDiskType().Equals("localtype"))
                {
                    int iTypeIndex = Convert.ToInt32(diskType.GetDiskType().Remove(0, CvfsUtils.STRDISKTYPE.Length));
                    if (iMaxTypeIndex < iTypeIndex)
                    {
                        iMaxTypeIndex = iTypeIndex;
                    }
                }
            }
            return iMaxTypeIndex + 1;
        }

        /// <summary>
        /// Unlike AddNewDisk, duplicates are not checked.
        /// </summary>
        public void AddNewDiskType(DiskType diskType)
        {
            m_diskTypeList.Add(diskType);
        }

        public ArrayList GetDiskTypeList()
        {
            return m_diskTypeList;
        }

        /// <summary>
        /// Returns "" when the type is not found.
        /// </summary>
        public string GetNumSectors(string strDiskType)
        {
            foreach (DiskType diskType in m_diskTypeList)
            {
                if (diskType.GetDiskType().Equals(strDiskType))
                {
                    return diskType.GetSectors();
                }
            }
            return "";
        }

        public void SetDiskTypeList(ArrayList diskTypeList)
        {
            m_diskTypeList = diskTypeList;
        }

        public override string ToString()
        {
            string strDiskTypes = "";

            foreach (DiskType diskType in m_diskTypeList)
            {
                strDiskTypes = strDiskTypes + diskType.ToString() + "\r\n";
            }
            return strDiskTypes + "\r\n";
        }
    }
}
