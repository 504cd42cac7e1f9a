using System;
using System.Xml.Linq;

namespace RecordingServerBase
{
	/// <summary>
	/// A network share to connect, read from a DriveMount element: as a drive (DosDevice), or by its
	/// UNC path alone (Share).
	/// </summary>
	public class DriveMount
	{
		public enum MountType
		{
			DosDevice,
			Share
		}

		public MountType Type { get; private set; }

		/// <summary>
		/// The local drive, such as "R:", of a DosDevice mount.
		/// </summary>
		public string Drive { get; private set; }

		public string Path { get; private set; }

		public string Username { get; private set; }

		public string Domain { get; private set; }

		public string Password { get; private set; }

		public bool FromXElement(XElement element)
		{
			try
			{
				Type = (MountType)Enum.Parse(typeof(MountType), (string)element.Attribute("Type"), true);
				Drive = (string)element.Attribute("Drive");
				Path = (string)element.Attribute("Path");
				Username = (string)element.Attribute("Username");
				Domain = (string)element.Attribute("Domain");
				Password = (string)element.Attribute("Password");
				return Path != null && (Type == MountType.Share || Drive != null);
			}
			catch (Exception ex)
			{
				Resource.Logger.Add("DriveMount", "FromXElement", ex.Message, LogLevelType.Error);
				return false;
			}
		}
	}
}
