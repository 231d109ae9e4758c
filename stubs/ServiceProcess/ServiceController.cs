// Stand-in for Windows' service manager (System.ServiceProcess.ServiceController), a host these machines lack.
// A service is a file named after it in $STORAGEUTIL_SCRATCH/services (another machine's in a sub-folder named
// after that machine), holding its state (Running or Stopped); a service with no file is not installed: "not found".
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only four states are defined here; the real enum also has ContinuePending, PausePending and
    /// Paused.
    /// </summary>
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    public class ServiceController
    {
        private readonly string m_name;
        private readonly string m_machineName;
        private readonly string m_file;
        private ServiceControllerStatus? m_status;

        public ServiceController(string name) : this(name, ".") { }

        public ServiceController(string name, string machineName)
        {
            m_name = name;
            m_machineName = machineName;
            bool local = machineName == "." || string.Equals(machineName, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            m_file = Path.Combine(Environment.GetEnvironmentVariable("STORAGEUTIL_SCRATCH") ?? "", "services", local ? "" : machineName, name);
        }

        /// <summary>The state as last read; Refresh reads it again.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (m_status == null)
                {
                    if (!File.Exists(m_file))
                    {
                        throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", m_name, m_machineName));
                    }
                    m_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(m_file).Trim());
                }
                return m_status.Value;
            }
        }

        public void Start() { Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "start"); }

        public void Stop() { Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "stop"); }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to, string verb)
        {
            Refresh();
            if (Status != from)
            {
                throw new InvalidOperationException(string.Format("Cannot {0} service {1} on computer '{2}'.", verb, m_name, m_machineName));
            }
            // The state here goes straight to Running or Stopped. Windows passes through
            // StartPending or StopPending first, so WaitForStatus here returns on its first check.
            File.WriteAllText(m_file, to.ToString());
        }

        public void Refresh() { m_status = null; }

        public void WaitForStatus(ServiceControllerStatus status) { WaitForStatus(status, TimeSpan.MaxValue); }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            for (Refresh(); Status != status; Refresh())
            {
                if (watch.Elapsed > timeout)
                {
                    throw new TimeoutException(string.Format("Time out has expired and the operation has not been completed ({0} is {1}).", m_name, Status));
                }
                Thread.Sleep(250);
            }
        }
    }
}
