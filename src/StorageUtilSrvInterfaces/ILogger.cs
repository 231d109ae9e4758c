/*
 * Declares four log levels: error, warning, debug and info. Each takes a message alone, or a
 * message with file, linNum and duration, and only errors may also take an error code.
 */
using System;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces
{
    /// <summary>
    /// Writes to the AppServer log.
    /// </summary>
    public interface ILogger
    {
        void LogError(int errorCode, string file, int linNum, int duration, string message);
        void LogWarning(string file, int linNum, int duration, string message);
        void LogDebug(string file, int linNum, int duration, string message);
        void LogInfo(string file, int linNum, int duration, string message);
        void LogError(string message);
        void LogError(int errorCode, string message);
        void LogWarning(string message);
        void LogDebug(string message);
        void LogInfo(string message);
    }
}
