using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// Hosts FileSystemMgr, StorageMgr and Logger as remoting objects, as App.config sets them up.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);

            foreach (IChannel channel in ChannelServices.RegisteredChannels)
            {
                foreach (string url in ((IChannelReceiver)channel).GetUrlsForUri(""))
                {
                    Console.WriteLine("StorageUtilSrv is listening on " + url);
                }
            }

            Thread.Sleep(Timeout.Infinite);
        }//End of Main
    }
}
