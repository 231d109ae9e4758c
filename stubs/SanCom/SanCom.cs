using System;
using System.Collections;

namespace Interop.SanCom
{
    public interface IDiskUtil
    {
        void getVendorName(ref string vendorName);
        void getVendorID(out int vendorID);
        void getNumOfSPs(out short numOfSPs);
        void getSPMap(out object spMap);
        void GetStartSpID(ref int startSpID);
        void CheckControllerUp(int controller, int retries, int primary);
        void CheckDiskSettings(int controller, int disk);
        void RestoreDiskSettings(int disk);
        void ClearControllerConfig(int controller);
        void DisableController(int controller, int primary);
        void DisableControllerForExtraction(int controller, int primary);
        void RebootControllerAndWait(int controller, int primary);
        void DisableDrive(int controller, int disk);
        void ForceRebuild(int controller, int disk);
        void DownloadDiskFirmware(int controller, int disk, string file);
        void LoadRaidMicrocodeInband(int controller, string file, int downloadType);
        void LoadDiskXml();
        void GetControllerDump(int controller);
        void GetControllerIPAddress(int controller, ref string ipAddress, int primary);
        void GetControllerPeerID(int controller, ref int peerID);
        void GetControllerPrimaryID(int controller, ref int primaryID);
        void GetControllerRaidTypes(int controller, out int raidTypes);
        void GetControllerSlot(int controller, out int slotNum, out string slotStr, int primary);
        void GetPeerControllerStatus(int controller, ref int status);
        void GetMicrocodeVersion(int controller, ref string version);
        void GetSerialNumber(int controller, ref string serial);
        void GetNetworkProperties(int controller, int slot, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress);
        void SetNetworkProperties(int controller, int slot, uint ipAddress, uint subnetAddress, uint gatewayAddress);
        void GetSnmpProperties(int controller, int slot, out uint ip1, out uint ip2, out uint ip3);
        void SetSnmpProperties(int controller, int slot, uint ip1, uint ip2, uint ip3);
        void GetProgress(int controller, int operationType, out int totalProc, out int exeProc, out int normalEndProc, out int abnormalEndProc, out int percent);
        void StopConsistencyCheckIfDetected(int controller, out int count);
        void SetWriteCacheMode(int controller, int setting);
        void SetLdWriteCache(int controller, int lun, int setting);
        void GetLunAttributes(int controller, int lun, out int status, out int bindStatus, out double progress);
        void GetNumLunsPerRank(int controller, int lun, out int lunsPerRank, out object diskNumbers);
        void IdentDisk(int controller, int disk, int on);
        void IdentLun(int controller, int lun, int on);
        void GetDiskVendorID(int controller, int disk, ref string vendor);
        void GetDiskProductID(int controller, int disk, ref string product);
        void GetDiskProductRev(int controller, int disk, ref string revision);
        void GetDiskSerialNum(int controller, int disk, ref string serial);
        void GetDiskCapacity(int controller, int disk, ref int capacity);
        void GetDiskSectorSize(int controller, int disk, ref int sectorSize);
        void GetDiskRebuildPercentage(int controller, int disk, ref int percent);
        void GetDiskState(int controller, int disk, ref int state);
        void GetDiskSpeed(int controller, int disk, ref int speed);
    }

    public interface ILuns : IEnumerable
    {
        int Count { get; }
    }

    public interface ILun
    {
        void GetSPNum(out int spNum);
        void GetLunNum(out int lunNum);
        void GetLunSectorSize(out int sectorSize);
        void IsBinding(out int binding);
        void IsBound(out int bound);
        void SetBound(int bound);
        void Bind(int bindType, Array disks, int fullBind, int lunsPerRank, int sysType, int sectorSize);
        void Unbind();
        void CheckStatus(ref int complete, ref int percent);
        void GetLunInfo(ref int lunNum, ref int controllerNum, ref int numDisks, ref object disks);
        void GetNumDrives(ref int numDrives);
        void GetBindingState(ref int bindState);
        void GetName(ref string name);
        void GetType(out int lunType);
    }

    public class Lun : ILun
    {
        public void GetSPNum(out int spNum) { throw new NotImplementedException(); }
        public void GetLunNum(out int lunNum) { throw new NotImplementedException(); }
        public void GetLunSectorSize(out int sectorSize) { throw new NotImplementedException(); }
        public void IsBinding(out int binding) { throw new NotImplementedException(); }
        public void IsBound(out int bound) { throw new NotImplementedException(); }
        public void SetBound(int bound) { throw new NotImplementedException(); }
        public void Bind(int bindType, Array disks, int fullBind, int lunsPerRank, int sysType, int sectorSize) { throw new NotImplementedException(); }
        public void Unbind() { throw new NotImplementedException(); }
        public void CheckStatus(ref int complete, ref int percent) { throw new NotImplementedException(); }
        public void GetLunInfo(ref int lunNum, ref int controllerNum, ref int numDisks, ref object disks) { throw new NotImplementedException(); }
        public void GetNumDrives(ref int numDrives) { throw new NotImplementedException(); }
        public void GetBindingState(ref int bindState) { throw new NotImplementedException(); }
        public void GetName(ref string name) { throw new NotImplementedException(); }
        public new void GetType(out int lunType) { throw new NotImplementedException(); }
    }

    public class DiskUtil : IDiskUtil, ILuns
    {
        public void getVendorName(ref string vendorName) { throw new NotImplementedException(); }
        public void getVendorID(out int vendorID) { throw new NotImplementedException(); }
        public void getNumOfSPs(out short numOfSPs) { throw new NotImplementedException(); }
        public void getSPMap(out object spMap) { throw new NotImplementedException(); }
        public void GetStartSpID(ref int startSpID) { throw new NotImplementedException(); }
        public void CheckControllerUp(int controller, int retries, int primary) { throw new NotImplementedException(); }
        public void CheckDiskSettings(int controller, int disk) { throw new NotImplementedException(); }
        public void RestoreDiskSettings(int disk) { throw new NotImplementedException(); }
        public void ClearControllerConfig(int controller) { throw new NotImplementedException(); }
        public void DisableController(int controller, int primary) { throw new NotImplementedException(); }
        public void DisableControllerForExtraction(int controller, int primary) { throw new NotImplementedException(); }
        public void RebootControllerAndWait(int controller, int primary) { throw new NotImplementedException(); }
        public void DisableDrive(int controller, int disk) { throw new NotImplementedException(); }
        public void ForceRebuild(int controller, int disk) { throw new NotImplementedException(); }
        public void DownloadDiskFirmware(int controller, int disk, string file) { throw new NotImplementedException(); }
        public void LoadRaidMicrocodeInband(int controller, string file, int downloadType) { throw new NotImplementedException(); }
        public void LoadDiskXml() { throw new NotImplementedException(); }
        public void GetControllerDump(int controller) { throw new NotImplementedException(); }
        public void GetControllerIPAddress(int controller, ref string ipAddress, int primary) { throw new NotImplementedException(); }
        public void GetControllerPeerID(int controller, ref int peerID) { throw new NotImplementedException(); }
        public void GetControllerPrimaryID(int controller, ref int primaryID) { throw new NotImplementedException(); }
        public void GetControllerRaidTypes(int controller, out int raidTypes) { throw new NotImplementedException(); }
        public void GetControllerSlot(int controller, out int slotNum, out string slotStr, int primary) { throw new NotImplementedException(); }
        public void GetPeerControllerStatus(int controller, ref int status) { throw new NotImplementedException(); }
        public void GetMicrocodeVersion(int controller, ref string version) { throw new NotImplementedException(); }
        public void GetSerialNumber(int controller, ref string serial) { throw new NotImplementedException(); }
        public void GetNetworkProperties(int controller, int slot, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress) { throw new NotImplementedException(); }
        public void SetNetworkProperties(int controller, int slot, uint ipAddress, uint subnetAddress, uint gatewayAddress) { throw new NotImplementedException(); }
        public void GetSnmpProperties(int controller, int slot, out uint ip1, out uint ip2, out uint ip3) { throw new NotImplementedException(); }
        public void SetSnmpProperties(int controller, int slot, uint ip1, uint ip2, uint ip3) { throw new NotImplementedException(); }
        public void GetProgress(int controller, int operationType, out int totalProc, out int exeProc, out int normalEndProc, out int abnormalEndProc, out int percent) { throw new NotImplementedException(); }
        public void StopConsistencyCheckIfDetected(int controller, out int count) { throw new NotImplementedException(); }
        public void SetWriteCacheMode(int controller, int setting) { throw new NotImplementedException(); }
        public void SetLdWriteCache(int controller, int lun, int setting) { throw new NotImplementedException(); }
        public void GetLunAttributes(int controller, int lun, out int status, out int bindStatus, out double progress) { throw new NotImplementedException(); }
        public void GetNumLunsPerRank(int controller, int lun, out int lunsPerRank, out object diskNumbers) { throw new NotImplementedException(); }
        public void IdentDisk(int controller, int disk, int on) { throw new NotImplementedException(); }
        public void IdentLun(int controller, int lun, int on) { throw new NotImplementedException(); }
        public void GetDiskVendorID(int controller, int disk, ref string vendor) { throw new NotImplementedException(); }
        public void GetDiskProductID(int controller, int disk, ref string product) { throw new NotImplementedException(); }
        public void GetDiskProductRev(int controller, int disk, ref string revision) { throw new NotImplementedException(); }
        public void GetDiskSerialNum(int controller, int disk, ref string serial) { throw new NotImplementedException(); }
        public void GetDiskCapacity(int controller, int disk, ref int capacity) { throw new NotImplementedException(); }
        public void GetDiskSectorSize(int controller, int disk, ref int sectorSize) { throw new NotImplementedException(); }
        public void GetDiskRebuildPercentage(int controller, int disk, ref int percent) { throw new NotImplementedException(); }
        public void GetDiskState(int controller, int disk, ref int state) { throw new NotImplementedException(); }
        public void GetDiskSpeed(int controller, int disk, ref int speed) { throw new NotImplementedException(); }
        public int Count { get { throw new NotImplementedException(); } }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
    }
}
