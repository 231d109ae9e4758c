using System;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class MediaDBUtils
    {
        public static void ReInitializeDB() { throw new NotImplementedException(); }
        public static int SearchUnreferencedMovies(string mxDir) { throw new NotImplementedException(); }
        public static string DeleteUnreferencedMovies(string mxDir) { throw new NotImplementedException(); }
    }
}
