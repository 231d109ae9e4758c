/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
using System.ServiceProcess;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    class DirList
    {
        public DirList()
        {

        }
    }
}
