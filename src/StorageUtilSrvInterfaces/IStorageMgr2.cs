/*
 * Extends IStorageMgr, so an object reached through this interface also answers every IStorageMgr
 * call. It adds K2 Central checks, the media rank layout, controller state and progress, RAID
 * types, write cache, consistency checks and clearing a controller. It also adds disabling a
 * controller for extraction, rebooting it and waiting, microcode by download type, and disk XML,
 * speed and mode pages.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
    /// <summary>
    /// The later forms of the storage manager's calls.
    /// </summary>
    public interface IStorageMgr2 : IStorageMgr
    {
        bool IsK2Central();
        int K2CentralType();
        void GetMediaRanksInfo(bool isRedundantSan, out int numOfRanks, out int lunsPerRank);
        bool CheckControllerUp(string vendorName, string controllerName, int primary);
        /// <summary>
        /// All five counts come back from one call. The operation is chosen by nOperationType for a
        /// named controller, where GetStatus is keyed by a token.
        /// </summary>
        void GetProgress(string strVendorName, string strControllerName, int nOperationType, out int nTotalProc, out int nExeProc, out int nNormalEndProc, out int nAbnormalEndProc, out int nPercent);
        bool GetControllerRaidTypes(string vendorName, string controllerName, out int raidTypes);
        void SetWriteCache(bool writeCacheOn);
        /// <summary>
        /// The bool result and the out count come back together.
        /// </summary>
        bool StopConsistencyCheckIfDetected(string vendorName, string controllerName, out int count);
        bool ClearControllerConfiguration(string vendorName, string controllerName);
        void DisableControllerForExtraction(string strVendorName, string strControllerName, int primary);
        void RebootControllerAndWait(string strVendorName, string strControllerName, int primary);
        /// <summary>
        /// This is LoadControllerMicrocode with a downloadType added.
        /// </summary>
        void LoadControllerMicrocodeEx(string strVendorName, string strControllerName, string strFileName, int downloadType);
        bool LoadDiskXml(string strVendorName);
        void GetDiskSpeed(string vendorName, int nControllerNumber, int nDiskNumber, out int driveSpeed);
        void CheckDiskModePages(string strVendorName, string strControllerName, int nDiskNumber);
        void SetDiskModePages(string strVendorName, string strControllerName, int nDiskNumber);
    }
}
