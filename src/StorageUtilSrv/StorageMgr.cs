/*
 * Exposes a remotable storage-management service that forwards requests about disk controllers,
 * LUNs and disks to per-vendor IDiskUtil COM objects, all created in the constructor. Most public
 * methods first find the vendor object by name through GetCurrentDU. They then turn a
 * "ControllerN" string into a number and make one call on that object. BindLun and Unbind store
 * the affected LUN in a token table, which GetStatus later polls and clears. PopulateStorageTree
 * rebuilds one shared XML document vendor by vendor, controller by controller and LUN by LUN, and
 * returns it as text. GetMediaRanksInfo and SetWriteCache walk every vendor's LUNs, the first to
 * check the rank layout and the second to apply write-cache settings.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using Interop.SanCom;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using System.Diagnostics;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Remoting.Messaging;
    using IxmeZo.Utility.ServerUtil;
    using System.Xml;

	/// <summary>
	/// The token table and the XML document are instance fields. A token from BindLun or Unbind can
	/// therefore only be polled through the same StorageMgr instance that issued it.
	/// </summary>
	public class StorageMgr : MarshalByRefObject, IStorageMgr2, IStorageMgr
    {
        /// <summary>
        /// Holds one slot per possible vendor. The constructor fills indexes 0 to
        /// DiskUtil.VendorCount-1 and leaves the rest null; GetCurrentDU, SetWriteCache and
        /// GetMediaRanksInfo skip null slots.
        /// </summary>
        private Interop.SanCom.IDiskUtil[] m_diskUtils = new Interop.SanCom.DiskUtil[Utils.MAX_NUMBER_VENDORS];	// pointer to DiskUtility instances(K-SITE, K-PORTL, K-SOLO, K2Media, etc.)
        /// <summary>
        /// Set by the constructor's loop to the number of filled slots. PopulateStorageTree emits
        /// XML for exactly this many vendors, in index order.
        /// </summary>
        private int m_nVendorCount;		//	Real vendor count
		/// <summary>
		/// Reused by every PopulateStorageTree call, which clears the Data root and refills it each
		/// time. All nodes are created from this document so that they can be appended to it.
		/// </summary>
		private XmlDocument m_doc;
		/// <summary>
		/// Binds the ns prefix to the schema namespace so that XPath queries such as //ns:Data
		/// resolve against the root element.
		/// </summary>
		private XmlNamespaceManager m_manager;

        // Remember what luns are being bound - can only query one status at a time
        private Hashtable m_bindingLuns = new Hashtable();

        /// <summary>
        /// Creates one DiskUtil per vendor index up front and prepares an empty namespaced Data
        /// document. DiskUtil.VendorCount must not exceed Utils.MAX_NUMBER_VENDORS, or the array
        /// write throws IndexOutOfRangeException during construction.
        /// </summary>
        public StorageMgr()
        {
            // The loop variable is the field itself, so after the loop m_nVendorCount equals
            // DiskUtil.VendorCount with no separate assignment.
            for (m_nVendorCount = 0; m_nVendorCount < DiskUtil.VendorCount; m_nVendorCount++)
            {
                m_diskUtils[m_nVendorCount] = new DiskUtil(m_nVendorCount);
            }
            m_doc = new XmlDocument();
            // The root element uses the ns prefix bound to x-schema:#Schema1. Vendor, Controller,
            // Lun and Disk elements created later with the same namespace URI nest under it.
            m_doc.LoadXml("<ns:Data xmlns:ns=\"x-schema:#Schema1\"/>");
            m_manager = new XmlNamespaceManager(m_doc.NameTable);
            m_manager.AddNamespace("ns", "x-schema:#Schema1");
        }

        /// <summary>
        /// Finds the first LUN slot on the requested controller that is neither bound nor binding
        /// and that passes VendorStartBindChecking. It binds the given disks into that slot and
        /// returns a token for GetStatus. It throws if the vendor has no LUN slots or if no slot
        /// qualifies; in the second case token is -1.
        /// </summary>
        public void BindLun(string vendorName,
                            string controllerName,
                            int bindType,
                            ArrayList disksList,
                            int fullBind,
                            int lunsPerRank,
                            int sysType,
                            out long token)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            // TrimStart removes any leading characters from the set C, o, n, t, r, l, e rather
            // than the exact word, so "Controller3" becomes "3". A remainder that is not numeric
            // makes Convert.ToInt32 throw FormatException.
            int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            // K-RC3, K-RC5, K-M100, K-M110 hex display, so we need to convert the disk number.
            ArrayList disknums = new ArrayList(disksList.Count);
            // Each entry must be a string. An entry that contains no "Disk" keeps disk number 0
            // instead of raising an error.
            foreach (string sDisk in disksList)
            {
                int ndisk = 0;
                // For the four vendor names tested here the remainder is parsed as base 16, so
                // "Disk1A" gives 26. For every other vendor it is parsed as decimal, so "Disk12"
                // gives 12.
                if ((vendorName == "K2-RC3") || (vendorName == "K2-RC5") || (vendorName== "K2-M100") || (vendorName=="K2-M110"))
                {
                    int i = sDisk.IndexOf("Disk");
                    if (i != -1)
                    {
                        // Remove deletes the "Disk" text wherever it was found, and whatever
                        // surrounds it is what gets parsed.
                        ndisk = System.Convert.ToInt32(sDisk.Remove(i, "Disk".Length), 16);
                    }
                }
                else
                {
                    int i = sDisk.IndexOf("Disk");
                    if (i != -1)
                    {
                        ndisk = System.Convert.ToInt32(sDisk.Remove(i, "Disk".Length));
                    }
                }
                disknums.Add(ndisk);
            }

            // The DiskUtil object also implements ILuns, so this cast yields the collection of LUN
            // slots known to this vendor.
            ILuns luns = (ILuns)du;
            if (luns.Count <= 0)
                throw new Exception("No available LUNs were found.");

            IEnumerator iLunsEnum = luns.GetEnumerator();
            while (iLunsEnum.MoveNext())
            {
                ILun ilun = (ILun)iLunsEnum.Current;
                int nSPNum;
                ilun.GetSPNum(out nSPNum);
                int bindingStatus;
                ilun.IsBinding(out bindingStatus);
                int isBound;
                ilun.IsBound(out isBound);
                int lunNum;
                ilun.GetLunNum(out lunNum);
                int lunSectorSize;
                // The slot's own sector size is read here and passed to Bind unchanged.
                ilun.GetLunSectorSize(out lunSectorSize);

                // Only positive isBound or bindingStatus values count as taken, so zero and
                // negative values both mean the slot is free. The vendor check runs last, only for
                // free slots on the right controller.
                if ((nSPNum == nControllerNumber) && (isBound <= 0) && (bindingStatus <= 0)
                    && VendorStartBindChecking(vendorName, ilun, disknums))
                {
                    // Bind takes a System.Array of int, so the parsed numbers are copied from the
                    // ArrayList into a typed int array in the same order.
                    Array disks = Array.CreateInstance(typeof(int), disknums.Count);
                    disknums.CopyTo(disks);
                    ilun.Bind(bindType, disks, fullBind, lunsPerRank, sysType, lunSectorSize);
                    // The slot is marked bound right after Bind, so a later BindLun call skips it
                    // even while the controller is still binding.
                    ilun.SetBound(1);

                    // Use ticks (number of 100-nanosecond intervals since 1/1/0001) for token
                    token = DateTime.Now.Ticks;
                    while (m_bindingLuns.ContainsKey(token)) token++; // two binds in one tick

                    // For the one vendor named in this test, a bind with fullBind 0 is not
                    // tracked, and GetStatus for that token finds no entry and reports complete 0
                    // and percent -1. Every other bind is stored under its token.
                    if ((vendorName != "K2-RC6") || (fullBind != 0))
                    {
                        m_bindingLuns.Add(token, ilun);
                    }
                    // Only the first qualifying slot is used. Later slots are not examined once a
                    // bind has started.
                    return;
                }
            }

            // Reached when LUN slots exist but none on this controller is free and accepted by
            // VendorStartBindChecking.
            token = -1;
            throw new Exception("Can not bind the LUN based on the selected disks.");
        }

        /// <summary>
        /// Returns true when the vendor call completes and false on any exception it raises. The
        /// vendor lookup and the controller-name parse happen outside the try, so an unknown vendor
        /// or a malformed name still throws.
        /// </summary>
        public bool CheckControllerUp(string vendorName, string controllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int controllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            try
            {
                du.CheckControllerUp(controllerNumber, 3, primary);
            }
            catch
            {   // will throw exception if we are using an older utility library that does not contain the new interface
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only the two vendors named in the check below. It parses the number after
        /// "Controller" as a controller index, maps it to a controller ID through the vendor's SP
        /// map, and asks the vendor to check that disk's settings on that controller.
        /// </summary>
        public void CheckDiskModePages(string strVendorName, string strControllerName, int nDiskNumber)
        {
            // not all vendors support this operation
            if ((strVendorName != "K2-RC1") && (strVendorName != "K2-RC6"))
            {
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            }

            // strControllerName is in form "ControllerN" where N is a Controller Index (0..n)
            if (strControllerName.Contains("Controller") == false)
            {
                throw new Exception("Unexpected controller name: " + strControllerName + ".");
            }

            // extract controller index out of the strControllerName
            int nControllerIndex = 0;
            try
            {
                // Taking the Substring after the literal prefix and then calling Trim accepts
                // "Controller 1" as well as "Controller1". Any non-numeric tail makes int.Parse
                // throw, and that exception is rewrapped below with its full text.
                nControllerIndex = int.Parse(strControllerName.Substring("Controller".Length).Trim());
            }
            catch ( Exception e )
            {
                throw new Exception("Unexpected controller name. Could not extract controller index: " + strControllerName + "." + e.ToString() );
            }

            IDiskUtil du = GetCurrentDU(strVendorName);

            short spCount = 1;
            du.getNumOfSPs( out spCount );

            object objSpMap;
            du.getSPMap(out objSpMap);

            // spMap index is a controller index (0..n). Map contains ID's as used in storage utility (i.e. as in the ControllerN name)
            int[] spMap = (int[])objSpMap;
            // An index at or beyond the map's length throws IndexOutOfRangeException. Unlike most
            // methods here, this one treats the number in the name as an index into the map, not
            // as the ID itself.
            int nControllerID = spMap[nControllerIndex];

            du.CheckDiskSettings( nControllerID, nDiskNumber );
        }

        /// <summary>
        /// Restricted to the five vendor names in the check; any other vendor is rejected before
        /// the vendor lookup.
        /// </summary>
        public void DisableControllerForExtraction(string strVendorName, string strControllerName, int primary)
        {
            // Only supported by new OEM controllers
            if (strVendorName != "K2-RC2" && strVendorName != "K2-RC3" && strVendorName != "K2-RC5" && strVendorName != "K2-M100" && strVendorName != "K2-M110")
            {
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.DisableControllerForExtraction(controllerNumber, primary);
        }

        /// <summary>
        /// Passes the parsed controller number and the primary flag straight to the vendor. No
        /// vendor check is made here, unlike DisableControllerForExtraction.
        /// </summary>
        public void DisableController(string strVendorName, string strControllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.DisableController(controllerNumber, primary);
        }

        /// <summary>
        /// The disk number is used as given. Unlike BindLun and IdentifyDisks, no Disk-name parsing
        /// or hex conversion happens here.
        /// </summary>
        public void DisableDrive(string strVendorName, string strControllerName, int nDiskNumber)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.DisableDrive(controllerNumber, nDiskNumber);
        }

        /// <summary>
        /// Makes sure the dump folder exists before asking the vendor for the dump, since the
        /// vendor call receives only the controller number. CreateDirectory runs only when the
        /// folder is missing.
        /// </summary>
        public void GetControllerDump(string vendorName, string controllerName)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int controllerNum;
            controllerNum = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            // The controller dump will now be placed only in folder C:\logs - no public folder
            if (!Directory.Exists(@"C:\logs"))
            {
                Directory.CreateDirectory(@"C:\logs");
            }

            du.GetControllerDump(controllerNum);
        }

        /// <summary>
        /// slotNum comes straight from the vendor. The string form of the slot is also returned but
        /// discarded here, while the XML tree writes that string form.
        /// </summary>
        public void GetControllerSlot(string vendorName, string controllerName, out int slotNum, int primary)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int controllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            string slotNumberStr;
            du.GetControllerSlot(controllerNumber, out slotNum, out slotNumberStr, primary);
        }

        /// <summary>
        /// productID is set to null first because the vendor call takes it by ref and fills it in.
        /// GetDiskSpeed seeds driveSpeed with 0 for the same reason.
        /// </summary>
        public void GetDiskProductID(string vendorName, int nControllerNumber, int nDiskNumber, out string productID)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            productID = null;
            du.GetDiskProductID(nControllerNumber, nDiskNumber, ref productID);
        }

        public void GetDiskSpeed(string vendorName, int nControllerNumber, int nDiskNumber, out int driveSpeed)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            driveSpeed = 0;
            du.GetDiskSpeed(nControllerNumber, nDiskNumber, ref driveSpeed);
        }

        /// <summary>
        /// Lists the fixed microcode folder through the same FsBrowser helper that OpenFolder uses
        /// for arbitrary folders.
        /// </summary>
        public void GetMicrocodeFiles(out ArrayList mcFiles , out ArrayList mcFolders )
        {
            FsBrowser.OpenFolder(@"C:\profile\microcode", out mcFiles, out mcFolders );
        }

        /// <summary>
        /// The addresses come back as uint values exactly as the vendor supplies them. No
        /// conversion to dotted text is done here.
        /// </summary>
        public void GetNetworkProperties(string strVendorName, string strControllerName, int slotNum, out uint ipAddress, out uint subnetAddress, out uint gatewayAddress)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.GetNetworkProperties(controllerNumber, slotNum, out ipAddress, out subnetAddress, out gatewayAddress);
        }

        /// <summary>
        /// All five progress counters are out values that the vendor fills for the given operation
        /// type. This method adds only the vendor and controller lookup.
        /// </summary>
        public void GetProgress(string strVendorName, string strControllerName, int nOperationType, out int nTotalProc, out int nExeProc, out int nNormalEndProc, out int nAbnormalEndProc, out int nPercent)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.GetProgress(controllerNumber, nOperationType, out nTotalProc, out nExeProc, out nNormalEndProc, out nAbnormalEndProc, out nPercent);
        }

        public void GetSnmpProperties(string strVendorName, string strControllerName, int slotNum, out uint ip1, out uint ip2, out uint ip3)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.GetSnmpProperties(controllerNumber, slotNum, out ip1, out ip2, out ip3);
        }

        /// <summary>
        /// Looks up the LUN that BindLun or Unbind stored under the token and asks it for its
        /// status. The entry is dropped once the LUN reports complete or at least 100 percent, so
        /// completion is reported by one call and later calls get percent -1.
        /// </summary>
        public void GetStatus(long token, out int complete, out int percent)
        {
            IDictionaryEnumerator iter = m_bindingLuns.GetEnumerator();
            while (iter.MoveNext())
            {
                // Keys are stored as boxed long values, so each one is unboxed before it is
                // compared with the token.
                long key = (long)iter.Key;
                if (key == token)
                {
                    ILun ilun = (ILun)iter.Value;
                    complete = 0;
                    percent = 0;
                    ilun.CheckStatus(ref complete, ref percent);
                    if (complete > 0 || percent >= 100)
                    {
                        // The method returns straight after Remove, so the enumerator is never
                        // advanced over the changed table.
                        m_bindingLuns.Remove(key);
                    }
                    return;
                }
            }

            // Key not found in list - bind possibly complete
            complete = 0;
            // percent -1 marks a token with no entry. That happens when an earlier call already
            // removed it, when it was never stored, or when it is -1 from a failed bind or unbind.
            percent = -1;
        }

        /// <summary>
        /// Turns identification on for each named disk in list order. The first failure stops the
        /// remaining disks, and the exception is rethrown with only its message kept.
        /// </summary>
        public void IdentifyDisks(string vendorName, string controllerName, ArrayList diskNames)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

                IEnumerator enumerator = diskNames.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string disk = (string)enumerator.Current;
                    int ndisk = 0;
                    // K-RC3, K-RC5, K-M100, K-M110 hex display, so we need to convert the disk number.
                    if ((vendorName == "K2-RC3") || (vendorName == "K2-RC5") || (vendorName == "K2-M100") || (vendorName == "K2-M110"))
                    {
                        int i = disk.IndexOf("Disk");
                        if (i != -1)
                        {
                            // Same parsing as BindLun, so for these vendors "Disk0F" becomes 15,
                            // while for other vendors "Disk15" becomes 15.
                            ndisk = System.Convert.ToInt32(disk.Remove(i, "Disk".Length), 16);
                        }
                    }
                    else
                    {
                        int i = disk.IndexOf("Disk");
                        if (i != -1)
                        {
                            ndisk = System.Convert.ToInt32(disk.Remove(i, "Disk".Length));
                        }
                    }

                    // OnStatic == 1
                    du.IdentDisk(nControllerNumber, ndisk, 1);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to identify the disk(s). " + e.Message);
            }
        }

        /// <summary>
        /// TrimStart with the letters L, U, N, R, A, K strips either a "LUN" or a "RANK" prefix, so
        /// "LUN4" and "RANK4" both give 4, matching the names CreateSingleLunXml produces. A
        /// "Hotspare" name keeps its text, which Convert.ToInt32 rejects, and that surfaces as the
        /// wrapped exception.
        /// </summary>
        public void IdentifyLun(string vendorName, string controllerName, string lunName)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
                int nLunNumber = System.Convert.ToInt32(lunName.TrimStart("LUNRAK".ToCharArray()));
                // The last argument 1 turns identification on; StopIdentifyLun passes 0 for the
                // same LUN.
                du.IdentLun(nControllerNumber, nLunNumber, 1);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to identify the " + lunName + ". " + e.Message);
            }
        }

        /// <summary>
        /// Delegates to Utils; no vendor object is involved.
        /// </summary>
        public bool IsStandalone()
        {
            return Utils.IsStandalone();
        }

        /// <summary>
        /// Confirms that the file exists and can be opened for reading, closing it at once, before
        /// the vendor is resolved. A missing or unreadable file is therefore reported without any
        /// call reaching the controller.
        /// </summary>
        public void LoadControllerMicrocode(string strVendorName, string strControllerName, string strFileName)
        {
            // check if we are able to access the specified file
            try
            {
                if (File.Exists(strFileName) == false)
                {
                    throw new Exception("Cannot access the specified microcode file " + strFileName + ".");
                }

                FileStream file = File.OpenRead(strFileName);
                if (file == null)
                {
                    throw new Exception("Cannot open the specified microcode file " + strFileName + ".");
                }
                file.Close();
            }
            catch (Exception e)
            {
                throw e;
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            int nControllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            // downloadType = 0 - means that FC zone will not  be disabled; utility will decide which method pick - v1 or higher
            du.LoadRaidMicrocodeInband( nControllerNumber, strFileName, 0 );
        }

        /// <summary>
        /// Same file check as LoadControllerMicrocode, except that the caller chooses the download
        /// type instead of the fixed 0.
        /// </summary>
        public void LoadControllerMicrocodeEx(string strVendorName, string strControllerName, string strFileName, int downloadType)
        {
            // check if we are able to access the specified file
            try
            {
                if (File.Exists(strFileName) == false)
                {
                    throw new Exception("Cannot access the specified microcode file " + strFileName + ".");
                }

                FileStream file = File.OpenRead(strFileName);
                if (file == null)
                {
                    throw new Exception("Cannot open the specified microcode file " + strFileName + ".");
                }
                file.Close();
            }
            catch (Exception e)
            {
                throw e;
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            int nControllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            du.LoadRaidMicrocodeInband(nControllerNumber, strFileName, downloadType);
        }

        /// <summary>
        /// Rejects a negative disk number first, then resolves the vendor and controller, then
        /// checks the file. The error a caller sees follows that order.
        /// </summary>
        public void LoadDiskFirmware(string strVendorName, string strControllerName, string strFile, int nDiskNum )
        {
            if (nDiskNum < 0)
            {
                throw new Exception("Invalid disk number " + nDiskNum);
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            int nControllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));

            // check if we are able to access the specified file
            try
            {
                if (File.Exists(strFile) == false)
                {
                    throw new Exception("Cannot access the specified firmware file " + strFile + ".");
                }

                FileStream file = File.OpenRead(strFile);
                if (file == null)
                {
                    throw new Exception("Cannot open the specified firmware file " + strFile + ".");
                }
                file.Close();
            }
            catch (Exception e)
            {
                throw e;
            }

            du.DownloadDiskFirmware(nControllerNumber, nDiskNum, strFile);
        }

        /// <summary>
        /// Passes when the caller's credentials are in the built-in Administrators group, or
        /// otherwise in the machine-local group named below. IsInRole reports a failed check by
        /// throwing NotInRoleException, and a failure in the second check propagates to the caller
        /// as the login failure.
        /// </summary>
        public void Login()
        {
			// if no credentials, fail
			UserCredentials credentials = ( UserCredentials )CallContext.GetData( "UserCredentials" );
			// The credentials are read from the call context under the key "UserCredentials". A
			// call that carries no such entry is refused before any role check.
			if( credentials == null )
			{
				throw new AuthenticationException( "No user credentials found." );
			}

			// check for supported roles
			try
			{
				credentials.IsInRole( "BUILTIN\\Administrators" );
			}
			catch( NotInRoleException )
			{
				// this should always be true for R11
				string hostName = System.Environment.MachineName;
				// The role name is built from Environment.MachineName. For example, on a host
				// named SRV1 the role checked is SRV1\K2Administrators.
				credentials.IsInRole( hostName + "\\" + "K2Administrators" );
			}
        }

        /// <summary>
        /// Open a folder and return a list of files and folders in it
        /// </summary>
        /// <param name="folderToOpen">name of folder to open</param>
        /// <param name="fileNameList">list of files in folder</param>
        /// <param name="folderNameList">list of sub folders</param>
        public void OpenFolder(string folderToOpen, out ArrayList fileNameList, out ArrayList folderNameList)
        {
            FsBrowser.OpenFolder(folderToOpen, out fileNameList, out folderNameList);
        }

        /// <summary>
        /// Clears the shared Data root and rebuilds it for each vendor index below m_nVendorCount,
        /// then returns the whole document as XML text. RemoveAll discards everything built by the
        /// previous call, so repeated calls do not accumulate Vendor elements.
        /// </summary>
        public string PopulateStorageTree()
        {
            XmlNode node = m_doc.SelectSingleNode("//ns:Data", m_manager);
            node.RemoveAll();
            for (int i = 0; i < m_nVendorCount; i++)
            {
                // Vendors are written in index order, the same order in which the constructor
                // created them.
                CreateSingleVendorXml(i, node);
            }

            return m_doc.InnerXml;
        }

        public void Reboot()
        {
            Utils.Reboot();
        }

        /// <summary>
        /// Forwards to ForceRebuild with the disk number as given. Like the other forwards, it
        /// parses the controller with the character-set TrimStart.
        /// </summary>
        public void Rebuild(string strVendorName, string strControllerName, int nDiskNumber)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int nControllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.ForceRebuild(nControllerNumber, nDiskNumber);
        }

        /// <summary>
        /// Passes the parsed controller number and the primary flag through unchanged to the
        /// vendor's RebootControllerAndWait.
        /// </summary>
        public void RebootControllerAndWait(string strVendorName, string strControllerName, int primary)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int nControllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.RebootControllerAndWait(nControllerNumber, primary);
        }

        /// <summary>
        /// Returns true whenever the vendor call does not throw. An unsupported vendor throws
        /// instead of returning false.
        /// </summary>
        public bool LoadDiskXml(string strVendorName)
        {
            // not all vendors support this operation
            if ((strVendorName != "K2-RC1") && (strVendorName != "K2-RC6"))
            {
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            }

            IDiskUtil du = GetCurrentDU(strVendorName);
            du.LoadDiskXml();
            
            return true;
        }

        /// <summary>
        /// The controller name is accepted but not used; only the disk number reaches the vendor.
        /// </summary>
        public void SetDiskModePages(string strVendorName, string strControllerName, int nDiskNumber)
        {
            // not all vendors support this operation
            if ((strVendorName != "K2-RC1") && (strVendorName != "K2-RC6"))
            {
                throw new Exception("The operation is not supported for the vendor " + strVendorName + ".");
            }

            // K2-RC6 - is one controller per all disks, so controller number is not important.
            IDiskUtil du = GetCurrentDU(strVendorName);
            du.RestoreDiskSettings(nDiskNumber);
        }

        public void SetNetworkProperties(string strVendorName, string strControllerName, int slotNum, uint ipAddress, uint subnetAddress, uint gatewayAddress)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.SetNetworkProperties(controllerNumber, slotNum, ipAddress, subnetAddress, gatewayAddress);
        }

        /// <summary>
        /// The three SNMP addresses are passed through as uint values in the order given.
        /// </summary>
        public void SetSnmpProperties(string strVendorName, string strControllerName, int slotNum, uint ip1, uint ip2, uint ip3)
        {
            IDiskUtil du = GetCurrentDU(strVendorName);
            int controllerNumber = System.Convert.ToInt32(strControllerName.TrimStart("Controller".ToCharArray()));
            du.SetSnmpProperties(controllerNumber, slotNum, ip1, ip2, ip3);
        }

        /// <summary>
        /// Mirror of IdentifyDisks that turns identification off, with the same disk-name parsing
        /// and the same stop-on-first-failure handling.
        /// </summary>
        public void StopIdentifyDisks(string vendorName, string controllerName, ArrayList diskNames)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

                IEnumerator enumerator = diskNames.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string disk = (string)enumerator.Current;
                    int ndisk = 0;
                    // K-RC3, K-RC5, K-M100, K-M110 hex display, so we need to convert the disk number.
                    if ((vendorName == "K2-RC3") || (vendorName == "K2-RC5") || (vendorName == "K2-M100") || (vendorName == "K2-M110"))
                    {
                        int i = disk.IndexOf("Disk");
                        if (i != -1)
                        {
                            ndisk = System.Convert.ToInt32(disk.Remove(i, "Disk".Length), 16);
                        }
                    }
                    else
                    {
                        int i = disk.IndexOf("Disk");
                        if (i != -1)
                        {
                            ndisk = System.Convert.ToInt32(disk.Remove(i, "Disk".Length));
                        }
                    }

                    // OnStatic == 0
                    du.IdentDisk(nControllerNumber, ndisk, 0);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to stop identifying the disk." + e.Message);
            }
        }

        /// <summary>
        /// Mirror of IdentifyLun that passes 0 as the last argument, with the same LUN-name
        /// parsing.
        /// </summary>
        public void StopIdentifyLun(string vendorName, string controllerName, string lunName)
        {
            try
            {
                IDiskUtil du = GetCurrentDU(vendorName);
                int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
                int nLunNumber = System.Convert.ToInt32(lunName.TrimStart("LUNRAK".ToCharArray()));
                du.IdentLun(nControllerNumber, nLunNumber, 0);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to stop identifying the lun: " + lunName + ". " + e.Message);
            }
        }

        /// <summary>
        /// Applies the write-cache setting to every vendor whose ID is at least 9. It sets each
        /// controller in the vendor's SP map first, then the logical drives of that vendor's data
        /// LUNs. Null slots and vendors below ID 9 are left untouched.
        /// </summary>
        public void SetWriteCache(bool writeCacheOn)
        {
            int setting = writeCacheOn ? 1 : 0;

            foreach (IDiskUtil du in m_diskUtils)
            {
                if (du != null)
                {
                    int vendorId;

                    // No write cache for vendor ID less than 9 until all controllers use v2 library interfaces
                    du.getVendorID(out vendorId);
                    if (vendorId >= 9)
                    {
                        short numControllersInterface = 0;
                        du.getNumOfSPs(out numControllersInterface);
                        object objSpMap;
                        du.getSPMap(out objSpMap);

                        // spMap index is a controller index (0..n).
                        // Map contains ID's as used in storage utility (i.e. as in the ControllerN name)
                        int[] spMap = (int[])objSpMap;
                        // The loop runs to the count from getNumOfSPs, so spMap must hold at least
                        // that many entries. Negative IDs mark unused positions and are skipped.
                        for (int i = 0; i < numControllersInterface; i++)
                        {
                            int controllerId = spMap[i];
                            if (controllerId >= 0)
                            {
                                // Now set write cache on for controllers
                                du.SetWriteCacheMode(controllerId, setting);

                                // Now set write cache on or off for all luns
                                // Luns have to be set individually
                                ILuns luns = (ILuns)du;
                                // The LUN loop is not filtered by controllerId. Each LUN is
                                // addressed through its own parent controller, and the whole loop
                                // repeats once for every controller with a non-negative ID.
                                if ((luns != null) && (luns.Count > 0))
                                {
                                    IEnumerator iLunsEnum = luns.GetEnumerator();
                                    while (iLunsEnum.MoveNext())
                                    {
                                        Lun lun = (Lun)iLunsEnum.Current;
                                        int lunNum;
                                        int lunsPerRank;
                                        int lunType;
                                        int parentController;
                                        object diskNumbers;
                                        // This is the LUN's own GetType(out int) query, not
                                        // object.GetType. Only type 0 passes the test below.
                                        lun.GetType(out lunType);
                                        lun.GetSPNum(out parentController);
                                        lun.GetLunNum(out lunNum);
                                        du.GetNumLunsPerRank(parentController, lunNum, out lunsPerRank, out diskNumbers);
                                        // Don't bother with hotspare lun or if lun has 0 luns per rank
                                        if ((lunType == 0) && (lunsPerRank > 0))
                                        {
                                            // The numbers returned with the per-rank count are
                                            // used as logical drive numbers for both the attribute
                                            // query and the cache call.
                                            int[] disks = (int[])diskNumbers;
                                            foreach (int diskNumber in disks)
                                            {
                                                int status0;
                                                int status1;
                                                double progress;
                                                du.GetLunAttributes(parentController, diskNumber, out status0, out status1, out progress);
                                                // A drive reporting status0 of 1 or 3 gets the
                                                // requested setting. A drive with status0 of 2
                                                // always gets 0, even when writeCacheOn is true. Any
                                                // other status0 value leaves the drive as it is.
                                                if ((status0 == 1) || (status0 == 3))
                                                {
                                                    du.SetLdWriteCache(parentController, diskNumber, setting);
                                                }
                                                else if (status0 == 2)
                                                {
                                                    // lun is degraded - turn off write cache
                                                    du.SetLdWriteCache(parentController, diskNumber, 0);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Unbinds the first bound LUN on the controller whose number equals lunNum, marks it
        /// unbound and stores it under a fresh token for GetStatus. Unlike BindLun, finding no
        /// match is not an error: token is set to -1 and the method returns normally.
        /// </summary>
        public void Unbind(string vendorName, string controllerName, int lunNum, out long token)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            ILuns luns = (ILuns)du;
            if (luns.Count <= 0)
                throw new Exception("No existing LUNs were found.");

            IEnumerator iLunsEnum = luns.GetEnumerator();
            while (iLunsEnum.MoveNext())
            {
                ILun ilun = (ILun)iLunsEnum.Current;
                int nSPNum;
                ilun.GetSPNum(out nSPNum);
                int bindingStatus;
                ilun.IsBinding(out bindingStatus);
                int isBound;
                ilun.IsBound(out isBound);
                int lunNumber;
                ilun.GetLunNum(out lunNumber);

                // A match needs the same controller, a positive bound flag and the exact LUN
                // number.
                if ((nSPNum == nControllerNumber) && (isBound > 0) && (lunNumber == lunNum))
                {
                    // Unbind and Set Bound before we check status
                    try
                    {
                        // Unbind and SetBound are wrapped separately, so the rethrown message
                        // names the step that failed and includes the full original exception
                        // text.
                        ilun.Unbind();
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Unbind(): " + e.ToString());
                    }

                    try
                    {
                        ilun.SetBound(0);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("SetBound(): " + e.ToString());
                    }

                    // Add ilun to list in hash table - if the token already exists, then try again to find a unique token
                    bool added = false;
                    int loopCount = 0;
                    // A new Random, seeded from the clock, is created per call. The random offset
                    // below 10000 ticks spreads tokens across about one millisecond.
                    Random rand = new Random();

                    token = DateTime.Now.Ticks + rand.Next(10000);
                    // Hashtable.Add throws ArgumentException on a duplicate key, and that
                    // exception drives the retry. After 100 attempts the loop stops whether or not
                    // the entry was stored.
                    while (added == false && loopCount < 100)
                    {
                        loopCount++;

                        try
                        {
                            m_bindingLuns.Add(token, ilun);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("Created token " + token + " is not unique. Will try again. " + e.Message);
                            // Each retry also adds loopCount, so the new token differs from a
                            // plain ticks-plus-random draw taken in the same tick.
                            token = DateTime.Now.Ticks + rand.Next(10000) + loopCount;
                            continue;
                        }
                        added = true;
                    }
                    return;
                }
            }
            token = -1;
        }

        /// <summary>
        /// Collects the per-rank LUN count of every data LUN across all vendors and checks that the
        /// counts agree. It then reports how many ranks there are and the LUN count per rank. With
        /// no data LUNs it returns 0 ranks and 1 LUN per rank.
        /// </summary>
        public void GetMediaRanksInfo(bool isRedundantSan, out int numOfRanks, out int lunsPerRank)
        {
            numOfRanks = 0;
            lunsPerRank = 1;
            int minLunCount = Int32.MaxValue;
            int maxLunCount = -1;
            ArrayList lunList = new ArrayList();

            // Null vendor slots drop out because casting a null reference gives null, which the
            // check below rejects.
            foreach (IDiskUtil du in m_diskUtils)
            {
                ILuns luns = (ILuns)du;
                if ((luns != null) && (luns.Count > 0))
                {
                    IEnumerator iLunsEnum = luns.GetEnumerator();
                    while (iLunsEnum.MoveNext())
                    {
                        Lun lun = (Lun)iLunsEnum.Current;
                        int lunNum;
                        int lunsPerRankFromController;
                        int lunType;
                        int parentController;
                        object diskNumbers;
                        lun.GetType(out lunType);
                        lun.GetSPNum(out parentController);
                        lun.GetLunNum(out lunNum);

                        du.GetNumLunsPerRank(parentController, lunNum, out lunsPerRankFromController, out diskNumbers);
                        // Don't bother with hotspare lun or if lun has 0 luns per rank
                        int[] disks = (int[])diskNumbers;
                        // Only type 0 LUNs with a positive per-rank count are added to lunList.
                        if ((lunType == 0) && (lunsPerRankFromController > 0))
                        {
                            lunList.Add(lunsPerRankFromController);
                        }
                    }
                }
            }

            int totalLunCount = 0;
            int numOfLunCounts = 0;
            int numRedundantPreolLunCounts = 0;
            int redundantPreolLunCount = -1;
            // One pass sums the counts, counts the entries and tracks the minimum and maximum. In
            // a redundant SAN it also counts separately the entries equal to 1.
            foreach (int lunCount in lunList)
            {
                totalLunCount += lunCount;
                numOfLunCounts++;

                if ((isRedundantSan == true) && (lunCount == 1))
                {
                    // Don't count a redundant preol lun that is left standing alone with one lun
                    numRedundantPreolLunCounts++;
                }
                else if (redundantPreolLunCount < 0)
                {
                    redundantPreolLunCount = lunCount;
                }

                if (lunCount > maxLunCount)
                {
                    maxLunCount = lunCount;
                }

                if (lunCount < minLunCount)
                {
                    minLunCount = lunCount;
                }
            }

            if (numOfLunCounts > 0)
            {
                // If every count is 1, the sum equals the number of entries and all consistency
                // checks are skipped. For example, [1,1,1] gives 3 ranks of 1 LUN.
                if (totalLunCount != numOfLunCounts)
                {
                    if (isRedundantSan == true)
                    {
                        // Don't count a redundant preol lun that is left standing alone with one lun
                        if (numRedundantPreolLunCounts > 2)
                        {
                            // Not possible to have more than 2 - this should never happen
                            throw new Exception("Not all media ranks have the same number of luns. This configuration is not supported.");
                        }
                        // Redundant example: counts [4,4,1] give a total of 9 over 3 entries, one
                        // of which is a single-LUN entry. Subtracting it leaves 8 over 2, which
                        // yields 2 ranks of 4.
                        totalLunCount -= numRedundantPreolLunCounts;
                        numOfLunCounts -= numRedundantPreolLunCounts;
                    }
                    else if (minLunCount != maxLunCount)
                    {
                        // Non-redundant example: [4,2] has minimum 2 and maximum 4 and is rejected
                        // here, as is [4,4,1]. [4,4,4] passes and yields 3 ranks of 4.
                        throw new Exception("Not all ranks have the same number of luns. This configuration is not supported.");
                    }

                    int foundLunCount = -1;
                    // This second pass ignores entries of 1 in both modes and requires every other
                    // count to equal the first one seen. A redundant [4,2,1] passes the earlier
                    // test but is rejected here.
                    foreach (int lunCount in lunList)
                    {
                        if (lunCount != 1)
                        {
                            if (foundLunCount < 0)
                            {
                                foundLunCount = lunCount;
                            }
                            else if (foundLunCount != lunCount)
                            {
                                throw new Exception("Not all the media ranks have the same number of luns. This configuration is not supported.");
                            }
                        }
                    }
                }
                // This is integer division, but after the checks above the remaining counts are
                // equal, so the result is exact.
                lunsPerRank = totalLunCount / numOfLunCounts;
                numOfRanks = numOfLunCounts;
            }
        }

        #region Private Functions
        /// <summary>
        /// Appends a Vendor element with name and ID attributes, then one Controller element for
        /// each non-negative ID in the vendor's SP map. After each vendor it saves the whole
        /// document so far to the fixed path.
        /// </summary>
        private void CreateSingleVendorXml(int nIndex, XmlNode dataNode)
        {
            IDiskUtil du = m_diskUtils[nIndex];

            if (du == null)
                throw new NullReferenceException("No DiskUtil pointer.");

            // create vendor element
            string vendorName = "";
            du.getVendorName(ref vendorName);
            int vendorID;
            du.getVendorID(out vendorID);
            // Created with the root's namespace URI so that it serializes under the same ns
            // prefix.
            XmlNode vendorNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Vendor", "x-schema:#Schema1");
            dataNode.AppendChild(vendorNode);

            XmlAttribute attr = m_doc.CreateAttribute("VendorName");
            attr.Value = vendorName;
            vendorNode.Attributes.Append(attr);

            attr = m_doc.CreateAttribute("VendorID");
            attr.Value = Convert.ToString(vendorID);
            vendorNode.Attributes.Append(attr);

            short cControllers = 0;
            du.getNumOfSPs(out cControllers);
            int startingControllerID = 0;
            du.GetStartSpID(ref startingControllerID);

            // create all controller children
            object objSpMap;
            du.getSPMap(out objSpMap);

            // spMap index is a controller index (0..n). Map contains ID's as used in storage utility (i.e. as in the ControllerN name)
            int[] spMap = (int[])objSpMap;
            // The loop bound is the SP count from getNumOfSPs, and negative map entries mark
            // positions with no controller. Example: a map of [0,-1] with count 2 produces only
            // Controller0.
            for (int i = 0; i < cControllers; i++)
            {
                int controllerID = spMap[i];
                if (controllerID >= 0)
                {
                    CreateSingleControllerXml(controllerID, vendorNode, du);
                }
            }
            PrintToFile("C:\\outputxml.xml");
        }

        /// <summary>
        /// Builds one Controller element and fills in the primary and peer attributes. It then adds
        /// Bound and Unbound children and one entry for each LUN whose SP number equals this ID.
        /// Each vendor query has its own try/catch that writes an empty attribute on failure, so
        /// the element always carries the same attribute set and one failed query does not hide the
        /// rest.
        /// </summary>
        private void CreateSingleControllerXml(int nControllerID, XmlNode vendorNode, IDiskUtil du)
        {
            // This is the same "ControllerN" form that the public methods parse back with
            // TrimStart.
            string controllerName = "Controller" + nControllerID;

            // Get data
            int primaryControllerID = 0;
            int peerControllerID = 0;
            int status = 0;
            int primarySlotNumber;
            int peerSlotNumber;
            string primaryMicrocodeVersion = null;
            string primarySerialNumber = null;
            string peerIPAddress = null;
            string primaryIPAddress = null;
            string slotNumberStr;

            XmlNode newNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Controller", "x-schema:#Schema1");
            vendorNode.AppendChild(newNode);
            CreateXMLAttribute("ControllerName", controllerName, newNode);

            //primary
            try
            {
                du.GetControllerPrimaryID(nControllerID, ref primaryControllerID);
                CreateXMLAttribute("PrimaryID", Convert.ToString(primaryControllerID), newNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryID", "", newNode);
            }

            // The settings attributes, together with the peer microcode and peer serial attributes
            // below, are always written empty so the attribute set stays fixed.
            CreateXMLAttribute("PrimarySettings", "", newNode);

            try
            {
                du.GetMicrocodeVersion(nControllerID, ref primaryMicrocodeVersion);
                CreateXMLAttribute("PrimaryMicrocodeVersion", primaryMicrocodeVersion, newNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryMicrocodeVersion", "", newNode);
            }

            try
            {
                du.GetSerialNumber(nControllerID, ref primarySerialNumber);
                CreateXMLAttribute("PrimarySerialNum", primarySerialNumber, newNode);
            }
            catch
            {
                CreateXMLAttribute("PrimarySerialNum", "", newNode);
            }

            try
            {
                du.GetControllerSlot(nControllerID, out primarySlotNumber, out slotNumberStr, Utils.PRIMARY_CONTROLLER);
                CreateXMLAttribute("PrimarySlotNum", slotNumberStr, newNode);
            }
            catch
            {
                CreateXMLAttribute("PrimarySlotNum", "", newNode);
            }

            try
            {
                du.GetControllerIPAddress(nControllerID, ref primaryIPAddress, Utils.PRIMARY_CONTROLLER);
                CreateXMLAttribute("PrimaryIP", primaryIPAddress, newNode);
            }
            catch
            {
                CreateXMLAttribute("PrimaryIP", "", newNode);
            }


            //peer
            try
            {
                du.GetControllerPeerID(nControllerID, ref peerControllerID);
                CreateXMLAttribute("PeerID", Convert.ToString(peerControllerID), newNode);
            }
            catch
            {
                CreateXMLAttribute("PeerID", "", newNode);
            }

            CreateXMLAttribute("PeerSettings", "", newNode);

            try
            {
                du.GetPeerControllerStatus(nControllerID, ref status);
                string peerStatus;
                // The status is compared with the partner constants from Utils. Any other value is
                // written as the fixed text in the default branch.
                switch (status)
                {
                    case Utils.PARTNER_ACTIVE:
                        peerStatus = "Online";
                        break;
                    case Utils.PARTNER_MISSING:
                        peerStatus = "Missing";
                        break;
                    case Utils.PARTNER_FAILED:
                        peerStatus = "Failed";
                        break;
                    default:
                        peerStatus = "unknown raid type";
                        break;
                }
                CreateXMLAttribute("PeerStatus", peerStatus, newNode);
            }
            catch
            {
                CreateXMLAttribute("PeerStatus", "", newNode);
            }

            CreateXMLAttribute("PeerMicrocodeVersion", "", newNode);
            CreateXMLAttribute("PeerSerialNum", "", newNode);

            try
            {
                du.GetControllerSlot(nControllerID, out peerSlotNumber, out slotNumberStr, Utils.PEER_CONTROLLER);
                CreateXMLAttribute("PeerSlotNum", slotNumberStr, newNode);
            }
            catch
            {
                CreateXMLAttribute("PeerSlotNum", "", newNode);
            }

            try
            {
                du.GetControllerIPAddress(nControllerID, ref peerIPAddress, Utils.PEER_CONTROLLER);
                CreateXMLAttribute("PeerIP", peerIPAddress, newNode);
            }
            catch
            {
                CreateXMLAttribute("PeerIP", "", newNode);
            }

            // Bound and Unbound are created even when the controller has no LUNs, so a reader of
            // the tree always finds both containers.
            XmlNode boundNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Bound", "x-schema:#Schema1");
            newNode.AppendChild(boundNode);
            CreateXMLAttribute("BoundName", "Bound", boundNode);

            XmlNode unboundNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Unbound", "x-schema:#Schema1");
            newNode.AppendChild(unboundNode);
            CreateXMLAttribute("UnboundName", "Unbound", unboundNode);

            ILuns luns = (ILuns)du;
            if (luns.Count > 0)
            {
                IEnumerator iLunsEnum = luns.GetEnumerator();
                while (iLunsEnum.MoveNext())
                {
                    Lun lun = (Lun)iLunsEnum.Current;
                    int setControllerNum = -1;
                    lun.GetSPNum(out setControllerNum);
                    // A LUN is passed on only when its SP number matches. CreateSingleLunXml
                    // checks the controller again via GetLunInfo and skips any LUN that disagrees.
                    if (setControllerNum == nControllerID)
                    {
                        // Create node for each LUN detected in this controller
                        CreateSingleLunXml(nControllerID, boundNode, unboundNode, du, lun);
                    }
                }
            }
        }

        /// <summary>
        /// Writes either a Lun element under Bound with its disks as children or, for an unbound
        /// slot, its disks directly under Unbound. Names, state text and RAID text are derived from
        /// vendor codes. When vendor data is missing, the code falls back to defaults instead of
        /// failing.
        /// </summary>
        private void CreateSingleLunXml(int nControllerID, 
                                        XmlNode boundNode,
                                        XmlNode unboundNode,
                                        IDiskUtil du,
                                        Lun lun)
        {
            // Get current vendor
            string curVendorName = "";
            du.getVendorName(ref curVendorName);

            // initialize lun members...
            int lunNum = 0;
            int controllerNum = 0;
            int numDisks = 0;
            object objDisks = null;
            lun.GetLunInfo(ref lunNum, ref controllerNum, ref numDisks, ref objDisks);

            // Returns without output when GetLunInfo reports a different controller from the one
            // the caller matched on.
            if (controllerNum != nControllerID)
            {
                return;
            }

            int bind;
            lun.IsBound(out bind);

            string lunName = null;
            lun.GetName(ref lunName);
            // Any LUN not named "Hotspare Drives" is renamed from its number: "RANK" plus the
            // number for the three vendors listed, "LUN" plus the number otherwise. For example,
            // LUN number 3 becomes "RANK3" or "LUN3".
            if (!lunName.Equals("Hotspare Drives"))
            {
                if (curVendorName.Equals("K2-RC5") || curVendorName.Equals("K2-M100") || curVendorName.Equals("K2-M110"))
                {
                    lunName = "RANK" + lunNum;
                }
                else
                {
                    lunName = "LUN" + lunNum;
                }
            }
            int lunType;
            lun.GetType(out lunType);

            int lunBindstatus = 0;
            int status;
            double progress = -1;

            string lunStatus;
            string lunBindingType;
            try
            {
                du.GetLunAttributes(nControllerID, lunNum, out status, out lunBindstatus, out progress); // #,status,status2,progress
                // 0: Online 
                // 1: Offstatus 
                // 2: Critical
                // 3: Missing
                // 4: Degraded (Vendor defined)(not used except for RC5) 
                // BindStatus: Rebuild(6) Init(7) Reinit(9)
                switch (lunBindstatus)
                {
                    case 0:
                        lunStatus = "Online";
                        break;
                    case 1:
                        lunStatus = "Offline";
                        break;
                    case 2:
                        lunStatus = "Critical";
                        break;
                    case 3:
                        lunStatus = "Missing";
                        break;
                    case 4:
                        // Code 4 with progress in [0,100) is promoted to code 6 so that the
                        // rebuild percentage below is filled. Progress 37.5 gives "Rebuilding" and
                        // "37.5%", while progress -1 or 100 stays "Degraded".
                        if (progress >= 0 && progress < 100) // Rebuilding
                        {
                            lunBindstatus = 6;
                            lunStatus = "Rebuilding";
                        }
                        else
                        {
                            lunStatus = "Degraded";
                        }
                        break;
                    case 5:
                        lunStatus = "Binding";
                        break;
                    case 6:
                        lunStatus = "Rebuilding";
                        break;
                    case 7:
                        lunStatus = "Initializing";
                        break;
                    case 8:
                        lunStatus = "Consistency Checking";
                        break;
                    case 9:
                        lunStatus = "Reinitializing";
                        break;
                    default:
                        lunStatus = "Unknown";
                        break;
                }

                switch (status)
                {
                    case 5:
                        lunBindingType = "RAID 0";
                        break;
                    case 2:
                        lunBindingType = "RAID 1";
                        break;
                    case 0:
                        lunBindingType = "RAID 3";
                        break;
                    case 1:
                        lunBindingType = "RAID 5";
                        break;
                    case 3:
                        lunBindingType = "RAID 6";
                        break;
                    case 4:
                        lunBindingType = "Hotspare";
                        break;
                    default:
                        lunBindingType = "Unknown";
                        break;
                }
            }
            catch
            {
                // If GetLunAttributes throws, the LUN is shown as Online with RAID type Unknown.
                lunBindingType = "Unknown";
                lunStatus = "Online";
            }

            int lunsPerRank = 0;
            object diskNumbers;
            try
            {
                // Only these three vendors are asked for LUNs per rank, and query errors are
                // ignored. For any other vendor lunsPerRank stays 0 and no attribute is written.
                if (curVendorName.Equals("K2-RC5") || curVendorName.Equals("K2-M100") || curVendorName.Equals("K2-M110"))
                {
                    du.GetNumLunsPerRank(nControllerID, lunNum, out lunsPerRank, out diskNumbers);
                }
            }
            catch
            {
                // ignore errors
            }
            // Create single LUN nodes for each LUN
            int[] diskNum = (int[])objDisks;
            // bind comes from IsBound, and any positive value places the LUN under Bound.
            if (bind > 0)
            {
                XmlNode newNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Lun", "x-schema:#Schema1");
                boundNode.AppendChild(newNode);
                if (lunName.Equals("Hotspare Drives"))
                {
                    lunName = "Hotspare";
                    // LSI Controller has second controller number 5001..9998 for K2-RC5 and no number at all for K2-M100/K2-M110 - change name to Hotspare N
                    if (lunNum > 5000)
                    {
                        // LUN number 5003 becomes "Hotspare3"; a number of 5000 or less keeps
                        // plain "Hotspare".
                        lunName += lunNum - 5000;
                    }
                    // A hot-spare entry is always shown as Online, whatever state was decoded
                    // above.
                    lunStatus = "Online";
                }
                CreateXMLAttribute("LunName", lunName, newNode);
                CreateXMLAttribute("BindingType", lunBindingType, newNode);
                CreateXMLAttribute("LunState", lunStatus, newNode);
                string bindPercent = ""; // Online state should not be rebuilding
                // A bind percentage is shown only while binding (code 5) with known progress,
                // formatted to one decimal, so 42.37 gives "42.4%". Otherwise the attribute is
                // empty.
                if ((lunBindstatus == 5) && (progress >= 0.0))
                {
                    // Binding
                    bindPercent = string.Format("{0:0.0}%", progress);
                }
                CreateXMLAttribute("BindPercentage", bindPercent, newNode);
                string percent = "";
                if ((lunBindstatus == 6) || // Rebuilding
                    (lunBindstatus == 7) || // Initializing
                    (lunBindstatus == 9))   // Reinitializing
                {
                    if (progress >= 0.0)
                    {
                        percent = string.Format("{0:0.0}%", progress);
                    }
                }
                // The rebuild percentage is filled only for codes 6, 7 and 9 with non-negative
                // progress, including a code 4 promoted to 6 above. In every other case the
                // attribute is an empty string.
                CreateXMLAttribute("RebuildPercentage", percent, newNode);
                if (curVendorName.Equals("K2-RC5") || curVendorName.Equals("K2-M100") || curVendorName.Equals("K2-M110"))
                {
                    CreateXMLAttribute("LunsPerRank", lunsPerRank.ToString(), newNode);
                }

                // numDisks from GetLunInfo bounds the loop, so the disk array must hold at least
                // that many entries.
                for (int i = 0; i < numDisks; i++)
                {
                    CreateSingleDiskXmlForLun(nControllerID, lunType, diskNum[i], newNode, du);
                }
            }
            else
            {
                // unbound disks
                for (int i = 0; i < numDisks; i++)
                {
                    // Attach node for each disk to the unbound node
                    CreateSingleDiskXmlForUnbound(nControllerID, diskNum[i], unboundNode, du);
                }
            }

        }

        /// <summary>
        /// Writes one Disk element for an unbound slot. The disk queries share a single try block,
        /// so a failure skips the remaining queries and leaves their defaults. State decoding has
        /// its own try and falls back to "Unknown".
        /// </summary>
        private void CreateSingleDiskXmlForUnbound(int nControllerID, int nDiskNum, XmlNode unboundNode, IDiskUtil du)
        {
            string diskName;
            string vendor = "";
            string product = "";
            string diskRev = "";
            string serialNumber = "";
            int diskCapacity = 0;
            int diskSectorSize = 0;
            // 1000 is in tenths, matching the division by 10.0 below, so a disk whose query fails
            // reports 100.
            int rebuildPercent = 1000;

            diskName = "Disk" + nDiskNum;
            try
            {
                du.GetDiskVendorID(nControllerID, nDiskNum, ref vendor);
                du.GetDiskProductID(nControllerID, nDiskNum, ref product);
                du.GetDiskCapacity(nControllerID, nDiskNum, ref diskCapacity);
                du.GetDiskSectorSize(nControllerID, nDiskNum, ref diskSectorSize);
                du.GetDiskProductRev(nControllerID, nDiskNum, ref diskRev);
                du.GetDiskSerialNum(nControllerID, nDiskNum, ref serialNumber);
                du.GetDiskRebuildPercentage(nControllerID, nDiskNum, ref rebuildPercent);
            }
            catch
            {
                // Ignore exceptions
            }
            XmlNode newNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Disk", "x-schema:#Schema1");
            unboundNode.AppendChild(newNode);

            int diskState = 0;
            string state;
            try
            {
                du.GetDiskState(nControllerID, nDiskNum, ref diskState);
                switch (diskState)
                {
                    case 0:
                        state = "Online";
                        break;
                    case 1:
                        state = "Offline";
                        break;
                    case 2:
                        state = "Missing";
                        break;
                    case 3:
                        state = "Fault";
                        break;
                    case 4:
                        state = "Hotspare";
                        break;
                    case 5:
                        state = "Rebuilding";
                        break;
                    case 6:
                        state = "Initializing";
                        break;
                    default:
                        state = "Unknown";
                        break;
                }
            }
            catch
            {
                state = "Unknown";
            }
            CreateXMLAttribute("DiskState", state, newNode);
            CreateXMLAttribute("DiskName", diskName, newNode);
            CreateXMLAttribute("DiskVendor", vendor, newNode);
            CreateXMLAttribute("DiskProductID", product, newNode);
            CreateXMLAttribute("DiskFirmware", diskRev, newNode);
            CreateXMLAttribute("DiskCapacity", Convert.ToString(diskCapacity), newNode);
            CreateXMLAttribute("DiskSectorSize", Convert.ToString(diskSectorSize), newNode);
            // The vendor value is in tenths of a percent: 455 becomes "45.5" and the default 1000
            // becomes "100".
            CreateXMLAttribute("DiskRebuildPercentage", Convert.ToString(rebuildPercent / 10.0), newNode);
            CreateXMLAttribute("SerialNumber", serialNumber, newNode);
        }

        /// <summary>
        /// Same as the unbound variant, but for a disk inside a bound LUN. It adds a placeholder
        /// name for empty positions and shows disks as hot spares according to the LUN type.
        /// </summary>
        private void CreateSingleDiskXmlForLun(int nControllerID, 
                                               int nLunType,
                                               int nDiskNum, 
                                               XmlNode lunNode, 
                                               IDiskUtil du)
        {
            string diskName;
            // -1 and 0xffff (65535) both mark an empty position in the LUN and are named
            // "Missing". The vendor queries below are still made with that number.
            if ((nDiskNum == -1) || (nDiskNum == 0xffff))
            {
                diskName = "Missing";
            }
            else
            {
                diskName = "Disk" + nDiskNum;
            }

            // set defaults in case GetDiskXXX calls fail
            string vendor = "";
            string product = "";
            string diskRev = "";
            string serialNumber = "";
            int diskCapacity = 0;
            int diskSectorSize = 0;
            int rebuildPercent = 1000;

            try
            {
                du.GetDiskVendorID(nControllerID, nDiskNum, ref vendor);
                du.GetDiskProductID(nControllerID, nDiskNum, ref product);
                du.GetDiskCapacity(nControllerID, nDiskNum, ref diskCapacity);
                du.GetDiskSectorSize(nControllerID, nDiskNum, ref diskSectorSize);
                du.GetDiskProductRev(nControllerID, nDiskNum, ref diskRev);
                du.GetDiskSerialNum(nControllerID, nDiskNum, ref serialNumber);
                du.GetDiskRebuildPercentage(nControllerID, nDiskNum, ref rebuildPercent);
            }
            catch
            {
                // Ignore exceptions
            }

            XmlNode newNode = m_doc.CreateNode(XmlNodeType.Element, "ns:Disk", "x-schema:#Schema1");
            lunNode.AppendChild(newNode);

            // Starts at 9, which no case maps, so the hot-spare override below applies only when
            // GetDiskState actually returned 0.
            int diskState = 9;
            string state;
            try
            {
                du.GetDiskState(nControllerID, nDiskNum, ref diskState);
                switch (diskState)
                {
                    case 0:
                        state = "Online";
                        break;
                    case 1:
                        state = "Offline";
                        break;
                    case 2:
                        state = "Missing";
                        break;
                    case 3:
                        state = "Fault";
                        break;
                    case 4:
                        state = "Hotspare";
                        break;
                    case 5:
                        state = "Rebuilding";
                        break;
                    case 6:
                        state = "Initializing";
                        break;
                    default:
                        state = "Unknown";
                        break;
                }
            }
            catch
            {
                // Unlike the unbound variant, a failed state query shows the disk as Online here.
                state = "Online";
            }
            // In a LUN of type 1, a disk in state 0 is shown as Hotspare instead of Online.
            if (nLunType == 1 && diskState == 0)
            {
                state = "Hotspare";
            }
            
            CreateXMLAttribute("DiskState", state, newNode);
            CreateXMLAttribute("DiskName", diskName, newNode);
            CreateXMLAttribute("DiskVendor", vendor, newNode);
            CreateXMLAttribute("DiskProductID", product, newNode);
            CreateXMLAttribute("DiskFirmware", diskRev, newNode);
            CreateXMLAttribute("DiskCapacity", Convert.ToString(diskCapacity), newNode);
            CreateXMLAttribute("DiskSectorSize", Convert.ToString(diskSectorSize), newNode);
            CreateXMLAttribute("DiskRebuildPercentage", Convert.ToString(rebuildPercent / 10.0), newNode);
            CreateXMLAttribute("SerialNumber", serialNumber, newNode);
        }

        /// <summary>
        /// Attributes are created without a namespace, so they serialize unprefixed on the
        /// namespaced elements.
        /// </summary>
        private void CreateXMLAttribute(string name, string attrValue, XmlNode node)
        {
            XmlAttribute attr = m_doc.CreateAttribute(name);
            attr.Value = attrValue;
            node.Attributes.Append(attr);
        }

        /// <summary>
        /// Scans every slot and returns the first DiskUtil whose reported vendor name equals the
        /// argument exactly, using the ordinal, case-sensitive string ==. Null slots are skipped,
        /// and when nothing matches an ArgumentException is thrown.
        /// </summary>
        private IDiskUtil GetCurrentDU(string strVendorName)
        {
            for (int i = 0; i < Utils.MAX_NUMBER_VENDORS; i++)
            {
                IDiskUtil du = m_diskUtils[i];
                if (du != null)
                {
                    string szVendor = "";
                    du.getVendorName(ref szVendor);
                    if (strVendorName == szVendor)
                    {
                        return du;
                    }
                }
            }
            throw new ArgumentException("The vendor: " + strVendorName + " is not supported.");
        }

        /// <summary>
        /// Writes the whole shared document to the given path. XmlDocument.Save replaces any
        /// existing file there.
        /// </summary>
        private void PrintToFile(string file)
        {
            m_doc.Save(file);
        }

        /// <summary>
        /// For the five vendor names listed, a free slot is accepted only if it is in binding state
        /// 0 and its current disk list begins with the first requested disk. All other vendors
        /// accept every slot that reaches this check.
        /// </summary>
        private bool VendorStartBindChecking(string strVendorName, ILun lun, ArrayList disksList)
        {
            if (strVendorName == "K2-RC3" || strVendorName == "K2-RC2" ||
                strVendorName == "K2-RC5" || strVendorName == "K2-M100" || strVendorName == "K2-M110")
            {
                // Notes: K-RC3/ K-RC5/ K-RC2 has a bug.
                // If you select the disks with the same sequence as the lun with the bound status, and then you select
                // the extra disks to be added into, IntelliVendor.GetLunInfo(t.LunNum, out LunNumGot, out ConNumGot, out DiskNumsGot, out DiskIDsGot, out DiskSizesGot, bErr)
                // does not get the updated lun disk numbers, it gets the original lun disk numbers for Intellivendor.GetLunInfo() only.
                int lunNum = 0, cntNum = 0, disksCount = 0;
                object objDisks = null;
                lun.GetLunInfo(ref lunNum, ref cntNum, ref disksCount, ref objDisks);
                int[] lunDisks = (int[])objDisks;

                int iLunDisksCount = 0;
                lun.GetNumDrives(ref iLunDisksCount);
                // The disk array from GetLunInfo must have as many entries as GetNumDrives
                // reports; otherwise the bind is refused with an exception.
                if (lunDisks.Length != iLunDisksCount)
                {
                    throw new Exception("something wrong.");
                }

                int numberOfMatchedDisksInLun = 0;
                int i = 0;
                IEnumerator iter = disksList.GetEnumerator();
                // Counts how many requested disks match the LUN's disks position by position from
                // the start, stopping at the first difference. For a LUN holding [3,4,5], the
                // request [3,4,6] gives 2 and the request [5,3] gives 0.
                while (i < lunDisks.Length && iter.MoveNext())
                {
                    if (((int)iter.Current) != lunDisks[i])
                    {
                        break;
                    }
                    numberOfMatchedDisksInLun++;
                    i++;
                }

                int bindStatus = 0;
                lun.GetBindingState(ref bindStatus);
                // The count only has to be positive, so a single matching leading disk is enough
                // when GetBindingState reports 0.
                if (bindStatus == 0 && numberOfMatchedDisksInLun > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        #endregion // Private Functions

        // Leases for this MBR (MarshalByRefObject) class persist for ~5 minutes - we will disable it because
        // a user could exist with a progress bar for longer than that. This will block the remote object from
        // being garbage collected at the server.
        // Reference: http://msdn.microsoft.com/en-us/library/system.marshalbyrefobject.initializelifetimeservice.aspx
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime service never expires this object by
            // itself.
            return null;
        }

        public bool IsK2Central()
        {
            return Utils.IsK2Central();
        }

        public int K2CentralType()
        {
            // Returns whatever code Utils provides; no vendor object is used.
            return Utils.K2CentralType();
        }

        /// <summary>
        /// Returns false if the clear call throws. The vendor lookup and the name parse are outside
        /// the try, so they still throw.
        /// </summary>
        public bool ClearControllerConfiguration(string vendorName, string controllerName)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));

            try
            {
                du.ClearControllerConfig(nControllerNumber);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool StopConsistencyCheckIfDetected(string vendorName, string controllerName, out int count)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
            // count must be definitely assigned on the path that returns false, so it is set to 0
            // before the vendor call.
            count = 0;

            try
            {
                du.StopConsistencyCheckIfDetected(nControllerNumber, out count);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool GetControllerRaidTypes(string vendorName, string controllerName, out int raidTypes)
        {
            IDiskUtil du = GetCurrentDU(vendorName);
            int nControllerNumber = System.Convert.ToInt32(controllerName.TrimStart("Controller".ToCharArray()));
            // raidTypes is set to 0 first for the same reason, so the false path returns a defined
            // value. An unknown vendor or a malformed name still throws rather than returning
            // false.
            raidTypes = 0;

            try
            {
                du.GetControllerRaidTypes( nControllerNumber, out raidTypes );
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
