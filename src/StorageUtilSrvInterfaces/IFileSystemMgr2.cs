/*
 * Extends IFileSystemMgr, so an object reached through this interface also answers every
 * IFileSystemMgr call. It adds config-file creation with more layout arguments, creation and
 * labeling as separate calls, label files, cfg files for bandwidth or capacity expansion, writing
 * new and backup cfg files, write filter control and creating a Windows file system on a disk.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
    /// <summary>
    /// The later forms of the file system manager's calls.
    /// </summary>
    public interface IFileSystemMgr2 : IFileSystemMgr
    {
        /// <summary>
        /// CreateConfigFilesEx is CreateConfigFiles without customLevel. Ex2 is CreateConfigFiles
        /// with numOfMediaStripes and numOfRanks added.
        /// </summary>
        string CreateConfigFilesEx(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk);
        string CreateConfigFilesEx2(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel, int numOfMediaStripes, int numOfRanks);
        void CreateFileSystemWithoutLabeling(string configFile, string fsm, int priority);
        void LabelDrives();
        string GetCurDriveLabels();
        /// <summary>
        /// newDisksList is passed by ref, so with remoting the list is sent to the server and the
        /// server's version of it is sent back to the caller.
        /// </summary>
        string CreateNewLabelFile(ref ArrayList newDisksList, bool bByBW);
        string LabelDrivesFromFile();
        string CreateCnfgFileForBWExpansion(ArrayList newDisksList);
        /// <summary>
        /// The Ex form is CreateCnfgFileForBWExpansion with the rank and stripe group counts added.
        /// </summary>
        string CreateCnfgFileForBWExpansionEx(ArrayList newDisksList, int numOfRanks, int numOfStripeGroups);
        string CreateCnfgFileForCapacityExpansion(ArrayList newDiskList);
        void WriteNewConfigFileToDisk(string strConfigFileContent);
        void WriteBackupConfigFileToDisk(string strConfigFileContent);
        string ExpandFsEx(string oldCfgFileStr, string newCfgFileStr);
        bool IsWriteFilterEnabled();
        void SetWriteFilter(bool bEnable);
        void CreateWindowsFileSystem(int diskNumber, String fileSystem, int blockSize, String label, char driveLetter);
    }
}
