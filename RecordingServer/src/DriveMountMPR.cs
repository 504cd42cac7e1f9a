/*
 * Maps network shares to local drive letters through WNetAddConnection2 and keeps the list of
 * drives this instance mapped. RemoveAll unmaps only those drives and then forgets them. A drive
 * that fails to map is logged with the Windows result code and is not listed, so RemoveAll never
 * touches it.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	/// <summary>
	/// Connects network shares to local drives through the Windows network API (mpr.dll), and
	/// disconnects them again.
	/// </summary>
	public class DriveMountMPR
	{
		/// <summary>
		/// The value given as NETRESOURCE.dwType so that the share is connected as a disk resource.
		/// </summary>
		private const uint RESOURCETYPE_DISK = 1;

		/// <summary>
		/// Only drives whose WNetAddConnection2 returned 0 are kept here, and each is kept once,
		/// because Add removes a drive before adding it again.
		/// </summary>
		private List<string> _drives = new List<string>();

		[DllImport("mpr.dll")]
		private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, uint flags);

		[DllImport("mpr.dll")]
		private static extern int WNetCancelConnection2(string name, uint flags, bool force);

		/// <summary>
		/// Connects the share to its drive; a drive connected here before is connected anew.
		/// </summary>
		public void Add(DriveMount driveMount)
		{
			// Remove returns true only for a drive this instance mapped earlier. That old
			// connection is cancelled with force before it is mapped again, whatever files are
			// open on it.
			if (_drives.Remove(driveMount.Drive))
			{
				WNetCancelConnection2(driveMount.Drive, 0, true);
			}

			NETRESOURCE netResource = new NETRESOURCE();
			netResource.dwType = RESOURCETYPE_DISK;
			netResource.lpLocalName = driveMount.Drive;
			netResource.lpRemoteName = driveMount.Path;
			// With Domain "CORP" and Username "rec" the account becomes "CORP\rec". With no domain
			// the bare username is passed.
			string username = string.IsNullOrEmpty(driveMount.Domain) ? driveMount.Username : driveMount.Domain + "\\" + driveMount.Username;

			// The flags are 0. A result of 0 is success, and any other value is a Windows error
			// code that is logged below.
			int result = WNetAddConnection2(ref netResource, driveMount.Password, username, 0);
			if (result == 0)
			{
				_drives.Add(driveMount.Drive);
				Logger.Add("DriveMountMPR", "Add", string.Format("Drive mounted: {0} {1}", driveMount.Drive, driveMount.Path), LogLevelType.Info);
			}
			else
			{
				Logger.Add("DriveMountMPR", "Add", string.Format("Unable to mount drive ({2}): {0} {1}", driveMount.Drive, driveMount.Path, result), LogLevelType.Error);
			}
		}

		public void RemoveAll()
		{
			foreach (string drive in _drives)
			{
				int result = WNetCancelConnection2(drive, 0, true);
				Logger.Add("DriveMountMPR", "RemoveAll", string.Format("Drive removed ({1}): {0}", drive, result), result == 0 ? LogLevelType.Info : LogLevelType.Error);
			}
			// The list is cleared even when some cancellations failed, so a later RemoveAll does
			// not retry them.
			_drives.Clear();
		}
	}
}
