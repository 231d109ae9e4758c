// Stand-in for the AppServer log's COM interop (Interop.AppServerLog), a host these machines lack.
// Each message is one line in the log file that the APPSERVER_LOG setting (environment) names.
using System;
using System.IO;

namespace Interop.AppServerLog
{
    public enum EntryPointMsgType
    {
        eErrorMsg,
        eWarningMsg,
        eStatusMsg,
        eDebugMsg
    }

    public interface IAppServerLogOwner
    {
        void SetOwnerInfo(string suiteId, string localUser, string source, string guid, int processId, int threadId);
    }

    public class AppServerLog : IAppServerLogOwner
    {
        private static readonly object s_lock = new object();
        private string m_owner = string.Empty;

        public void SetOwnerInfo(string suiteId, string localUser, string source, string guid, int processId, int threadId)
        {
            m_owner = string.Join(",", suiteId, localUser, source, guid, processId, threadId);
        }

        public void LogMsgEx(int errorCode, EntryPointMsgType msgType, string file, int lineNum, int duration, string message)
        {
            string logFile = Environment.GetEnvironmentVariable("APPSERVER_LOG") ?? "C:\\logs\\AppServerLog.txt";
            string line = string.Join("\t", DateTime.Now.ToString("s"), msgType, errorCode.ToString("x8"), m_owner, file, lineNum, duration, message);
            lock (s_lock)
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
    }
}
