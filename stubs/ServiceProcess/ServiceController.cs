using System;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    public class ServiceController
    {
        public ServiceController(string name) { throw new NotImplementedException(); }
        public ServiceController(string name, string machineName) { throw new NotImplementedException(); }
        public ServiceControllerStatus Status { get { throw new NotImplementedException(); } }
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void Refresh() { throw new NotImplementedException(); }
        public void WaitForStatus(ServiceControllerStatus status) { throw new NotImplementedException(); }
        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout) { throw new NotImplementedException(); }
    }
}
