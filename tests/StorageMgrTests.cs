/*
 * Tests StorageMgr in two ways. StorageMgrJobTests drives the running service over remoting, on
 * the enclosure file in the scratch folder. StorageMgrRuleTests builds StorageMgr in process, on a
 * temporary enclosure file named by SANCOM_ENCLOSURE. The enclosure is a text file of vendor,
 * controller, disk and lun lines with key=value fields. Tests change it through StorageMgr or by
 * editing its text, then check the result by reading lines back or by querying the XML tree from
 * PopulateStorageTree with XPath. Each job test writes the saved enclosure text back in Dispose,
 * so its changes do not carry into the next test.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using Xunit;

namespace StorageUtilSrv.Tests
{
    /// <summary>StorageMgr's jobs over remoting, on the enclosure the start script seeds from stubs/SanCom/enclosure.txt.</summary>
    [Collection("Service")]
    public class StorageMgrJobTests : IDisposable
    {
        /// <summary>
        /// XPath to the RC5 vendor's Controller0 element; many assertions extend it with child
        /// paths.
        /// </summary>
        private const string Rc5Ctl0 = "//ns:Vendor[@VendorName='K2-RC5']/ns:Controller[@ControllerName='Controller0']";
        private readonly ServiceFixture m_service;
        private readonly IStorageMgr2 m_sm;
        private readonly string m_enclosure;
        private readonly string m_saved;

        public StorageMgrJobTests(ServiceFixture service)
        {
            m_service = service;
            m_sm = service.StorageMgr;
            m_enclosure = Path.Combine(service.Scratch, "enclosure.txt");
            // xUnit builds a new instance for each test, so this captures the enclosure text just
            // before that test and Dispose restores exactly that text.
            m_saved = File.ReadAllText(m_enclosure);
        }

        // Each test leaves the enclosure as it found it
        public void Dispose()
        {
            File.WriteAllText(m_enclosure, m_saved);
        }

        // The attribute values the XPath picks in a storage tree
        internal static string Values(string tree, string xpath, string separator = " ")
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(tree);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // The tree's elements are in the namespace x-schema:#Schema1, so the ns prefix must be
            // bound to it for the XPath to match anything.
            ns.AddNamespace("ns", "x-schema:#Schema1");
            // Node values are joined in document order; for example, the two vendors give "K2-RC5
            // K2-RC6", and an empty selection gives an empty string.
            return string.Join(separator, doc.SelectNodes(xpath, ns).Cast<XmlNode>().Select(n => n.Value));
        }

        // The enclosure line of a vendor's record
        private string Line(string vendor, string start)
        {
            // Skips to the vendor's own line, then returns the first later line with the given
            // start. The trailing space in starts such as "disk ctl=0 id=6 " keeps id=6 from
            // matching id=60. First throws if no line matches.
            return File.ReadLines(m_enclosure).SkipWhile(l => !l.StartsWith("vendor name=" + vendor + " ")).First(l => l.StartsWith(start));
        }

        // The shared service's registry is left as it is: Mono keeps a key it has opened until the key is finalized
        [Fact]
        public void K2CentralAnswersFromTheRegistry()
        {
            string values = Path.Combine(m_service.Scratch, "registry", "LocalMachine", "software", "k2central", "values.xml");
            // IsK2Central is expected to follow whether this values file exists, and K2CentralType
            // to be 1 only when the file holds a TargetType string of 1.
            bool central = File.Exists(values);
            Assert.Equal(central, m_sm.IsK2Central());
            Assert.Equal((central && File.ReadAllText(values).Contains("\"TargetType\" type=\"string\">1<")) ? 1 : 0, m_sm.K2CentralType());
        }

        [Fact]
        public void TreeListsVendorsControllersLunsAndFreeDisksOnceEachRefresh()
        {
            string tree = m_sm.PopulateStorageTree();
            Assert.Equal("K2-RC5 K2-RC6", Values(tree, "//ns:Vendor/@VendorName"));
            Assert.Equal("Controller0 Controller1", Values(tree, "//ns:Vendor[@VendorName='K2-RC5']/ns:Controller/@ControllerName"));
            // Every attribute of the LUN, joined with |: name, RAID type, state, two empty values
            // and a trailing count.
            Assert.Equal("RANK0|RAID 5|Online|||2", Values(tree, Rc5Ctl0 + "/ns:Bound/ns:Lun/@*", "|"));
            Assert.Equal("Disk0 Disk1 Disk2 Disk3 Disk4", Values(tree, Rc5Ctl0 + "/ns:Bound/ns:Lun/ns:Disk/@DiskName"));
            Assert.Equal("Disk5 Disk6 Disk7", Values(tree, Rc5Ctl0 + "/ns:Unbound/ns:Disk/@DiskName"));
            // Picks the attributes whose names start with PeerI, plus PeerStatus, in document
            // order.
            Assert.Equal("1 Online 10.16.42.12", Values(tree, Rc5Ctl0 + "/@*[starts-with(name(), 'PeerI') or name()='PeerStatus']"));
            // A second call must return identical text, so building the tree again must not add
            // duplicate nodes.
            Assert.Equal(tree, m_sm.PopulateStorageTree());
        }

        [Fact]
        public void BindReportsProgressToCompleteAndUnbindFreesTheDisks()
        {
            long token;
            int complete, percent, ranks, lunsPerRank;
            // Binds the three free disks of Controller0 as a new LUN; the job is not yet complete,
            // and the tree shows it as RANK2 in Binding state.
            m_sm.BindLun("K2-RC5", "Controller0", 1, new ArrayList { "Disk5", "Disk6", "Disk7" }, 1, 2, 0, out token);
            m_sm.GetStatus(token, out complete, out percent);
            Assert.Equal(0, complete);
            Assert.Equal("Binding", Values(m_sm.PopulateStorageTree(), Rc5Ctl0 + "/ns:Bound/ns:Lun[@LunName='RANK2']/@LunState"));
            // Polls at most 50 times, 100 ms apart, so the bind gets about five seconds to report
            // complete.
            for (int i = 0; i < 50 && complete == 0; i++)
            {
                Thread.Sleep(100);
                m_sm.GetStatus(token, out complete, out percent);
            }
            Assert.Equal(100, percent);
            m_sm.GetMediaRanksInfo(true, out ranks, out lunsPerRank);
            // After the bind, the media is expected to hold three ranks of two LUNs each.
            Assert.Equal("3 2", ranks + " " + lunsPerRank);

            // Unbinding LUN 2 is expected to finish at once: the first status call already reports
            // complete.
            m_sm.Unbind("K2-RC5", "Controller0", 2, out token);
            m_sm.GetStatus(token, out complete, out percent);
            Assert.Equal(1, complete);
            Assert.Equal("Disk5 Disk6 Disk7", Values(m_sm.PopulateStorageTree(), Rc5Ctl0 + "/ns:Unbound/ns:Disk/@DiskName"));
        }

        [Fact]
        public void IdentifyAndStopIdentifyingDisksAndLuns()
        {
            m_sm.IdentifyDisks("K2-RC5", "Controller0", new ArrayList { "Disk5", "Disk6" });
            m_sm.IdentifyLun("K2-RC5", "Controller0", "RANK0");
            // Identifying writes ident=1 at the end of the disk and lun lines in the enclosure,
            // and stopping sets ident=0.
            Assert.EndsWith("ident=1", Line("K2-RC5", "disk ctl=0 id=6 "));
            Assert.EndsWith("ident=1", Line("K2-RC5", "lun ctl=0 id=0 "));
            m_sm.StopIdentifyDisks("K2-RC5", "Controller0", new ArrayList { "Disk5", "Disk6" });
            m_sm.StopIdentifyLun("K2-RC5", "Controller0", "RANK0");
            Assert.EndsWith("ident=0", Line("K2-RC5", "disk ctl=0 id=6 "));
            Assert.EndsWith("ident=0", Line("K2-RC5", "lun ctl=0 id=0 "));
            // An unknown disk makes the call throw a plain Exception whose message names the disk
            // number.
            Exception e = Assert.Throws<Exception>(() => m_sm.IdentifyDisks("K2-RC5", "Controller0", new ArrayList { "Disk9" }));
            Assert.StartsWith("Failed to identify the disk(s). No disk 9", e.Message);
        }

        [Fact]
        public void ControllerSettingsAreKeptAndReadBack()
        {
            int slot, raidTypes, count, total, exe, normal, abnormal, percent;
            uint ip, mask, gateway, trap1, trap2, trap3;
            Assert.True(m_sm.CheckControllerUp("K2-RC5", "Controller0", 1));
            m_sm.GetControllerSlot("K2-RC5", "Controller0", out slot, 0);
            Assert.Equal(2, slot);
            // Addresses are passed as uint values. The hex round trip below checks they come back
            // unchanged, and the tree's PeerIP then shows the same address in dotted form.
            m_sm.SetNetworkProperties("K2-RC5", "Controller0", slot, 0x0A102A63, 0xFFFF0000, 0x0A100001);
            m_sm.GetNetworkProperties("K2-RC5", "Controller0", slot, out ip, out mask, out gateway);
            Assert.Equal("a102a63 ffff0000 a100001", $"{ip:x} {mask:x} {gateway:x}");
            Assert.Equal("10.16.42.99", Values(m_sm.PopulateStorageTree(), Rc5Ctl0 + "/@PeerIP"));
            m_sm.SetSnmpProperties("K2-RC5", "Controller1", 2, 0x0A000001, 0x0A000002, 0);
            m_sm.GetSnmpProperties("K2-RC5", "Controller1", 2, out trap1, out trap2, out trap3);
            Assert.Equal("a000001 a000002 0", $"{trap1:x} {trap2:x} {trap3:x}");
            Assert.True(m_sm.GetControllerRaidTypes("K2-RC5", "Controller0", out raidTypes));
            Assert.Equal(43, raidTypes);

            // Rebuilding disk 6 starts one job, so progress is expected to show one total and one
            // executing, still below 100 percent.
            m_sm.Rebuild("K2-RC5", "Controller0", 6);
            m_sm.GetProgress("K2-RC5", "Controller0", 1, out total, out exe, out normal, out abnormal, out percent);
            Assert.Equal("1 1 0 0", $"{total} {exe} {normal} {abnormal}");
            Assert.InRange(percent, 0, 99);

            // RAID 5 and 6 LUNs take the setting, RAID 1 ones lose their write cache
            m_sm.SetWriteCache(false);
            Assert.EndsWith("cache=0", Line("K2-RC5", "lun ctl=1 id=1 "));
            m_sm.SetWriteCache(true);
            Assert.EndsWith("cache=1", Line("K2-RC5", "controller id=1 "));
            Assert.EndsWith("cache=1", Line("K2-RC5", "lun ctl=1 id=1 "));
            // This RC6 LUN stays at cache=0 even after write cache is turned back on.
            Assert.EndsWith("cache=0", Line("K2-RC6", "lun ctl=0 id=0 "));

            // Edits the text directly to put the LUN made of disks 0 to 4 into state 8, which the
            // rule tests show as Consistency Checking, so the stop call finds exactly one check.
            File.WriteAllText(m_enclosure, File.ReadAllText(m_enclosure).Replace("disks=0,1,2,3,4 perrank=2 state=0", "disks=0,1,2,3,4 perrank=2 state=8"));
            Assert.True(m_sm.StopConsistencyCheckIfDetected("K2-RC5", "Controller1", out count));
            Assert.Equal(1, count);
            // Clearing Controller1 removes all its LUNs, so its six disks are all expected back
            // under Unbound.
            Assert.True(m_sm.ClearControllerConfiguration("K2-RC5", "Controller1"));
            string controller1 = "//ns:Vendor[@VendorName='K2-RC5']/ns:Controller[@ControllerName='Controller1']";
            Assert.Equal("", Values(m_sm.PopulateStorageTree(), controller1 + "/ns:Bound/ns:Lun/@LunName"));
            Assert.Equal("Disk0 Disk1 Disk2 Disk3 Disk4 Disk5", Values(m_sm.PopulateStorageTree(), controller1 + "/ns:Unbound/ns:Disk/@DiskName"));
        }

        [Fact]
        public void DumpDisableExtractAndRebootControllers()
        {
            // The dump is written under the absolute folder /logs, which has to exist first.
            Directory.CreateDirectory("/logs");
            m_sm.GetControllerDump("K2-RC5", "Controller1");
            Assert.Contains("lun ctl=1 id=5001 raid=4 disks=5 perrank=0 state=0", File.ReadAllLines("/logs/K2-RC5_Controller1_dump.txt"));

            // Disabling Controller0 is expected to leave both controllers down, and rebooting it
            // brings Controller1 back up.
            m_sm.DisableController("K2-RC5", "Controller0", 0);
            Assert.False(m_sm.CheckControllerUp("K2-RC5", "Controller0", 0));
            Assert.False(m_sm.CheckControllerUp("K2-RC5", "Controller1", 1));
            m_sm.RebootControllerAndWait("K2-RC5", "Controller0", 0);
            Assert.True(m_sm.CheckControllerUp("K2-RC5", "Controller1", 1));
            m_sm.DisableControllerForExtraction("K2-RC5", "Controller0", 1);
            Assert.False(m_sm.CheckControllerUp("K2-RC5", "Controller0", 1));
        }

        [Fact]
        public void ListAndLoadMicrocodeAndDiskFirmware()
        {
            ArrayList files, folders;
            // Microcode and firmware files go under the absolute folder /profile/microcode, where
            // GetMicrocodeFiles is expected to list them.
            Directory.CreateDirectory("/profile/microcode");
            File.WriteAllText("/profile/microcode/K2-RC5_0970.bin", "0970/002\n");
            File.WriteAllText("/profile/microcode/ST3600057SS.fw", "0009\n");
            m_sm.GetMicrocodeFiles(out files, out folders);
            Assert.Contains("K2-RC5_0970.bin", files.Cast<string>());
            m_sm.OpenFolder("/profile", out files, out folders);
            Assert.Contains("microcode", folders.Cast<string>());

            // The tree is expected to show the microcode file's content as each controller's
            // PrimaryMicrocodeVersion and the firmware file's content as disk 5's DiskFirmware.
            m_sm.LoadControllerMicrocode("K2-RC5", "Controller0", "/profile/microcode/K2-RC5_0970.bin");
            m_sm.LoadControllerMicrocodeEx("K2-RC5", "Controller1", "/profile/microcode/K2-RC5_0970.bin", 1);
            m_sm.LoadDiskFirmware("K2-RC5", "Controller0", "/profile/microcode/ST3600057SS.fw", 5);
            string tree = m_sm.PopulateStorageTree();
            Assert.Equal("0970/002 0970/002", Values(tree, "//ns:Vendor[@VendorName='K2-RC5']/ns:Controller/@PrimaryMicrocodeVersion"));
            Assert.Equal("0009", Values(tree, Rc5Ctl0 + "/ns:Unbound/ns:Disk[@DiskName='Disk5']/@DiskFirmware"));
            Assert.True(m_sm.LoadDiskXml("K2-RC6"));
            // A missing microcode file throws a plain Exception that quotes the path given.
            Exception e = Assert.Throws<Exception>(() => m_sm.LoadControllerMicrocode("K2-RC5", "Controller0", "/profile/microcode/none.bin"));
            Assert.Equal("Cannot access the specified microcode file /profile/microcode/none.bin.", e.Message);
        }

        [Fact]
        public void DisableRebuildAndServiceDisks()
        {
            string product;
            int speed;
            string disk5 = Rc5Ctl0 + "/ns:Unbound/ns:Disk[@DiskName='Disk5']/@";
            // Disk 5 is expected to show Offline once disabled, then Rebuilding after Rebuild,
            // with a percentage below 100.
            m_sm.DisableDrive("K2-RC5", "Controller0", 5);
            Assert.Equal("Offline", Values(m_sm.PopulateStorageTree(), disk5 + "DiskState"));
            m_sm.Rebuild("K2-RC5", "Controller0", 5);
            string tree = m_sm.PopulateStorageTree();
            Assert.Equal("Rebuilding", Values(tree, disk5 + "DiskState"));
            Assert.InRange(double.Parse(Values(tree, disk5 + "DiskRebuildPercentage")), 0, 99.9);
            m_sm.GetDiskProductID("K2-RC5", 0, 5, out product);
            m_sm.GetDiskSpeed("K2-RC5", 0, 5, out speed);
            Assert.Equal("ST3600057SS 15000", product + " " + speed);

            // On RC6, disk 2 fails the mode page check until SetDiskModePages runs; afterwards the
            // check must return without throwing.
            Exception e = Assert.Throws<Exception>(() => m_sm.CheckDiskModePages("K2-RC6", "Controller0", 2));
            Assert.Equal("Disk 2 does not hold the mode pages it needs.", e.Message);
            m_sm.SetDiskModePages("K2-RC6", "Controller0", 2);
            m_sm.CheckDiskModePages("K2-RC6", "Controller0", 2);
        }

        [Fact]
        public void RebootGoesToTheWin32ShutdownCall()
        {
            // The shutdown privilege first (kernel32's GetCurrentProcess), then advapi32's InitiateSystemShutdownEx: neither loads under Mono, nothing reboots
            Assert.Contains("GetCurrentProcess", Assert.Throws<EntryPointNotFoundException>(() => m_sm.Reboot()).Message);
        }
    }

    /// <summary>The rules StorageMgr's jobs rest on, in-process on small enclosures of their own.</summary>
    public class StorageMgrRuleTests : IDisposable
    {
        /// <summary>
        /// A new temporary file for each test instance, deleted in Dispose.
        /// </summary>
        private readonly string m_file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(m_file);
        }

        // A StorageMgr on an enclosure of the vendor with one controller and the lines given
        private StorageMgr Mgr(string vendor, params string[] lines)
        {
            // Writes vendor id 9 and a single controller 0 with no peer; the lines the caller
            // gives follow it.
            File.WriteAllLines(m_file, new[] { "vendor name=" + vendor + " id=9", "controller id=0 peer=-1 state=0" }.Concat(lines));
            // Set before construction so the new StorageMgr works on this file.
            Environment.SetEnvironmentVariable("SANCOM_ENCLOSURE", m_file);
            Directory.CreateDirectory("C:");  // for C:\outputxml.xml, in the test's folder
            return new StorageMgr();
        }

        private static string Disk(int id)
        {
            // A free disk on controller 0 with 512-byte sectors and state 0.
            return "disk ctl=0 id=" + id + " sector=512 state=0";
        }

        [Theory]
        [InlineData("K2-RC3", 16)]
        [InlineData("K2-RC5", 16)]
        [InlineData("K2-M100", 16)]
        [InlineData("K2-M110", 16)]
        [InlineData("K2-RC1", 10)]
        public void DiskNamesAreHexForTheNecVendors(string vendor, int disk)
        {
            long token;
            // The enclosure holds disks with ids 16 and 10. For the four vendors with hex names,
            // Disk10 means id 16; for K2-RC1 it means id 10. Identify and bind must both act on
            // that same disk.
            StorageMgr sm = Mgr(vendor, Disk(16), Disk(10));
            sm.IdentifyDisks(vendor, "Controller0", new ArrayList { "Disk10" });
            sm.BindLun(vendor, "Controller0", 1, new ArrayList { "Disk10" }, 0, 1, 0, out token);
            Assert.Contains(Disk(disk) + " ident=1", File.ReadAllLines(m_file));
            Assert.Contains("lun ctl=0 id=0 raid=1 disks=" + disk + " perrank=1 state=0", File.ReadAllLines(m_file));
        }

        // The NEC vendors bind only a selection that starts as the unbound LUN's disks do
        [Theory]
        [InlineData("K2-RC5", "Disk0 Disk2", true)]
        [InlineData("K2-RC5", "Disk1 Disk2", false)]
        [InlineData("K2-RC2", "Disk1 Disk2", false)]
        [InlineData("K2-RC6", "Disk1 Disk2", true)]
        public void VendorStartBindChecking(string vendor, string disks, bool binds)
        {
            long token;
            // Three free disks. A successful bind writes the chosen numbers comma-separated; for
            // example, "Disk0 Disk2" gives disks=0,2.
            StorageMgr sm = Mgr(vendor, Disk(0), Disk(1), Disk(2));
            Action bind = () => sm.BindLun(vendor, "Controller0", 1, new ArrayList(disks.Split(' ')), 0, 1, 0, out token);
            if (binds)
            {
                bind();
                Assert.Contains("lun ctl=0 id=0 raid=1 disks=" + disks.Replace("Disk", "").Replace(' ', ',') + " perrank=1 state=0", File.ReadAllLines(m_file));
            }
            else
            {
                Assert.Equal("Can not bind the LUN based on the selected disks.", Assert.Throws<Exception>(bind).Message);
            }
            // An empty selection is refused for every vendor in these cases.
            Assert.Throws<Exception>(() => sm.BindLun(vendor, "Controller0", 1, new ArrayList(), 0, 1, 0, out token));
        }

        // A selection that goes on past the unbound LUN's disks is matched as far as they go; the controller refuses the rest
        [Fact]
        public void VendorStartBindCheckingStopsAtTheLunsLastDisk()
        {
            long token;
            // Only disks 0 and 1 have lines, so the error names LUN 0 and disk 2.
            StorageMgr sm = Mgr("K2-RC5", Disk(0), Disk(1));
            Exception e = Assert.Throws<Exception>(() => sm.BindLun("K2-RC5", "Controller0", 1, new ArrayList { "Disk0", "Disk1", "Disk2" }, 0, 1, 0, out token));
            Assert.Equal("Cannot bind LUN 0: disk 2 is not free.", e.Message);
        }

        // Type|state|bind percentage|rebuild percentage, a percentage shown as n%
        [Theory]
        [InlineData("raid=5 state=0", "RAID 0|Online||")]
        [InlineData("raid=2 state=1", "RAID 1|Offline||")]
        [InlineData("raid=0 state=2", "RAID 3|Critical||")]
        [InlineData("raid=1 state=3", "RAID 5|Missing||")]
        [InlineData("raid=3 state=4", "RAID 6|Degraded||")]
        [InlineData("raid=3 state=4 started=NOW", "RAID 6|Rebuilding||n%")]
        [InlineData("raid=1 state=5 started=NOW", "RAID 5|Binding|n%|")]
        [InlineData("raid=1 state=6", "RAID 5|Rebuilding||")]
        [InlineData("raid=1 state=7 started=NOW", "RAID 5|Initializing||n%")]
        [InlineData("raid=1 state=8", "RAID 5|Consistency Checking||")]
        [InlineData("raid=1 state=9", "RAID 5|Reinitializing||")]
        [InlineData("raid=9 state=10", "Unknown|Unknown||")]
        public void LunStateAndRaidTypeNames(string lun, string expected)
        {
            // NOW becomes the current ticks, so the started field holds a fresh time and the
            // running states show a percentage. The raid field is a code rather than the level:
            // raid=5 shows RAID 0 and raid=1 shows RAID 5.
            StorageMgr sm = Mgr("K2-RC1", Disk(0), "lun ctl=0 id=0 disks=0 perrank=1 " + lun.Replace("NOW", DateTime.Now.Ticks.ToString()));
            string shown = StorageMgrJobTests.Values(sm.PopulateStorageTree(), "//ns:Lun/@*[name()!='LunName']", "|");
            // Percentages carry one decimal, as in 12.5%, and are replaced by n% because their
            // value depends on elapsed time.
            Assert.Equal(expected, Regex.Replace(shown, @"\d+\.\d%", "n%"));
        }

        [Theory]
        [InlineData("K2-RC5", "id=5002 raid=4", "Hotspare2|Hotspare|Online|1", "Hotspare")]
        [InlineData("K2-RC1", "id=3 raid=4", "Hotspare|Hotspare|Online", "Hotspare")]
        [InlineData("K2-M110", "id=1 raid=1", "RANK1|RAID 5|Critical|1", "Online")]
        [InlineData("K2-RC1", "id=1 raid=1", "LUN1|RAID 5|Critical", "Online")]
        public void LunAndHotspareNamesInTheTree(string vendor, string lun, string nameTypeAndState, string diskState)
        {
            // RC5 and M110 name LUNs RANKn and add a fourth value, while RC1 names them LUNn with
            // three. For hotspares, RC5 shows Hotspare2 for id 5002 and RC1 shows plain Hotspare.
            // Disks of a hotspare show Hotspare state; other disks show Online even in a Critical
            // LUN.
            string tree = Mgr(vendor, Disk(0), "lun ctl=0 " + lun + " disks=0 perrank=1 state=2").PopulateStorageTree();
            Assert.Equal(nameTypeAndState, StorageMgrJobTests.Values(tree, "//ns:Lun/@*[not(contains(name(), 'Percentage'))]", "|"));
            Assert.Equal(diskState, StorageMgrJobTests.Values(tree, "//ns:Lun/ns:Disk/@DiskState"));
        }

        // Each rank a LUN of the given LUNs per rank; a hotspare and the free disks do not count
        [Theory]
        [InlineData(false, "2 2", "2 2")]
        [InlineData(false, "1 1 1", "3 1")]
        [InlineData(false, "2 1", "Not all ranks have the same number of luns. This configuration is not supported.")]
        [InlineData(true, "2 2 1", "2 2")]
        [InlineData(true, "3 2", "Not all the media ranks have the same number of luns. This configuration is not supported.")]
        [InlineData(true, "2 1 1 1", "Not all media ranks have the same number of luns. This configuration is not supported.")]
        public void MediaRanksMustHaveEvenLunCounts(bool redundant, string lunsPerRanks, string expected)
        {
            int ranks = 0, lunsPerRank = 0;
            string[] counts = lunsPerRanks.Split(' ');
            // Builds counts+2 free disks, one lun per entry with disks=i and perrank=n, and a
            // hotspare with id 5001 on disk counts.Length. For example, "2 1" gives lun 0 with
            // perrank 2 and lun 1 with perrank 1.
            StorageMgr sm = Mgr("K2-RC5", Enumerable.Range(0, counts.Length + 2).Select(Disk)
                .Concat(counts.Select((n, i) => "lun ctl=0 id=" + i + " raid=1 disks=" + i + " perrank=" + n + " state=0"))
                .Concat(new[] { "lun ctl=0 id=5001 raid=4 disks=" + counts.Length + " perrank=1 state=0" }).ToArray());
            // Record.Exception catches any throw, so a result and an error message are compared as
            // one string. With redundant set, "2 2 1" still gives 2 ranks of 2, while "2 1 1 1"
            // fails.
            Exception e = Record.Exception(() => sm.GetMediaRanksInfo(redundant, out ranks, out lunsPerRank));
            Assert.Equal(expected, (e == null) ? ranks + " " + lunsPerRank : e.Message);
        }

        [Fact]
        public void OperationsRefuseTheVendorsTheyDoNotSupport()
        {
            StorageMgr sm = Mgr("K2-RC5", Disk(0));
            Action[] calls =
            {
                () => sm.CheckDiskModePages("K2-RC5", "Controller0", 0),
                () => sm.SetDiskModePages("K2-RC2", "Controller0", 0),
                () => sm.LoadDiskXml("K2-M100"),
                () => sm.DisableControllerForExtraction("K2-RC1", "Controller0", 1),
            };
            // Each call names a vendor that its operation does not support, and each is expected
            // to throw a plain Exception naming that vendor.
            Assert.Equal(new[] { "K2-RC5", "K2-RC2", "K2-M100", "K2-RC1" }.Select(v => "The operation is not supported for the vendor " + v + "."),
                calls.Select(call => Assert.Throws<Exception>(call).Message));
            // DisableController refuses K2-RC6 with an ArgumentException and different wording.
            Assert.Equal("The vendor: K2-RC6 is not supported.", Assert.Throws<ArgumentException>(() => sm.DisableController("K2-RC6", "Controller0", 1)).Message);
        }
    }
}
