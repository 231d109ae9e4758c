using System;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class DiskPartUtils
    {
        public class VolumeInfo
        {
            public int number;
            public string FS;
        }

        public static string[] GetDiskList() { throw new NotImplementedException(); }
        public static string DiskPartRunScript(string[] script) { throw new NotImplementedException(); }
        public static VolumeInfo[] GetVolumes(int diskNumber) { throw new NotImplementedException(); }
    }
}
