/*
 * Holds the disks of a configuration section as Disk objects in an ArrayList, built either empty
 * or parsed from section text. The parsing constructor walks the text from one "[Disk" header to
 * the next and pulls a name, a Status value and a Type value for each disk. AddNewDisk appends a
 * disk unless its name is already present, and ToString writes the disks back one per line.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    internal class DiskSection
    {
        private ArrayList m_diskList;

        public DiskSection()
        {
            m_diskList = new ArrayList();
        }

        /// <summary>
        /// Each pass cuts the text just past "[Disk" and reads the name up to "]\r\n". It then
        /// reads the value after the next "Status" up to a line break, and the value after the next
        /// "Type" up to a line break. For "[Disk D1]\r\nStatus UP\r\nType Data\r\n" this adds
        /// Disk("D1", "UP", "Data"). A block missing any piece adds nothing, and the search resumes
        /// in whatever text remains.
        /// </summary>
        public DiskSection(string diskSection)
        {
            m_diskList = new ArrayList();
            int diskIndex = diskSection.IndexOf("[Disk");
            while (diskIndex >= 0)
            {
                diskSection = diskSection.Substring(diskIndex + 5, diskSection.Length - diskIndex - 5);
                int diskNameIndex = diskSection.IndexOf("]\r\n");
                if (diskNameIndex > 0)
                {
                    string diskName = diskSection.Substring(0, diskNameIndex);
                    diskName = diskName.Trim();

                    int statusIndex = diskSection.IndexOf("Status");
                    if (statusIndex > 0)
                    {
                        diskSection = diskSection.Substring(statusIndex + 6, diskSection.Length - statusIndex - 6);
                        int statusEndIndex = diskSection.IndexOf("\r\n");
                        if (statusEndIndex > 0)
                        {
                            string status = diskSection.Substring(0, statusEndIndex);
                            status = status.Trim();

                            int typeIndex = diskSection.IndexOf("Type");

                            // When no Type is left, the remaining text is emptied, so the loop
                            // ends after this block.
                            diskSection = (typeIndex < 0) ? "" : diskSection.Substring(typeIndex + 4, diskSection.Length - typeIndex - 4);
                            int typeEndIndex = diskSection.IndexOf("\r\n");
                            if (typeEndIndex > 0)
                            {
                                string strType = diskSection.Substring(0, typeEndIndex);
                                strType = strType.Trim();

                                Disk disk = new Disk(diskName, status, strType);
                                m_diskList.Add(disk);
                            }
                        }
                    }
                }
                diskIndex = diskSection.IndexOf("[Disk");
            }
        }

        /// <summary>
        /// Names are compared case-sensitively, and a disk whose name is already listed is dropped
        /// without any error.
        /// </summary>
        public void AddNewDisk(Disk disk)
        {
            // Make sure the disk name is unique
            bool bExist = false;

            foreach (Disk d in m_diskList)
            {
                if (d.GetDiskName() == disk.GetDiskName())
                {
                    bExist = true;
                    break;
                }
            }

            if (!bExist)
            {
                m_diskList.Add(disk);
            }
        }

        /// <summary>
        /// Callers get the list itself, so any change they make to it shows up here.
        /// </summary>
        public ArrayList GetDiskList()
        {
            return m_diskList;
        }

        public string GetDiskType(string diskName)
        {
            foreach (Disk disk in m_diskList)
            {
                if (disk.GetDiskName().Equals(diskName))
                {
                    return disk.GetDiskType();
                }
            }

            return "";
        }

        public void SetDiskList(ArrayList diskList)
        {
            m_diskList = diskList;
        }

        public override string ToString()
        {
            string strDisks = "";

            foreach (Disk disk in m_diskList)
            {
                strDisks = strDisks + disk.ToString() + "\r\n";
            }
            return strDisks + "\r\n";
        }
    }
}
