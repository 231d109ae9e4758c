// Stand-in for the RAID controller utility's COM interop (Interop.SanCom), a device library these machines lack.
// It simulates the controllers of one or more vendors from a plain enclosure file that the SANCOM_ENCLOSURE
// setting (environment) names; stubs/SanCom/enclosure.txt is the default and describes the format.
// Every call reads the file and a call that changes the enclosure writes it back, so later calls read what it set.
// A full bind or a rebuild takes WorkSeconds, its progress counted from the time ("started") it records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

    /// <summary>One line of the enclosure file: its kind (null for a comment) and its key=value pairs.</summary>
    internal class Rec : Dictionary<string, string>
    {
        public string Kind;
        public string Line;
        public int Vendor;

        public int Int(string key)
        {
            return int.Parse(this[key]);
        }

        public int[] Ints(string key)
        {
            return this[key].Split(',').Select(int.Parse).ToArray();
        }

        public override string ToString()
        {
            return Kind == null ? Line : Kind + " " + string.Join(" ", this.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    /// <summary>One vendor's controllers, disks and LUNs; as ILuns, its LUNs.</summary>
    public class DiskUtil : IDiskUtil, ILuns
    {
        public const double WorkSeconds = 2;
        private readonly string m_file = Environment.GetEnvironmentVariable("SANCOM_ENCLOSURE");
        internal readonly int m_vendor;

        public DiskUtil(int vendor)
        {
            m_vendor = vendor;
        }

        /// <summary>The number of vendors whose controllers the utility finds.</summary>
        public static int VendorCount
        {
            get { return new DiskUtil(0).Load().Count(r => r.Kind == "vendor"); }
        }

        internal List<Rec> Load()
        {
            List<Rec> recs = new List<Rec>();
            int vendor = -1;
            foreach (string line in File.ReadAllLines(m_file))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                Rec rec = new Rec { Line = line, Kind = (words.Length == 0 || words[0].StartsWith("#")) ? null : words[0] };
                vendor += (rec.Kind == "vendor") ? 1 : 0;
                rec.Vendor = vendor;
                for (int i = 1; rec.Kind != null && i < words.Length; i++)
                {
                    rec[words[i].Substring(0, words[i].IndexOf('='))] = words[i].Substring(words[i].IndexOf('=') + 1);
                }
                recs.Add(rec);
            }
            return recs;
        }

        internal void Save(List<Rec> recs)
        {
            File.WriteAllLines(m_file, recs.Select(r => r.ToString()));
        }

        internal IEnumerable<Rec> All(List<Rec> recs, string kind)
        {
            return recs.Where(r => r.Vendor == m_vendor && r.Kind == kind);
        }

        internal Rec Find(List<Rec> recs, string kind, int controller, int id)
        {
            return All(recs, kind).FirstOrDefault(r => r.Int("id") == id && (kind == "controller" || r.Int("ctl") == controller))
                ?? throw new ArgumentException("No " + kind + " " + id + " on controller " + controller + ".");
        }

        // The controller, or its peer (primary 0)
        private Rec Ctl(List<Rec> recs, int controller, int primary)
        {
            Rec ctl = Find(recs, "controller", controller, controller);
            return (primary != 0) ? ctl : Find(recs, "controller", controller, ctl.Int("peer"));
        }

        // Of the controller and its peer, the one in the slot
        private Rec Slot(List<Rec> recs, int controller, int slot)
        {
            return All(recs, "controller").FirstOrDefault(c => c.Int("slot") == slot && (c.Int("id") == controller || c.Int("peer") == controller))
                ?? throw new ArgumentException("No controller in slot " + slot + ".");
        }

        private Rec Disk(List<Rec> recs, int controller, int disk)
        {
            return Find(recs, "disk", controller, disk);
        }

        internal Rec LunRec(List<Rec> recs, int controller, int lun)
        {
            return All(recs, "lun").FirstOrDefault(l => l.Int("ctl") == controller && l.Int("id") == lun);
        }

        // The controller's disks that no LUN holds
        internal int[] Free(List<Rec> recs, int controller)
        {
            return All(recs, "disk").Where(d => d.Int("ctl") == controller).Select(d => d.Int("id"))
                .Except(All(recs, "lun").Where(l => l.Int("ctl") == controller).SelectMany(l => l.Ints("disks"))).ToArray();
        }

        // Sets keys of the record that find picks and writes the enclosure back
        private void Set(Func<List<Rec>, Rec> find, params string[] keysAndValues)
        {
            List<Rec> recs = Load();
            Rec rec = find(recs);
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                rec[keysAndValues[i]] = keysAndValues[i + 1];
            }
            Save(recs);
        }

        // Percent done of the bind or rebuild the record dates, -1 when none
        internal static double Progress(Rec rec)
        {
            return rec.ContainsKey("started") ? Math.Min(100, (DateTime.Now.Ticks - long.Parse(rec["started"])) / (WorkSeconds * 1e5)) : -1;
        }

        // State 5 (a LUN binding, a disk rebuilding) ends when its work is done
        internal static int State(Rec rec)
        {
            return (rec.Int("state") == 5 && Progress(rec) >= 100) ? 0 : rec.Int("state");
        }

        private static uint Ip(string dotted)
        {
            return dotted.Split('.').Aggregate(0u, (ip, part) => ip << 8 | uint.Parse(part));
        }

        private static string Dotted(uint ip)
        {
            return string.Join(".", new[] { 24, 16, 8, 0 }.Select(shift => ip >> shift & 255));
        }

        // The bound LUNs, and for each controller with free disks an unbound LUN holding them, numbered as its bind will be
        // (LUN numbers are the enclosure's)
        private List<Lun> Luns()
        {
            List<Rec> recs = Load();
            List<Lun> luns = All(recs, "lun").Select(l => new Lun(this, l.Int("ctl"), l.Int("id"))).ToList();
            foreach (int c in All(recs, "controller").Select(c => c.Int("id")).Where(c => Free(recs, c).Length > 0))
            {
                luns.Add(new Lun(this, c, Enumerable.Range(0, int.MaxValue).First(n => !All(recs, "lun").Any(l => l.Int("id") == n))));
            }
            return luns;
        }

        public int Count { get { return Luns().Count; } }
        public IEnumerator GetEnumerator() { return Luns().GetEnumerator(); }

        public void getVendorName(ref string vendorName) { vendorName = All(Load(), "vendor").First()["name"]; }
        public void getVendorID(out int vendorID) { vendorID = All(Load(), "vendor").First().Int("id"); }
        public void getNumOfSPs(out short numOfSPs) { numOfSPs = (short)All(Load(), "controller").Count(); }
        public void getSPMap(out object spMap) { spMap = All(Load(), "controller").Select(c => c.Int("id")).ToArray(); }
        public void GetStartSpID(ref int startSpID) { startSpID = All(Load(), "controller").Min(c => c.Int("id")); }

        public void CheckControllerUp(int controller, int retries, int primary)
        {
            if (Ctl(Load(), controller, primary).Int("state") != 0)
            {
                throw new Exception("Controller " + controller + (primary != 0 ? "" : "'s peer") + " is not up.");
            }
        }

        public void CheckDiskSettings(int controller, int disk)
        {
            if (Disk(Load(), controller, disk)["pages"] != "1")
            {
                throw new Exception("Disk " + disk + " does not hold the mode pages it needs.");
            }
        }

        public void RestoreDiskSettings(int disk) { Set(recs => All(recs, "disk").First(d => d.Int("id") == disk), "pages", "1"); }

        public void ClearControllerConfig(int controller)
        {
            List<Rec> recs = Load();
            recs.RemoveAll(r => r.Vendor == m_vendor && r.Kind == "lun" && r.Int("ctl") == controller);
            Save(recs);
        }

        public void DisableController(int controller, int primary) { Set(recs => Ctl(recs, controller, primary), "state", "3"); }
        public void DisableControllerForExtraction(int controller, int primary) { Set(recs => Ctl(recs, controller, primary), "state", "3"); }
        public void RebootControllerAndWait(int controller, int primary) { Set(recs => Ctl(recs, controller, primary), "state", "0"); }
        public void DisableDrive(int controller, int disk) { Set(recs => Disk(recs, controller, disk), "state", "1"); }
        public void ForceRebuild(int controller, int disk) { Set(recs => Disk(recs, controller, disk), "state", "5", "started", DateTime.Now.Ticks.ToString()); }

        // A firmware or microcode file's first line is the revision it carries
        public void DownloadDiskFirmware(int controller, int disk, string file) { Set(recs => Disk(recs, controller, disk), "rev", File.ReadLines(file).First().Trim()); }
        public void LoadRaidMicrocodeInband(int controller, string file, int downloadType) { Set(recs => Ctl(recs, controller, 1), "microcode", File.ReadLines(file).First().Trim()); }

        // Reads the disks anew, as every call does
        public void LoadDiskXml() { Load(); }

        // Writes the controller's records to C:\logs
        public void GetControllerDump(int controller)
        {
            List<Rec> recs = Load();
            File.WriteAllLines(@"C:\logs\" + All(recs, "vendor").First()["name"] + "_Controller" + controller + "_dump.txt",
                recs.Where(r => r.Vendor == m_vendor && r.Kind != null && r.Kind != "vendor" && r.Int(r.Kind == "controller" ? "id" : "ctl") == controller).Select(r => r.ToString()));
        }

        public void GetControllerIPAddress(int controller, ref string ipAddress, int primary) { ipAddress = Ctl(Load(), controller, primary)["ip"]; }
        public void GetControllerPeerID(int controller, ref int peerID) { peerID = Ctl(Load(), controller, 1).Int("peer"); }
        public void GetControllerPrimaryID(int controller, ref int primaryID) { primaryID = Ctl(Load(), controller, 1).Int("id"); }
        public void GetControllerRaidTypes(int controller, out int raidTypes) { raidTypes = Ctl(Load(), controller, 1).Int("raidtypes"); }
        public void GetPeerControllerStatus(int controller, ref int status) { status = Ctl(Load(), controller, 0).Int("state"); }
        public void GetMicrocodeVersion(int controller, ref string version) { version = Ctl(Load(), controller, 1)["microcode"]; }
        public void GetSerialNumber(int controller, ref string serial) { serial = Ctl(Load(), controller, 1)["serial"]; }

        public void GetControllerSlot(int controller, out int slotNum, out string slotStr, int primary)
        {
            slotStr = Ctl(Load(), controller, primary)["slot"];
            slotNum = int.Parse(slotStr);
        }

        public void GetNetworkProperties(int controller, int slot, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress)
        {
            Rec ctl = Slot(Load(), controller, slot);
            ipAddress = Ip(ctl["ip"]);
            subnetAddress = Ip(ctl["mask"]);
            gatewayAddress = Ip(ctl["gateway"]);
        }

        public void SetNetworkProperties(int controller, int slot, uint ipAddress, uint subnetAddress, uint gatewayAddress)
        {
            Set(recs => Slot(recs, controller, slot), "ip", Dotted(ipAddress), "mask", Dotted(subnetAddress), "gateway", Dotted(gatewayAddress));
        }

        public void GetSnmpProperties(int controller, int slot, out uint ip1, out uint ip2, out uint ip3)
        {
            uint[] ips = Slot(Load(), controller, slot)["snmp"].Split(',').Select(Ip).ToArray();
            ip1 = ips[0];
            ip2 = ips[1];
            ip3 = ips[2];
        }

        public void SetSnmpProperties(int controller, int slot, uint ip1, uint ip2, uint ip3)
        {
            Set(recs => Slot(recs, controller, slot), "snmp", string.Join(",", new[] { ip1, ip2, ip3 }.Select(Dotted)));
        }

        // Operation 0: the controller's LUN binds, else its disk rebuilds; one whose state left 5 was stopped
        public void GetProgress(int controller, int operationType, out int totalProc, out int exeProc, out int normalEndProc, out int abnormalEndProc, out int percent)
        {
            List<Rec> ops = All(Load(), (operationType == 0) ? "lun" : "disk").Where(r => r.Int("ctl") == controller && r.ContainsKey("started")).ToList();
            totalProc = ops.Count;
            exeProc = ops.Count(r => State(r) == 5);
            abnormalEndProc = ops.Count(r => r.Int("state") != 5);
            normalEndProc = totalProc - exeProc - abnormalEndProc;
            percent = (int)ops.Select(Progress).DefaultIfEmpty(0).Average();
        }

        public void StopConsistencyCheckIfDetected(int controller, out int count)
        {
            List<Rec> recs = Load();
            List<Rec> checking = All(recs, "lun").Where(l => l.Int("ctl") == controller && l.Int("state") == 8).ToList();
            checking.ForEach(l => l["state"] = "0");
            count = checking.Count;
            Save(recs);
        }

        public void SetWriteCacheMode(int controller, int setting) { Set(recs => Ctl(recs, controller, 1), "cache", setting.ToString()); }
        public void SetLdWriteCache(int controller, int lun, int setting) { Set(recs => Find(recs, "lun", controller, lun), "cache", setting.ToString()); }

        // status: the RAID type; bindStatus: the state
        public void GetLunAttributes(int controller, int lun, out int status, out int bindStatus, out double progress)
        {
            Rec rec = Find(Load(), "lun", controller, lun);
            status = rec.Int("raid");
            bindStatus = State(rec);
            progress = Progress(rec);
        }

        // A rank is kept as one LUN, so the LUN numbers to reach it by are its own; an unbound LUN has none
        public void GetNumLunsPerRank(int controller, int lun, out int lunsPerRank, out object diskNumbers)
        {
            Rec rec = LunRec(Load(), controller, lun);
            lunsPerRank = (rec == null) ? 0 : rec.Int("perrank");
            diskNumbers = (rec == null) ? new int[0] : new[] { lun };
        }

        public void IdentDisk(int controller, int disk, int on) { Set(recs => Disk(recs, controller, disk), "ident", on.ToString()); }
        public void IdentLun(int controller, int lun, int on) { Set(recs => Find(recs, "lun", controller, lun), "ident", on.ToString()); }
        public void GetDiskVendorID(int controller, int disk, ref string vendor) { vendor = Disk(Load(), controller, disk)["vendor"]; }
        public void GetDiskProductID(int controller, int disk, ref string product) { product = Disk(Load(), controller, disk)["product"]; }
        public void GetDiskProductRev(int controller, int disk, ref string revision) { revision = Disk(Load(), controller, disk)["rev"]; }
        public void GetDiskSerialNum(int controller, int disk, ref string serial) { serial = Disk(Load(), controller, disk)["serial"]; }
        public void GetDiskCapacity(int controller, int disk, ref int capacity) { capacity = Disk(Load(), controller, disk).Int("capacity"); }
        public void GetDiskSectorSize(int controller, int disk, ref int sectorSize) { sectorSize = Disk(Load(), controller, disk).Int("sector"); }
        public void GetDiskState(int controller, int disk, ref int state) { state = State(Disk(Load(), controller, disk)); }
        public void GetDiskSpeed(int controller, int disk, ref int speed) { speed = Disk(Load(), controller, disk).Int("speed"); }

        // In tenths of a percent
        public void GetDiskRebuildPercentage(int controller, int disk, ref int percent)
        {
            Rec rec = Disk(Load(), controller, disk);
            percent = (State(rec) == 5) ? (int)(Progress(rec) * 10) : 1000;
        }
    }

    /// <summary>A LUN (a rank for some vendors) of a controller; while unbound, it holds the controller's free disks.</summary>
    public class Lun : ILun
    {
        private readonly DiskUtil m_du;
        private readonly int m_controller;
        private readonly int m_lun;

        internal Lun(DiskUtil du, int controller, int lun)
        {
            m_du = du;
            m_controller = controller;
            m_lun = lun;
        }

        // Its record, null while unbound
        private Rec Record()
        {
            return m_du.LunRec(m_du.Load(), m_controller, m_lun);
        }

        private int[] Disks()
        {
            Rec rec = Record();
            return (rec == null) ? m_du.Free(m_du.Load(), m_controller) : rec.Ints("disks");
        }

        public void GetSPNum(out int spNum) { spNum = m_controller; }
        public void GetLunNum(out int lunNum) { lunNum = m_lun; }
        public void GetLunSectorSize(out int sectorSize) { int[] disks = Disks(); sectorSize = m_du.All(m_du.Load(), "disk").First(d => d.Int("ctl") == m_controller && disks.Contains(d.Int("id"))).Int("sector"); }
        public void IsBinding(out int binding) { Rec rec = Record(); binding = (rec != null && DiskUtil.State(rec) == 5) ? 1 : 0; }
        public void IsBound(out int bound) { bound = (Record() != null) ? 1 : 0; }
        public void GetBindingState(ref int bindState) { IsBinding(out bindState); }
        public void GetNumDrives(ref int numDrives) { numDrives = Disks().Length; }
        public void GetType(out int lunType) { Rec rec = Record(); lunType = (rec != null && rec.Int("raid") == 4) ? 1 : 0; }

        // Bind and Unbind have set it: a bound LUN is a line of the enclosure
        public void SetBound(int bound) { }

        public void GetName(ref string name)
        {
            int type;
            GetType(out type);
            name = (type == 1) ? "Hotspare Drives" : "LUN" + m_lun;
        }

        // bindType: the RAID type, as GetLunAttributes gives it
        public void Bind(int bindType, Array disks, int fullBind, int lunsPerRank, int sysType, int sectorSize)
        {
            if (disks.Length == 0)
            {
                throw new Exception("Cannot bind LUN " + m_lun + ": no disks given.");
            }
            List<Rec> recs = m_du.Load();
            int taken = disks.Cast<int>().Except(m_du.Free(recs, m_controller)).DefaultIfEmpty(-1).First();
            if (taken >= 0)
            {
                throw new Exception("Cannot bind LUN " + m_lun + ": disk " + taken + " is not free.");
            }
            Rec rec = new Rec { Kind = "lun", Vendor = m_du.m_vendor, ["ctl"] = m_controller.ToString(), ["id"] = m_lun.ToString(), ["raid"] = bindType.ToString(),
                ["disks"] = string.Join(",", disks.Cast<int>()), ["perrank"] = lunsPerRank.ToString(), ["state"] = (fullBind != 0) ? "5" : "0" };
            if (fullBind != 0)
            {
                rec["started"] = DateTime.Now.Ticks.ToString();
            }
            recs.Insert(recs.FindLastIndex(r => r.Vendor == m_du.m_vendor) + 1, rec);
            m_du.Save(recs);
        }

        public void Unbind()
        {
            List<Rec> recs = m_du.Load();
            recs.Remove(m_du.LunRec(recs, m_controller, m_lun) ?? throw new Exception("LUN " + m_lun + " is not bound."));
            m_du.Save(recs);
        }

        public void CheckStatus(ref int complete, ref int percent)
        {
            Rec rec = Record();
            percent = (rec == null || DiskUtil.State(rec) != 5) ? 100 : (int)DiskUtil.Progress(rec);
            complete = (percent >= 100) ? 1 : 0;
        }

        public void GetLunInfo(ref int lunNum, ref int controllerNum, ref int numDisks, ref object disks)
        {
            int[] lunDisks = Disks();
            lunNum = m_lun;
            controllerNum = m_controller;
            numDisks = lunDisks.Length;
            disks = lunDisks;
        }
    }
}
