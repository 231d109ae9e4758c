using System;
using System.Collections;
using System.IO;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// The media database in the profile folder (mxDir): mediadb holds a file per movie, naming a line each the
    /// media files of the movie, which are in the media folder.
    /// </summary>
    class MediaDBUtils
    {
        private const string STR_MX_DIR = "C:\\profile";

        /// <summary>
        /// A new file system holds no media: the database loses all its movies.
        /// </summary>
        public static void ReInitializeDB()
        {
            Delete(new ArrayList(GetFiles(STR_MX_DIR, "mediadb")), "movies");
        }

        public static int SearchUnreferencedMovies(string mxDir)
        {
            return GetUnreferencedMovies(mxDir).Count;
        }

        public static string DeleteUnreferencedMovies(string mxDir)
        {
            return Delete(GetUnreferencedMovies(mxDir), "movies");
        }

        /// <summary>
        /// The movies naming a media file that is not in the media folder.
        /// </summary>
        private static ArrayList GetUnreferencedMovies(string mxDir)
        {
            ArrayList mediaFiles = new ArrayList();
            foreach (FileInfo mediaFile in GetFiles(mxDir, "media"))
            {
                mediaFiles.Add(mediaFile.Name);
            }

            ArrayList movies = new ArrayList();
            foreach (FileInfo movie in GetFiles(mxDir, "mediadb"))
            {
                foreach (string mediaFile in GetMediaFiles(movie))
                {
                    if (!mediaFiles.Contains(mediaFile))
                    {
                        movies.Add(movie);
                        break;
                    }
                }
            }
            return movies;
        }

        /// <summary>
        /// The media files no movie names.
        /// </summary>
        internal static ArrayList GetUnreferencedFiles(string mxDir)
        {
            ArrayList referenced = new ArrayList();
            foreach (FileInfo movie in GetFiles(mxDir, "mediadb"))
            {
                referenced.AddRange(GetMediaFiles(movie));
            }

            ArrayList files = new ArrayList();
            foreach (FileInfo mediaFile in GetFiles(mxDir, "media"))
            {
                if (!referenced.Contains(mediaFile.Name))
                {
                    files.Add(mediaFile);
                }
            }
            return files;
        }

        internal static string Delete(ArrayList files, string what)
        {
            string strDeleted = "";
            foreach (FileInfo file in files)
            {
                file.Delete();
                strDeleted = strDeleted + "\r\n" + file.Name;
            }
            return "Deleted " + files.Count + " " + what + "." + strDeleted;
        }

        private static FileInfo[] GetFiles(string mxDir, string folder)
        {
            return new DirectoryInfo(mxDir + "\\" + folder).GetFiles();
        }

        private static ArrayList GetMediaFiles(FileInfo movie)
        {
            ArrayList mediaFiles = new ArrayList();
            foreach (string line in File.ReadAllLines(movie.FullName))
            {
                if (line.Trim().Length > 0)
                {
                    mediaFiles.Add(line.Trim());
                }
            }
            return mediaFiles;
        }
    }
}
