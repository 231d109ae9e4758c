/*
 * Provides, as a remoting object, the operations that set up and maintain the shared file system
 * on this machine. These include building config text from disk lists, writing the config,
 * fsmlist, nameserver and label files, labeling LUNs, and making, checking, remounting and
 * expanding the file system, plus formatting a disk as a Windows volume. Most work goes to helper
 * classes (ConfigFile, CvfsUtils, SnfsCommon, Utils) and to command-line tools whose text output
 * is parsed by searching for fixed markers. GetLogicalDisksInfo fills m_logicalDisksList, which
 * the parameterless CreateCvlabelsFile later reads, so disk discovery must come before label
 * creation. Expansion runs in stages: CreateNewLabelFile finds unlabeled LUNs, LabelDrivesFromFile
 * labels them, a CreateCnfgFileFor*Expansion method produces new config text, and ExpandFsEx
 * applies it group by group.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net;
using System.ServiceProcess;
using System.Security.Principal;

using Microsoft.Win32;

using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Utility.SnfsCommonUtil;

using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Summary description for FileSystemMgr.
    /// </summary>
    public class FileSystemMgr : MarshalByRefObject, IFileSystemMgr2, IFileSystemMgr
    {
        #region member vars
        /// <summary>
        /// Config model shared between calls. The constructor sets it from the current file system
        /// name, each CreateConfigFiles* call replaces it, and ExpandFsEx reloads it from new
        /// config text, so its contents reflect whichever of these ran last.
        /// </summary>
        private ConfigFile m_cnfgFile;
        /// <summary>
        /// Install root of the file system software. Every config, data and bin path in this class
        /// is built by appending a backslash-prefixed subpath to it.
        /// </summary>
        private string m_cvfsRoot = null;
        /// <summary>
        /// Disk rows shaped {label, PhysicalDriveN, sectors, sector size, serial}.
        /// GetLogicalDisksInfo fills it, or CreateConfigFilesEx clones it from the caller's list.
        /// The parameterless CreateCvlabelsFile and CheckDisksInfo read it. It is null until one of
        /// those fillers has run on this instance.
        /// </summary>
        private ArrayList m_logicalDisksList;
        /// <summary>
        /// Cached result of Utils.IsSummit(). It is passed to every ConfigFile constructed here,
        /// selects the real-time default in CreateConfigFilesEx2, and suppresses the media database
        /// reset after making a file system.
        /// </summary>
        private bool m_bIsSummit = false;
        #endregion

        #region Construction
        /// <summary>
        /// Construction
        /// </summary>
        public FileSystemMgr()
        {
            // Read before the ConfigFile is built because the ConfigFile constructor takes this
            // flag as an argument.
            m_bIsSummit = Utils.IsSummit();
            // Get the CVFS root dir
            m_cvfsRoot = CvfsUtils.GetSnfsInstallDir();
            // Built up front so m_cnfgFile is already set when ExpandFsEx calls SetConfigFile on
            // it, even if no CreateConfigFiles* call has run on this instance.
            m_cnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, SnfsCommon.GetFileSystemName());
        }
        #endregion

        /// <summary>
        /// Takes the file system offline, runs cvfsck on it, and brings it back, returning the
        /// checker's output. On a standalone system the local application services are stopped
        /// first. An error while stopping the file system is swallowed, so the check is still
        /// attempted. If cvfsck throws, the wrapped exception is raised before StartFileSystem, so
        /// the file system is not restarted on that path.
        /// </summary>
        public string CheckFileSystem()
        {
            if (IsStandalone())
            {
                StopStandaloneServices("localhost");
            }

            try // stop fsCVFS service
            {
                CvfsUtils.StopFileSystem(m_cvfsRoot);
                // A fixed 2.5-second pause after the stop request; no state is polled before
                // cvfsck runs.
                Thread.Sleep(2500);
            }
            catch
            {
            }

            // check fs
            string strRet;
            string strFs = SnfsCommon.GetFileSystemName();
            try
            {
                // cvfsck receives only the current file system name as its argument, and its
                // captured output becomes the return value.
                strRet = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvfsck", strFs);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("Failed to check the file system \"" + strFs + "\". " + e.Message);
            }

            try
            {
                // Reached only after cvfsck returned. A start failure is reported with the file
                // system name and the original message appended.
                CvfsUtils.StartFileSystem(m_cvfsRoot);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("Failed to start the file system \"" + strFs + "\" after checking. " + e.Message);
            }

            return strRet;
        }

        /// <summary>
        /// Create config files, include dassy, rt, fsnameservers and fsmlist files.
        /// </summary>
        /// <param name="quotaEnable"></param>
        /// <param name="windowSecurity"></param>
        /// <param name="rtios"></param>
        /// <param name="disksInfoList"></param>
        /// <param name="redundant"></param>
        /// <param name="metaDisk"></param>
        /// <param name="journalDisk"></param>
        /// <param name="customLevel"></param>
        /// <returns></returns>
        public string CreateConfigFiles(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel)
        {
            // Delegates with one media stripe group and one rank, so callers of this entry point
            // get the single-group, single-rank layout.
            return this.CreateConfigFilesEx2(quotaEnable, windowSecurity, rtios, disksInfoList, redundant, metaDisk, journalDisk, customLevel, 1, 1);
        }//End of CreateConfigFiles

        /// <summary>
        /// Create config files, include dassy, rt, fsnameservers and fsmlist files.
        /// Called by StorageUtility, version two
        /// Added for Two sets of parameters Stripe Groups ans Ranks for M-Series
        /// </summary>
        public string CreateConfigFilesEx2(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk, int customLevel, int numOfMediaStripes, int numOfRanks)
        {
            // Redundant layouts name separate metadata and journal disks, so both names must be
            // non-empty before any config is built; an empty name throws ArgumentException.
            if (redundant == true)
            {
                if (metaDisk.Length <= 0 || journalDisk.Length <= 0)
                {
                    throw new System.ArgumentException("The disk for metadata stripe or journal stripe is not specified.");
                }
            }
            
            // Restrictions for an SNFS 6 install. K2Central is refused outright. Otherwise a plain
            // non-redundant layout (customLevel 0) is refused unless the system is Summit. For
            // example, redundant false with customLevel 1 passes, while redundant false with
            // customLevel 0 on a non-Summit system throws.
            if (CvfsUtils.IsSNFSver6())
            {
                if (Utils.IsK2Central()) { throw new System.ArgumentException("SNFS 6.x not supported for K2 Central at this time!");}
               
                // Non-Redundant or Non-standard custom SNFS systems not supported for SNFS 6.x
                if (!redundant && customLevel == 0 && !this.m_bIsSummit) 
                {
                    throw new System.ArgumentException("SNFS 6.x not supported for Non-redundant SANs at this time!");
                }
            }
            try
            {
                // A new name is generated (argument false), and a new ConfigFile replaces
                // m_cnfgFile, so the builder calls below start from a fresh model rather than from
                // an earlier call's state.
                string strFileSystemName = SnfsCommon.GenerateFileSystemName(false);
                m_cnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, strFileSystemName);

                // Default passed as SetRtios' third argument. Summit keeps 128, K2Central gets
                // 256, an SNFS 4.7 install gets 16, and every other system keeps 128. The tests
                // run in this order, so a Summit system never reaches the K2Central or version
                // tests.
                int iMaxRtAwaitingDefault = 128;

                if (m_bIsSummit)
                {
                    iMaxRtAwaitingDefault = 128;
                }
                else if (Utils.IsK2Central())
                {
                    iMaxRtAwaitingDefault = 256;
                }
                else if (CvfsUtils.IsSNFSver47())
                {
                    iMaxRtAwaitingDefault = 16;
                }

                m_cnfgFile.SetRedundant(redundant);
                m_cnfgFile.SetRtios(rtios, customLevel, iMaxRtAwaitingDefault);

                // K2HD specific attrib changes for global section
                if (Utils.IsK2Central())
                {
                    // K2Central adjusts global attributes after SetRtios, so any attribute both
                    // calls touch ends with the K2Central value.
                    m_cnfgFile.SetGlobalAttributesForK2Central();
                }
  
                ArrayList mediaDiskList = new ArrayList();
                // Two passes equalize media disk sizes. The first pass finds the smallest sector
                // count among rows that are neither the metadata nor the journal disk. The second
                // pass overwrites each such row's count with it. For example, media disks of 1000,
                // 800 and 900 sectors all become 800, while the metadata and journal rows keep
                // their own sizes. If every row is the metadata or journal disk, minDiskSpace
                // stays Int64.MaxValue and is never written.
                long minDiskSpace = Int64.MaxValue;
                foreach (string[] diskInfo in disksInfoList)
                {
                    // diskInfo[0] is the label. Element 2 holds the sector count as a string; if
                    // it does not parse as Int64, the whole call fails with the wrapped message
                    // below.
                    if (!diskInfo[0].Equals(metaDisk) && !diskInfo[0].Equals(journalDisk))
                    {
                        long diskSpace = System.Convert.ToInt64(diskInfo[2]);
                        if (diskSpace < minDiskSpace)
                            minDiskSpace = diskSpace;
                    }
                }
                foreach (string[] diskInfo in disksInfoList)
                {
                    if (!diskInfo[0].Equals(metaDisk) && !diskInfo[0].Equals(journalDisk))
                    {
                        // This writes into the caller's own string arrays, so the reduced sizes
                        // are visible in disksInfoList after the call returns.
                        diskInfo[2] = minDiskSpace.ToString();
                    }
                    // Every row, including the metadata and journal rows, is added here so that
                    // the disk and disk type sections describe all disks. The stripe-specific
                    // removal happens later.
                    mediaDiskList.Add(diskInfo);
                }

                // Disk and type sections are built from the full list before the metadata and
                // journal rows are pruned from mediaDiskList below.
                m_cnfgFile.CreateDiskAndTypeSections(mediaDiskList);

                /*
                   K2HD UAV :
                *  Metadata and Journal Disks are the same but
                *       Both Metadata and Journal Disks need to be in the Media Disks list 
                */
                if (Utils.IsK2Central())
                {
                    // On K2Central, both the metadata and journal stripes use the fixed disk name
                    // localmetadata, overriding what the caller passed. The media list is not
                    // pruned, and the Fill strategy switch below is not applied.
                    metaDisk = journalDisk = "localmetadata";
                    m_cnfgFile.SetMetaStripeDisk(metaDisk);
                    m_cnfgFile.SetJournalStripeDisk(journalDisk);
                }
                else
                {
                    // Only the standard redundant layout (customLevel 0) removes the metadata and
                    // journal disks from the media list and assigns them their own stripes. Custom
                    // levels leave those disks in the media list and set no separate stripes here.
                    if (redundant == true && (customLevel == 0))
                    {
                        //Remove Metadata and Journal Stripe Disks from Media Disk List
                        System.Collections.IEnumerator enumerator = mediaDiskList.GetEnumerator();
                        // Removing from an ArrayList invalidates its enumerator. After each
                        // removal a new enumerator is taken and the scan restarts from the first
                        // row, so every row equal to either name is removed before the loop ends.
                        while (enumerator.MoveNext())
                        {
                            string[] mediaDisk = (string[])enumerator.Current;
                            if ((mediaDisk[0] == metaDisk) || (mediaDisk[0] == journalDisk))
                            {
                                mediaDiskList.Remove(mediaDisk);
                                enumerator = mediaDiskList.GetEnumerator();
                            }
                        }

                        m_cnfgFile.SetMetaStripeDisk(metaDisk);
                        m_cnfgFile.SetJournalStripeDisk(journalDisk);
                    }

                    // With more than one media stripe group, the global AllocationStrategy becomes
                    // Fill. With one group, the attribute is left as the builder set it.
                    // CreateCnfgFileForBWExpansionEx later checks for this Fill value.
                    if (numOfMediaStripes > 1)
                    {
                        // For more than one stripe group, switch autostripe method for fill behaviour
                        m_cnfgFile.GetGlobalSection().SetAttribute("AllocationStrategy", "Fill");
                    }
                }

                m_cnfgFile.SetWinSecurity(windowSecurity);
                m_cnfgFile.SetQuotaEnable(quotaEnable);
                // Media stripes are laid out last, from the pruned list, divided according to the
                // requested stripe group and rank counts.
                m_cnfgFile.SetMediaStripeDisks(mediaDiskList, numOfMediaStripes, numOfRanks);

                // On a standalone system the string value TargetType is written as 2 under a key
                // in HKLM\Software. CreateSubKey opens the key if it already exists and creates it
                // otherwise.
                if (IsStandalone())
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\K2Personality"))
                    {
                        if (key != null)
                        {
                            key.SetValue("TargetType", "2");
                        }
                    }
                }
           }
            catch (System.Exception exc)
            {
                // Every failure in the build, including an unparsable sector count or a registry
                // error, is rethrown as a plain Exception. The original message is appended and
                // there is no inner exception.
                throw new System.Exception("Failed to create the configuration files. " + exc.Message);
            }

            // The built config is returned as text. CreateFileSystem is the method that later
            // writes such text to the .cfg file.
            return m_cnfgFile.ToString();
        }//End of CreateConfigFiles


        /// <summary>
        /// Builds a new file system from config text. It restarts the server and stops the file
        /// system, rewrites client registry settings, and deletes the old local metadata file. On
        /// K2Central or classic two-tier layouts it preallocates a new 36 GiB local metadata file.
        /// It then writes the fsmlist, nameserver and cvlabels files, labels the drives, writes the
        /// .cfg, and makes the file system. Each step wraps its failure with a message naming the
        /// step, and later steps do not run.
        /// </summary>
        public void CreateFileSystem(string configFile, string priFsm, int priority)
        {
            //start fs service
            CvfsUtils.StartFsServer(m_cvfsRoot);
            // Fixed pauses follow each service action. Nothing here confirms the server actually
            // reached the requested state.
            Thread.Sleep(500);

            //stop fs service
            CvfsUtils.StopFileSystem(m_cvfsRoot);
            System.Threading.Thread.Sleep(2500);

            //get the old file system name
            string oldFileSystemName = SnfsCommon.GenerateFileSystemName(true);

            //change Registry  
            try
            {
                // Client registry parameters are written before any file work, using the newly
                // generated file system name and the drive letter, with V as the fallback.
                SetRegistrySettings();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to set the registry settings. " + exc.Message);
            }

            //delete local metadata file
            string strFileSystemName = SnfsCommon.GenerateFileSystemName(false);
            // Local metadata path: <root>\data, then a subfolder named after the new file system,
            // then localmetafile inside that subfolder.
            string dir = m_cvfsRoot + "\\data";
            string fs_subdir = dir + "\\" + strFileSystemName;
            string lmd = fs_subdir + "\\localmetafile";
            string oldLmf = lmd;
            // When the previously configured name (GenerateFileSystemName(true)) differs from the
            // new one, the file to delete lives under the old name's folder. Otherwise the old and
            // new paths are the same file.
            if (!strFileSystemName.Equals(oldFileSystemName))
            {
                oldLmf = m_cvfsRoot + "\\data" + "\\" + oldFileSystemName + "\\localmetafile";
            }


            try
            {
                // Up to three delete attempts, 2.5 seconds apart. Trace: the loop test changes
                // tries from 3 to 2 to 1 to 0 before each attempt. The third failure therefore
                // sees 0 and rethrows. A missing file counts as success.
                int tries = 3;
                while (tries-- > 0) // Retry a couple times to accommodate possible disk not yet ready
                {
                    try
                    {
                        if (File.Exists(oldLmf))
                            File.Delete(oldLmf);
                        // Forces the next loop test to see 0 and exit after a successful delete.
                        tries = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (tries == 0) throw e;
                        Thread.Sleep(2500);
                    }
                }
            }
            catch (System.Exception exc)
            {
                // The inner message is appended directly after the path with no separator, so the
                // two run together in the text.
                throw new System.Exception("Failed to delete the old local metadata file: " + oldLmf + exc.Message);
            }

            #region K2CENTRAL only
            // K2CENTRAL : create sub dir for the lmd file and create the File
            if (Utils.IsK2Central())
            {
                //create local metadata sub directory
                try
                {
                    // Creates <root>\data and then the per-file-system subfolder as two separately
                    // reported steps. A folder that already exists is left unchanged.
                    DirectoryInfo lmd_dir = new DirectoryInfo(dir);
                    if (!lmd_dir.Exists)
                        lmd_dir.Create();
                        
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata directory: " + dir + exc.Message);
                }

                try
                {

                    DirectoryInfo lmd_sv_dir = new DirectoryInfo(fs_subdir);
                    if (!lmd_sv_dir.Exists)
                        lmd_sv_dir.Create();                       

                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata filesystem directory: " + fs_subdir + exc.Message);
                }

                //create local metadata file
                try
                {
                    int exitCode;
                    // 1024 * 1024 * 1024 is computed as an int (1073741824, within range) and then
                    // stored as a long. Multiplying by 36 gives 38654705664 bytes, and that
                    // decimal string is passed to fsutil.
                    long one_gig_bytes = 1024 * 1024 * 1024;
                    long lmdSizeBytes = 36 * one_gig_bytes; // 36 gigs
                    string strLmdSize = lmdSizeBytes.ToString();

                    // fsutil file createnew allocates a file of the given length at the quoted
                    // path. Success is judged only by the exit code, not by the output text.
                    string streamResult = Utils.ExecuteProc("fsutil", " file createnew \"" + lmd + "\" " + strLmdSize, out exitCode);
                    if (exitCode != 0)
                    {

                        try
                        {
                            // On failure, the tool output followed by the target path is written
                            // to a fixed log file, replacing earlier contents. Any error while
                            // writing that log is ignored, so the fsutil failure is still what
                            // gets thrown.
                            using (System.IO.StreamWriter errfile = new System.IO.StreamWriter("C:\\logs\\fsutil_result.log", false))
                            {
                                errfile.Write(streamResult);
                                errfile.Write(lmd);
                                errfile.Close();
                            }
                        }
                        catch
                        {
                        }
                        throw new System.Exception(" fsutil failed with exit code " + exitCode + ". " + streamResult);
                    }
                    else
                    {
                        // fsutil file setvaliddata then marks the full length as valid data. Both
                        // calls must exit with 0 for the branch to succeed.
                        streamResult = Utils.ExecuteProc("fsutil", " file setvaliddata \"" + lmd + "\" " + strLmdSize, out exitCode);
                        if (exitCode != 0)
                        {
                            try
                            {
                                using (System.IO.StreamWriter errfile = new System.IO.StreamWriter("C:\\logs\\fsutil_result.log", false))
                                {
                                    errfile.Write(streamResult);
                                    errfile.Write(lmd);
                                    errfile.Close();
                                }
                            }
                            catch
                            {
                            }
                            throw new System.Exception(" fsutil failed with exit code " + exitCode + ". " + streamResult);
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata file: " + lmd + exc.Message);
                }
            }
            #endregion

            #region Classic Two-Tier only
            else if (configFile.IndexOf("[DiskType localtype]") > 0)
            {
                //create local metadata directory
                try
                {
                    // Classic two-tier branch. It runs on a non-K2Central system when IndexOf
                    // finds the [DiskType localtype] header past position 0 in the config text. It
                    // repeats the K2Central steps: the data folder, the per-name subfolder, and
                    // the 36 GiB file.
                    DirectoryInfo di = new DirectoryInfo(dir);
                    if (!di.Exists)
                        di.Create();
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata directory: " + dir + exc.Message);
                }

                try
                {

                    DirectoryInfo lmd_sv_dir = new DirectoryInfo(fs_subdir);
                    if (!lmd_sv_dir.Exists)
                        lmd_sv_dir.Create();

                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata filesystem directory: " + fs_subdir + exc.Message);
                }

                //create local metadata file
                try
                {
                    int exitCode;
                    long one_gig_bytes = 1024 * 1024 * 1024;                    
                    long lmdSizeBytes = 36 * one_gig_bytes; // 36 gigs
                    string strLmdSize = lmdSizeBytes.ToString();
                    // Same createnew-then-setvaliddata pair as the K2Central branch, with the same
                    // exit-code checks, log file and error wording.
                    string streamResult = Utils.ExecuteProc("fsutil", " file createnew \"" + lmd + "\" " + strLmdSize, out exitCode);
                    if (exitCode != 0)
                    {

                        try
                        {
                            using (System.IO.StreamWriter errfile = new System.IO.StreamWriter("C:\\logs\\fsutil_result.log", false))
                            {
                                errfile.Write(streamResult);
                                errfile.Write(lmd);
                                errfile.Close();
                            }
                        }
                        catch
                        {
                        }
                        throw new System.Exception(" fsutil failed with exit code " + exitCode + ". " + streamResult);
                    }
                    else
                    {
                        streamResult = Utils.ExecuteProc("fsutil", " file setvaliddata \"" + lmd + "\" " + strLmdSize, out exitCode);
                        if (exitCode != 0)
                        {
                            try
                            {
                                using (System.IO.StreamWriter errfile = new System.IO.StreamWriter("C:\\logs\\fsutil_result.log", false))
                                {
                                    errfile.Write(streamResult);
                                    errfile.Write(lmd);
                                    errfile.Close();
                                }
                            }
                            catch
                            {
                            }
                            throw new System.Exception(" fsutil failed with exit code " + exitCode + ". " + streamResult);
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to create the new local metadata file: " + lmd + exc.Message);
                }
            }//if
            #endregion


            //Create fsmlist file
            try
            {
                // fsmlist and nameserver files are written before labeling, from the primary FSM
                // name and the priority the caller passed.
                CreateFsmlistFile(priFsm, priority);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create the \"fsmlist\" file. " + exc.Message);
            }

            //Create the cvlabels file
            try
            {
                // m_logicalDisksList must have been filled earlier on this instance, by
                // GetLogicalDisksInfo or CreateConfigFilesEx. Otherwise this step fails and is
                // reported as a cvlabels error.
                CreateCvlabelsFile();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create the \"cvlabels\" file. " + exc.Message);
            }

            //Label all the disks
            try
            {
                // Applies the label file to the disks. A half-second pause follows before the .cfg
                // is written.
                CvfsUtils.LabelAllDrives(m_cvfsRoot);
                Thread.Sleep(500);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to label the drives. " + exc.Message);
            }

            //create the configfile
            try
            {
                // The .cfg is named after the new file system and overwrites any existing file of
                // that name, because the append flag is false.
                StreamWriter cfgFile = new StreamWriter(m_cvfsRoot + "\\config\\" + strFileSystemName + ".cfg", false);
                cfgFile.Write(configFile);
                cfgFile.Close();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create " + strFileSystemName + ".cfg file. " + exc.Message);
            }

            // Non-standalone systems need a longer wait before making the file system.
            if (!Utils.IsStandalone())
            {
                // Standalone systems skip this ten-second pause and go straight to MakeFileSystem.
                System.Threading.Thread.Sleep(10000);
            }

#region Start File System
            // Start the file system.
            CvfsUtils.MakeFileSystem(m_cvfsRoot, strFileSystemName);

            // MakeFileSystem failures are not wrapped and reach the caller as thrown. The media
            // database is reset only after MakeFileSystem returns, and only on standalone
            // non-Summit systems.
            if (Utils.IsStandalone() && !m_bIsSummit)
            {
                //re Initialize media database only for Classic,  nothing to do for Summit for now
                MediaDBUtils.ReInitializeDB();
            }

#endregion Start File System
        }//End of CreateFileSystem




        /// <summary>
        /// Delete all unreferenced files. If this functiuon failed, the file system must be rebooted. 
        /// </summary>
        /// <returns></returns>
        public string DeleteUnreferencedFiles()
        {
            // Works on the fixed directory returned by GetMxDir; the result text comes straight
            // from CvfsUtils.
            return CvfsUtils.DeleteUnreferencedFiles(GetMxDir());
        }//End of DeleteUnreferencedFiles


        /// <summary>
        ///Perform a Consistency Check on MediaFrame.
        ///</summary>
        public string  DeleteUnreferencedMovies()
        {          
            // Uses the same fixed directory as the file search, but through MediaDBUtils instead
            // of CvfsUtils.
            return MediaDBUtils.DeleteUnreferencedMovies(GetMxDir());
        }

        /// <summary>
        /// Replaced by ExpandFSEx.
        /// </summary>
        public void ExpandFileSystemBandwidth()
        {
            // Always throws. The message points the caller at a build mismatch between the two
            // machines.
            throw new System.Exception("Obsolete funcion is call. Please check the software version of the FSM and Control Point PC, and make sure they have the same build.");
        }//End of ExpandFileSystemBw


        /// <summary>
        /// Replaced by ExpandFSEx.
        /// </summary>
        public void ExpandFileSystemCapacity()
        {
            // Always throws, with the same build-mismatch message as ExpandFileSystemBandwidth.
            throw new System.Exception("Obsolete funcion is call. Please check the software version of the FSM and Control Point PC, and make sure they have the same build.");
        }//End of ExpandFileSystemCap


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetCnfgFile()
        {
            // Returns the .cfg of the currently configured file system as one string, exactly as
            // stored on disk.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            StreamReader reader = new StreamReader(m_cvfsRoot + "\\config\\" + fileSystemName + ".cfg");
            string strRet = reader.ReadToEnd();
            reader.Close();
            return strRet;
        }//End of GetCnfgFile

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public bool GetFileSystemParameter(string strKey, out string strValue)
        {
            // Loads the current .cfg (second argument true) and looks the key up in its global
            // section only. The return value and strValue are whatever GetAttribute produces.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile cfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);
            return cfgFile.GetGlobalSection().GetAttribute(strKey, out strValue);
        }

        /// <summary>
        /// Runs cvlabel -L -G and turns each non-system disk with a nonzero sector count into a
        /// row: {label prefix + running index, PhysicalDriveN, sectors, sector size, serial}. The
        /// rows are stored in m_logicalDisksList, and that same list is returned. On a K2CentralHD
        /// system the lowest-numbered non-system drive is treated as local and left out. Parsing
        /// depends on fixed markers in the cvlabel text.
        /// </summary>
        public ArrayList GetLogicalDisksInfo()
        {
            string strDisklabelPrefix = SnfsCommon.GenerateDiskLabelPrefix(false);
            // A new list replaces the old one on each call, so rows from an earlier scan are
            // discarded and label numbering restarts at 0.
            m_logicalDisksList = new ArrayList();
            try
            {
                string strOutput = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-L -G");
                Thread.Sleep(10);
                int i = 0;
                // Splitting on \r and \n separately yields an empty string between the two
                // characters of each CRLF. The null and length checks below skip those.
                String[] chunks = strOutput.Split(("\r\n").ToCharArray());

                //if k2 central type is not local metadata card && OS is not Windows Storage Server
                //lower pysical drive must be local so should not label.
                String strLocalPhysicalDrive = String.Empty;
                // Only on K2Central with the K2CentralHD card type does this first pass run. It
                // picks the smallest non-system drive number, and that drive is then excluded from
                // the rows by name.
                if (Utils.IsK2Central() && Utils.K2CentralType() == (int)K2CentralCardType.K2CentralHD) 
                {
                    int iMinLocalPhysicalDrive = int.MaxValue;
                    foreach (string chunk in chunks)                                 
                    {
                        if ((chunk != null) && (chunk.Length > 0))
                        {
                            string entry = chunk;
                            // Lines where Windows is absent (IndexOf -1) or starts the line
                            // (IndexOf 0) are treated as candidate disks. Lines with Windows later
                            // in the text are skipped.
                            if (entry.IndexOf("Windows") <= 0 )
                            {
                                // The first token, up to the first space, is the PhysicalDriveN
                                // name.
                                int pos = entry.IndexOf(" "); // Make column number consistant on 7.0 and earlier versions of cvlabel

                                // TrimStart with the letters of PhysicalDrive strips the prefix
                                // character by character and leaves the digits; for example
                                // PhysicalDrive12 gives 12. A token with nothing left after
                                // stripping makes ToInt32 throw FormatException.
                                int iEntryVal = System.Convert.ToInt32(entry.Substring(0, pos).TrimStart("PhysicalDrive".ToCharArray()));
                                if (!CvfsUtils.IsSystemDrive(iEntryVal) && iEntryVal < iMinLocalPhysicalDrive)
                                {
                                    iMinLocalPhysicalDrive = iEntryVal;
                                }
                            }
                            
                        }
                    }

                    // When no candidate was found, strLocalPhysicalDrive stays empty and the
                    // second pass excludes no drive by name.
                    if (iMinLocalPhysicalDrive != int.MaxValue)
                    {
                        strLocalPhysicalDrive = "PhysicalDrive" + iMinLocalPhysicalDrive.ToString();
                    }
                }



                foreach (string chunk in chunks)
                {
                    if ((chunk != null) && (chunk.Length > 0))
                    {
                        string entry = chunk;
                        if (entry.IndexOf("Windows") <= 0)
                        {

                            int pos = entry.IndexOf(" "); // Make column number consistant on 7.0 and earlier versions of cvlabel

                            string physicalDrive = entry.Substring(0, pos);

                            // A drive is kept only if it is not a system drive and is not the
                            // local drive chosen in the first pass.
                            if (!CvfsUtils.IsSystemDrive(System.Convert.ToInt32(physicalDrive.TrimStart("PhysicalDrive".ToCharArray())))
                                    && (!physicalDrive.Equals(strLocalPhysicalDrive)))
                            {
                                // Newer cvlabel output writes Sectors Max N, and older output
                                // writes Sectors N. The shorter pattern is tried only when the
                                // longer one is absent.
                                string sectorMaxSearchPattern = "Sectors Max ";

                                int index = chunk.IndexOf(sectorMaxSearchPattern);

                                //On early 7.0 and 6.x versions of cvlabel, no 'Max' string is present
                                if (index < 0)
                                {
                                    sectorMaxSearchPattern = "Sectors "; // Drop the Max text
                                    index = chunk.IndexOf(sectorMaxSearchPattern);
                                }

                                if (index >= 0)
                                {
                                    // Removing everything through the pattern leaves the count at
                                    // the start of the text, ending at the next space. For
                                    // example, a remainder of 2048000 followed by a space yields
                                    // 2048000, which is then trimmed.
                                    entry = chunk.Remove(0, index + sectorMaxSearchPattern.Length);
                                    index = entry.IndexOf(" ");
                                    string strSectors = entry.Substring(0, index);
                                    strSectors = strSectors.Trim();
           
                                    const string cPartDescSerial = "Serial '";
                                    index = chunk.IndexOf(cPartDescSerial);
                                    // The serial is the text between Serial ' and the next single
                                    // quote, trimmed.
                                    string strSerial = chunk.Remove(0, index + cPartDescSerial.Length);
                                    index = strSerial.IndexOf("'");
                                    strSerial = strSerial.Substring(0, index);
                                    strSerial = strSerial.Trim();
                                    
                                    //The (Dirty) Half Baked Solution to Identify an iStorage Device
                                    if (chunk.IndexOf("iStorage 1000") < 0)
                                    {
                                        // Any line that does not contain the device model string
                                        // tested above has its serial replaced by this fixed
                                        // literal. Only that one model keeps its reported serial
                                        // in the row.
                                        strSerial = "MegaRAID";
                                    }


                                    // Disks reporting zero sectors are skipped and do not use up a
                                    // label index. Kept disks therefore get prefix0, prefix1, and
                                    // so on with no gaps.
                                    if (System.Convert.ToInt64(strSectors) > 0)
                                    {
                                        const string strSectorSizePattern = "Sector Size ";
                                        index = chunk.IndexOf(strSectorSizePattern);
                                        // Sector size is the text after Sector Size up to the next
                                        // comma, trimmed.
                                        string strSectorSize = chunk.Remove(0, index + strSectorSizePattern.Length);
                                        index = strSectorSize.IndexOf(",");
                                        strSectorSize = strSectorSize.Substring(0, index);
                                        strSectorSize = strSectorSize.Trim();
                                        string[] diskInfo = { strDisklabelPrefix + i, physicalDrive, strSectors, strSectorSize, strSerial };
                                        m_logicalDisksList.Add(diskInfo);
                                        i++;
                                    }
                                }	  
                            }	
                        }
                    }//if
                }
            }
            catch (System.Exception exc)
            {
                throw exc;
            }
            return m_logicalDisksList;
        }//End of GetLogicalDisksInfo

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int GetSystemType()
        {
            // Only the cached Summit flag is consulted; every other system reports SYS_TYPE_OTHER.
            if (m_bIsSummit)
            {
                return Utils.SYS_TYPE_SUMMIT;
            }
            else
            {
                return Utils.SYS_TYPE_OTHER;
            }
        }//End of GetSystemType


        /// <summary>
        /// To check whether or not the file write filter is enabled in runtime.
        /// </summary>
        /// <returns></returns>
        public bool IsWriteFilterEnabled()
        {
            // With no FBWFMGR.exe in the system directory, the filter is reported as disabled
            // rather than raising an error.
            if (!File.Exists(Environment.SystemDirectory + "\\FBWFMGR.exe"))
            {
                return false;
            }

            string strResult = Utils.ExecuteProc(Environment.SystemDirectory + "\\FBWFMGR.exe", "/displayConfig");
            string[] lines = strResult.Split('\n');

            // Scans the /displayConfig report. Once a line containing current session is seen, the
            // very next line decides the result. It is true only if that line contains both filter
            // state and enabled. If the marker is never found, or is on the last line, the result
            // is false.
            int nStartPos = 0;
            foreach (string line in lines)
            {// NOTE: code depends on exact text of FBWF report.
                if (nStartPos == 1)
                {
                    if (line.IndexOf("filter state") != -1 && line.IndexOf("enabled") != -1)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }


                if (line.IndexOf("current session") != -1)
                {
                    nStartPos = 1;
                }
            }

            return false;
        }


        /// <summary>
        /// Set write filter before or after updating a snfs. 
        /// This will take effect only at the next reboot.
        /// </summary>
        /// <param name="bEnable"></param>
        /// <returns></returns>
        public void SetWriteFilter(bool bEnable)
        {
            // Unlike IsWriteFilterEnabled, a missing FBWFMGR.exe is an error here.
            if (!File.Exists(Environment.SystemDirectory + "\\FBWFMGR.exe"))
            {
                throw new System.Exception("FBWFMgr doesn't exist.");
            }

            string strFilterArg = "";
            string strMessage = "";
            // Each switch has an expected confirmation sentence. Success is judged only by whether
            // the tool output starts with that sentence, so any other wording is treated as
            // failure and returned in the exception text.
            if (bEnable)
            {
                strFilterArg = "/enable";
                strMessage = "File-based write filter will be enabled on the next reboot";
            }
            else
            {
                strFilterArg = "/disable";
                strMessage = "File-based write filter will be disabled on the next reboot";
            }

            string strResult = Utils.ExecuteProc(Environment.SystemDirectory + "\\FBWFMGR.exe", strFilterArg);

            if (!strResult.StartsWith(strMessage))
            {
                throw new System.Exception("The command failed with message: " + strResult);
            }   
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool IsStandalone()
        {
            return Utils.IsStandalone();
        }//End of IsStandalone

        /// <summary>
        /// 
        /// </summary>
        public void StopFileSystem()
        {
            // Stops the file system without the settle pause that other callers in this class add.
            CvfsUtils.StopFileSystem(m_cvfsRoot);

        }//End of StopFileSystem

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public int RemountVolume()
        {
            // Restarts the file system, restarts CvfsPM, then waits for a client and a working
            // volume. CvfsPM gets up to 15000 ms to stop, polled every 500 ms (30 polls). Then up
            // to 40000 ms for an attached client, polled every 2000 ms (20 polls). Then up to
            // three 10-second waits, each followed by a write/read test. The result is
            // CV_MOUNT_FAIL if no client attaches, CV_MOUNT_SUCCESS on the first passing test, and
            // CV_MOUNT_INACTIVE otherwise.
            int nIntr = 500; //wp357 : change the waiting time for each check from 10 seconds to 0.5 second
            int nLoopMaxTime = 15000; //wp357 : change the waiting time for each check from 20 seconds to 15 seconds
            int nIntr2 = 2000;
            int nLoopMaxTime2 = 40000;

            // An initial two-second pause comes before the stop.
            System.Threading.Thread.Sleep(2000);
            try
            {
                CvfsUtils.StopFileSystem(m_cvfsRoot);
                CvfsUtils.StartFileSystem(m_cvfsRoot);
              
                //After the file system is up, activate file system                
                CvfsUtils.ActivateFileSystem(m_cvfsRoot);
            }
            catch (System.Exception exc)
            {
                // The original exception is kept as the inner exception here. Most wrappers in
                // this class append only its message instead.
                throw new System.Exception("Failed to stop and start file system.", exc);
            }


            //start stop and start CvfsPM process to ensure cvfs connects to both VLANs.
            int nTimerCount;
            try
            {
                // The local CvfsPM service is stopped only if it reports Running. Its status is
                // then refreshed and polled until it reports Stopped.
                ServiceController sc = new ServiceController("CvfsPM");
                if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    sc.Stop();
                }
                sc.Refresh();

      
                nTimerCount = 0;
                while ((nTimerCount < nLoopMaxTime)
                   && !sc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    Thread.Sleep(nIntr);
                    sc.Refresh();
                    nTimerCount += nIntr;
                }

                // Reaching the limit means Stopped was never seen. This throws before sc.Start,
                // and the catch below wraps it.
                if (nTimerCount >= nLoopMaxTime)
                {
                    throw new Exception(String.Format("Service \"CvfsPM\" on {0} failed to stop in a timely manner.", Environment.MachineName));
                }
                // Four seconds pass between the confirmed stop and Start. The start itself is not
                // waited on here.
                Thread.Sleep(4000);

                sc.Start();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to stop and start file system services.", exc);
            }


           
            System.Threading.Thread.Sleep(nIntr2);

            // Loop for up to 40 seconds waiting for valid connection

            nTimerCount = 0;
            // The loop breaks as soon as GetNumAttachedClients is positive. If it runs out,
            // nTimerCount has reached exactly 40000 (20 steps of 2000), and the check below
            // reports failure.
            while ((nTimerCount < nLoopMaxTime2))
            {
                if (CvfsUtils.GetNumAttachedClients(m_cvfsRoot) > 0)
                {
                    break;
                }
                Thread.Sleep(nIntr2);
                nTimerCount += nIntr2;
            }

            if (nTimerCount >= nLoopMaxTime2)
            {
                return (int)CvMountStatus.CV_MOUNT_FAIL;
            }
            
            // Loop the call to IsFileSystemWorking up to 30 seconds (wait 10 seconds before each iteration)
            int count = 3;
            // count-- > 0 runs the body three times (with count at 3, 2, 1). Each pass sleeps
            // nIntr2*5 = 10000 ms before testing the volume.
            while (count-- > 0)
            {
                Thread.Sleep(nIntr2*5);
                if (IsFileSystemWorking())
                {
                    return (int)CvMountStatus.CV_MOUNT_SUCCESS;
                }
            }
            
            return (int)CvMountStatus.CV_MOUNT_INACTIVE;
        }//End of RemountVolume

        /// <summary>
        /// Writes a 524288-byte (0x80000) file of repeated 0..255 byte ramps to the root of the
        /// file system's drive. It reads the file back, compares every byte with its offset mod
        /// 256, and deletes it. Any exception, for example when the drive is not mounted, returns
        /// false. The file name includes DateTime.Now.Ticks, so successive calls use different
        /// names.
        /// </summary>
        private bool IsFileSystemWorking()
        {
            bool bValid = true;
            string drive = SnfsCommon.GetDriveLetter();
            // An empty drive letter falls back to V, the same default SetRegistrySettings uses.
            if (drive == String.Empty)
            {
                drive = "V";
            }

            // mod is 256, so data holds the bytes 0 through 255, and the expected value at offset
            // i is i % 256.
            int mod = System.Convert.ToInt32(Byte.MaxValue) + 1;
            Byte[] data = new Byte[256];
            for (int i = 0; i < 256; i++)
            {
                data[i] = System.Convert.ToByte(i % mod);
            }

            string path = drive[0].ToString() + ":\\testFile." + DateTime.Now.Ticks.ToString() + ".dat";
            try
            {
                using (BinaryWriter bw = new BinaryWriter(File.Open(path, System.IO.FileMode.Create)))
                {
                    // i advances by 256 for each write of the 256-byte block, so the loop makes
                    // 0x80000 / 256 = 2048 writes.
                    for (int i = 0; i < 0x80000; i += 256)
                    {
                        bw.Write(data);
                    }
                }

                using (BinaryReader br = new BinaryReader(File.Open(path, System.IO.FileMode.Open)))
                {
                    byte[] bytes = new byte[br.BaseStream.Length];
                    if (br.Read(bytes, 0, bytes.Length) == bytes.Length)
                    {
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            // Each byte is compared, as an int, with i % mod. The first mismatch
                            // marks the volume as not working and stops the scan.
                            if (bytes[i] != (i % mod))
                            {
                                bValid = false;
                                break;
                            }
                        }
                    }
                }
                // The delete runs after both using blocks have closed their streams.
                File.Delete(path);
            }
            catch (System.Exception)
            {
                return false;
            }

            return bValid;
        }




        
        /// <summary>
        /// Login
        /// </summary>
        public void Login()
        {
            // Reads the caller's UserCredentials from the remoting call context under the key
            // UserCredentials. With none present, an AuthenticationException is thrown.
            UserCredentials userCredentials = (UserCredentials)System.Runtime.Remoting.Messaging.CallContext.GetData("UserCredentials");

            if (userCredentials == null)
            {
                throw new AuthenticationException("No user credentials found.");
            }

            // IsInRole is called for its exception. If it throws NotInRoleException for
            // BUILTIN\Administrators, the machine-local administrators group named below is
            // checked instead. A NotInRoleException from that second check is not caught and
            // reaches the caller.
            try
            {
                userCredentials.IsInRole("BUILTIN\\Administrators");
            }
            catch (NotInRoleException)
            {
                string strMachineName = Environment.MachineName;
                userCredentials.IsInRole(strMachineName + "\\K2Administrators");
            }
        }//End of Login

        /// <summary>
        /// Recreates the existing file system from its current .cfg. It restarts the server, stops
        /// the file system, deletes that file system's local metadata file, and runs
        /// MakeFileSystem. It then resets the media database on standalone non-Summit systems.
        /// Unlike CreateFileSystem, it writes no new config, fsmlist or label files, and it uses
        /// the current name (GenerateFileSystemName(true)).
        /// </summary>
        public void ReinitializeFS()
        {
            //Force a restart of the fsServer which will pick up the latest license file. 
            CvfsUtils.StartFsServer(m_cvfsRoot);
            Thread.Sleep(500);

            CvfsUtils.StopFileSystem(m_cvfsRoot);
            System.Threading.Thread.Sleep(3000);

            string strFileSystemName = SnfsCommon.GenerateFileSystemName(true);

            // Verify that the file system config file exists.
            if (!File.Exists(m_cvfsRoot + "\\config\\" + strFileSystemName + ".cfg"))
            {
                // A missing config stops the operation before any file is deleted.
                throw new System.Exception(m_cvfsRoot + "\\config\\" + strFileSystemName + ".cfg does not exist.");
            }

            // Delete the existing partition data.
            try
            {
                // Same localmetafile path layout as CreateFileSystem, under the current name's
                // folder. Here a single attempt is made, with no retries.
                string lmd = m_cvfsRoot + "\\data\\" + strFileSystemName + "\\localmetafile";
                if (File.Exists(lmd)) File.Delete(lmd);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to delete the old local metadata file: " + m_cvfsRoot + "\\data\\" + strFileSystemName + "\\localmetafile. " + exc.Message);
            }


            // No wrapper here: MakeFileSystem exceptions reach the caller unchanged.
            CvfsUtils.MakeFileSystem(m_cvfsRoot, strFileSystemName);



            if (Utils.IsStandalone() && !m_bIsSummit)
            {
                //re initialize media database only for Classic
                MediaDBUtils.ReInitializeDB();
            }
        }//End of ReinitializeFS

        /// <summary>
        /// Perform a Consistency Check on MediaFrame.
        ///</summary>
        public int SearchUnreferencedFiles()
        {
            // Returns the count reported by CvfsUtils for the fixed directory from GetMxDir.
            return CvfsUtils.SearchUnreferencedFiles(GetMxDir());
        }//End of SearchUnreferencedFiles


        /// <summary>
        ///Perform a Consistency Check on MediaFrame.
        ///</summary>
        public int SearchUnreferencedMovies()
        {
            return MediaDBUtils.SearchUnreferencedMovies(GetMxDir());
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strFileContent"></param>
        public void SetCnfgFile(string strFileContent)
        {
            // Stops the file system, moves the current .cfg to the first unused backup name
            // <fs>_N.cfg.keep, and writes the given text as the new .cfg. For example, with _0 and
            // _1 already present, the backup becomes _2. If no current .cfg exists, File.Move
            // throws and nothing is written. The file system is left stopped on return.
            CvfsUtils.StopFileSystem(m_cvfsRoot);
			Thread.Sleep(2500);

            //backup the old cfg file and save a new cfg file.
            string strBackupPath = m_cvfsRoot + "\\config\\";
            int nIndex = 0;
            string strFileSystemName = SnfsCommon.GetFileSystemName();
            string strFileName = strFileSystemName + "_" + nIndex.ToString() + ".cfg.keep";
            while (File.Exists(strBackupPath + strFileName))
            {
                nIndex++;
                strFileName = strFileSystemName + "_" + nIndex.ToString() + ".cfg.keep";
            }
            File.Move(m_cvfsRoot + "\\config\\" + strFileSystemName + ".cfg", strBackupPath + strFileName);
            StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + strFileSystemName + ".cfg", false);
            sw.Write(strFileContent);
            sw.Close();
        }//SetCnfgFile

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public bool SetFileSystemParameter(string strKey, string strValue)
        {
            // Loads the current .cfg, sets the key in its global section only, and rewrites the
            // file only when SetAttribute reports success. The file system is not stopped or
            // restarted here.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile cfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);
            if (!cfgFile.GetGlobalSection().SetAttribute(strKey, strValue))
                return false;

            cfgFile.WriteToFile();
            return true;
        }


        /// <summary>
        /// Create registry settings
        /// </summary>
        public void SetRegistrySettings()
        {

            SnfsDeviceTypeEnum snfsDeviceType;

            // Device type is chosen in priority order: DLC server, then DLC client, then
            // standalone, and otherwise SAN.
            if(SnfsCommon.IsDlcServer())
            {
                snfsDeviceType = SnfsDeviceTypeEnum.DLC_SERVER;
            }
            else if (SnfsCommon.IsDlcClient())
            {
                snfsDeviceType = SnfsDeviceTypeEnum.DLC_CLIENT; 
            }
            else if (IsStandalone())
            {
                snfsDeviceType = SnfsDeviceTypeEnum.K2_STANDALONE;
            }            
            else
            {
                snfsDeviceType = SnfsDeviceTypeEnum.SAN;
            }

            string strDriveLetter = SnfsCommon.GetDriveLetter();
            if (strDriveLetter == String.Empty)
            {
                strDriveLetter = "V";
            }

            // Uses the newly generated name (argument false), the same name CreateFileSystem uses
            // for the .cfg and the metadata folder.
            string fileSystemName = SnfsCommon.GenerateFileSystemName(false);

            SnfsCommon snfsCommon = new SnfsCommon();
            snfsCommon.CreateFileSystemClientParameters(snfsDeviceType, strDriveLetter, fileSystemName);

        }




        /// <summary>
        /// Override InitializeLifetimeService method to prevent RMS from disconnecting
        /// the channel after a lease timeout.
        /// </summary>
        /// <returns></returns>
        public override Object InitializeLifetimeService()
        {
            return null;
        }//End of InitializeLifetimeService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newList"></param>
        /// <param name="orginalList"></param>
        private void AddNewDisksToStripeSection(ArrayList newList, ArrayList orginalList)
        {
            // Appends newList as one new stripe group unless any of its disk names already appears
            // in any existing group. In that case nothing is added. For example, adding {A, B}
            // when an existing group holds B leaves the groups unchanged. orginalList is modified
            // in place.
            foreach (ArrayList array in orginalList)
            {
                foreach (string diskName in newList)
                {
                    if (array.Contains(diskName))
                    {
                        return;
                    }
                }
            }
            orginalList.Add(newList);
        }//End of AddNewDisksToStripeSection

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cnfgFile"></param>
        /// <param name="newDisk"></param>
        /// <param name="diskSection"></param>
        private void AddNewDiskToDiskSection(ConfigFile cnfgFile, Disk newDisk, DiskSection diskSection)
        {
            // Returns without adding when a disk with the same name is already listed, so this
            // path never lists one name twice.
            foreach (Disk disk in diskSection.GetDiskList())
            {
                if (disk.GetDiskName().Equals(newDisk.GetDiskName()))
                {
                    return;
                }
            }

            cnfgFile.AddNewDisk(newDisk);
        }//End of AddNewDiskToDiskSection

        /// <summary>
        /// 
        /// </summary>
        private void CreateCvlabelsFile()
        {
            // Label rows keep only the first three fields of each disk row: name, physical drive
            // and sector count.
            LabelFile lableFile = new LabelFile();
            foreach (string[] diskInfo in m_logicalDisksList)
            {
                string[] label = { diskInfo[0], diskInfo[1], diskInfo[2] };
                lableFile.AddLabel(label);
            }
            lableFile.WriteToFile();
        }//End of CreateCvlabelsFile

        /// <summary>
        /// Create the cvlabels file for expanding file system
        /// </summary>
        /// <param name="logicalDrivesList"></param>
        private void CreateCvlabelsFile(ArrayList logicalDrivesList)
        {
            // Same as the parameterless overload, but the rows come from the caller instead of
            // m_logicalDisksList.
            LabelFile lableFile = new LabelFile();

            foreach (string[] diskInfo in logicalDrivesList)
            {
                string[] label = { diskInfo[0], diskInfo[1], diskInfo[2] };
                lableFile.AddLabel(label);
            }

            lableFile.WriteToFile();
        }//End of CreateCvlabelsFile


        /// <summary>
        /// Create the "fsmlist" file
        /// </summary>
        /// <param name="primaryFsm"></param>
        /// <param name="priority"></param>
        private void CreateFsmlistFile(string primaryFsm, int priority)
        {

            // A primary FSM that names this machine, by machine name or as localhost and compared
            // case-insensitively, is replaced by the loopback address. This applies only on
            // standalone systems that are not DLC servers.
            if (primaryFsm.ToLower().Equals(Environment.MachineName.ToLower()) || primaryFsm.ToLower().Equals("localhost"))
            {
                if (Utils.IsStandalone() && !SnfsCommon.IsDlcServer())
                {
                    primaryFsm = Utils.STR_LOOPBACK_IP; //Set to be an IP address.
                }
            }

            
            // fsmlist gets a single line: the current name, a dot, and the priority, for example
            // fs1 . 0. primaryFsm itself is not written to fsmlist.
            string fileSystemName = SnfsCommon.GenerateFileSystemName(true);
            StreamWriter file = new StreamWriter(m_cvfsRoot + "\\config\\fsmlist", false);
            file.WriteLine(fileSystemName + " . " + priority);
            file.Close();


            // Nameserver file rules. A standalone DLC server gets localhost plus the loopback
            // address as peer, then returns. Other standalone systems get primaryFsm resolved to
            // its first address when DNS succeeds, or the name as given otherwise. Non-standalone
            // K2Central systems get the loopback address. Other non-standalone systems have no
            // nameserver file written here.
            if (Utils.IsStandalone())
            {
                SnfsCommon snfsCommon = new SnfsCommon();
                if (SnfsCommon.IsDlcServer())
                {
                    snfsCommon.WriteFSNameserversFile("localhost", Utils.STR_LOOPBACK_IP); // Local AND Peer
                    return;
                }
                string strEffectivePrimaryFsm = primaryFsm;
                try
                {
                    // DNS errors are ignored, so an unresolvable name is still written as given.
                    IPAddress[] addresses = Dns.GetHostAddresses(primaryFsm);
                    if (addresses.Length > 0)
                    {
                        strEffectivePrimaryFsm = addresses[0].ToString(); 
                    }
                }
                catch
                {
                }
                snfsCommon.WriteFSNameserversFile(strEffectivePrimaryFsm, String.Empty);
            }
            else
            {
                if (Utils.IsK2Central())
                {
                    SnfsCommon snfsCommon = new SnfsCommon();
                    snfsCommon.WriteFSNameserversFile(Utils.STR_LOOPBACK_IP, String.Empty);
                }
            }
        }//End of CreateFsmlistFile



        private string GetMxDir()
        {
            // Fixed directory used by every unreferenced file and movie search and delete in this
            // class.
            return "C:\\profile";
        }//End of GetMxDir

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int GetNextAvailableLogicalDriveNum()
        {
            // Scans cvlabel -l -G for labels that end in K2Disk<number> followed by a quote, and
            // returns the largest number plus one. For example, K2Disk3 and K2Disk7 give 8, and no
            // matches give 1. The marker must start past position 0, and the quote must follow at
            // least one character.
            int retNum = 0;

            try
            {
                string strOutput = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
                String[] chunks = strOutput.Split(("\r\n").ToCharArray());
                foreach (string chunk in chunks)
                {
                    if ((chunk != null) && (chunk.Length > 0))
                    {
                        string entry = chunk;
                        const string strSnfsDisklabelPrattern = "K2Disk";
                        // LastIndexOf takes the final K2Disk in the line, so a prefixed label such
                        // as X_K2Disk5 still yields 5.
                        int pos = entry.LastIndexOf(strSnfsDisklabelPrattern);
                        if (pos > 0)
                        {
                            entry = entry.Substring(pos + strSnfsDisklabelPrattern.Length, entry.Length - pos - strSnfsDisklabelPrattern.Length);

                            pos = entry.IndexOf("\"");
                            if (pos > 0)
                            {
                                int num = System.Convert.ToInt32(entry.Substring(0, pos));
                                if (num > retNum)
                                {
                                    retNum = num;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                throw exc;
            }

            return retNum + 1;
        }//End of GetNextAvailableLogicalDriveNum

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDiskList"></param>
        private void HandleUpdateError(ArrayList newDiskList)
        {
            // Removes the label from each disk in the list by running cvlabel -fG -u with the
            // row's element 0. The first failure stops the loop and is wrapped.
            try
            {
                foreach (string[] sInfo in newDiskList)
                {
                    string strDisk = sInfo[0];
                    Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-fG -u " + strDisk);
                }
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to undo the labels after expanding failed. "
                    + exc.Message);
            }
        }//End of HandleUpdateError

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDisksList"></param>
        private void UpdateConfigFileForCapacityExpansion(ArrayList newDisksList)
        {
            // Adds new disks to the current .cfg and writes it back. Each disk joins an existing
            // disk type with the same sector count and sector size, or a newly created type. The
            // disks are then grouped into new stripe groups as wide as the existing media stripe.
            // At least one group's worth of disks is required. Same steps as
            // CreateCnfgFileForCapacityExpansion, except this writes the file and leaves
            // AllocationStrategy unchanged.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);
            StripeSection stripeSection = cnfgFile.GetStripeSection();
            ArrayList stripeDisksList = stripeSection.GetMediaStripeDisks();
            int diskNums = stripeSection.GetNumOfDisksForMediaStripe();

            if (newDisksList.Count < diskNums)
            {
                throw new System.Exception("There is not enough new LUNs to expand the file system.");
            }

            //Process disk information for new config file.
            foreach (string[] array in newDisksList)
            {
                string sectors = array[2];
                string sectorSize = array[3];
                DiskSection diskSection = cnfgFile.GetDiskSection();
                DiskTypeSection diskTypeSection = cnfgFile.GetDiskTypeSection();
                ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
                bool bExist = false;
                foreach (DiskType diskType in diskTypeList)
                {
                    // Types match on exact string equality of both sector count and sector size;
                    // there is no numeric comparison.
                    if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
                    {
                        bExist = true;
                        Disk disk = new Disk(array[0], "UP", diskType.GetDiskType());
                        AddNewDiskToDiskSection(cnfgFile, disk, diskSection);
                        break;
                    }
                }

                if (!bExist)
                {
                    // A new type name is STRDISKTYPE followed by the section's next free index.
                    DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
                    cnfgFile.AddNewDiskType(diskType);
                    Disk disk = new Disk(array[0], "UP", diskType.GetDiskType());
                    AddNewDiskToDiskSection(cnfgFile, disk, diskSection);
                }
            }

            // i counts from 1, so every diskNums-th disk closes a group. With diskNums 4 and 9 new
            // disks, disks 1-4 and 5-8 become two groups. The ninth is left in tmpList and is not
            // added to any stripe group.
            int i = 1;
            ArrayList tmpList = new ArrayList();
            foreach (string[] array in newDisksList)
            {
                tmpList.Add(array[0]);
                if (i % diskNums == 0)
                {
                    AddNewDisksToStripeSection(tmpList, stripeDisksList);
                    tmpList = new ArrayList();
                }
                i++;
            }

            //Write the new config file to file system.
            StreamWriter file = new StreamWriter(m_cvfsRoot + "\\config\\" + fileSystemName + ".cfg", false);
            file.Write(cnfgFile.ToString());
            file.Close();
        }//End of UpdateCongfigFileForCapacityExpansion


        /// <summary>
        /// Find disks which have been added when a file system was extended
        /// </summary>
        /// <param name="bByBW">true if expand by Bandwidth, false if expand by capacity</param>
        /// <returns></returns>
        private System.Collections.ArrayList GetNewDisks(bool bByBW)
        {
            // Lists unlabeled non-system disks from cvlabel -L -G as rows {prefix + index,
            // PhysicalDriveN, sectors, sector size, serial}, numbered from
            // GetNextAvailableLogicalDriveNum. For a bandwidth expansion it first reads the sector
            // count configured for the first disk of the first existing media stripe. Any new disk
            // smaller than that is rejected, and that count is recorded in place of the disk's
            // own.
            string strTypeSectorNum = "";
            if (bByBW)
            {
                string fileSystemName = SnfsCommon.GenerateFileSystemName(true);
                ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);
                ArrayList tmpList = cnfgFile.GetStripeSection().GetMediaStripeDisks();
                string strDisk = "";
                foreach (ArrayList list in tmpList)
                {
                    // Only the first disk of the first stripe group is read; the loop breaks after
                    // one element.
                    strDisk = (string)list[0];
                    break;
                }
                string strDiskType = cnfgFile.GetDiskSection().GetDiskType(strDisk);
                if (strDiskType.Equals(""))
                {
                    throw new System.Exception("Failed to get disk type of the existing VStripe disks.");
                }

                strTypeSectorNum = cnfgFile.GetDiskTypeSection().GetNumSectors(strDiskType);
                if (strTypeSectorNum.Equals(""))
                {
                    throw new System.Exception("Failed to get the number of sectors configured for existing VStripe disks.");
                }
            }

            ArrayList retList = new ArrayList();

            int index = GetNextAvailableLogicalDriveNum();
            string strOutput = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-L -G");

            String[] chunks = strOutput.Split(("\r\n").ToCharArray());
            string strLabel = SnfsCommon.GenerateDiskLabelPrefix(true);
            foreach (string chunk in chunks)
            {
                if ((chunk != null) && (chunk.Length > 0))
                {
                    string entry = chunk;
                    const string strUnknwpattern = "unknown";
                    int pos1 = entry.IndexOf(strUnknwpattern);
                    string strSectorMaxSearchPattern = "Sectors Max ";
                    int pos2 = entry.IndexOf(strSectorMaxSearchPattern);
                    //The drive shouldn't have a label, shouldn't be a system drive, and should have more than 0 free space.
                    if ((entry.IndexOf("Windows") <= 0) && (pos1 > 0) && (pos2 > 0))
                    {
                        // Candidate lines must contain unknown and Sectors Max past position 0,
                        // and must not have Windows past position 0. Unlike GetLogicalDisksInfo,
                        // there is no fallback for output without Max.
                        pos2 = entry.IndexOf(" ");
                        string physicalDriveNum = entry.Substring(0, pos2);

                        // Trim, at both ends, with the letters of PhysicalDrive leaves just the
                        // drive number.
                        if (!CvfsUtils.IsSystemDrive(System.Convert.ToInt32(physicalDriveNum.Trim("PhysicalDrive".ToCharArray()))))
                        {

                            pos2 = entry.IndexOf(strSectorMaxSearchPattern);
                            string strRemainder = entry.Remove(0, pos2 + strSectorMaxSearchPattern.Length);
                            pos2 = strRemainder.IndexOf(" ");
                            string strAvailableSectors = strRemainder.Substring(0, pos2);
                            strAvailableSectors = strAvailableSectors.Trim();
                            // A disk with zero available sectors is skipped without using up an
                            // index.
                            if (System.Convert.ToInt64(strAvailableSectors) <= 0)
                                continue;

                            const string strSectorSizePattern = "Sector Size ";
                            pos2 = entry.IndexOf(strSectorSizePattern);
                            string strSectorSize = entry.Remove(0, pos2 + strSectorSizePattern.Length);
                            pos2 = strSectorSize.IndexOf(",");
                            strSectorSize = strSectorSize.Substring(0, pos2);
                            strSectorSize = strSectorSize.Trim();

                            string[] diskInfo = new string[5];
                            diskInfo[0] = strLabel + index;
                            diskInfo[1] = physicalDriveNum;
                            diskInfo[3] = strSectorSize;

                            if (bByBW)
                            {
                                // Example: existing stripe disks are typed at 1000000 sectors. A
                                // new disk of 900000 throws. A new disk of 1200000 is recorded as
                                // 1000000, so all stripe members match.
                                if (System.Convert.ToInt64(strAvailableSectors) < System.Convert.ToInt64(strTypeSectorNum))
                                {
                                    throw new System.Exception("The new LUN is too small compared to the existing VStripe disks.");
                                }
                                diskInfo[2] = strTypeSectorNum;
                            }
                            else
                            {
                                diskInfo[2] = strAvailableSectors;
                            }

                            const string strSerialPattern = "Serial '";
                            pos2 = entry.IndexOf(strSerialPattern);
                            string strSerial = entry.Remove(0, pos2 + strSerialPattern.Length);
                            pos2 = strSerial.IndexOf("'");
                            strSerial = strSerial.Substring(0, pos2);
                            strSerial = strSerial.Trim();

                            //The (Dirty) Half Baked Solution to Identify an iStorage Device
                            if (entry.IndexOf("iStorage 1000") < 0)
                            {
                                // As in GetLogicalDisksInfo, only lines naming the tested model
                                // keep their serial; all others get the fixed literal.
                                strSerial = "MegaRAID";
                            }

                            diskInfo[4] = strSerial;

                            retList.Add(diskInfo);
                            // The index advances only for disks added to the result, so labels
                            // stay consecutive.
                            index++;
                        }
                    }
                }
            }

            return retList;
        }//End of GetNewDisks

        /// <summary>
        /// 
        /// </summary>
        /// <param name="journalDisk"></param>
        private void SetJournalStripeDisk(string journalDisk)
        {
            m_cnfgFile.SetJournalStripeDisk(journalDisk);
        }//End of SetJournalStripeDisk

        /// <summary>
        /// 
        /// </summary>
        /// <param name="mediaDisksList"></param>
        private void SetMediaStripeDisks(ArrayList mediaDisksList)
        {
            m_cnfgFile.SetMediaStripeDisks(mediaDisksList);
        }//End of SetMediaStripeDisks


        /// <summary>
        /// Create config files, include dassy, rt, fsnameservers and fsmlist files.
        /// </summary>
        /// <param name="quotaEnable"></param>
        /// <param name="windowSecurity"></param>
        /// <param name="rtios"></param>
        /// <param name="disksInfoList"></param>
        /// <param name="redundant"></param>
        /// <param name="metaDisk"></param>
        /// <param name="journalDisk"></param>
        /// <returns></returns>
        public string CreateConfigFilesEx(bool quotaEnable, bool windowSecurity, int rtios, ArrayList disksInfoList, bool redundant, string metaDisk, string journalDisk)
        {
            // Builder without customLevel or stripe counts. When redundant, it rescans disks,
            // requires exactly two discovered LUNs, and names them through CheckDisksInfo, which
            // also appends them to disksInfoList. The first becomes the metadata disk and the
            // second the journal disk, and they are labeled at once. When not redundant, the
            // caller's list becomes the disk rows. The config is then built like
            // CreateConfigFilesEx2 with customLevel 0 and a default of 128.
            if (redundant)
            {
                GetLogicalDisksInfo();

                //check whether or not there are exactly two disks exist.
                if (m_logicalDisksList.Count != 2)
                {
                    throw new System.Exception("For Isolated Metadata Custom K2 System, it must have two LUNs for metadata stripe and journal stripe.");
                }

                //check the configure file for accuracy.
                ArrayList retDisks = CheckDisksInfo(ref disksInfoList);

                //use the local disk names
                metaDisk = ((string[])retDisks[0])[0];
                // retDisks follows the order of m_logicalDisksList, so the first discovered LUN is
                // the metadata disk and the second the journal disk. Any names the caller passed
                // are discarded.
                journalDisk = ((string[])retDisks[1])[0];

                //generate cvlabels file
                CreateCvlabelsFile(retDisks);
                // Labels are applied here, before the config is built; the non-redundant path
                // applies none.
                CvfsUtils.LabelAllDrives(m_cvfsRoot);
            }
            else
            {
                // ArrayList.Clone is shallow. The row arrays are shared, so the size equalization
                // below also changes the rows in m_logicalDisksList.
                m_logicalDisksList = (ArrayList)disksInfoList.Clone();
            }

            try
            {
                string strFileSystemName = SnfsCommon.GenerateFileSystemName(false);
                m_cnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, strFileSystemName);
                m_cnfgFile.SetRedundant(redundant);
                ArrayList mediaDiskList = new ArrayList();
                long minDiskSpace = Int64.MaxValue;
                foreach (string[] diskInfo in disksInfoList)
                {
                    if (!diskInfo[0].Equals(metaDisk) && !diskInfo[0].Equals(journalDisk))
                    {
                        long diskSpace = System.Convert.ToInt64(diskInfo[2]);
                        if (diskSpace < minDiskSpace)
                            minDiskSpace = diskSpace;
                    }
                }
                foreach (string[] diskInfo in disksInfoList)
                {
                    if (!diskInfo[0].Equals(metaDisk) && !diskInfo[0].Equals(journalDisk))
                    {
                        diskInfo[2] = minDiskSpace.ToString();
                    }
                    mediaDiskList.Add(diskInfo);
                }
                m_cnfgFile.CreateDiskAndTypeSections(mediaDiskList);
                //Remove Metadata and Journal Stripe Disks from Media Disk List
                if (redundant == true)
                {
                    System.Collections.IEnumerator enumerator = mediaDiskList.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        string[] mediaDisk = (string[])enumerator.Current;
                        if ((mediaDisk[0] == metaDisk) || (mediaDisk[0] == journalDisk))
                        {
                            mediaDiskList.Remove(mediaDisk);
                            enumerator = mediaDiskList.GetEnumerator();
                        }
                    }

                    m_cnfgFile.SetMetaStripeDisk(metaDisk);
                    m_cnfgFile.SetJournalStripeDisk(journalDisk);
                }

                m_cnfgFile.SetWinSecurity(windowSecurity);
                // Fixed customLevel 0 and a default of 128. SetMediaStripeDisks is called without
                // group or rank counts.
                m_cnfgFile.SetRtios(rtios, 0, 128);
                m_cnfgFile.SetMediaStripeDisks(mediaDiskList);

            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create the configuration files. " + exc.Message);
            }

            return m_cnfgFile.ToString();
        }//End of CreateConfigFilesEx


        /// <summary>
        /// Create the file system from a given config file without labeling the drives.
        /// </summary>
        /// <param name="configFile"></param>
        /// <param name="fsm"></param>
        /// <param name="priority"></param>
        public void CreateFileSystemWithoutLabeling(string configFile, string fsm, int priority)
        {
            //start fs service
            CvfsUtils.StartFsServer(m_cvfsRoot);
            // Makes the file system from given config text under the newly generated name,
            // skipping the registry, label and nameserver steps. Its fsmlist line is name, host
            // and priority, with this machine's own name replaced by localhost. CreateFileSystem
            // instead writes a dot in the host position.
            Thread.Sleep(500);

            //stop fs service
            CvfsUtils.StopFileSystem(m_cvfsRoot);
            System.Threading.Thread.Sleep(3000);

            //get the file system name
            string fileSystemName = SnfsCommon.GenerateFileSystemName(false);


            //delete local metadata file
            try
            {
                string lmd = m_cvfsRoot + "\\data\\" + fileSystemName + "\\localmetafile";
                if (File.Exists(lmd)) File.Delete(lmd);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to delete the old local metadata file: " + m_cvfsRoot + "\\data\\" + fileSystemName + "\\localmetafile. " + exc.Message);
            }

            //Create fsmlist file
            try
            {
                if (fsm.ToLower().Equals(Environment.MachineName.ToLower()))
                {
                    fsm = "localhost";
                }
                StreamWriter file = new StreamWriter(m_cvfsRoot + "\\config\\fsmlist", false);
                file.WriteLine(fileSystemName + " " + fsm + " " + priority);
                file.Close();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create the \"fsmlist\" file. " + exc.Message);
            }

            //create the configfile
            try
            {
                StreamWriter cfgFile = new StreamWriter(m_cvfsRoot + "\\config\\" + fileSystemName + ".cfg", false);
                cfgFile.Write(configFile);
                cfgFile.Close();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to create " + fileSystemName + ".cfg file. " + exc.Message);
            }

            CvfsUtils.MakeFileSystem(m_cvfsRoot, fileSystemName);

        }//CreateFileSystemWithoutLabeling


        /// <summary>
        ///  Label Drives from File ...
        /// </summary>
        /// <returns></returns>
        public void LabelDrives()
        {
            //to get the logical disks' info
            GetLogicalDisksInfo();

            // Rescans disks first, so the label file reflects current cvlabel output, then writes
            // it and applies it.
            CreateCvlabelsFile();

            //Label all the disks
            CvfsUtils.LabelAllDrives(m_cvfsRoot);
        }//End of LabelDrives

        /// <summary>
        /// 
        /// </summary>
        /// <param name="disksInfoList"></param>
        /// <returns></returns>
        private ArrayList CheckDisksInfo(ref ArrayList disksInfoList)
        {
            // Assigns labels to the rows of m_logicalDisksList and appends them to disksInfoList,
            // returning those same rows. With an empty caller list, the cvlabel names are kept.
            // Otherwise numbering continues after the highest K2Disk index among the caller's
            // labels. The prefix is the local-disk prefix if any caller label contains _K2Disk,
            // and plain K2Disk otherwise. For example, caller labels K2Disk0 and K2Disk1 make the
            // two discovered rows K2Disk2 and K2Disk3.
            ArrayList retList = new ArrayList();
            if (disksInfoList.Count == 0)
            {
                //use whatever the name given by cvlabel
                foreach (string[] array in m_logicalDisksList)
                {
                    disksInfoList.Add(array);
                    retList.Add(array);
                }
            }
            else
            {
                //check whether or not one of the disks is a LM disk,
                bool bLocalDisk = false;
                int lastestIndex = -1;
                foreach (string[] array in disksInfoList)
                {
                    bLocalDisk = bLocalDisk || array[0].Contains("_K2Disk");
                    int pos = array[0].LastIndexOf("K2Disk");
                    if (pos >= 0)
                    {
                        // pos + 6 skips the six characters of K2Disk. The remainder of the label
                        // must parse as an integer.
                        int index = System.Convert.ToInt32(array[0].Substring(pos + 6, array[0].Length - pos - 6));
                        if (index > lastestIndex)
                        {
                            lastestIndex = index;
                        }
                    }
                }

                string label = bLocalDisk ? SnfsCommon.GenerateDiskLabelPrefix(true) : "K2Disk";

                foreach (string[] array in m_logicalDisksList)
                {
                    lastestIndex++;
                    // Renaming writes into the shared row arrays, so m_logicalDisksList also sees
                    // the new names.
                    array[0] = label + lastestIndex;
                    disksInfoList.Add(array);
                    retList.Add(array);
                }
            }

            return retList;
        }//End of CheckDisksInfo


        /// <summary>
        /// For systems with two file system servers : Stop fail over monitor service on one server to switch to the other.
        /// For systems with more servers : Stop services on all other systems
        /// </summary>
        /// <param name="userCredentials"></param>
        private void StopServices(UserCredentials userCredentials)
        {
            // Stops the file system on servers other than this one, based on the fsnameservers
            // list. With one server, it must be this machine. With two, the caller is impersonated
            // and the peer's failover monitor is stopped. After 15 seconds the local monitor is
            // stopped, then the peer's file system services, snmp and SvrMon. With more than two,
            // every non-local server has its file system services stopped, and snmp and SvrMon
            // stop attempts whose failures are ignored.
            int serverNum = 0;
            SnfsCommon snfsCommon = new SnfsCommon();
            ArrayList servers = new ArrayList();
            snfsCommon.GetFSServers(ref servers);
            serverNum = servers.Count;

            if (serverNum == 0)
            {
                throw new System.Exception("No file system server names found in the " + m_cvfsRoot + "config\\fsnameservers file.");
            }
            else if (serverNum == 1)
            {
                if (IsLocalMachine((string)servers[0]))
                {
                    return;
                }
                else
                {
                    throw new System.Exception("The content of " + m_cvfsRoot + "config\\fsnameservers file is not valid.");
                }
            }
            else if (serverNum == 2)
            {
                // Remote service control runs under the caller's identity from here on.
                userCredentials.Impersonate();
                bool firstIsLocal = IsLocalMachine((string)servers[0]);

                // Stop failover monitor timer to prevent Failover 
                if (firstIsLocal)
                {
                    StopFailOverMonitorService((string)servers[1]);
                    System.Threading.Thread.Sleep(15000);
                    StopFailOverMonitorService((string)servers[0]); // Prevent subsequent Failover back
                    StopFsServices((string)servers[1]);
                }
                else
                {
                    StopFailOverMonitorService((string)servers[0]);
                    System.Threading.Thread.Sleep(15000);
                    StopFailOverMonitorService((string)servers[1]); // Prevent subsequent Failover back
                    StopFsServices((string)servers[0]);
                }

                // The peer index is 1 when the first server is local, and 0 otherwise.
                StopService("snmp", (string)servers[firstIsLocal ? 1 : 0]); // on the peer, as above
                StopService("SvrMon", (string)servers[firstIsLocal ? 1 : 0]);

            }
            else
            {
                //stop statussvr and snmp
                userCredentials.Impersonate();

                foreach (string tmpStr in servers)
                {
                    if (!IsLocalMachine(tmpStr))
                    {
                        StopFsServices(tmpStr);

                        //ignor the failures because this two serives might not be running if
                        //the user shuts them down manually. 
                        try
                        {
                            StopService("snmp", tmpStr);
                            StopService("SvrMon", tmpStr);
                        }
                        catch
                        { }
                    }
                }
            }
        }//End of StopServices


        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopFsServices(string hostname)
        {
            // Stops CvfsRPCPM and then CvfsPM on the host, without waiting for either to stop. An
            // InvalidOperationException whose message contains not found is ignored, so a host
            // without a service is passed over. Any other such error is rethrown.
            try
            {
                ServiceController FsClientController = new ServiceController("CvfsRPCPM", hostname);
                if (FsClientController.Status.Equals(ServiceControllerStatus.Running))
                {
                    FsClientController.Stop();
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }

            try
            {
                ServiceController FsController = new ServiceController("CvfsPM", hostname);
                if (FsController.Status.Equals(ServiceControllerStatus.Running))
                {
                    FsController.Stop();
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }
        }//End of StopFsServices


        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopFailOverMonitorService(string hostname)
        {
            try
            {
                // Same pattern for FailoverSvc: stop only if running, no wait, and a not-found
                // error is ignored.
                ServiceController controller = new ServiceController("FailoverSvc", hostname);
                if (controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    controller.Stop();
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }

        }//End of StopFailOverMonitorService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopStandaloneServices(string hostname)
        {
            // For frame standalone case
            // Stop services in the following sequence.
            StopFtpService(hostname);
            // Each stop waits up to 30 seconds through StopService. After the five services,
            // processes whose names start with proxychannelhost, fmfchannelhost or appservice are
            // killed, followed by a two-second pause.
            StopAppService(hostname);   
            StopMetadataService(hostname);
            StopRtsService(hostname);
            StopStatusSvrService(hostname);
            KillStandaloneServices();

            System.Threading.Thread.Sleep(2000);

        }//End of StopStandaloneServices

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StartStandaloneServices(string hostname)
        {
            // Starts statussvr before the app service. StartAppService waits for Running with no
            // time limit.
            StartStatusSvrService(hostname);
            StartAppService(hostname);
        }//End of StartStandaloneServices

        private void KillStandaloneServices()
        {
            try
            {
                // Names are matched by case-insensitive prefix. A failure to kill one process is
                // skipped. Any error while listing processes ends the method silently.
                foreach (System.Diagnostics.Process aProcess in System.Diagnostics.Process.GetProcesses())
                {
                    if (aProcess.ProcessName.StartsWith("proxychannelhost", true, null)
                        || aProcess.ProcessName.StartsWith("fmfchannelhost", true, null)
                        || aProcess.ProcessName.StartsWith("appservice", true, null))
                    {
                        try
                        {
                            aProcess.Kill();
                        }
                        catch
                        { } // If we fail to kill an 'unregistered service', still continue


                    }
                }
            }
            catch (System.Exception)
            {
                return;
            }

        }//End of KillStandaloneServices

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="hostname"></param>
        private void StopService(string serviceName, string hostname)
        {
            // Stops a running service on the host and waits up to 30 seconds for Stopped. A
            // not-found InvalidOperationException is ignored. Any other failure, including the
            // wait timing out, is rethrown with the service, the host and the full original text.
            try
            {
                ServiceController controller = new ServiceController(serviceName, hostname);
                if (controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }
            catch (System.Exception exc)
            {
                throw new System.Exception(string.Format("Failed to stop the service {0} on {1}. {2}", serviceName, hostname, exc.ToString()));
            }

        }//End of StopService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopAppService(string hostname)
        {
            StopService("IxmeZo AppService", hostname);
        }//End of StopAppService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StartAppService(string hostname)
        {
            // Starts the app service if it is not Running, then waits with no time limit. A
            // not-found error is ignored.
            try
            {
                ServiceController controller = new ServiceController("IxmeZo AppService", hostname);
                if (!controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }
        }//End of StartAppService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopSnmpService(string hostname)
        {
            StopService("snmp", hostname);
        }//End of StopSnmpService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StartSnmpService(string hostname)
        {
            try
            {
                // Same start-and-wait pattern as the app service, but the wait for Running is
                // limited to 10 seconds.
                ServiceController controller = new ServiceController("snmp", hostname);
                if (!controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }
        }//End of StartSnmpService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopRtsService(string hostname)
        {
            StopService("rtsconfigsvc", hostname);
        }//End of StopRtsService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopFtpService(string hostname)
        {
            StopService("ftp", hostname);
        }//End of StopFtpService


        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopMetadataService(string hostname)
        {
            StopService("Metadataservice", hostname);
        }//End of StopMetadataService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StopStatusSvrService(string hostname)
        {
            StopService("statussvr", hostname);
        }//End of StopStatusSvrService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        private void StartStatusSvrService(string hostname)
        {
            try
            {
                ServiceController controller = new ServiceController("statussvr", hostname);
                if (!controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                }
            }
            catch (InvalidOperationException exc)
            {
                if (exc.Message.IndexOf("not found") < 0)
                {
                    throw exc;
                }
            }
        }//StartStatusSvrService

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns></returns>
        private bool IsLocalMachine(string hostname)
        {
            // First matches the machine name case-insensitively. Then it compares the string,
            // exactly as text, with each address the machine name resolves to.
            if (hostname.ToLower().Equals(Environment.MachineName.ToLower()))
            {
                return true;
            }

            foreach (IPAddress address in Dns.GetHostEntry(Environment.MachineName).AddressList)
            {
                if (hostname.Equals(address.ToString()))
                {
                    return true;
                }
            }

            return false;
        }//End of IsLocalMachine

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetCurDriveLabels()
        {
            // Returns the cvlabel -l -G lines for non-system disks joined with CRLF. It uses the
            // same Windows filter and first-token drive parsing as GetLogicalDisksInfo.
            string ret = "";

            string strOutput = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
            Thread.Sleep(10);
            String[] chunks = strOutput.Split(("\r\n").ToCharArray());
            foreach (string chunk in chunks)
            {
                if ((chunk != null) && (chunk.Length > 0))
                {
                    string entry = chunk;
                    if (entry.IndexOf("Windows") <= 0)
                    {
                        int pos = entry.IndexOf(" ");
                        string strPhysicalDriveNum = entry.Substring(0, pos).TrimStart("PhysicalDrive".ToCharArray());
                        if (!CvfsUtils.IsSystemDrive(System.Convert.ToInt32(strPhysicalDriveNum)))
                        {
                            ret = ret + entry + "\r\n";
                        }
                    }
                }
            }

            return ret;
        }//End of GetCurDriveLabels

        //Expand FS from UI.
        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDisksList"></param>
        /// <param name="bByBW"></param>
        /// <returns></returns>
        public string CreateNewLabelFile(ref ArrayList newDisksList, bool bByBW)
        {
            // First stage of expansion. It finds unlabeled disks, returns them through the ref
            // parameter, checks the count for a capacity expansion, and writes a label file for
            // them, returning its text. For capacity, the count must be a whole multiple of the
            // first stripe group's size. For example, a first group of 4 disks accepts 4 or 8 new
            // disks and rejects 6.
            try
            {
                newDisksList = GetNewDisks(bByBW);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to find all the available disks. " + exc.Message);
            }

            if (newDisksList.Count <= 0)
            {
                throw new System.Exception("There are no new disks found.");
            }


            if (!bByBW)
            {
                ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, SnfsCommon.GetFileSystemName());

                int stripeGroupDisks = ((System.Collections.ArrayList)cnfgFile.GetStripeSection().GetMediaStripeDisks()[0]).Count;
                if (newDisksList.Count % stripeGroupDisks != 0)
                {
                    throw new System.Exception("To expand file system by capacity, the number of new LUNs must be X times of the number of existing LUNs in the first stripe group.");
                }
            }

            try
            {
                LabelFile lableFile = new LabelFile();
                foreach (string[] array in newDisksList)
                {
                    // Unlike CreateCvlabelsFile, the whole five-field row is passed to AddLabel.
                    lableFile.AddLabel(array);
                }
                lableFile.WriteToFile();
                return lableFile.ToString();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to generate new label file for expansion. " + exc.Message);
            }
        }//End of CreateNewLabelFile

        /// <summary>
        /// Label the drives from the label file and return the current drive labels.
        /// </summary>
        /// <returns></returns>
        public string LabelDrivesFromFile()
        {
            //Label all the disks 
            CvfsUtils.LabelAllDrives(m_cvfsRoot);

            // One-second pause after labeling, before the labels are read back.
            System.Threading.Thread.Sleep(1000);

            return GetCurDriveLabels();

        }//End of LabelDrivesFromFile

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDisksList"></param>
        /// <returns></returns>
        public string CreateCnfgFileForBWExpansion(ArrayList newDisksList)
        {

            // Builds, without writing, a config that adds the new disks to the single existing
            // media stripe. It refuses configs with more than one media stripe group. Each disk
            // joins an existing disk type with equal sector strings, or a new type, and
            // ExpandByBandwidth places the disks in the stripe section.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);

            StripeSection stripeSection = cnfgFile.GetStripeSection();
            if (stripeSection.GetMediaStripeDisks().Count > 1)
            {
                throw new System.Exception("There is more than one media stripes in the file system. You are not allowed to expand this file system by bandwidth.");
            }


            // Locate the New LUNS 
            foreach (String[] LunInfo in newDisksList)
            {
                string numOfSectors = LunInfo[2];
                string sectorSize = LunInfo[3];

                //Get the DiskType currently in the config file
                DiskTypeSection diskTypeSection = cnfgFile.GetDiskTypeSection();
                ArrayList currentDiskTypeList = diskTypeSection.GetDiskTypeList();
                bool bExist = false;
                foreach (DiskType diskType in currentDiskTypeList)
                {
                    if( (numOfSectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())) //Currently (already) exists in this config file, so we are 'expanding'
                    {
                        bExist = true;
                        cnfgFile.AddNewDisk(new Disk(LunInfo[0], "UP", diskType.GetDiskType()));//Next Disk at the current Disk Type

                        break;
                    }
                }

                if (!bExist) // New LUNs in this 'old' config file, so we are 'adding'
                {
                    DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), numOfSectors, sectorSize);
                    cnfgFile.AddNewDiskType(diskType);// Add New (Disk) Type to the DiskType Section of the new config file
                    cnfgFile.AddNewDisk(new Disk(LunInfo[0], "UP", diskType.GetDiskType()));//Add New Disk at the new DiskType
                }
            }

            stripeSection.ExpandByBandwidth(newDisksList);

            return cnfgFile.ToString();
        }//End of CreateCnfgFileForBWExpansion

        /// <summary>
        /// Expand by Bandwidth  for SM-1 expansion.
        /// </summary>
        /// <param name="newDisksList"></param>
        /// <param name="numOfRanks"></param>
        /// <param name="numOfStripeGroups"></param>
        /// <returns></returns>
        public string CreateCnfgFileForBWExpansionEx(ArrayList newDisksList, int numOfRanks, int numOfStripeGroups)
        {
            // parameters for reference:
            //newDisksList       contains the new LUNs to be added to the cfg file. This could be any
            //                   number of LUNs which are allowed to come from different ranks.
            //numOfRanks         is an integer indicating the total number of ranks in the full sized
            //                   system.
            //numOfStripeGroups  is an integer indicating the total number of stripe groups in the full
            //                   sized system.

            ConfigFile config                = null;
            // Bandwidth expansion for multi-group layouts. New LUNs are grouped by a serial prefix
            // (element 4 without its last four characters). Each group's LUNs are divided in order
            // across the existing stripe groups, so every stripe group gets a share of each group.
            // Allowed when the config already has numOfStripeGroups groups, or has exactly one.
            // With more than one group, the global AllocationStrategy must be Fill. Returns the
            // new config text without writing it.
            GlobalSection global             = null;
            StripeSection stripe             = null;
            ArrayList      diskGroups         = null;
            Hashtable      lunGroupsHashTable = null;
            ArrayList      lunGroupKeys       = null;

            string fileSystemName = SnfsCommon.GetFileSystemName();

            //Get the current config file.
            config = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);

            //Get the config sections.
            global      = config.GetGlobalSection();
            stripe      = config.GetStripeSection();
            diskGroups = stripe.GetMediaStripeDisks();

            // sort the luns into ranks.
            // the key will be the same for luns in the same rank.
            lunGroupsHashTable = new Hashtable();
            lunGroupKeys = new ArrayList();
            foreach (String[] LunInfo in newDisksList)
            {
                string lunName = LunInfo[4];
                // Example: serials ABCD0001 and ABCD0002 both produce the key ABCD and land in the
                // same list.
                string lunGroupKey = lunName.Substring(0, lunName.Length - 4);
                if (!(lunGroupsHashTable.ContainsKey(lunGroupKey)))
                {
                    lunGroupsHashTable[lunGroupKey] = new ArrayList();
                    // lunGroupKeys keeps first-seen order, which Hashtable enumeration does not,
                    // so the distribution follows input order.
                    lunGroupKeys.Add(lunGroupKey);
                }
                ((ArrayList)lunGroupsHashTable[lunGroupKey]).Add(LunInfo);
            }

            string autoStripe = string.Empty;
            global.GetAttribute("AllocationStrategy", out autoStripe);
            int configFileStripeGroupCount = stripe.GetMediaStripeDisks().Count;

            // Example: a config with 2 groups passes when numOfStripeGroups is 2 and throws when
            // it is 3. A config with 1 group passes for any numOfStripeGroups.
            if ((configFileStripeGroupCount != numOfStripeGroups) && (configFileStripeGroupCount != 1))
            {
                throw new Exception("The number of stripe groups does not match the number of LUNs/rank. " +
                    "This configuration is not supported for expansion by bandwidth unless there is only one stripe group.");
            }

            // Compared after trimming and lowercasing. CreateCnfgFileForCapacityExpansion sets the
            // value Round, which this test rejects for multi-group configs.
            if ((configFileStripeGroupCount > 1) && (autoStripe.Trim().ToLower() != "fill"))
            {
                throw new Exception("This system does not have a 'Fill' allocation strategy and so has probably been expanded by capacity. " +
                    "This configuration is not supported for expansion by bandwidth.");
            }

            // For each stripegroup, distribute the LUNS for each rank into stripegroups, so that the luns from a single
            // rank are spread over the stripe groups.
            for (int i = 0; i < configFileStripeGroupCount; ++i)
            {
                foreach (string lunGroupKey in lunGroupKeys)
                {
                    ArrayList luns = (ArrayList)lunGroupsHashTable[lunGroupKey];
                    // Integer division, with the remainder going to the last group. For example, 9
                    // LUNs over 2 groups gives indices 0-3 to group 0 and 4-8 to group 1. With
                    // fewer LUNs than groups, lunsPerPartialRank is 0, and the last group receives
                    // them all.
                    int lunsPerPartialRank = luns.Count / configFileStripeGroupCount; // e.g. RAID 6 - with 8 luns/rank, 2 stripe groups, 4 disks go to each stripe group.
                    int lunsStartIndex = i * lunsPerPartialRank;
                    int lunsStopIndex = (i == configFileStripeGroupCount - 1) ? luns.Count - 1 : lunsStartIndex + lunsPerPartialRank - 1; // the last takes the rest
                    for (int lunIndex = lunsStartIndex; lunIndex <= lunsStopIndex; ++lunIndex)
                    {
                        String[] LunInfo = (String[])luns[lunIndex];
                        string numOfSectors = LunInfo[2];
                        string sectorSize = LunInfo[3];

                        // Disk type matching and creation repeat the single-group method, keyed on
                        // exact sector count and sector size strings.
                        DiskTypeSection diskTypeSection = config.GetDiskTypeSection();
                        ArrayList currentDiskTypeList = diskTypeSection.GetDiskTypeList();
                        bool bExist = false;
                        foreach (DiskType diskType in currentDiskTypeList)
                        {
                            if ((numOfSectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())) //Currently (already) exists in this config file, so we are 'expanding'
                            {
                                bExist = true;
                                Disk disk = //Next Disk at the current Disk Type
                                    new Disk(LunInfo[0], "UP", diskType.GetDiskType());
                                config.AddNewDisk(disk);

                                break;
                            }
                        }

                        if (!bExist) // New LUNs in this 'old' config file, so we are 'adding'
                        {
                            DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), numOfSectors, sectorSize);
                            config.AddNewDiskType(diskType);// Add New (Disk) Type to the DiskType Section of the new config file
                            Disk disk =                     //Add New Disk at the new DiskType  
                                new Disk(LunInfo[0], "UP", diskType.GetDiskType()); 
                            config.AddNewDisk(disk);
                        }

                        // The label is appended to group i's list only if it is not already there.
                        ArrayList diskGroupList = ((ArrayList)diskGroups[i]);
                        if (!(diskGroupList.Contains(LunInfo[0])))
                            diskGroupList.Add(LunInfo[0]);
                    }
                }
            }

            return config.ToString();
        }//End of CreateCnfgFileForBWExpansionEx


        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDiskList"></param>
        /// <returns></returns>
        public string CreateCnfgFileForCapacityExpansion(ArrayList newDiskList)
        {
            // Builds, without writing, a config that adds new disks as extra stripe groups as wide
            // as the current media stripe (GetNumOfDisksForMediaStripe). Disk types are reused or
            // created as in UpdateConfigFileForCapacityExpansion, and AllocationStrategy is set to
            // Round.
            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, true, m_bIsSummit, fileSystemName);
            StripeSection stripeSection = cnfgFile.GetStripeSection();
            ArrayList stripeDisksList = stripeSection.GetMediaStripeDisks();
            int diskNums = stripeSection.GetNumOfDisksForMediaStripe();

            if (newDiskList.Count < diskNums)
            {
                throw new System.Exception("There is not enough new LUNs to expand the file system by capacity.");
            }

            //Process disk information for new config file.
            foreach (string[] array in newDiskList)
            {
                string sectors = array[2];
                string sectorSize = array[3];
                DiskSection diskSection = cnfgFile.GetDiskSection();
                DiskTypeSection diskTypeSection = cnfgFile.GetDiskTypeSection();
                ArrayList diskTypeList = diskTypeSection.GetDiskTypeList();
                bool bExist = false;
                foreach (DiskType diskType in diskTypeList)
                {
                    if (sectors == diskType.GetSectors() && sectorSize == diskType.GetSectorSize())
                    {
                        bExist = true;
                        Disk disk = new Disk(array[0], "UP", diskType.GetDiskType());
                        AddNewDiskToDiskSection(cnfgFile, disk, diskSection);
                        break;
                    }
                }

                if (!bExist)
                {
                    DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + diskTypeSection.GetNextTypeIndex(), sectors, sectorSize);
                    cnfgFile.AddNewDiskType(diskType);
                    Disk disk = new Disk(array[0], "UP", diskType.GetDiskType());
                    AddNewDiskToDiskSection(cnfgFile, disk, diskSection);
                }
            }

            // Grouping example: width 2 with 5 new disks gives the groups {1,2} and {3,4}, and the
            // fifth disk is not placed in a stripe group. A group sharing any name with an
            // existing group is skipped by AddNewDisksToStripeSection.
            int i = 1;
            ArrayList tmpList = new ArrayList();
            foreach (string[] array in newDiskList)
            {
                tmpList.Add(array[0]);
                if (i % diskNums == 0)
                {
                    AddNewDisksToStripeSection(tmpList, stripeDisksList);
                    tmpList = new ArrayList();
                }
                i++;
            }

            cnfgFile.GetGlobalSection().SetAttribute("AllocationStrategy", "Round");

            return cnfgFile.ToString();
        }//End of CreateCnfgFileForCapacityExpansion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strConfigFileContent"></param>
        public void WriteNewConfigFileToDisk(string strConfigFileContent)
        {
            string fileSystemName = SnfsCommon.GetFileSystemName();
            // Overwrites the current .cfg directly, with no backup and no stop of the file system,
            // unlike SetCnfgFile.
            StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fileSystemName + ".cfg", false);
            sw.Write(strConfigFileContent);
            sw.Close();
        }//End of WriteNewConfigFileToDisk

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strConfigFileContent"></param>
        public void WriteBackupConfigFileToDisk(string strConfigFileContent)
        {
            string fileSystemName = SnfsCommon.GetFileSystemName();
            // Writes the text to <fs>.cfg.backup, replacing any earlier backup of that name.
            StreamWriter sw = new StreamWriter(m_cvfsRoot + "\\config\\" + fileSystemName + ".cfg.backup", false);
            sw.Write(strConfigFileContent);
            sw.Close();
        }//End of WriteBackupConfigFileToDisk

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string ExpandFS()
        {
            // One-step expansion. It requires caller credentials, stops the file system on other
            // servers and then locally, runs UpdateFileSystem against the .cfg already on disk,
            // and returns its output.
            UserCredentials userCredentials = (UserCredentials)System.Runtime.Remoting.Messaging.CallContext.GetData("UserCredentials");

            if (userCredentials == null)
            {
                throw new AuthenticationException("No user credentials found.");
            }

            StopServices(userCredentials);
            try
            {
                CvfsUtils.StopFileSystem(m_cvfsRoot);
                System.Threading.Thread.Sleep(2500);
            }
            catch (System.Exception exc)
            {
                throw new System.Exception("Failed to stop the file sytem before expansion. " + exc.Message);
            }

            return CvfsUtils.UpdateFileSystem(m_cvfsRoot);
        } //End of ExpandFS

        //New function for expanding file system
        /// <summary>
        /// 
        /// </summary>
        /// <param name="oldCfgFileStr"></param>
        /// <param name="newCfgFileStr"></param>
        /// <returns></returns>
        public string ExpandFsEx(string oldCfgFileStr, string newCfgFileStr)
        {
            // Applies a new config one media stripe group at a time. It parses the old and new
            // config texts and builds a working config from the new text, with the old membership
            // copied into every group the old config had. For each group index it restores that
            // group's new membership, writes the working config, stops the file system, runs
            // UpdateFileSystem, and restarts the server. Update outputs are joined with newlines.
            UserCredentials userCredentials = (UserCredentials)System.Runtime.Remoting.Messaging.CallContext.GetData("UserCredentials");

            if (userCredentials == null)
            {
                throw new AuthenticationException("No user credentials found.");
            }

            StopServices(userCredentials);

            string fileSystemName = SnfsCommon.GetFileSystemName();
            ConfigFile oldCnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fileSystemName);
            // oldCnfgFile and cnfgFile are separate instances parsed from the given texts.
            // m_cnfgFile is reloaded from the new text and serves only as the source of the new
            // groups.
            oldCnfgFile.SetConfigFile(m_cvfsRoot, oldCfgFileStr, m_bIsSummit, fileSystemName);

            System.Collections.ArrayList oldStripeDisksList = oldCnfgFile.GetStripeSection().GetMediaStripeDisks();

            m_cnfgFile.SetConfigFile(m_cvfsRoot, newCfgFileStr, m_bIsSummit, fileSystemName);
            System.Collections.ArrayList newStripeDisksList = m_cnfgFile.GetStripeSection().GetMediaStripeDisks();

            ConfigFile cnfgFile = new ConfigFile(m_cvfsRoot, false, m_bIsSummit, fileSystemName);
            cnfgFile.SetConfigFile(m_cvfsRoot, newCfgFileStr, m_bIsSummit, fileSystemName);
            System.Collections.ArrayList stripeDisksList = cnfgFile.GetStripeSection().GetMediaStripeDisks();

            // After this copy, groups that existed in the old config hold their old membership.
            // Groups beyond the old count keep the membership parsed from the new text.
            for (int index = 0; index < oldStripeDisksList.Count; index++)
            {
                stripeDisksList[index] = oldStripeDisksList[index];
            }

            string retStr = System.String.Empty;

            //Drives can be expanded by diskType group.
            for (int index = 0; index < newStripeDisksList.Count; index++)
            {
                // temp keeps the group's pre-swap list so a failure in this pass can put it back.
                ArrayList temp = (ArrayList)stripeDisksList[index];

                //expand one disk group at a time
                stripeDisksList[index] = newStripeDisksList[index];
                cnfgFile.WriteToFile();

                //stop fs service
                try
                {
                    CvfsUtils.StopFileSystem(m_cvfsRoot);
                    System.Threading.Thread.Sleep(2500);
                }
                catch (System.Exception exc)
                {
                    // At index 0 the whole old config is written back. At later indices only this
                    // group reverts, so earlier groups stay expanded in the written file.
                    if (index == 0)
                    {
                        oldCnfgFile.WriteToFile();
                    }
                    else
                    {
                        stripeDisksList[index] = temp;
                        cnfgFile.WriteToFile();
                    }
                    throw new System.Exception("Failed to stop the file sytem before expansion. " + exc.Message);
                }

                try
                {
                    retStr = retStr + CvfsUtils.UpdateFileSystem(m_cvfsRoot) + "\n";
                }
                catch (System.Exception exc)
                {
                    if (index == 0)
                    {
                        //When the first update fails, the cfg file is reverted to the pre-update condition.
                        oldCnfgFile.WriteToFile();
                        throw new System.Exception("Expanding the first stripe group failed." + " The cfg file has been reverted to the state it was in before expansion. You will need to reboot to get the file system back. You can retry the expansion after you unlabel the new disks.   " + exc.Message);
                    }
                    stripeDisksList[index] = temp;
                    cnfgFile.WriteToFile();
                    throw new System.Exception("Expanding a stripe group failed." + " The cfg file has been reverted to the known working state. Do not override the current cfg in anyway or you may destroy the file system. Please call IxmeZo service to finish the expansion manually. Do not retry the expansion." + "    " + exc.Message);
                }

                //Restart the file system services so that cvfs gets a claim on the disks properly.
                try
                {
                    // The server is stopped and started after every successful group update. A
                    // failure here is reported, but the config is not reverted.
                    CvfsUtils.StopFsServer(m_cvfsRoot);
                    System.Threading.Thread.Sleep(2500);     
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to stop the file sytem services after expansion. " + exc.Message);
                }

                //start fsCVFS
                try
                {
                    CvfsUtils.StartFsServer(m_cvfsRoot);
                    System.Threading.Thread.Sleep(2500);
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Failed to stop the file sytem servies after expansion. " + exc.Message);
                }
            }

            return retStr;
        }//End of ExpandFsEx


        /// <summary>
        /// Determine how many disks are in the existing file system (after expansion)
        /// </summary>
        /// <returns></returns>
        private int GetExistingDisks()
        {
            // Counts cvlabel -l -G lines that contain both SNFS and K2Disk, each past the line's
            // first character.
            int retNum = 0;

            string strOutput = Utils.ExecuteProc(m_cvfsRoot + "\\bin\\cvlabel", "-l -G");
            String[] chunks = strOutput.Split(new char[] { '\r', '\n' });
            foreach (string chunk in chunks)
            {
                int isSnfs = chunk.IndexOf("SNFS");
                int isK2Disk = chunk.IndexOf("K2Disk");

                if (isSnfs > 0 && isK2Disk > 0)
                {
                    retNum++;
                }
            }
            return retNum;
        }//End of GetExistingDisks

#region                Windows File Systems
        /// <summary>
        /// Create a Windows file system (NTFS or ReFS).
        /// </summary>
        /// <param name="diskNumber"></param>
        /// <param name="fileSystem"></param>
        /// <param name="blockSize"></param>
        /// <param name="label"></param>
        /// <param name="driveLetter"></param>
        public void CreateWindowsFileSystem(int diskNumber, String fileSystem, int blockSize, String label, char driveLetter)
        {
            // If no disk number is given, use the first unused LUN.
            if (diskNumber < 0)
            {
                // A negative diskNumber selects the first disk GetNewDisks(false) reports, taking
                // the number from its PhysicalDriveN name.
                try
                {
                    ArrayList newDisks = GetNewDisks(false);
                    if (newDisks.Count <= 0)
                        throw new Exception("No unused LUNs were discovered.");
                    diskNumber = Convert.ToInt32(((string[])newDisks[0])[1].Trim("PhysicalDrive".ToCharArray()));
                }
                catch (System.Exception exc)
                {
                    throw new System.Exception("Unable to infer drive number for creating a Windows file system. " + exc.Message);
                }
            }
            
            string[] disks = DiskPartUtils.GetDiskList();
            bool foundDisk = false;
            // DiskPart must list the disk as Disk N, compared case-insensitively, before any
            // script runs.
            String lookFor = String.Format("Disk {0}", diskNumber);
            foreach (string s1 in disks)
            {
                if (lookFor.Equals(s1, StringComparison.OrdinalIgnoreCase))
                    foundDisk = true;
            }
            if (!foundDisk)
                throw new Exception(String.Format("Requested disk number {0} was not found by DiskPart", diskNumber));

            List<String> script = new List<String>();
            // we also need to make the windows version online - select and then set attributes
            script.Add(String.Format("select disk {0}", diskNumber));
            // The first script clears the read-only attribute, runs clean (which removes all
            // partitions and data on the disk), and creates a single primary partition.
            script.Add("attributes disk clear readonly");

            script.Add("clean");
            
            script.Add("create partition primary");

            // Find volume device number
            script.Add("select partition 1");

            DiskPartUtils.DiskPartRunScript(script.ToArray());

            // The target volume is the first volume on that disk whose file system is reported as
            // RAW, meaning not yet formatted.
            DiskPartUtils.VolumeInfo[] volumes = DiskPartUtils.GetVolumes(diskNumber);
            int volumeNumber = -1;
            foreach (var v in volumes)
            {
                if (v.FS == "RAW")
                {
                    volumeNumber = v.number;
                    break;
                }
            }
            if (-1 == volumeNumber)
                throw new Exception("Failed to find appropriate volume to format.");

            script = new List<String>();

            script.Add(String.Format("select disk {0}", diskNumber));

            script.Add("select partition 1");

            script.Add(String.Format("select volume {0}", volumeNumber));

            // The second script selects that volume, quick-formats it with the given file system,
            // allocation unit and label, and assigns the drive letter. For example, NTFS, 65536,
            // Media and V produce format FS=NTFS UNIT=65536 LABEL="Media" QUICK followed by assign
            // letter V.
            script.Add(String.Format("format FS={0} UNIT={1} LABEL=\"{2}\" QUICK", fileSystem, blockSize, label));

            script.Add("assign letter "+driveLetter);

            DiskPartUtils.DiskPartRunScript(script.ToArray());
        }//End of CreateWindowsFileSystem
#endregion

    }
}
