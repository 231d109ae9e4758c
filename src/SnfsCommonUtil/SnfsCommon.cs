using System;
using System.Collections;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    public enum SnfsDeviceTypeEnum { SAN, K2_STANDALONE, DLC_SERVER, DLC_CLIENT }
    public enum K2CentralCardType { K2CentralHD }
    public enum CvMountStatus { CV_MOUNT_SUCCESS, CV_MOUNT_FAIL, CV_MOUNT_INACTIVE }

    public class SnfsCommon
    {
        public static string GetFileSystemName() { throw new NotImplementedException(); }
        public static string GenerateFileSystemName(bool bLocal) { throw new NotImplementedException(); }
        public static string GenerateDiskLabelPrefix(bool bLocal) { throw new NotImplementedException(); }
        public static string GetDriveLetter() { throw new NotImplementedException(); }
        public static int GetSnfsMajorVersionNumber() { throw new NotImplementedException(); }
        public static bool IsDlcServer() { throw new NotImplementedException(); }
        public static bool IsDlcClient() { throw new NotImplementedException(); }
        public void CreateFileSystemClientParameters(SnfsDeviceTypeEnum deviceType, string driveLetter, string fileSystemName) { throw new NotImplementedException(); }
        public void GetFSServers(ref ArrayList servers) { throw new NotImplementedException(); }
        public void WriteFSNameserversFile(string primary, string secondary) { throw new NotImplementedException(); }
    }
}
