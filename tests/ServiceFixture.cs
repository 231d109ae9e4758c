/*
 * Starts the service through the stubs' start script once for the whole Service collection and
 * gives tests remoting proxies to its objects. The constructor registers a TCP client channel and
 * creates a scratch folder. It then passes the scratch path and the executable's path to the
 * script through environment variables and blocks until the script prints a first line naming port
 * 8086. Get builds a proxy from the fixed URL plus an object URI, and the three properties call it
 * on every access. SignIn sets or clears the credentials carried in the call context, and Dispose
 * stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageUtilSrv.Tests
{
    /// <summary>
    /// Starts the service once, as the README's start script starts it, in a scratch folder,
    /// and hands out its objects over TCP on loopback.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Url = "tcp://localhost:8086/";
        public readonly string Scratch = Path.Combine(Path.GetTempPath(), "storageutilsrv-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Four levels up from the folder holding the test binaries, where the start script and the
        /// stub data live.
        /// </summary>
        public readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        private readonly Process m_service;

        public ServiceFixture()
        {
            // Registering a second channel named tcp would throw, so a channel already present is
            // reused.
            if (ChannelServices.GetChannel("tcp") == null)
            {
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            }
            Directory.CreateDirectory(Scratch);
            var start = new ProcessStartInfo("bash", Path.Combine(Stubs, "start-service.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["STORAGEUTIL_SCRATCH"] = Scratch;
            start.EnvironmentVariables["STORAGEUTIL_EXE"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StorageUtilSrv.exe");
            m_service = Process.Start(start);
            // ReadLine blocks until the script writes its first line; null means the output closed
            // before any line came.
            string line = m_service.StandardOutput.ReadLine();
            Assert.True(line != null && line.Contains("8086"), "The service did not start: " + line);
        }

        public T Get<T>(string uri)
        {
            // Activator.GetObject only builds a proxy; the service is not contacted until the
            // first method call on it.
            return (T)Activator.GetObject(typeof(T), Url + uri);
        }

        public IFileSystemMgr2 FileSystemMgr => Get<IFileSystemMgr2>("FileSystemMgr");
        public IStorageMgr2 StorageMgr => Get<IStorageMgr2>("StorageMgr");
        public ILogger Logger => Get<ILogger>("Logger");

        /// <summary>Sets the caller's credentials for the calls that follow (null: none).</summary>
        public static void SignIn(string user, params string[] roles)
        {
            // The slot is freed first, so passing null leaves the call context with no
            // credentials.
            CallContext.FreeNamedDataSlot("UserCredentials");
            if (user != null)
            {
                CallContext.SetData("UserCredentials", new UserCredentials(user, roles));
            }
        }

        public void Dispose()
        {
            if (!m_service.HasExited)
            {
                m_service.Kill();
            }
            // Waits so the process has exited before Dispose returns, whether it was killed or had
            // already stopped.
            m_service.WaitForExit();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
