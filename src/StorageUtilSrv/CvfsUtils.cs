using System;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using IxmeZo.Utility.SnfsCommonUtil;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// The SNFS (CVFS) installation: its registry settings, its file system service and its tools in <install>\bin.
    /// </summary>
    class CvfsUtils
    {
        public const string STRLOCALTYPE = "localtype";
        public const string STRLOCALMETADATA = "localmetadata";
        // The local metadata disk's device: a file that SNFS finds in the file system's folder, data\<file system>.
        public const string STRLOCALMETAFILE = "localmetafile";
        public const string STRDISKTYPE = "DiskType";
        public const string STRUP = "UP";
        public const string SECTORSIZE512 = "512";

        private const string STR_INSTALL_DIR = "InstallDir";
        private const string STR_FS_SERVICE = "CvfsPM";

        public static string GetSnfsInstallDir()
        {
            return GetSnfsRegistryValue(STR_INSTALL_DIR);
        }

        internal static string GetSnfsRevision()
        {
            return GetSnfsRegistryValue(Utils.SNFS_REGISTRY_REVISION_KEY);
        }

        public static bool IsSNFSver47()
        {
            return GetSnfsRevision().StartsWith("4.7");
        }

        public static bool IsSNFSver6()
        {
            return SnfsCommon.GetSnfsMajorVersionNumber() == 6;
        }

        /// <summary>
        /// Whether the disk holds the Windows boot volume, as DiskPart's details of the disk tell.
        /// </summary>
        public static bool IsSystemDrive(int physicalDrive)
        {
            string strDetail = DiskPartUtils.DiskPartRunScript(new string[] { "select disk " + physicalDrive, "detail disk" });
            return Regex.IsMatch(strDetail, @"Boot Disk\s*:\s*Yes");
        }

        public static void StartFsServer(string cvfsRoot)
        {
            ServiceController controller = new ServiceController(STR_FS_SERVICE);
            if (!controller.Status.Equals(ServiceControllerStatus.Running))
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
            }
        }

        public static void StopFsServer(string cvfsRoot)
        {
            ServiceController controller = new ServiceController(STR_FS_SERVICE);
            if (controller.Status.Equals(ServiceControllerStatus.Running))
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
            }
        }

        public static void StartFileSystem(string cvfsRoot)
        {
            RunTool(cvfsRoot, "cvadmin", "-e \"start " + SnfsCommon.GetFileSystemName() + "\"");
        }

        /// <summary>
        /// Stops the file system; one that is not running (or not there yet) is left as it is.
        /// </summary>
        public static void StopFileSystem(string cvfsRoot)
        {
            RunTool(cvfsRoot, "cvadmin", "-e \"stop " + SnfsCommon.GetFileSystemName() + "\"", false);
        }

        public static void ActivateFileSystem(string cvfsRoot)
        {
            RunTool(cvfsRoot, "cvadmin", "-e \"activate " + SnfsCommon.GetFileSystemName() + "\"");
        }

        public static int GetNumAttachedClients(string cvfsRoot)
        {
            string strOutput = RunTool(cvfsRoot, "cvadmin", "-F " + SnfsCommon.GetFileSystemName() + " -e who");
            return Regex.Matches(strOutput, @"^\s*\d+\s+CLI\s", RegexOptions.Multiline).Count;
        }

        /// <summary>
        /// Makes the file system from its cfg file, then starts and activates it.
        /// </summary>
        public static void MakeFileSystem(string cvfsRoot, string fileSystemName)
        {
            RunTool(cvfsRoot, "cvmkfs", fileSystemName);
            RunTool(cvfsRoot, "cvadmin", "-e \"start " + fileSystemName + "\"");
            RunTool(cvfsRoot, "cvadmin", "-e \"activate " + fileSystemName + "\"");
        }

        /// <summary>
        /// Labels the drives as the cvlabels file in <install>\config says.
        /// </summary>
        public static void LabelAllDrives(string cvfsRoot)
        {
            RunTool(cvfsRoot, "cvlabel", "-f \"" + cvfsRoot + "\\config\\cvlabels\"");
        }

        /// <summary>
        /// Brings the file system up to its changed cfg file (the file system stopped); returns what cvupdatefs says.
        /// </summary>
        public static string UpdateFileSystem(string cvfsRoot)
        {
            return RunTool(cvfsRoot, "cvupdatefs", SnfsCommon.GetFileSystemName());
        }

        public static int SearchUnreferencedFiles(string mxDir)
        {
            return MediaDBUtils.GetUnreferencedFiles(mxDir).Count;
        }

        public static string DeleteUnreferencedFiles(string mxDir)
        {
            return MediaDBUtils.Delete(MediaDBUtils.GetUnreferencedFiles(mxDir), "media files");
        }

        private static string RunTool(string cvfsRoot, string tool, string arguments, bool bCheck = true)
        {
            int exitCode;
            string strOutput = Utils.ExecuteProc(cvfsRoot + "\\bin\\" + tool, arguments, out exitCode);
            if (bCheck && exitCode != 0)
            {
                throw new System.Exception(tool + " " + arguments + " failed. " + strOutput);
            }
            return strOutput;
        }

        private static string GetSnfsRegistryValue(string strName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Utils.SNFS_REGISTRY_LOCATION))
            {
                return (key == null) ? null : (string)key.GetValue(strName);
            }
        }
    }
}
