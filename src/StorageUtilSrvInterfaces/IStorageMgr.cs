/*
 * Declares the calls a remote caller makes on the storage manager. They cover a storage tree,
 * binding and unbinding LUNs, identifying disks and LUNs, and reading or setting a controller's
 * slot, network and SNMP addresses. They also cover dumping, disabling and loading microcode into
 * a controller, browsing folders, disk firmware, disabling or rebuilding a drive, disk product IDs
 * and rebooting. Most calls name their target by vendor and controller name strings.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
    /// <summary>
    /// The storage (RAID controller) manager as a remote caller sees it.
    /// </summary>
    public interface IStorageMgr
    {
        void Login();
        bool IsStandalone();
        string PopulateStorageTree();
        /// <summary>
        /// BindLun gives back a long token through out. GetStatus takes a long token and reports
        /// complete and percent, so a caller can hand it the token from BindLun or Unbind and ask
        /// again until the operation is finished.
        /// </summary>
        void BindLun(string vendorName, string controllerName, int bindType, ArrayList disksList, int fullBind, int lunsPerRank, int sysType, out long token);
        void GetStatus(long token, out int complete, out int percent);
        void Unbind(string vendorName, string controllerName, int lunNum, out long token);
        void IdentifyDisks(string vendorName, string controllerName, ArrayList diskNames);
        void StopIdentifyDisks(string vendorName, string controllerName, ArrayList diskNames);
        void IdentifyLun(string vendorName, string controllerName, string lunName);
        void StopIdentifyLun(string vendorName, string controllerName, string lunName);
        void GetControllerSlot(string vendorName, string controllerName, out int slotNum, int primary);
        /// <summary>
        /// Each address is a uint, one 32-bit value per address. This declaration does not fix the
        /// byte order, so caller and implementation must agree on it.
        /// </summary>
        void GetNetworkProperties(string strVendorName, string strControllerName, int slotNum, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress);
        void SetNetworkProperties(string strVendorName, string strControllerName, int slotNum, uint ipAddress, uint subnetAddress, uint gatewayAddress);
        /// <summary>
        /// The three SNMP addresses are set in the same uint form as the network addresses.
        /// </summary>
        void GetSnmpProperties(string strVendorName, string strControllerName, int slotNum, out uint ip1, out uint ip2, out uint ip3);
        void SetSnmpProperties(string strVendorName, string strControllerName, int slotNum, uint ip1, uint ip2, uint ip3);
        void GetControllerDump(string vendorName, string controllerName);
        void DisableController(string strVendorName, string strControllerName, int primary);
        void GetMicrocodeFiles(out ArrayList mcFiles, out ArrayList mcFolders);
        /// <summary>
        /// FsBrowser.OpenFolder has this shape: it fills the first list with the names of the
        /// folder's files and the second with the names of its sub folders, as strings.
        /// </summary>
        void OpenFolder(string folderToOpen, out ArrayList fileNameList, out ArrayList folderNameList);
        void LoadControllerMicrocode(string strVendorName, string strControllerName, string strFileName);
        void LoadDiskFirmware(string strVendorName, string strControllerName, string strFile, int nDiskNum);
        void DisableDrive(string strVendorName, string strControllerName, int nDiskNumber);
        void Rebuild(string strVendorName, string strControllerName, int nDiskNumber);
        /// <summary>
        /// This call names the controller by number and not by name. GetDiskSpeed in IStorageMgr2
        /// does the same.
        /// </summary>
        void GetDiskProductID(string vendorName, int nControllerNumber, int nDiskNumber, out string productID);
        void Reboot();
    }
}
