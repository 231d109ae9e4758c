/*
 * Declares the calls a remote caller makes on the file system manager. They cover setting up the
 * file system from config files, disks, registry settings and reinitializing, reading and changing
 * the cfg file and its parameters, expanding, checking and stopping the file system, remounting,
 * and finding and deleting unreferenced media files and movies.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
    /// <summary>
    /// The file system manager as a remote caller sees it.
    /// </summary>
    public interface IFileSystemMgr
    {
        void Login();
        bool IsStandalone();
        int GetSystemType();
        ArrayList GetLogicalDisksInfo();
        string CreateConfigFiles(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel);
        void CreateFileSystem(string configFile, string priFsm, int priority);
        void SetRegistrySettings();
        void ReinitializeFS();
        string GetCnfgFile();
        void SetCnfgFile(string strFileContent);
        /// <summary>
        /// The bool result and the out value come back together, so a remote caller gets both in
        /// one round trip.
        /// </summary>
        bool GetFileSystemParameter(string strKey, out string strValue);
        bool SetFileSystemParameter(string strKey, string strValue);
        string ExpandFS();
        void ExpandFileSystemBandwidth();
        void ExpandFileSystemCapacity();
        string CheckFileSystem();
        void StopFileSystem();
        int RemountVolume();
        /// <summary>
        /// These four have the return types of the MediaDBUtils and CvfsUtils methods of the same
        /// names: a count from each search and a "Deleted N ..." message from each delete. Those
        /// methods take the profile folder as mxDir, and these take no argument.
        /// </summary>
        int SearchUnreferencedFiles();
        string DeleteUnreferencedFiles();
        int SearchUnreferencedMovies();
        string DeleteUnreferencedMovies();
    }
}
