using System;
using System.Collections;

namespace IxmeZo.Utility.ServerUtil
{
    public class FsBrowser
    {
        public static void OpenFolder(string folder, out ArrayList files, out ArrayList folders) { throw new NotImplementedException(); }
    }
}
