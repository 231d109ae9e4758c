using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;
using Microsoft.Win32;
using Xunit;

namespace StorageUtilSrv.Tests
{
    /// <summary>
    /// The rules the configuration rests on, in-process (the test process has its own scratch registry).
    /// </summary>
    public class ConfigFileTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the SNFS registry value is in place
        /// before each one.
        /// </summary>
        public ConfigFileTests()
        {
            InstallSnfs();
        }

        /// <summary>What an SNFS installation holds in the registry, as the in-process tests need.</summary>
        internal static void InstallSnfs()
        {
            // CreateSubKey opens the key when it already exists, so repeating this only rewrites
            // the value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Utils.SNFS_REGISTRY_LOCATION))
            {
                key.SetValue(Utils.SNFS_REGISTRY_REVISION_KEY, "5.4.2");
            }
        }

        private static ArrayList Disks()
        {
            ArrayList disks = new ArrayList();
            for (int i = 0; i < 6; i++)
            {
                // i = 3 gives { "K2Disk3", "PhysicalDrive4", "1171875000", "512",
                // "20000009910B0001" }: the first two LUNs are small, and serials pair up by
                // letter with a last digit of 0 or 1.
                disks.Add(new[] { "K2Disk" + i, "PhysicalDrive" + (i + 1), i < 2 ? "20971520" : "1171875000", "512", "20000009910" + "ABC"[i / 2] + "000" + i % 2 });
            }
            return disks;
        }

        [Theory]
        [InlineData(true, 0, false, 100)]  // redundant: metadata and journal stripes of their own
        [InlineData(false, 0, false, 100)] // non-redundant: metadata on the local metadata file
        [InlineData(true, 1, false, 100)]  // custom level 1: metadata and journal in the media stripe
        [InlineData(false, 0, true, 100)]  // K2Central
        [InlineData(true, 0, false, 0)]    // no real-time I/O: no Rtios line
        public void ConfigurationSurvivesItsRoundTrip(bool redundant, int customLevel, bool k2Central, int rtios)
        {
            if (k2Central)
            {
                // The key only has to exist. The finally removes it so later tests do not see it.
                Registry.LocalMachine.CreateSubKey("Software\\K2Central").Close();
            }
            try
            {
                string cfg = new FileSystemMgr().CreateConfigFilesEx2(false, true, rtios, Disks(), redundant, "K2Disk0", "K2Disk1", customLevel, 1, 1);
                ConfigFile file = new ConfigFile("/snfs", false, false, "fs");
                file.SetConfigFile("/snfs", cfg, false, "fs");
                // Custom level 1 writes "MetaData\tYes", read back as "MetaData Yes": the same to SNFS.
                Assert.Equal(Regex.Replace(cfg, "[ \t]+", " "), Regex.Replace(file.ToString(), "[ \t]+", " "));
            }
            finally
            {
                if (k2Central)
                {
                    Registry.LocalMachine.DeleteSubKeyTree("Software\\K2Central");
                }
            }
        }

        // A disk or disk type that lacks a line is left out; the others are read
        [Fact]
        public void BlocksLackingALineAreLeftOut()
        {
            string cfg = new FileSystemMgr().CreateConfigFilesEx2(false, true, 100, Disks(), true, "K2Disk0", "K2Disk1", 0, 1, 1);
            int sectors = cfg.LastIndexOf("Sectors ");
            // Cuts the last "Sectors " line with its "\r\n" and the Status line of K2Disk5,
            // leaving one disk type and one disk without a line.
            cfg = cfg.Remove(sectors, cfg.IndexOf("\r\n", sectors) + 2 - sectors).Replace("[Disk K2Disk5]\r\nStatus UP\r\n", "[Disk K2Disk5]\r\n");
            ConfigFile file = new ConfigFile("/snfs", false, false, "fs");
            file.SetConfigFile("/snfs", cfg, false, "fs");
            Assert.Equal("DiskType0", string.Join(" ", file.GetDiskTypeSection().GetDiskTypeList().Cast<DiskType>().Select(t => t.GetDiskType())));
            Assert.Equal("K2Disk0 K2Disk1 K2Disk2 K2Disk3 K2Disk4", string.Join(" ", file.GetDiskSection().GetDiskList().Cast<Disk>().Select(d => d.GetDiskName())));
        }

        [Fact]
        public void MaxConnectionsKeepsTheThreadPoolAtTwiceItsSize()
        {
            GlobalSection global = new GlobalSection();
            string pool;
            // The same section is reused, so each step overwrites the last size. 48 gives 128, not
            // 96, so the pool is not always twice MaxConnections.
            foreach (var step in new[] { Tuple.Create("100", "200"), Tuple.Create("70", "140"), Tuple.Create("48", "128") })
            {
                global.SetAttribute("MaxConnections", step.Item1);
                global.GetAttribute("ThreadPoolSize", out pool);
                Assert.Equal(step.Item2, pool);
            }
        }
    }
}
