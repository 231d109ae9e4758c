using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    public enum SnfsDeviceTypeEnum { SAN, K2_STANDALONE, DLC_SERVER, DLC_CLIENT }
    public enum K2CentralCardType { K2CentralHD }
    public enum CvMountStatus { CV_MOUNT_SUCCESS, CV_MOUNT_FAIL, CV_MOUNT_INACTIVE }

    /// <summary>
    /// What a K2 machine keeps about its SNFS file system: the client parameters in the registry (file system
    /// name, drive letter, device type), the names it generates and the fsnameservers file.
    /// </summary>
    public class SnfsCommon
    {
        private const string CLIENT_REGISTRY_LOCATION = "Software\\IxmeZo\\SNFS";
        private const string FILE_SYSTEM_NAME = "FileSystemName";
        private const string DRIVE_LETTER = "DriveLetter";
        private const string DEVICE_TYPE = "DeviceType";

        /// <summary>
        /// The name of this machine's file system, as the client parameters hold it ("" when there is none yet).
        /// </summary>
        public static string GetFileSystemName()
        {
            return GetClientParameter(FILE_SYSTEM_NAME);
        }

        /// <summary>
        /// The file system name for this machine: with bCurrent the one it has, if any; else the one generated
        /// from the machine's name.
        /// </summary>
        public static string GenerateFileSystemName(bool bCurrent)
        {
            string strName = bCurrent ? GetFileSystemName() : String.Empty;
            return (strName.Length > 0) ? strName : "gvfs_" + Environment.MachineName;
        }

        /// <summary>
        /// The prefix of the disk labels: with bLocal the one of the disks local to this machine.
        /// </summary>
        public static string GenerateDiskLabelPrefix(bool bLocal)
        {
            return bLocal ? Environment.MachineName + "_K2Disk" : "K2Disk";
        }

        public static string GetDriveLetter()
        {
            return GetClientParameter(DRIVE_LETTER);
        }

        public static int GetSnfsMajorVersionNumber()
        {
            string strRevision = CvfsUtils.GetSnfsRevision();
            return System.Convert.ToInt32(strRevision.Split('.')[0]);
        }

        public static bool IsDlcServer()
        {
            return GetClientParameter(DEVICE_TYPE) == SnfsDeviceTypeEnum.DLC_SERVER.ToString();
        }

        public static bool IsDlcClient()
        {
            return GetClientParameter(DEVICE_TYPE) == SnfsDeviceTypeEnum.DLC_CLIENT.ToString();
        }

        public void CreateFileSystemClientParameters(SnfsDeviceTypeEnum deviceType, string driveLetter, string fileSystemName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CLIENT_REGISTRY_LOCATION))
            {
                key.SetValue(DEVICE_TYPE, deviceType.ToString());
                key.SetValue(DRIVE_LETTER, driveLetter);
                key.SetValue(FILE_SYSTEM_NAME, fileSystemName);
            }
        }

        /// <summary>
        /// The file system servers the fsnameservers file names, one a line.
        /// </summary>
        public void GetFSServers(ref ArrayList servers)
        {
            string strFile = GetNameserversFile();
            if (!File.Exists(strFile))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(strFile))
            {
                string strServer = line.Trim();
                if (strServer.Length > 0 && !strServer.StartsWith("#"))
                {
                    servers.Add(strServer);
                }
            }
        }

        public void WriteFSNameserversFile(string primary, string secondary)
        {
            using (StreamWriter file = new StreamWriter(GetNameserversFile(), false))
            {
                file.WriteLine(primary);
                if (secondary.Length > 0)
                {
                    file.WriteLine(secondary);
                }
            }
        }

        private static string GetNameserversFile()
        {
            return CvfsUtils.GetSnfsInstallDir() + "\\config\\fsnameservers";
        }

        private static string GetClientParameter(string strName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CLIENT_REGISTRY_LOCATION))
            {
                return (key == null) ? String.Empty : (string)key.GetValue(strName, String.Empty);
            }
        }
    }
}
