/*
 * Models a file-system configuration file as four sections: global, disk type, disk and stripe. It
 * reads them from, and writes them back to, a .cfg file under the config folder of the given root.
 * The text is split on fixed banner headers, each section object parses and renders its own part,
 * and ToString joins banners and sections in the same order so the written output can be read
 * back. Disk and disk-type sections are built from a raw disk list, and a local metadata disk is
 * added depending on platform, redundancy, custom level and the summit flag. So SetRedundant and
 * SetRtios must run before CreateDiskAndTypeSections to take effect.
 */
using System;
using System.Collections;
using System.IO;
using System.ServiceProcess;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class ConfigFile
    {
        /// <summary>
        /// Full path of the .cfg file, built as root + \config\ + name + .cfg by both the
        /// constructor and SetConfigFile; WriteToFile and WriteBackupToFile write here.
        /// </summary>
        private string m_cnfgFile;

        /// <summary>
        /// True unless the parsed text contains the local disk type block; it decides whether the
        /// local metadata disk and type are added, and it is passed to the stripe section.
        /// </summary>
        private bool m_isRedundant;
            
        /// <summary>
        /// Banner texts must match the file exactly, CRLF endings included: SetConfigFile splits on
        /// them and ToString writes them before each section.
        /// </summary>
        private string m_globalSecHeader = "# ****************************************************************************\r\n# A global section for defining file system-wide parameters\r\n# ****************************************************************************\r\n\r\n";
        private string m_diskTypeSecHeader = "# ****************************************************************************\r\n# A disktype section for defining disk hardware parameters.\r\n# ****************************************************************************\r\n\r\n";
        private string m_diskSecHeader = "# ****************************************************************************\r\n# A disk section for defining disks in the hardware configuration.\r\n# ****************************************************************************\r\n\r\n";
        private string m_stripeSecHeader = "# ****************************************************************************\r\n# A stripe section for defining stripe groups.\r\n# ****************************************************************************\r\n\r\n";
        
        private GlobalSection m_globalSection;
        private DiskTypeSection m_diskTypeSection;
        private DiskSection m_diskSection;
        private StripeSection m_stripeSection;
        /// <summary>
        /// 0 by default and changed only through SetRtios; level 0 allows the local metadata
        /// entries on non-standalone, non-redundant setups, and level 2 picks the extended
        /// standalone metadata size.
        /// </summary>
        private int m_customLevel;

        private bool m_isSummit;
        /// <summary>
        /// With fromFile set, the existing file is read whole and parsed, so it must exist;
        /// otherwise four empty sections are created and m_isRedundant keeps its default of false.
        /// </summary>
        public ConfigFile(string cvfsRoot, bool fromFile, bool isSummit, string fileSystemName)
        {
            m_isSummit = isSummit;
            m_cnfgFile = cvfsRoot + "\\config\\" + fileSystemName + ".cfg";
            if (fromFile)
            {
                StreamReader sr = new StreamReader(m_cnfgFile);
                string fileContents = sr.ReadToEnd();
                sr.Close();
                SetConfigFile(cvfsRoot, fileContents, isSummit, fileSystemName);
            }
            else
            {
                m_globalSection = new GlobalSection();
                m_diskTypeSection = new DiskTypeSection();
                m_diskSection = new DiskSection();
                m_stripeSection = new StripeSection(m_isSummit);
            }
            m_customLevel = 0;
        }

        public void SetConfigFile(string cvfsRoot, string cfgFile, bool isSummit, string fileSystemName)
        {
            m_isSummit = isSummit;
            m_cnfgFile = cvfsRoot + "\\config\\" + fileSystemName + ".cfg";

            string strCfgFile = cfgFile;
            // Only a match after the first character counts; with no match the text is treated as
            // redundant.
            if (strCfgFile.IndexOf("[DiskType localtype]") > 0)
            {
                m_isRedundant = false;
            }
            else
            {
                m_isRedundant = true;
            }

            // The four banners must appear in the order global, disk type, disk, stripe; a missing
            // one gives -1, and the Substring calls below then throw ArgumentOutOfRangeException.
            int glbalSecHeadInd = strCfgFile.IndexOf(m_globalSecHeader);
            int diskTypeSecHeadInd = strCfgFile.IndexOf(m_diskTypeSecHeader);
            int diskSecHeadInd = strCfgFile.IndexOf(m_diskSecHeader);
            int stripeSecHeadInd = strCfgFile.IndexOf(m_stripeSecHeader);

            // Each section's content runs from the end of its banner to the start of the next
            // banner, and the stripe section takes the rest of the text.
            string globalSecContent = strCfgFile.Substring(glbalSecHeadInd + m_globalSecHeader.Length, diskTypeSecHeadInd - glbalSecHeadInd - m_globalSecHeader.Length);
            string diskTypeSecContent = strCfgFile.Substring(diskTypeSecHeadInd + m_diskTypeSecHeader.Length, diskSecHeadInd - diskTypeSecHeadInd - m_diskTypeSecHeader.Length);
            string diskSecContent = strCfgFile.Substring(diskSecHeadInd + m_diskSecHeader.Length, stripeSecHeadInd - diskSecHeadInd - m_diskSecHeader.Length);
            string stripeSecContent = strCfgFile.Substring(stripeSecHeadInd + m_stripeSecHeader.Length, strCfgFile.Length - stripeSecHeadInd - m_stripeSecHeader.Length);
            
            m_globalSection = new GlobalSection(globalSecContent);
            m_diskTypeSection = new DiskTypeSection(diskTypeSecContent);
            m_diskSection = new DiskSection(diskSecContent);
            m_stripeSection = new StripeSection(stripeSecContent, m_isRedundant, m_isSummit);
            m_customLevel = 0;
        }

        public void AddNewDisk(Disk disk)
        {
            m_diskSection.AddNewDisk(disk);
        }

        public void AddNewDiskType(DiskType diskType)
        {
            m_diskTypeSection.AddNewDiskType(diskType);
        }

        /// <summary>
        /// The type section is built first because the disk section gives each disk the type whose
        /// sector count and sector size match it; each disksList entry is a string array with the
        /// name at index 0, sectors at 2 and sector size at 3.
        /// </summary>
        public void CreateDiskAndTypeSections(ArrayList disksList)
        {
            CreateDiskTypeSection(disksList);
            ArrayList diskTypeList = m_diskTypeSection.GetDiskTypeList();
            CreateDiskSection(disksList, diskTypeList);

        }

        public DiskSection GetDiskSection()
        {
            return m_diskSection;
        }

        public DiskTypeSection GetDiskTypeSection()
        {
            return m_diskTypeSection;
        }

        public GlobalSection GetGlobalSection()
        {
            return m_globalSection;
        }

        public int GetRtios()
        {
            return m_stripeSection.GetRtios();
        }

        public StripeSection GetStripeSection()
        {
            return m_stripeSection;
        }

        public void SetMediaStripeDisks(ArrayList mediaDisksList)
        {
            m_stripeSection.SetMediaStripeDisks(mediaDisksList);
        }

        public void SetMediaStripeDisks(ArrayList mediaDisksList, int numOfMediaStripes, int numOfRanks)
        {
            m_stripeSection.SetMediaStripeDisks(mediaDisksList, numOfMediaStripes, numOfRanks);
        }

        public void SetMetaStripeDisk(string metaDisk)
        {
            m_stripeSection.SetMetaStripeDisk(metaDisk);
        }

        public void SetJournalStripeDisk(string journalDisk)
        {
            m_stripeSection.SetJournalStripeDisk(journalDisk);
        }

        /// <summary>
        /// Kept here as well because CreateDiskTypeSection and CreateDiskSection read it.
        /// </summary>
        public void SetRedundant(bool isRedundant)
        {
            m_isRedundant = isRedundant;
            m_stripeSection.SetRedundant(isRedundant);
        }

        /// <summary>
        /// Stores the custom level for later disk and type creation, so call this before
        /// CreateDiskAndTypeSections.
        /// </summary>
        public void SetRtios(int rtios, int customLevel, int stripeBreath)
        {
            m_customLevel = customLevel;
            m_stripeSection.SetRtios(rtios, customLevel, stripeBreath);
        }
        /// <summary>
        /// Turning security off only sets WindowsSecurity to No; the other attributes written when
        /// it was on stay in the global section.
        /// </summary>
        public void SetWinSecurity(bool winSecurity)
        {
            if (winSecurity)
            {
                m_globalSection.SetAttribute("WindowsSecurity", "Yes");
                m_globalSection.SetAttribute("EnforceACLs", "Yes");
                m_globalSection.SetAttribute("UnixIdFabricationOnWindows", "Yes");
                m_globalSection.SetAttribute("UnixDirectoryCreationModeOnWindows", "0700");
                m_globalSection.SetAttribute("UnixFileCreationModeOnWindows", "0600");
                m_globalSection.SetAttribute("UnixNobodyGidOnWindows", "60001");
                m_globalSection.SetAttribute("UnixNobodyUidOnWindows", "60001");
            }
            else
            {
                m_globalSection.SetAttribute("WindowsSecurity", "No");
            }
        }

        public void SetQuotaEnable(bool quotaEnable)
        {
            if (quotaEnable)
            {
                m_globalSection.SetAttribute("Quotas", "Yes");
            }
            else
            {
                m_globalSection.SetAttribute("Quotas", "No");
            }
        }

        public void SetGlobalAttributesForK2Central()
        {
            m_globalSection.SetAttribute("InodeExpandMin", "256");
        }

        /// <summary>
        /// The banner order matches what SetConfigFile expects, so this text can be parsed back.
        /// </summary>
        public override string ToString()
        {
            return m_globalSecHeader + m_globalSection.ToString() + m_diskTypeSecHeader + m_diskTypeSection.ToString() + m_diskSecHeader + m_diskSection.ToString() +m_stripeSecHeader + m_stripeSection.ToString();
        }

        public void WriteToFile()
        {
            // Overwrites any existing file, since append is false.
            StreamWriter sw = new StreamWriter(m_cnfgFile, false);
            sw.Write(this.ToString());
            sw.Close();
        }

        public void WriteBackupToFile()
        {
            // Writes the same content beside the main file, with .gvbackup added to its full name.
            StreamWriter sw = new StreamWriter(m_cnfgFile + ".gvbackup", false);
            sw.Write(this.ToString());
            sw.Close();
        }

        private void CreateDiskTypeSection(ArrayList disksList)
        {
            // New types are added to the list the section already holds and the result is stored
            // back, so earlier types are kept.
            ArrayList diskTypeList = m_diskTypeSection.GetDiskTypeList();

            // At most one local metadata type is added first: for K2 Central, for standalone
            // non-summit setups (extended size when m_customLevel is 2), or for non-standalone,
            // non-redundant, non-summit setups at custom level 0.
            if (Utils.IsK2Central())
            {
                DiskType metaDiskType = new DiskType(CvfsUtils.STRLOCALTYPE, Utils.K2_META_DATA_SIZE_IN_SECTORS, CvfsUtils.SECTORSIZE512);
                diskTypeList.Add(metaDiskType);
            }
            else if (Utils.IsStandalone() && !m_isSummit)
            {
                string metaSize = "0";
                if (m_customLevel == 2)
                {
                    metaSize = Utils.SA_EX_RAID_META_DATA_SIZE_IN_SECTORS;
                }
                else
                {
                    metaSize = Utils.SA_META_DATA_SIZE_IN_SECTORS;
                }
                DiskType metaDiskType = new DiskType(CvfsUtils.STRLOCALTYPE, metaSize, CvfsUtils.SECTORSIZE512);
                diskTypeList.Add(metaDiskType);
            }
            else if (!Utils.IsStandalone() && !m_isRedundant && !m_isSummit && m_customLevel == 0)
            {
                DiskType metaDiskType = new DiskType(CvfsUtils.STRLOCALTYPE, Utils.NR_META_DATA_SIZE_IN_SECTORS, CvfsUtils.SECTORSIZE512);
                diskTypeList.Add(metaDiskType);
            }

            // Counts only newly created types, so names start at suffix 0 even after a local type.
            // Example: disks with geometries 100/512, 200/512 and 100/512 yield types suffixed 0
            // and 1, and the third disk reuses the first.
            int diskTypeIndex = 0;
            foreach (string[] disksAttributes in disksList)
            {
                bool diskTypeFound = false;
                foreach (DiskType diskType in diskTypeList)
                {
                    // Geometry is compared as text, so "512" and "0512" count as different; a disk
                    // whose values equal the local type's reuses that type.
                    if (disksAttributes[2] == diskType.GetSectors() &&
                        disksAttributes[3] == diskType.GetSectorSize())
                    {
                        diskTypeFound = true;
                        break;
                    }
                }

                if (!diskTypeFound)
                {
                    DiskType newDiskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeIndex, disksAttributes[2], disksAttributes[3]);
                    diskTypeList.Add(newDiskType);
                    diskTypeIndex++; 
                }
            }
            m_diskTypeSection.SetDiskTypeList(diskTypeList);
        }

        private void CreateDiskSection(ArrayList disksList, ArrayList diskTypeList)
        {
            // Starts from an empty list, so any disks already in the section are replaced.
            ArrayList diskList = new ArrayList();

            if (Utils.IsK2Central())
            {
                Disk metaDisk = new Disk(CvfsUtils.STRLOCALMETADATA, CvfsUtils.STRUP, CvfsUtils.STRLOCALTYPE);
                diskList.Add(metaDisk);
            }
            else if (!m_isSummit)
            {
                // Outside K2 Central, summit setups never get the local metadata disk; others get
                // it when standalone, or when non-redundant at custom level 0.
                if ((!m_isRedundant && m_customLevel == 0) || Utils.IsStandalone())
                {
                    Disk metaDisk = new Disk(CvfsUtils.STRLOCALMETADATA, CvfsUtils.STRUP, CvfsUtils.STRLOCALTYPE);
                    diskList.Add(metaDisk);
                }
            }

            foreach (string[] disksAttributes in disksList)
            {
                // Each disk takes the first type with equal sectors and sector size; a disk with
                // no matching type is left out of the list.
                foreach (DiskType diskType in diskTypeList)
                {
                    if (disksAttributes[2] == diskType.GetSectors() &&
                        disksAttributes[3] == diskType.GetSectorSize())
                    {
                        Disk newDisk = new Disk(disksAttributes[0], CvfsUtils.STRUP, diskType.GetDiskType());
                        diskList.Add(newDisk);
                        break;
                    }
                }
            }
            m_diskSection.SetDiskList(diskList);
        }

        /// <summary>
        /// Returns a size in 512-byte sectors from the disk count and the smallest sector count.
        /// Example: two disks of at least 1,000,000 sectors add 31,250, giving metaBlocks
        /// 646,728,402; then 1,263,141 * 1.2 = 1,515,769, plus 1,000,000 is 2,515,769, truncated to
        /// 2,000,000. An empty list adds nothing and also yields 2,000,000.
        /// </summary>
        private int GetMetadataSize(ArrayList disksList)
        {
            int numGBs = disksList.Count;
            long minSectors = Int64.MaxValue;
            foreach (string[] disksAttributes in disksList)
            {
                long numSectors = Convert.ToInt64(disksAttributes[2]);
                if (minSectors > numSectors)
                {
                    minSectors = numSectors;
                }
            }

            // numGBs times minSectors is promoted to long, so this product does not overflow int;
            // the division by 512 below is integer division done before the 1.2 factor.
            long metaBlocks = 646697152L + numGBs * minSectors * 512L / 4096L / 8L;
            Int32 metaSize = Convert.ToInt32(metaBlocks / 512L * 1.2) + 1 * 1000 * 1000; // Calculation in 512-byte sectors with extra million
            // Integer division drops the remainder below one million.
            metaSize = (metaSize / (1000*1000)) * (1000*1000); // Chop off to millions.
            return metaSize;
        }
    }
}
