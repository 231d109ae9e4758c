/*
 * Holds shared constants and helper routines for a storage utility service: fixed labels,
 * controller and partner state codes, metadata sizes and Win32 shutdown interop. Child processes
 * are run with standard output redirected, and the output comes back either as a string or as a
 * reader over a buffered copy. That text can then be filtered by CRLF-separated lines or split
 * into columns. Platform checks read WMI device IDs and the registry to classify the machine.
 * Reboot first enables the shutdown privilege on the process token through AdjustToken, then asks
 * Windows to restart.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

using Microsoft.Win32;


namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Static-only holder. C# const values are copied into calling code at compile time, so callers
    /// in other assemblies keep the old values until they are rebuilt.
    /// </summary>
    class Utils
    {
        //
        // Constant
        public const int MAX_NUMBER_VENDORS = 10;
        public const string STR_CONTROLLER = "Controller";
        public const string STR_BOUND = "Bound";
        public const string STR_UNBOUND = "Unbound";
        public const string STR_RANK = "RANK";
        public const string STR_LUN = "LUN";
        public const string STR_DISK = "Disk";
        public const string STR_HOTSPARE = "Hotspare";
        public const string STR_RAID0 = "RAID 0";
        public const string STR_RAID1 = "RAID 1";
        public const string STR_RAID3 = "RAID 3";
        public const string STR_RAID5 = "RAID 5";
        public const string STR_RAID6 = "RAID 6";
        public const string STR_CVFS_DISK = "K2Disk";
        public const string STR_NEC_MX10SERIES = "K2-M110";
        public const string STR_NEC_MSERIES = "K2-M100";
        public const string STR_NEC4G_2800 = "K2-RC5";
        public const string STR_NEC2G_1400 = "K2-RC3";
        public const string STR_NEC2G_1300 = "K2-RC2";
        public const string STR_NEC1G = "PFR600";
        public const string STR_MEGARAID = "K2-RC1";
        public const string STR_STORRAID = "K2-RC6";
        public const string STR_ONLINE = "Online";
        public const string STR_OFFLINE = "Offline";
        public const string STR_CRITICAL = "Critical";
        public const string STR_MISSING = "Missing";
        public const string STR_UNKNOWN = "Unknown";
        public const string STR_FAULT = "Fault";
        public const string STR_FAILED = "Failed";
        public const string STR_REBUILDING = "Rebuilding";   
        public const string STR_INITIALIZING = "Initializing";
        public const string STR_DEGRADED = "Degraded";
        public const string STR_BINDING = "Binding";
        public const string STR_CONSISTENCY_CHECKING = "Consistency Checking";
        public const string STR_REINITIALIZING = "Reinitializing";
        public const string STR_LOCAL_TYPE = "localtype";  
        public const string STR_LOOPBACK_IP = "192.168.200.200";
        public const string STR_MC_FOLDER = "C:\\profile\\microcode";

        /// <summary>
        /// The integer groups reuse the same numbers: PEER_CONTROLLER and PARTNER_ACTIVE are both
        /// 0. An int alone does not say which group it belongs to.
        /// </summary>
        public const int PRIMARY_CONTROLLER = 1;
        public const int PEER_CONTROLLER = 0;
        public const int PARTNER_ACTIVE = 0;
        public const int PARTNER_MISSING = 1;
        public const int PARTNER_FAILED = 2;
        public const int PARTNER_DISABLED = 3;
        public const int PARTNER_RESETTING = 4;

        public const int MEGARAID_MAX_TG = 16;
        public const int SYS_TYPE_SUMMIT = 0;
        public const int SYS_TYPE_OTHER = 1;   
        //
        // Regisgry Location
        public const string SNFS_REGISTRY_LOCATION = "Software\\ADIC\\CentraVision File System\\1";
        public const string SNFS_REGISTRY_REVISION_KEY = "CvfsRevision";
        //
        // K2Central
        public const int K2_CENTRAL_TRANSMISSION = 0;
        public const int K2_CENTRAL_SPORTS = 1;
 
        /*
         *  Fixed size in sector
         */
        //
        // Ex RAID Meta Data Sectors = 4,000,000 = 0.2 * (40,000 * 500)
        public const string SA_EX_RAID_META_DATA_SIZE_IN_SECTORS = "4000000";
        //
        // Meta Data Sectors = 1,000,000 = 20,000 * 50
        public const string SA_META_DATA_SIZE_IN_SECTORS = "1000000";
        /// <summary>
        /// The string and long forms must hold the same number. NR_META_DATA_FILE_SIZE_LONG
        /// multiplies this by the sector size in long arithmetic: 75497472 * 512 = 38,654,705,664
        /// bytes (36 GiB), which would overflow an int.
        /// </summary>
        public const string NR_META_DATA_SIZE_IN_SECTORS = "75497472";
        public const long NR_META_DATA_SIZE_IN_SECTORS_LONG = 75497472L;
        
        /// <summary>
        /// Keep the string and long sector sizes equal, since callers may use either form.
        /// </summary>
        public const string META_DATA_SECTOR_SIZE = "512";
        public const long META_DATA_SECTOR_SIZE_LONG = 512;

        /*
         * Fixed size for NR 
         */
        public const long NR_META_DATA_FILE_SIZE_LONG = (NR_META_DATA_SIZE_IN_SECTORS_LONG * META_DATA_SECTOR_SIZE_LONG);


        /*
         *  Fixed size in sector
         */
        public const string K2_META_DATA_SIZE_IN_SECTORS = "75497472";
        /// <summary>
        /// Same sector count and sector size as the NR set, so K2_META_DATA_FILE_SIZE_LONG is also
        /// 38,654,705,664 bytes.
        /// </summary>
        public const long K2_META_DATA_SIZE_IN_SECTORS_LONG = 75497472L;

        public const string K2_META_DATA_SECTOR_SIZE = "512";
        public const long K2_META_DATA_SECTOR_SIZE_LONG = 512;

        /*
         * Fixed size for K2 
         */
        public const long K2_META_DATA_FILE_SIZE_LONG = (K2_META_DATA_SIZE_IN_SECTORS_LONG * K2_META_DATA_SECTOR_SIZE_LONG);

        
        /*
         * Win32
         */
        [DllImport("advapi32.dll")]
        public static extern bool InitiateSystemShutdownEx
        (string lpMachineName, string lpMessage, UInt32 dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown, UInt32 dwReason);
      

        /// <summary>
        /// Pack = 1 lays the struct out as Count, an 8-byte LUID and the attribute flags. It has
        /// room for exactly one privilege entry, so Count must stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]internal struct TOKEN_PRIVILEGES 
        {
            public int Count; 
            public long Luid; 
            public int Attr;
        }
        /// <summary>
        /// Token interop used only by AdjustToken. SetLastError lets Marshal.GetLastWin32Error
        /// report why a call failed.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
	    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges
         (IntPtr htok, bool disall, ref TOKEN_PRIVILEGES newst, int len, IntPtr  prev, IntPtr relen);
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx (int flg, int rea);


        /// <summary>
        /// Runs the command and discards its exit code.
        /// </summary>
        public static string ExecuteProc(string cmdLine, string arguments)
        {
            int exitCode = 0;
            return ExecuteProc(cmdLine, arguments, out exitCode);
        }

        /// <summary>
        /// Blocks until the child exits. All of standard output is read before WaitForExit so a
        /// full pipe cannot stall the child. Standard error is not redirected. A nonzero exit code
        /// does not throw, so callers that care must check exitCode.
        /// </summary>
        public static string ExecuteProc(string cmdLine, string arguments, out int exitCode)
        {
            string strContent = null;
            Process proc = new Process();
            exitCode = 0;

            try
            {
                proc.StartInfo.FileName = cmdLine;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.Start();
                strContent = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                exitCode = proc.ExitCode;
            }
            catch
            {
                // Any failure to start or read is rethrown as a plain Exception whose message
                // names the command and arguments.
                throw new System.Exception("Failed to execute the command " + cmdLine + " " + arguments + ".");
            }
            finally
            {
                proc.Dispose();
            }

            return strContent;
        }

        /// <summary>
        /// Same as the full overload, but the exit code is discarded.
        /// </summary>
        public static StreamReader Execute(string cmdLine, string arguments)
        {
            int exitCode = 0;
            return Execute(cmdLine, arguments, out exitCode);
        }

        /// <summary>
        /// Copies the whole output into memory before the child is waited on. The returned
        /// StreamReader wraps that MemoryStream, and the caller owns and disposes it.
        /// </summary>
        public static StreamReader Execute(string cmdLine, string arguments, out int exitCode)
        {
            Process proc = new Process();
            MemoryStream output = new MemoryStream();
            exitCode = 0;

            try
            {
                proc.StartInfo.FileName = cmdLine;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.Start();
                proc.StandardOutput.BaseStream.CopyTo(output); // read it all first: a full pipe would block the command
                // Rewinds the buffer; without this the reader would start at the end and return
                // nothing.
                output.Position = 0;
                proc.WaitForExit();
                exitCode = proc.ExitCode;
            }

            catch 
            {
                throw new System.Exception("Failed to execute the command " + cmdLine + " " + arguments + ".");
            }
            finally
            {
                proc.Dispose();
            }
            
            return new StreamReader(output);
        }

        /// <summary>
        /// IsK2Classic always returns false, so this result is the same as IsSummit.
        /// </summary>
        public static bool IsStandalone()
        {
            if (IsSummit() || IsK2Classic())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Enumerates every PnP entity through WMI and upper-cases each DeviceID before the prefix
        /// test. The using blocks dispose the searcher and collection even when the loop returns
        /// early.
        /// </summary>
        public static bool IsSummit()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity"))
            using (ManagementObjectCollection pciDevices = searcher.Get())
            foreach (ManagementObject pciDevice in pciDevices)
            {
                String pciID = pciDevice["DeviceID"].ToString().ToUpper();
                pciDevice.Dispose();
                // Matches by prefix, so any text after these IDs is ignored. A match on either
                // prefix is enough.
                if (pciID.StartsWith(@"PCI\VEN_1FCA&DEV_219A&SUBSYS_219A1FCA")) // old value
                {
                    return true;
                }
                else if (pciID.StartsWith(@"PCI\VEN_1FCA&DEV_0010&SUBSYS_00101FCA"))
				{
					return true;
				}
            }
            return false;
        }

        public static bool IsK2Classic()
        {
			// K2 Classic no longer supported.
			return false;
       }

        /// <summary>
        /// Privilege failures in AdjustToken go unnoticed until the shutdown call itself fails. The
        /// shutdown uses a zero timeout, force-closes applications and requests a restart. It makes
        /// up to two attempts, returns on the first success and throws if both fail.
        /// </summary>
        public static void Reboot() 
        {
			AdjustToken();

			for (int i=0; i< 2; i++)
			{
				if (InitiateSystemShutdownEx("localhost", "", 0, true, true, 0x80000001)) return;

			}
			throw new System.Exception("Call to Reboot() failed.");
        }
        
        /// <summary>
        /// Treats only "\r\n" as a line break, so LF-only text counts as one line. Example:
        /// "a\r\nbX\r\nc" with contain "X" rejects "a", cuts the text to "bX\r\nc", then returns
        /// "bX". Text after the last CRLF is checked too. An empty contain matches the first line.
        /// Throws when no line matches.
        /// </summary>
        public static string GetFirstLineContains(string content, string contain)
        {
            int last;

            while( (last = content.IndexOf("\r\n")) >= 0)
            {
                string line = content.Substring(0, last);
                if (line.IndexOf(contain) >=0)
                {
                    return line;
                }
                // Skips the matched line and its two-character CRLF.
                content = content.Substring(last+2, content.Length-last-2);
            }
            if (content.IndexOf(contain) >= 0)
            {
                return content;
            }

            throw new System.Exception("Line not found");
        }

        /// <summary>
        /// Splits lines the same way as GetFirstLineContains but keeps every match in order.
        /// Returns an empty list instead of throwing when nothing matches. Text ending in CRLF
        /// leaves an empty last piece, which only an empty contain matches.
        /// </summary>
        public static ArrayList GetLinesContain(string content, string contain)
        {   
            ArrayList resultArr = new ArrayList();
            int last;

            while ((last = content.IndexOf("\r\n")) >= 0)
            {
                string line = content.Substring(0, last);
                if (line.IndexOf(contain) >= 0)
                {
                    resultArr.Add(line);
                }
                content = content.Substring(last + 2, content.Length - last - 2);
            }
            if (content.IndexOf(contain) >= 0)
            {
                resultArr.Add(content);
            }
            return resultArr;
        }

        /// <summary>
        /// Empty pieces are dropped, so repeated, leading or trailing delimiters add no columns.
        /// Example: " a  b " split on " " gives ["a", "b"]. The ArrayList is then copied into a
        /// string array in the same order.
        /// </summary>
        public static string[] Split(string content, string delimiter)
        {
            ArrayList resultArr = new ArrayList();
            int last;
            while ((last = content.IndexOf(delimiter)) >= 0)
            {
                string column = content.Substring(0, last);
                if (column.Length > 0)
                {
                    resultArr.Add(column);
                }
                // Removes the column and the full delimiter, whatever the delimiter's length.
                content = content.Substring(last + delimiter.Length, content.Length - last - delimiter.Length);
            }

            if (content.Length > 0)
            {
                resultArr.Add(content);
            }

            int i = 0;
            string[] columns = new string[resultArr.Count];
            foreach (string tmp  in resultArr)
            {
                columns[i] = tmp; 
                i++;
            }

            return columns;
        }

        /// <summary>
        /// Opens the process token with TOKEN_ADJUST_PRIVILEGES (32) and TOKEN_QUERY (8). It looks
        /// up the LUID of SeShutdownPrivilege and enables it with attribute 2
        /// (SE_PRIVILEGE_ENABLED). None of the return values are checked.
        /// </summary>
        private static void AdjustToken()
        {
            IntPtr us;
            int TOKEN_ADJ_PRIV = 32;
            int TOKEN_QUERY = 8;
            TOKEN_PRIVILEGES tp;
            IntPtr tkhd = IntPtr.Zero;

            us = GetCurrentProcess();
            OpenProcessToken(us, TOKEN_ADJ_PRIV | TOKEN_QUERY, ref tkhd);
            tp.Count = 1;
            // LookupPrivilegeValue fills this LUID in place through the ref argument.
            tp.Luid = 0;
            tp.Attr = 2;
            LookupPrivilegeValue(null, "SeShutdownPrivilege", ref tp.Luid);
            // Passing 0 and null pointers means the previous privilege state is not returned.
            AdjustTokenPrivileges(tkhd, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Only checks whether the key exists under HKEY_LOCAL_MACHINE; none of its values are
        /// read. Any exception while opening it, such as missing access rights, gives false.
        /// </summary>
        public static bool IsK2Central()
        {
            try
            {
                RegistryKey k2CentralRegKey = Registry.LocalMachine.OpenSubKey("Software\\K2Central");
                if (k2CentralRegKey != null)
                {
                    k2CentralRegKey.Close();
                    return true;
                }

            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Only the string "1" maps to K2_CENTRAL_SPORTS. A missing key, a missing value, "0" or
        /// any other text maps to K2_CENTRAL_TRANSMISSION. A DWORD value of 1 comes back as a boxed
        /// int, so the string cast throws and the catch also returns K2_CENTRAL_TRANSMISSION.
        /// </summary>
        public static int K2CentralType()
        {
            try
            {
                RegistryKey k2CentralRegKey = Registry.LocalMachine.OpenSubKey("Software\\K2Central");
                if (k2CentralRegKey == null)
                {
                    return K2_CENTRAL_TRANSMISSION;
                }

                string strTargetType = (string)k2CentralRegKey.GetValue("TargetType");
                k2CentralRegKey.Close();
                if (strTargetType == "0")
                {
                    return K2_CENTRAL_TRANSMISSION;
                }
                else if (strTargetType == "1")
                {
                    return K2_CENTRAL_SPORTS;
                }
                else
                {
                    return K2_CENTRAL_TRANSMISSION;
                }
            }
            catch
            {
                return K2_CENTRAL_TRANSMISSION;
            }
        }
	}
}
