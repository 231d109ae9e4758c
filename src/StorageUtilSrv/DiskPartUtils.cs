using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Runs DiskPart scripts and reads its answers.
    /// </summary>
    class DiskPartUtils
    {
        public class VolumeInfo
        {
            public int number;
            public string FS;
        }

        /// <summary>
        /// "Disk N" for each disk DiskPart lists.
        /// </summary>
        public static string[] GetDiskList()
        {
            ArrayList disks = new ArrayList();
            foreach (Match match in Regex.Matches(DiskPartRunScript(new string[] { "list disk" }), @"^\*?\s*(Disk \d+)", RegexOptions.Multiline))
            {
                disks.Add(match.Groups[1].Value);
            }
            return (string[])disks.ToArray(typeof(string));
        }

        /// <summary>
        /// Runs the script (diskpart /s) and returns what DiskPart says; a failing script throws.
        /// </summary>
        public static string DiskPartRunScript(string[] script)
        {
            string strScriptFile = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(strScriptFile, script);
                int exitCode;
                string strOutput = Utils.ExecuteProc("diskpart", "/s \"" + strScriptFile + "\"", out exitCode);
                if (exitCode != 0)
                {
                    throw new System.Exception("DiskPart failed: " + strOutput);
                }
                return strOutput;
            }
            finally
            {
                File.Delete(strScriptFile);
            }
        }

        /// <summary>
        /// The volumes of the disk, from the table in DiskPart's details of the disk.
        /// </summary>
        public static VolumeInfo[] GetVolumes(int diskNumber)
        {
            string[] lines = DiskPartRunScript(new string[] { "select disk " + diskNumber, "detail disk" }).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            ArrayList volumes = new ArrayList();
            int header = Array.FindIndex(lines, line => line.Trim().StartsWith("Volume ###"));
            if (header >= 0)
            {
                // The dashes under the header give the columns: Volume ###, Ltr, Label, Fs, ...
                MatchCollection columns = Regex.Matches(lines[header + 1], "-+");
                for (int i = header + 2; i < lines.Length; i++)
                {
                    string line = lines[i].PadRight(lines[header + 1].Length);
                    VolumeInfo volume = new VolumeInfo();
                    volume.number = System.Convert.ToInt32(line.Substring(columns[0].Index, columns[0].Length).Trim().Substring("Volume ".Length));
                    volume.FS = line.Substring(columns[3].Index, columns[3].Length).Trim();
                    volumes.Add(volume);
                }
            }
            return (VolumeInfo[])volumes.ToArray(typeof(VolumeInfo));
        }
    }
}
