/*
 * Forwards log messages to the AppServerLog COM component, tagging each with a severity type. The
 * constructor creates the component and a per-instance identity, and SetSource then registers
 * owner information through the owner interface. Each short overload forwards to a detailed method
 * with an empty file name, line zero and zero duration, and the detailed methods call LogMsgEx.
 */
using System;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	/// <summary>
	/// Implements ILogger
	/// </summary>
	public class Logger : MarshalByRefObject, ILogger
	{
		private Interop.AppServerLog.IAppServerLogOwner		_iLogOwner;
		private Interop.AppServerLog.AppServerLog			_log;

		// SuiteId, LocalUser, source, GUID are passed to the logger
		private string											_guid;
		private string											_suite;
		private const string									LOCAL_USER = "StorageUtility";
		private string											_source = "StorageUtility";
	

		/// <summary>constructor</summary>
		public Logger()
		{
			// Create the object
			_log =  new Interop.AppServerLog.AppServerLog();
			// The same object is used through its owner interface, and SetSource relies on this
			// reference.
			_iLogOwner = (Interop.AppServerLog.IAppServerLogOwner) _log;
			
			// This overrides the field initializer, so the source stays empty until SetSource is
			// called.
			_source = string.Empty;
      
			// Genetate the GUID
			_guid = Guid.NewGuid().ToString("N");

			// Create generic Suite Id
			_suite = LOCAL_USER + _guid.Substring(20, 12);
		}

		/// <summary>
		/// used when class is called thru dcomcnfg
		/// </summary>
		/// <param name="source"></param>
		public void SetSource(string source)
		{
			// Populate the rest of the info
			_source = source;
			// Owner info uses the passed source and the suite built in the constructor. The
			// suite's tail is the last 12 of the 32 hex digits of the N-format GUID. Calling this
			// again re-registers with the new source.
			_iLogOwner.SetOwnerInfo(_suite, LOCAL_USER, _source, _guid, 0, 0);
		}

		#region ILogger Members
	
		public void LogError(int errorCode, string file, int linNum, int duration, string message)
		{
			_log.LogMsgEx(errorCode, Interop.AppServerLog.EntryPointMsgType.eErrorMsg, 
				file, linNum, duration, message);
		}

		public void LogWarning(string file, int linNum, int duration, string message)
		{
			_log.LogMsgEx(0, Interop.AppServerLog.EntryPointMsgType.eWarningMsg, 
				file, linNum, duration, message);
		}

		public void LogDebug(string file, int linNum, int duration, string message)
		{
			_log.LogMsgEx(0, Interop.AppServerLog.EntryPointMsgType.eDebugMsg, 
				file, linNum, duration, message);
		}

		public void LogInfo(string file, int linNum, int duration, string message)
		{
			// Info messages are sent with the status message type.
			_log.LogMsgEx(0, Interop.AppServerLog.EntryPointMsgType.eStatusMsg, 
				file, linNum, duration, message);
		}


		public void LogError(string message)
		{
			// The detailed and short overloads share names; this one fills in a fixed error code.
			LogError(unchecked((int)0x8000ffff), message);
		}


		public void LogError(int errorCode, string message)
		{
			LogError(errorCode, string.Empty, 0, 0, message);
		}

		public void LogWarning(string message)
		{
			LogWarning(string.Empty, 0, 0, message);
		}

		public void LogDebug(string message)
		{
			LogDebug(string.Empty, 0, 0, message);
		}

		public void LogInfo(string message)
		{
			LogInfo(string.Empty, 0, 0, message);
		}
		#endregion
	}
}
