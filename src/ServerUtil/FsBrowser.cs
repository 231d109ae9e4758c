using System;
using System.Collections;
using System.IO;

namespace IxmeZo.Utility.ServerUtil
{
    /// <summary>
    /// Browses the server's file system for a remote caller.
    /// </summary>
    public class FsBrowser
    {
        /// <summary>
        /// Lists a folder: the names of its files and the names of its sub folders.
        /// </summary>
        public static void OpenFolder(string folder, out ArrayList files, out ArrayList folders)
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            files = new ArrayList();
            folders = new ArrayList();
            foreach (FileInfo file in dir.GetFiles())
            {
                files.Add(file.Name);
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                folders.Add(sub.Name);
            }
        }
    }
}
