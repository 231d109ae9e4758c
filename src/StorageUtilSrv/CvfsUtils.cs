using System;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class CvfsUtils
    {
        public const string STRLOCALTYPE = "localtype";
        public const string STRLOCALMETADATA = "localmetadata";
        public const string STRLOCALMETAFILE = "SKELETON";
        public const string STRDISKTYPE = "DiskType";
        public const string STRUP = "UP";
        public const string SECTORSIZE512 = "512";

        public static string GetSnfsInstallDir() { throw new NotImplementedException(); }
        public static bool IsSNFSver47() { throw new NotImplementedException(); }
        public static bool IsSNFSver6() { throw new NotImplementedException(); }
        public static bool IsSystemDrive(int physicalDrive) { throw new NotImplementedException(); }
        public static void StartFsServer(string cvfsRoot) { throw new NotImplementedException(); }
        public static void StopFsServer(string cvfsRoot) { throw new NotImplementedException(); }
        public static void StartFileSystem(string cvfsRoot) { throw new NotImplementedException(); }
        public static void StopFileSystem(string cvfsRoot) { throw new NotImplementedException(); }
        public static void ActivateFileSystem(string cvfsRoot) { throw new NotImplementedException(); }
        public static int GetNumAttachedClients(string cvfsRoot) { throw new NotImplementedException(); }
        public static void MakeFileSystem(string cvfsRoot, string fileSystemName) { throw new NotImplementedException(); }
        public static void LabelAllDrives(string cvfsRoot) { throw new NotImplementedException(); }
        public static string UpdateFileSystem(string cvfsRoot) { throw new NotImplementedException(); }
        public static int SearchUnreferencedFiles(string mxDir) { throw new NotImplementedException(); }
        public static string DeleteUnreferencedFiles(string mxDir) { throw new NotImplementedException(); }
    }
}
