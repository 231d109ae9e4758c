/*
 * Keeps the global settings of a file-system configuration as strings and writes them back out as
 * tab-separated key/value lines. Each setting starts with a default and can be overridden from
 * section text. Both constructors pick the same defaults from the major version number and from
 * whether Utils reports a standalone or K2Central setup. The parsing constructor then applies each
 * recognised line through ParseLine. GetAttribute and SetAttribute give keyed access to the same
 * fields that ToString prints, and setting MaxConnections also adjusts ThreadPoolSize.
 */
using System;
using System.IO;
using IxmeZo.Utility.SnfsCommonUtil;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    internal class GlobalSection
    {
        /// <summary>
        /// These are the key names as they appear at the start of a section line. ParseLine,
        /// GetAttribute and SetAttribute all match against them exactly, including letter case.
        /// </summary>
        private const string GLOBAL_SUPER_USER = "GlobalSuperUser";
        private const string WINDOWS_SECURITY = "WindowsSecurity";
        private const string QUOTAS = "Quotas";
        private const string FILE_LOCKS = "FileLocks";
        private const string INODE_EXPAND_MIN = "InodeExpandMin";
        private const string INODE_EXPAND_INC = "InodeExpandInc";
        private const string INODE_EXPAND_MAX = "InodeExpandMax";
        private const string INODE_DELETE_MAX = "InodeDeleteMax";
        private const string DEBUG = "Debug";
        private const string BUFFER_CACHE_SIZE = "BufferCacheSize";
        private const string JOURNAL_SIZE = "JournalSize";
        private const string FS_BLOCK_SIZE = "FsBlockSize";
        private const string ALLOCATION_STRATEGY = "AllocationStrategy";
        private const string FORCE_PERFECT_FIT = "ForcePerfectFit";
        private const string INODE_CACHE_SIZE = "InodeCacheSize";
        private const string MAX_CONNECTIONS = "MaxConnections";
        private const string MAX_LOG_SIZE = "MaxLogSize";
        private const string THREAD_POOL_SIZE = "ThreadPoolSize";
        private const string ENFORCE_ACLS = "EnforceACLs";
        private const string UNIX_ID_FABRICATION = "UnixIdFabricationOnWindows";
        private const string UNIX_DIRECTORY_MODE = "UnixDirectoryCreationModeOnWindows";
        private const string UNIX_FILE_MODE = "UnixFileCreationModeOnWindows";
        private const string UNIX_NOBODY_GID = "UnixNobodyGidOnWindows";
        private const string UNIX_NOBODY_UID = "UnixNobodyUidOnWindows";
        /// <summary>
        /// ReservedSpace has no field and none of the lookups match it.
        /// </summary>
        private const string RESERVED_SPACE = "ReservedSpace";

        /// <summary>
        /// Every setting is kept as the raw text of its value. Numbers, sizes such as 64M and flags
        /// such as Yes are all stored unvalidated and printed exactly as given.
        /// </summary>
        private string globalSuperUser;
        private string windowsSecurity;
        private string quotas;
        private string fileLocks;
        private string inodeExpandMin;
        private string inodeExpandInc;
        private string inodeExpandMax;
        private string inodeDeleteMax;
        private string debug;
        private string bufferCacheSize;
        private string journalSize;
        private string fsBlockSize;
        private string allocationStrategy;
        private string forcePerfectFit;
        private string inodeCacheSize;
        private string maxConnections;
        private string maxLogSize;
        private string threadPoolSize;
        private string enforceACLs;
        private string UnixIdFabrication;
        private string UnixDirectoryMode;
        private string UnixFileMode;
        private string UnixNobodyGid;
        private string UnixNobodyUid;

        /// <summary>
        /// Defaults depend on the setup. With major version 5 or higher, a standalone setup gets a
        /// 64M journal and a 32M buffer cache; with version 4 it gets 4M and 16M. A K2Central setup
        /// always gets a 64M buffer cache and a 32768 inode cache. Any other setup gets a 256M
        /// buffer cache and a journal of 64M or 32M by version. When IsSNFSver47 holds, it also
        /// gets a 32768 block size and smaller inode expansion values.
        /// </summary>
        public GlobalSection()
        {
            globalSuperUser = "Yes";
            windowsSecurity = "Yes";
            quotas = "No";
            fileLocks = "No";
            inodeExpandMin = "128";
            inodeExpandInc = "512";
            inodeExpandMax = "17920";
            inodeDeleteMax = "1000";
            debug = "0x0";
            fsBlockSize = "4096";
            allocationStrategy = "Round";
            forcePerfectFit = "Yes";
            // Only whether this number exceeds 4 matters to the choices below.
            int majorVer = SnfsCommon.GetSnfsMajorVersionNumber();
            // The journal size is set before the setup checks because the last branch overwrites
            // it.
            journalSize = (majorVer > 4) ? "64M" : "4M";

            // The branches are tested in order, so a setup that reports both standalone and
            // K2Central gets the standalone values.
            if (Utils.IsStandalone())
            {
                inodeCacheSize = "16384";
                bufferCacheSize = (majorVer > 4) ? "32M" : "16M";
            }
            else if (Utils.IsK2Central())
            {
                inodeCacheSize = "32768";
                bufferCacheSize = "64M";
            }
            else
            {
                inodeCacheSize = "131072";
                bufferCacheSize = "256M";
                journalSize = (majorVer > 4) ? "64M" : "32M";
                // This check sits inside the last branch only. A standalone or K2Central setup
                // keeps the 4096 block size and the 128/512/17920 inode expansion values.
                if (CvfsUtils.IsSNFSver47())
                {
                    fsBlockSize = "32768";
                    inodeExpandMin = "16";
                    inodeExpandInc = "64";
                    inodeExpandMax = "2240";
                }
            }

            // These remaining values are the same for every setup and version.
            maxConnections = "48";
            maxLogSize = "1M";
            threadPoolSize = "128";
            enforceACLs = "Yes";
            UnixIdFabrication = "Yes";
            UnixDirectoryMode = "0700";
            UnixFileMode = "0600";
            UnixNobodyGid = "60001";
            UnixNobodyUid = "60001";
        }

        /// <summary>
        /// Starts from the same defaults as the parameterless constructor, so any key absent from
        /// the text keeps its default value.
        /// </summary>
        public GlobalSection(string strSection)
        {
            // This duplicates the default block of the parameterless constructor, so a change to
            // one set of defaults has to be made in both to keep them alike.
            globalSuperUser = "Yes";
            windowsSecurity = "Yes";
            quotas = "No";
            fileLocks = "No";
            inodeExpandMin = "128";
            inodeExpandInc = "512";
            inodeExpandMax = "17920";
            inodeDeleteMax = "1000";
            debug = "0x0";
            int majorVer = SnfsCommon.GetSnfsMajorVersionNumber();
            journalSize = (majorVer > 4) ? "64M" : "4M";
            fsBlockSize = "4096";
            allocationStrategy = "Round";
            forcePerfectFit = "Yes";

            if (Utils.IsStandalone())
            {
                inodeCacheSize = "16384";
                bufferCacheSize = (majorVer > 4) ? "32M" : "16M";
            }
            else if (Utils.IsK2Central())
            {
                inodeCacheSize = "32768";
                bufferCacheSize = "64M";
            }
            else
            {
                inodeCacheSize = "131072";
                bufferCacheSize = "256M";
                journalSize = (majorVer > 4) ? "64M" : "32M";
                if (CvfsUtils.IsSNFSver47())
                {
                    fsBlockSize = "32768";
                    inodeExpandMin = "16";
                    inodeExpandInc = "64";
                    inodeExpandMax = "2240";
                }
            }
            maxConnections = "48";
            maxLogSize = "1M";
            threadPoolSize = "128";
            enforceACLs = "Yes";
            UnixIdFabrication = "Yes";
            UnixDirectoryMode = "0700";
            UnixFileMode = "0600";
            UnixNobodyGid = "60001";
            UnixNobodyUid = "60001";


            // Parse the section
            string[] lines = strSection.Split("\r\n".ToCharArray());
            // Splitting on the characters \r and \n separately leaves an empty entry between each
            // pair. ParseLine skips those because they hold no tab.
            foreach (string line in lines)
            {
                ParseLine(line);
            }
        }

        /// <summary>
        /// The key is everything before the first tab and the value everything after the last tab,
        /// so any run of alignment tabs between them is ignored: "Quotas\t\t\tYes" sets quotas to
        /// "Yes". Lines without a tab, keys with leading spaces and unknown keys change nothing. A
        /// line ending in a tab sets the value to an empty string.
        /// </summary>
        private void ParseLine(string line)
        {
            int iTabIndex = line.IndexOf("\t");
            if (iTabIndex < 0)
            {
                return;
            }
            int iEndTabIndex = line.LastIndexOf("\t");
            string strKey = line.Substring(0, iTabIndex);
            // Length minus the last tab position minus one is exactly the rest of the line, so the
            // value may be empty but this never throws.
            string strValue = line.Substring(iEndTabIndex + 1, line.Length - iEndTabIndex - 1);
            if (strKey == GLOBAL_SUPER_USER)
            {
                globalSuperUser = strValue;
            }
            else if (strKey == WINDOWS_SECURITY)
            {
                windowsSecurity = strValue;
            }
            else if (strKey == QUOTAS)
            {
                quotas = strValue;
            }
            else if (strKey == FILE_LOCKS)
            {
                fileLocks = strValue;
            }
            else if (strKey == INODE_EXPAND_MIN)
            {
                inodeExpandMin = strValue;
            }
            else if (strKey == INODE_EXPAND_INC)
            {
                inodeExpandInc = strValue;
            }
            else if (strKey == INODE_EXPAND_MAX)
            {
                inodeExpandMax = strValue;
            }
            else if (strKey == INODE_DELETE_MAX)
            {
                inodeDeleteMax = strValue;
            }
            else if (strKey == DEBUG)
            {
                debug = strValue;
            }
            else if (strKey == BUFFER_CACHE_SIZE)
            {
                bufferCacheSize = strValue;
            }
            else if (strKey == JOURNAL_SIZE)
            {
                journalSize = strValue;
            }
            else if (strKey == FS_BLOCK_SIZE)
            {
                fsBlockSize = strValue;
            }
            else if (strKey == ALLOCATION_STRATEGY)
            {
                allocationStrategy = strValue;
            }
            else if (strKey == FORCE_PERFECT_FIT)
            {
                forcePerfectFit = strValue;
            }
            else if (strKey == INODE_CACHE_SIZE)
            {
                inodeCacheSize = strValue;
            }
            else if (strKey == MAX_CONNECTIONS)
            {
                maxConnections = strValue;
            }
            else if (strKey == MAX_LOG_SIZE)
            {
                maxLogSize = strValue;
            }
            else if (strKey == THREAD_POOL_SIZE)
            {
                threadPoolSize = strValue;
            }
            else if (strKey == ENFORCE_ACLS)
            {
                enforceACLs = strValue;
            }
            else if (strKey == UNIX_ID_FABRICATION)
            {
                UnixIdFabrication = strValue;
            }
            else if (strKey == UNIX_DIRECTORY_MODE)
            {
                UnixDirectoryMode = strValue;
            }
            else if (strKey == UNIX_FILE_MODE)
            {
                UnixFileMode = strValue;
            }
            else if (strKey == UNIX_NOBODY_GID)
            {
                UnixNobodyGid = strValue;
            }
            else if (strKey == UNIX_NOBODY_UID)
            {
                UnixNobodyUid = strValue;
            }
        }
        /// <summary>
        /// Output follows the same tab-separated layout ParseLine reads, with a fixed key order and
        /// blank lines between groups. When WindowsSecurity is yes or true, the full Windows
        /// security block is written from the fields. Otherwise only WindowsSecurity is written,
        /// with the fixed modes 0777 and 0666. In that case the EnforceACLs, id fabrication and
        /// nobody id fields are left out.
        /// </summary>
        public override string ToString()
        {
            string securityStr = string.Empty;

            // ToLower means Yes, YES and TRUE all select the full block. Any other text, including
            // No or False, selects the short form.
            if ((windowsSecurity.ToLower() == "yes") || (windowsSecurity.ToLower() == "true"))
            {
                // Tab counts differ per key only to line up values when the file is viewed;
                // ParseLine does not depend on them.
                securityStr = "WindowsSecurity" + "\t\t\t" + windowsSecurity + "\r\n" +
                    "EnforceACLs" + "\t\t\t" + enforceACLs + "\r\n" +
                    "UnixIdFabricationOnWindows" + "\t\t" + UnixIdFabrication + "\r\n" +
                    "UnixDirectoryCreationModeOnWindows" + "\t" + UnixDirectoryMode + "\r\n" +
                    "UnixFileCreationModeOnWindows" + "\t" + UnixFileMode + "\r\n" +
                    "UnixNobodyGidOnWindows" + "\t\t" + UnixNobodyGid + "\r\n" +
                    "UnixNobodyUidOnWindows" + "\t\t" + UnixNobodyUid + "\r\n\r\n";
            }
            else
            {
                securityStr = "WindowsSecurity" + "\t\t" + windowsSecurity + "\r\nUnixDirectoryCreationModeOnWindows\t0777\r\nUnixFileCreationModeOnWindows\t0666\r\n\r\n";
            }
            // ReservedSpace is written as No whatever was parsed, and the section ends with two
            // blank lines after ThreadPoolSize.
            return "GlobalSuperUser" + "\t\t" + globalSuperUser + "\r\n" +
               "Quotas" + "\t\t\t" + quotas + "\r\n" + "FileLocks" + "\t\t" + fileLocks + "\r\n" +
                "InodeExpandMin" + "\t\t" + inodeExpandMin + "\r\n" +
                "InodeExpandInc" + "\t\t" + inodeExpandInc + "\r\n" +
                "InodeExpandMax" + "\t\t" + inodeExpandMax + "\r\n\r\n" +
                "InodeDeleteMax" + "\t\t" + inodeDeleteMax + "\r\n\r\n" +
                "Debug" + "\t\t\t" + debug + "\r\n\r\n" + securityStr +
                "ReservedSpace" + "\t\tNo\r\n" +
                "BufferCacheSize" + "\t\t" + bufferCacheSize + "\r\n" +
                "JournalSize" + "\t\t" + journalSize + "\r\n" +
                "FsBlockSize" + "\t\t" + fsBlockSize + "\r\n" +
                "AllocationStrategy" + "\t\t" + allocationStrategy + "\r\n" +
                "ForcePerfectFit" + "\t\t" + forcePerfectFit + "\r\n" +
                "InodeCacheSize" + "\t\t" + inodeCacheSize + "\r\n" +
                "MaxConnections" + "\t\t" + maxConnections + "\r\n" +
                "MaxLogSize" + "\t\t" + maxLogSize + "\r\n" +
                "ThreadPoolSize" + "\t\t" + threadPoolSize + "\r\n\r\n\r\n";
            
        }

        /// <summary>
        /// Looks the key up case-sensitively among the same names ParseLine knows. An unknown key,
        /// including ReservedSpace, gives false with an empty value.
        /// </summary>
        public bool GetAttribute(string strKey, out string strValue)
        {
            if (strKey == GLOBAL_SUPER_USER)
            {
                strValue = globalSuperUser;
                return true;
            }
            else if (strKey == WINDOWS_SECURITY)
            {
                strValue = windowsSecurity;
                return true;
            }
            else if (strKey == QUOTAS)
            {
                strValue = quotas;
                return true;
            }
            else if (strKey == FILE_LOCKS)
            {
                strValue = fileLocks;
                return true;
            }
            else if (strKey == INODE_EXPAND_MIN)
            {
                strValue = inodeExpandMin;
                return true;
            }
            else if (strKey == INODE_EXPAND_INC)
            {
                strValue = inodeExpandInc;
                return true;
            }
            else if (strKey == INODE_EXPAND_MAX)
            {
                strValue = inodeExpandMax;
                return true;
            }
            else if (strKey == INODE_DELETE_MAX)
            {
                strValue = inodeDeleteMax;
                return true;
            }
            else if (strKey == DEBUG)
            {
                strValue = debug;
                return true;
            }
            else if (strKey == BUFFER_CACHE_SIZE)
            {
                strValue = bufferCacheSize;
                return true;
            }
            else if (strKey == JOURNAL_SIZE)
            {
                strValue = journalSize;
                return true;
            }
            else if (strKey == FS_BLOCK_SIZE)
            {
                strValue = fsBlockSize;
                return true;
            }
            else if (strKey == ALLOCATION_STRATEGY)
            {
                strValue = allocationStrategy;
                return true;
            }
            else if (strKey == FORCE_PERFECT_FIT)
            {
                strValue = forcePerfectFit;
                return true;
            }
            else if (strKey == INODE_CACHE_SIZE)
            {
                strValue = inodeCacheSize;
                return true;
            }
            else if (strKey == MAX_CONNECTIONS)
            {
                strValue = maxConnections;
                return true;
            }
            else if (strKey == MAX_LOG_SIZE)
            {
                strValue = maxLogSize;
                return true;
            }
            else if (strKey == THREAD_POOL_SIZE)
            {
                strValue = threadPoolSize;
                return true;
            }
            else if (strKey == ENFORCE_ACLS)
            {
                strValue = enforceACLs;
                return true;
            }
            else if (strKey == UNIX_ID_FABRICATION)
            {
                strValue = UnixIdFabrication;
                return true;
            }
            else if (strKey == UNIX_DIRECTORY_MODE)
            {
                strValue = UnixDirectoryMode;
                return true;
            }
            else if (strKey == UNIX_FILE_MODE)
            {
                strValue = UnixFileMode;
                return true;
            }
            else if (strKey == UNIX_NOBODY_GID)
            {
                strValue = UnixNobodyGid;
                return true;
            }
            else if (strKey == UNIX_NOBODY_UID)
            {
                strValue = UnixNobodyUid;
                return true;
            }
            // The out parameter must be assigned on every path, so a miss hands back an empty
            // string rather than null.
            strValue = "";
            return false;
        }

        /// <summary>
        /// Stores the value unchecked for any known key and returns true. Unknown keys return false
        /// and change nothing. Only MaxConnections has a side effect on another field.
        /// </summary>
        public bool SetAttribute(string strKey, string strValue)
        {
            if (strKey == GLOBAL_SUPER_USER)
            {
                globalSuperUser = strValue;
                return true;
            }
            else if (strKey == WINDOWS_SECURITY)
            {
                windowsSecurity = strValue;
                return true;
            }
            else if (strKey == QUOTAS)
            {
                quotas = strValue;
                return true;
            }
            else if (strKey == FILE_LOCKS)
            {
                fileLocks = strValue;
                return true;
            }
            else if (strKey == INODE_EXPAND_MIN)
            {
                inodeExpandMin = strValue;
                return true;
            }
            else if (strKey == INODE_EXPAND_INC)
            {
                inodeExpandInc = strValue;
                return true;
            }
            else if (strKey == INODE_EXPAND_MAX)
            {
                inodeExpandMax = strValue;
                return true;
            }
            else if (strKey == INODE_DELETE_MAX)
            {
                inodeDeleteMax = strValue;
                return true;
            }
            else if (strKey == DEBUG)
            {
                debug = strValue;
                return true;
            }
            else if (strKey == BUFFER_CACHE_SIZE)
            {
                bufferCacheSize = strValue;
                return true;
            }
            else if (strKey == JOURNAL_SIZE)
            {
                journalSize = strValue;
                return true;
            }
            else if (strKey == FS_BLOCK_SIZE)
            {
                fsBlockSize = strValue;
                return true;
            }
            else if (strKey == ALLOCATION_STRATEGY)
            {
                allocationStrategy = strValue;
                return true;
            }
            else if (strKey == FORCE_PERFECT_FIT)
            {
                forcePerfectFit = strValue;
                return true;
            }
            else if (strKey == INODE_CACHE_SIZE)
            {
                inodeCacheSize = strValue;
                return true;
            }
            else if (strKey == MAX_CONNECTIONS)
            {
                // The field is assigned before the numbers are converted. A value Convert.ToInt32
                // cannot parse throws FormatException after MaxConnections has already changed,
                // and ThreadPoolSize keeps its old value.
                maxConnections = strValue;
                // maintain the proper ratio 2:1 between threadpoolsize/maxconnections
                int intConnections = Convert.ToInt32(strValue);
                // The current pool size is also parsed, so a non-numeric ThreadPoolSize makes this
                // set throw as well.
                int intThreadPool  = Convert.ToInt32(threadPoolSize);
                // When the current pool is smaller than twice the connection count, it becomes
                // exactly that double. Otherwise it becomes the larger of 128 and the double,
                // which can lower a bigger pool. With pool 128 and 48 connections it stays 128,
                // with 100 connections it becomes 200, and with pool 300 and 100 connections it
                // drops to 200.
                if (intThreadPool < intConnections*2)
                    intThreadPool = intConnections*2;
                else
                    intThreadPool = Math.Max(128, intConnections*2);
                threadPoolSize = intThreadPool.ToString();
                return true;
            }
            else if (strKey == MAX_LOG_SIZE)
            {
                maxLogSize = strValue;
                return true;
            }
            else if (strKey == THREAD_POOL_SIZE)
            {
                // Setting ThreadPoolSize directly does not touch MaxConnections, and setting
                // MaxConnections afterwards can overwrite it.
                threadPoolSize = strValue;
                return true;
            }
            else if (strKey == ENFORCE_ACLS)
            {
                enforceACLs = strValue;
                return true;
            }
            else if (strKey == UNIX_ID_FABRICATION)
            {
                UnixIdFabrication = strValue;
                return true;
            }
            else if (strKey == UNIX_DIRECTORY_MODE)
            {
                UnixDirectoryMode = strValue;
                return true;
            }
            else if (strKey == UNIX_FILE_MODE)
            {
                UnixFileMode = strValue;
                return true;
            }
            else if (strKey == UNIX_NOBODY_GID)
            {
                UnixNobodyGid = strValue;
                return true;
            }
            else if (strKey == UNIX_NOBODY_UID)
            {
                UnixNobodyUid = strValue;
                return true;
            }
            return false;
        }
    }
}
