/*
 * Drives FileSystemMgr through the IFileSystemMgr2 proxy that ServiceFixture provides, against
 * SNFS tools that are simulated from files in the fixture's scratch folder. Each test first writes
 * the "drives" file, one line per LUN. It then calls the service and checks what the call returns,
 * along with the files it leaves under snfs/config, snfs/data, drives.volumes or fbwf.
 * MakeFileSystem runs the full setup in order: registry settings, labels, config, creation. Calls
 * that update the file system need a signed-in user in the Administrators role, and every test
 * that signs in clears the credentials again in a finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using Xunit;

namespace StorageUtilSrv.Tests
{
    /// <summary>
    /// FileSystemMgr's jobs over remoting, on the drives the SNFS stand-in simulates (the scratch folder's drives file).
    /// </summary>
    [Collection("Service")]
    public class FileSystemMgrTests
    {
        /// <summary>
        /// Sector counts are kept as strings because both the drives lines and the
        /// GetLogicalDisksInfo rows carry text. In MakeFileSystem the Small LUNs become the
        /// metadata and journal disks and the Big ones hold media.
        /// </summary>
        private const string Small = "20971520", Big = "1171875000";
        /// <summary>
        /// The service names the file system "gvfs_" plus this name, and prefixes the labels it
        /// gives during expansion with this name and an underscore.
        /// </summary>
        private static readonly string Host = Environment.MachineName;
        /// <summary>
        /// The fixture is shared by the "Service" collection. xUnit runs the tests of one
        /// collection one after another, so each test can overwrite the scratch files without
        /// racing another test.
        /// </summary>
        private readonly ServiceFixture m_service;

        public FileSystemMgrTests(ServiceFixture service)
        {
            m_service = service;
        }

        /// <summary>
        /// Calls made through this property run in the service and see its scratch folder, not
        /// state held in this test process.
        /// </summary>
        private IFileSystemMgr2 Fs => m_service.FileSystemMgr;

        private string Config => Path.Combine(m_service.Scratch, "snfs", "config");

        /// <summary>
        /// Builds one drives line from the number, sectors, a fixed 512, the serial, the word "lun"
        /// and the product. For example, Lun(3, Big, "SV0042", "LSI MegaRAID SAS") gives "3
        /// 1171875000 512 SV0042 lun LSI MegaRAID SAS". The product goes last because it may
        /// contain spaces.
        /// </summary>
        private static string Lun(int number, string sectors, string serial, string product = "NEC iStorage 1000")
        {
            return number + " " + sectors + " 512 " + serial + " lun " + product;
        }

        /// <summary>New hardware: the system drive and these LUNs, none labelled, no Windows volume.</summary>
        private void WriteDrives(params string[] luns)
        {
            // Removing the labels and volumes files makes every LUN unlabelled and without a
            // Windows volume, whatever an earlier test in the collection left behind.
            File.Delete(Path.Combine(m_service.Scratch, "drives.labels"));
            File.Delete(Path.Combine(m_service.Scratch, "drives.volumes"));
            File.WriteAllLines(Path.Combine(m_service.Scratch, "drives"), new[] { "0 976773168 512 WD-SYSTEM0001 system ATA WDC" }.Concat(luns));
        }

        private void AddDrives(params string[] luns)
        {
            // Appending leaves the existing labels in place, so only these lines count as new
            // disks for CreateNewLabelFile.
            File.AppendAllLines(Path.Combine(m_service.Scratch, "drives"), luns);
        }

        /// <summary>A redundant file system: metadata on K2Disk0, journal on K2Disk1, one media stripe of four LUNs.</summary>
        private string MakeFileSystem()
        {
            // The serials pair LUNs into ranks A, B and C, two LUNs per rank. Rank A becomes
            // K2Disk0 and K2Disk1.
            WriteDrives(Lun(1, Small, "20000009910A0000"), Lun(2, Small, "20000009910A0001"), Lun(3, Big, "20000009910B0000"),
                Lun(4, Big, "20000009910B0001"), Lun(5, Big, "20000009910C0000"), Lun(6, Big, "20000009910C0001"));
            // The steps must run in this order because the config names disks by the K2Disk labels
            // that LabelDrives has just written.
            Fs.SetRegistrySettings();
            Fs.LabelDrives();
            string cfg = Fs.CreateConfigFiles(false, true, 100, Fs.GetLogicalDisksInfo(), true, "K2Disk0", "K2Disk1", 0);
            Fs.CreateFileSystemWithoutLabeling(cfg, Host, 0);
            return cfg;
        }

        /// <summary>
        /// Assert.Throws&lt;T&gt; accepts only exactly T, not a derived type, so
        /// Throws&lt;Exception&gt; also checks that the service throws a plain Exception. The
        /// message check is a substring match.
        /// </summary>
        private static void Throws<T>(Action call, string message) where T : Exception
        {
            Assert.Contains(message, Assert.Throws<T>(call).Message);
        }

        [Fact]
        public void TellsTheSystemType()
        {
            // The service process sees no PnP override, so its machine reports system type 1 and
            // is not standalone.
            Assert.False(Fs.IsStandalone());
            Assert.Equal(1, Fs.GetSystemType());
        }

        /// <summary>
        /// The lower-case row expects the same result as the upper-case one, so the card match
        /// ignores case.
        /// </summary>
        [Theory]
        [InlineData(@"PCI\VEN_1FCA&DEV_0010&SUBSYS_00101FCA&REV_01", 0)]
        [InlineData(@"pci\ven_1fca&dev_219a&subsys_219a1fca&rev_01", 0)]
        [InlineData(@"PCI\VEN_8086&DEV_1533&SUBSYS_00008086&REV_03", 1)]
        public void ASummitIsKnownByItsCard(string device, int systemType)
        {
            // In-process: the WMI stand-in lists the devices of STORAGEUTIL_PNP_DEVICES.
            ConfigFileTests.InstallSnfs();
            // The extra ACPI entry is there so the card is not the only listed device. The
            // variable is cleared in finally so later in-process code sees no override.
            Environment.SetEnvironmentVariable("STORAGEUTIL_PNP_DEVICES", @"ACPI\PNP0A08\0;" + device);
            try
            {
                // The manager is built in-process rather than reached through Fs, so it reads this
                // process's environment variable.
                FileSystemMgr mgr = new FileSystemMgr();
                Assert.Equal(systemType, mgr.GetSystemType());
                Assert.Equal(systemType == 0, mgr.IsStandalone());
            }
            finally
            {
                Environment.SetEnvironmentVariable("STORAGEUTIL_PNP_DEVICES", null);
            }
        }

        [Fact]
        public void ListsTheLunsForANewFileSystem()
        {
            // The third LUN has a non-numeric serial and a different product.
            WriteDrives(Lun(1, Small, "20000009910A0000"), Lun(2, Big, "20000009910B0000"), Lun(3, Big, "SV0042", "LSI MegaRAID SAS"));

            ArrayList disks = Fs.GetLogicalDisksInfo();

            // Each row holds the label, the PhysicalDrive name, the sectors, the sector size and
            // the serial.
            Assert.Equal(new[] { "K2Disk0", "PhysicalDrive1", Small, "512", "20000009910A0000" }, (string[])disks[0]);
            Assert.Equal(new[] { "K2Disk1", "PhysicalDrive2", Big, "512", "20000009910B0000" }, (string[])disks[1]);
            // For the MegaRAID LUN the last field reads "MegaRAID" instead of its serial.
            Assert.Equal(new[] { "K2Disk2", "PhysicalDrive3", Big, "512", "MegaRAID" }, (string[])disks[2]);
            string labels = Fs.GetCurDriveLabels();
            // The system drive is left out of the label listing.
            Assert.DoesNotContain("PhysicalDrive0", labels);
            // An unlabelled LUN is listed with its product in brackets followed by "unknown".
            Assert.Contains("PhysicalDrive3 [LSI MegaRAID SAS] unknown", labels);
        }

        [Fact]
        public void GeneratesConfigurations()
        {
            WriteDrives(Lun(1, Small, "20000009910A0000"), Lun(2, Small, "20000009910A0001"), Lun(3, Big, "20000009910B0000"),
                Lun(4, Big, "20000009910B0001"), Lun(5, Big, "20000009910C0000"), Lun(6, Big, "20000009910C0001"));
            ArrayList disks = Fs.GetLogicalDisksInfo();

            // Two stripe groups: each rank (the serial but its last four digits) gives half its LUNs to each.
            string cfg = Fs.CreateConfigFilesEx2(false, true, 100, disks, true, "K2Disk0", "K2Disk1", 0, 2, 2);
            // The metadata stripe is exclusive and holds only K2Disk0, at node index 0.
            Assert.Contains("[StripeGroup MetaStripe]\r\nStatus UP\r\nExclusive Yes\r\nMetaData Yes\r\nRead Enabled\r\nWrite Enabled\r\nStripeBreadth 256\r\nMultiPathMethod Static\r\nNode K2Disk0 0\r\n", cfg);
            Assert.Contains("[StripeGroup JournalStripe]", cfg);
            // Ranks B (K2Disk2, K2Disk3) and C (K2Disk4, K2Disk5) each give their first LUN to
            // VStripe and their second to VStripe1, so each group holds node indexes 0 and 1.
            Assert.Contains("MultiPathMethod Static\r\nNode K2Disk2 0\r\nNode K2Disk4 1\r\n\r\n[StripeGroup VStripe1]", cfg);
            Assert.EndsWith("MultiPathMethod Static\r\nNode K2Disk3 0\r\nNode K2Disk5 1\r\n\r\n", cfg);
            // Global lines use two tabs between key and value, and these checks match that text
            // exactly.
            Assert.Contains("AllocationStrategy\t\tFill", cfg);

            // Non-redundant: the metadata goes to the local metadata file.
            cfg = Fs.CreateConfigFilesEx(false, false, 100, disks, false, "", "");
            // Non-redundant configs declare a localmetadata disk of type localtype whose device is
            // localmetafile.
            Assert.Contains("[Disk localmetadata]\r\nStatus UP\r\nType localtype\r\nDeviceName localmetafile\r\n", cfg);
            Assert.Contains("Node localmetadata 0", cfg);
            Assert.Contains("WindowsSecurity\t\tNo", cfg);

            // Isolated metadata with no disks given: the two LUNs, as cvlabel names them, hold the metadata and the journal.
            WriteDrives(Lun(1, Small, "20000009910A0000"), Lun(2, Small, "20000009910A0001"));
            // With an empty disk list and no disk names, the service picks the metadata and
            // journal LUNs from cvlabel itself.
            cfg = Fs.CreateConfigFilesEx(false, true, 100, new ArrayList(), true, "", "");
            Assert.Contains("Node K2Disk0 0\r\n\r\n[StripeGroup JournalStripe]", cfg);
            Assert.Contains("Node K2Disk1 0\r\n\r\n[StripeGroup VStripe]", cfg);
        }

        [Fact]
        public void RedundantWithoutMetadataDiskIsRefused()
        {
            // The metadata disk name is empty while the journal disk is given, and that alone is
            // enough to refuse the call with exactly ArgumentException.
            Throws<ArgumentException>(() => Fs.CreateConfigFiles(false, true, 100, new ArrayList(), true, "", "K2Disk1", 0),
                "The disk for metadata stripe or journal stripe is not specified.");
        }

        [Fact]
        public void MakesTheFileSystem()
        {
            WriteDrives(Lun(1, Big, "20000009910B0000"), Lun(2, Big, "20000009910B0001"));
            // Because the file system is non-redundant, creating it makes the local metadata file
            // checked below.
            string cfg = Fs.CreateConfigFiles(false, true, 100, Fs.GetLogicalDisksInfo(), false, "", "", 0);

            Fs.CreateFileSystem(cfg, "localhost", 1);

            string fs = "gvfs_" + Host;
            Assert.Equal(cfg, Fs.GetCnfgFile());
            Assert.Equal(fs + " . 1", File.ReadAllText(Path.Combine(Config, "fsmlist")).Trim());
            Assert.Contains("SNFS \"K2Disk1\"", Fs.GetCurDriveLabels());
            string localMetadata = Path.Combine(m_service.Scratch, "snfs", "data", fs, "localmetafile");
            // 36L << 30 is 38654705664 bytes, the size the local metadata file is expected to
            // have.
            Assert.Equal(36L << 30, new FileInfo(localMetadata).Length);

            // Reinitialising keeps the local metadata file and leaves the state file showing the
            // file system as active.
            Fs.ReinitializeFS();
            Assert.True(File.Exists(localMetadata));
            Assert.Contains("status active", File.ReadAllText(Path.Combine(m_service.Scratch, "snfs", "data", fs, "state")));

            // fsutil cannot make the local metadata file where a folder stands: the creation stops there
            File.Delete(localMetadata);
            Directory.CreateDirectory(localMetadata);
            Throws<Exception>(() => Fs.CreateFileSystem(cfg, "localhost", 1), "Failed to create the new local metadata file");
        }

        [Fact]
        public void ReadsAndChangesTheConfiguration()
        {
            // MakeFileSystem returns the exact cfg text it created the file system from.
            string cfg = MakeFileSystem();
            string fs = "gvfs_" + Host;

            Assert.Equal(cfg, Fs.GetCnfgFile());
            // Setting MaxConnections to 100 derives ThreadPoolSize as 200, twice the value.
            // Unknown keys return false instead of throwing.
            Assert.True(Fs.SetFileSystemParameter("MaxConnections", "100"));
            Assert.True(Fs.GetFileSystemParameter("ThreadPoolSize", out string pool));
            Assert.Equal("200", pool);
            Assert.False(Fs.SetFileSystemParameter("NoSuchKey", "1"));
            Assert.False(Fs.GetFileSystemParameter("NoSuchKey", out pool));

            // SetCnfgFile keeps the previous cfg as gvfs_<host>_0.cfg.keep.
            string changed = Fs.GetCnfgFile().Replace("FileLocks\t\tNo", "FileLocks\t\tYes");
            Fs.SetCnfgFile(changed);
            Assert.True(Fs.GetFileSystemParameter("FileLocks", out string locks));
            Assert.Equal("Yes", locks);
            Assert.True(File.Exists(Path.Combine(Config, fs + "_0.cfg.keep")));

            // The backup write goes only to .cfg.backup, and the new-config write replaces the
            // live cfg, so afterwards GetCnfgFile returns the original again.
            Fs.WriteBackupConfigFileToDisk(changed);
            Fs.WriteNewConfigFileToDisk(cfg);
            Assert.Equal(changed, File.ReadAllText(Path.Combine(Config, fs + ".cfg.backup")));
            Assert.Equal(cfg, Fs.GetCnfgFile());
        }

        [Fact]
        public void ExpandsByBandwidth()
        {
            string cfg = MakeFileSystem();
            ArrayList newDisks = null;
            // Before any LUN is added there is nothing to label. newDisks is filled by reference
            // only on the successful call below.
            Throws<Exception>(() => Fs.CreateNewLabelFile(ref newDisks, true), "There are no new disks found.");
            AddDrives(Lun(7, "1200000000", "20000009910D0000"), Lun(8, "1200000000", "20000009910D0001"));

            // The new LUNs are labelled after the last K2Disk, with the existing stripe's number of sectors.
            string labelFile = Fs.CreateNewLabelFile(ref newDisks, true);
            // Each label line is host_K2DiskN, a tab, the PhysicalDrive name, a tab and the sector
            // count, ending in CRLF. Numbering continues from K2Disk5, so LUNs 7 and 8 become
            // K2Disk6 and K2Disk7.
            Assert.Equal(Host + "_K2Disk6\tPhysicalDrive7\t" + Big + "\r\n" + Host + "_K2Disk7\tPhysicalDrive8\t" + Big + "\r\n", labelFile);
            Assert.Contains("SNFS \"" + Host + "_K2Disk7\"", Fs.LabelDrivesFromFile());

            string newCfg = Fs.CreateCnfgFileForBWExpansion(newDisks);
            // VStripe already holds K2Disk2 to K2Disk5 at indexes 0 to 3, so the two new disks
            // take indexes 4 and 5.
            Assert.Contains("Node K2Disk5 3\r\nNode " + Host + "_K2Disk6 4\r\nNode " + Host + "_K2Disk7 5\r\n", newCfg);
            Assert.Equal(newCfg, Fs.CreateCnfgFileForBWExpansionEx(newDisks, 3, 1));

            Fs.WriteNewConfigFileToDisk(newCfg);
            // ExpandFS checks the credentials carried in the call context, and SignIn(null) in
            // finally stops later calls from carrying them.
            ServiceFixture.SignIn("operator", "BUILTIN\\Administrators");
            try
            {
                Assert.Contains("Adding disk " + Host + "_K2Disk7 to stripe group VStripe.", Fs.ExpandFS());
            }
            finally
            {
                ServiceFixture.SignIn(null);
            }
        }

        [Fact]
        public void ExpandsByCapacity()
        {
            string cfg = MakeFileSystem();
            // Four new LUNs match the four of the first media stripe group.
            AddDrives(Lun(7, Big, "20000009910D0000"), Lun(8, Big, "20000009910D0001"), Lun(9, Big, "20000009910E0000"), Lun(10, Big, "20000009910E0001"));
            ArrayList newDisks = null;
            Fs.CreateNewLabelFile(ref newDisks, false);
            Fs.LabelDrivesFromFile();

            // Capacity expansion adds the new LUNs as a second group, VStripe1, instead of
            // widening VStripe.
            string newCfg = Fs.CreateCnfgFileForCapacityExpansion(newDisks);
            Assert.Contains("[StripeGroup VStripe1]", newCfg);
            ServiceFixture.SignIn("operator", "BUILTIN\\Administrators");
            try
            {
                // The four new labels run from K2Disk6 to K2Disk9, so K2Disk9 is the last disk
                // added.
                Assert.Contains("Adding disk " + Host + "_K2Disk9 to stripe group VStripe1.", Fs.ExpandFsEx(cfg, newCfg));
            }
            finally
            {
                ServiceFixture.SignIn(null);
            }
            // A successful update leaves the new cfg in place as the live one.
            Assert.Equal(newCfg, Fs.GetCnfgFile());
        }

        [Fact]
        public void CapacityNeedsAMultipleOfTheFirstStripeGroup()
        {
            MakeFileSystem();
            AddDrives(Lun(7, Big, "20000009910D0000"), Lun(8, Big, "20000009910D0001"), Lun(9, Big, "20000009910E0000"));
            ArrayList newDisks = null;
            // Three new LUNs are not a multiple of the existing four, so the call is refused
            // before any label file is made.
            Throws<Exception>(() => Fs.CreateNewLabelFile(ref newDisks, false), "must be X times of the number of existing LUNs");
        }

        [Fact]
        public void ExpandFsExRevertsTheCfgWhenTheUpdateFails()
        {
            string cfg = MakeFileSystem();
            // A LUN that no drive carries: cvupdatefs refuses it.
            string newCfg = Fs.CreateCnfgFileForBWExpansion(new ArrayList { new[] { "Ghost", "PhysicalDrive9", Big, "512", "20000009910F0000" } });
            ServiceFixture.SignIn("operator", "BUILTIN\\Administrators");
            try
            {
                // On this failure the service restores the old cfg, which the Assert.Equal after
                // the finally block confirms.
                Throws<Exception>(() => Fs.ExpandFsEx(cfg, newCfg), "The cfg file has been reverted");
            }
            finally
            {
                ServiceFixture.SignIn(null);
            }
            Assert.Equal(cfg, Fs.GetCnfgFile());
            // With the credentials cleared, the same call fails with AuthenticationException
            // instead of reaching the update.
            Throws<AuthenticationException>(() => Fs.ExpandFsEx(cfg, newCfg), "No user credentials found.");
        }

        [Fact]
        public void ChecksStopsAndRemounts()
        {
            MakeFileSystem();

            Assert.Contains("no problems found", Fs.CheckFileSystem());
            // The remount is tried right after the file system is stopped.
            Fs.StopFileSystem();
            Assert.Equal(0, Fs.RemountVolume()); // CV_MOUNT_SUCCESS
        }

        [Fact]
        public void FindsAndDeletesUnreferencedFilesAndMovies()
        {
            // C:\profile, the profile folder, is /profile under MONO_IOMAP.
            Directory.CreateDirectory("/profile/mediadb");
            Directory.CreateDirectory("/profile/media");
            try
            {
                // Each mediadb file lists the media file it refers to. News refers to news.gxf,
                // which exists; Lost refers to lost.gxf, which does not, so Lost is the one
                // unreferenced movie; and no entry refers to orphan.gxf, so it is the one
                // unreferenced file.
                File.WriteAllText("/profile/mediadb/News", "news.gxf\n");
                File.WriteAllText("/profile/mediadb/Lost", "lost.gxf\n");
                File.WriteAllText("/profile/media/news.gxf", "");
                File.WriteAllText("/profile/media/orphan.gxf", "");

                Assert.Equal(1, Fs.SearchUnreferencedFiles());
                Assert.Equal(1, Fs.SearchUnreferencedMovies());
                // Each delete returns a count line, then CRLF and the names it removed.
                Assert.Equal("Deleted 1 media files.\r\norphan.gxf", Fs.DeleteUnreferencedFiles());
                Assert.Equal("Deleted 1 movies.\r\nLost", Fs.DeleteUnreferencedMovies());
                Assert.Equal(new[] { "/profile/mediadb/News" }, Directory.GetFiles("/profile/mediadb"));
                Assert.Equal(new[] { "/profile/media/news.gxf" }, Directory.GetFiles("/profile/media"));
            }
            finally
            {
                // Recursive deletes remove the folders even if a step above failed to delete their
                // files.
                Directory.Delete("/profile/mediadb", true);
                Directory.Delete("/profile/media", true);
            }
        }

        [Fact]
        public void SetsTheWriteFilterForTheNextBoot()
        {
            // The fbwf file holds two words: the current state, then the state for the next boot.
            // SetWriteFilter changes only the second word, and IsWriteFilterEnabled reads the
            // first.
            string state = Path.Combine(m_service.Scratch, "fbwf");
            try
            {
                Assert.False(Fs.IsWriteFilterEnabled());
                Fs.SetWriteFilter(true);
                Assert.Equal("disabled enabled", File.ReadAllText(state).Trim());
                Assert.False(Fs.IsWriteFilterEnabled());
                File.WriteAllText(state, "enabled disabled"); // after a reboot
                Assert.True(Fs.IsWriteFilterEnabled());
            }
            finally
            {
                // Deleting the file lets later tests start with the filter disabled.
                File.Delete(state);
            }
        }

        [Fact]
        public void CreatesAWindowsFileSystemOnAnUnusedLun()
        {
            WriteDrives(Lun(1, Big, "20000009910B0000"), Lun(2, Big, "20000009910B0001"));

            // Passing -1 lets the service pick an unused LUN. It takes PhysicalDrive1, which then
            // drops out of GetLogicalDisksInfo and leaves only PhysicalDrive2.
            Fs.CreateWindowsFileSystem(-1, "NTFS", 4096, "Media", 'E');

            // The volumes line holds the serial, the file system type, the drive letter and the
            // label.
            Assert.Equal("20000009910B0000 NTFS E Media", File.ReadAllText(Path.Combine(m_service.Scratch, "drives.volumes")).Trim());
            Assert.Equal("PhysicalDrive2", Fs.GetLogicalDisksInfo().Cast<string[]>().Single()[1]);
            Throws<Exception>(() => Fs.CreateWindowsFileSystem(7, "NTFS", 4096, "Media", 'F'), "Requested disk number 7 was not found by DiskPart");
        }

        [Fact]
        public void ObsoleteCallsAnswerWithTheirError()
        {
            // Both obsolete calls throw a plain Exception with the same message, which is matched
            // verbatim.
            Throws<Exception>(() => Fs.ExpandFileSystemBandwidth(), "Obsolete funcion is call.");
            Throws<Exception>(() => Fs.ExpandFileSystemCapacity(), "Obsolete funcion is call.");
        }
    }
}
