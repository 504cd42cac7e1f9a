/*
 * Opens a connection to a UNC path with explicit credentials through NetUseAdd at info level 2,
 * and closes it with NetUseDel. The path is remembered so that NetUseDelete and Dispose can undo
 * the connection. _connected tracks whether the connection is believed open, and LastError keeps
 * the raw result of the last call. Dispose deletes the connection only while _connected is true.
 */
using System;
using System.Runtime.InteropServices;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	/// <summary>
	/// Connects a UNC path with credentials, without a drive, through the Windows network API
	/// (netapi32.dll); LastError holds the result of the last call.
	/// </summary>
	public class UNCAccessWithCredentials : IDisposable
	{
		/// <summary>
		/// -1 reinterpreted as a uint, passed as ui2_asg_type.
		/// </summary>
		private const uint USE_WILDCARD = unchecked((uint)-1);
		/// <summary>
		/// Passed to NetUseDel as the force condition, so the connection is removed even while in
		/// use.
		/// </summary>
		private const uint USE_LOTS_OF_FORCE = 2;

		/// <summary>
		/// The fields are laid out in declaration order with Unicode strings, in the field order
		/// NetUseAdd expects for info level 2.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct USE_INFO_2
		{
			public string ui2_local;
			public string ui2_remote;
			public string ui2_password;
			public uint ui2_status;
			public uint ui2_asg_type;
			public uint ui2_refcount;
			public uint ui2_usecount;
			public string ui2_username;
			public string ui2_domainname;
		}

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int NetUseAdd(string uncServerName, uint level, ref USE_INFO_2 buf, out uint parmError);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern int NetUseDel(string uncServerName, string useName, uint forceCondition);

		private string _path;
		private bool _connected;

		public int LastError { get; private set; }

		public bool NetUseWithCredentials(string path, string username, string domain, string password)
		{
			// The path is stored before the call, so a later NetUseDelete targets this path even
			// if the connection fails.
			_path = path;

			USE_INFO_2 useInfo = new USE_INFO_2();
			useInfo.ui2_remote = path;
			useInfo.ui2_username = username;
			useInfo.ui2_domainname = domain;
			useInfo.ui2_password = password;
			useInfo.ui2_asg_type = USE_WILDCARD;
			useInfo.ui2_usecount = 1;

			uint parmError;
			// Level 2 tells NetUseAdd to read the buffer as USE_INFO_2, and the null server name
			// targets the local computer. A result of 0 means connected.
			LastError = NetUseAdd(null, 2, ref useInfo, out parmError);
			_connected = LastError == 0;
			if (_connected)
			{
				Logger.Add("UNCAccessWithCredentials", "NetUseWithCredentials", string.Format("Connected to UNC Path: {0}", path), LogLevelType.Info);
			}
			return _connected;
		}

		public bool NetUseDelete()
		{
			LastError = NetUseDel(null, _path, USE_LOTS_OF_FORCE);
			// _connected stays true only when it was connected and the deletion failed. For
			// example, true with LastError 0 becomes false, which logs as Info and returns true.
			_connected = _connected && LastError != 0;
			Logger.Add("UNCAccessWithCredentials", "NetUseDelete", string.Format("Disconnected from UNC Path ({1}): {0}", _path, LastError), _connected ? LogLevelType.Error : LogLevelType.Info);
			return !_connected;
		}

		public void Dispose()
		{
			// This guard keeps Dispose from calling NetUseDel for a connection that never opened
			// or was already deleted.
			if (_connected)
			{
				NetUseDelete();
			}
		}
	}
}
