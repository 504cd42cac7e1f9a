using System;
using System.Net;
using System.Xml.Linq;

namespace RecordingServerBase
{
	/// <summary>
	/// A camera to record, read from a Camera element of the Start command.
	/// </summary>
	public class Camera
	{
		public enum RecordingTypeEnum
		{
			Unknown,
			Bosch,
			VLC,
			FFMPEG
		}

		public enum CameraManufacturerEnum
		{
			Other,
			Bosch
		}

		/// <summary>
		/// The container of the recording, named as VLC and ffmpeg know it; it is also the file extension.
		/// </summary>
		public enum MuxerEnum
		{
			ts,
			mp4,
			mov,
			mkv,
			avi
		}

		public enum ResolutionEnum
		{
			QCIF,
			CIF,
			VGA,
			D1,
			HD720,
			HD1080
		}

		// width and height, in the order of ResolutionEnum
		private static readonly int[,] _resolutions = { { 176, 144 }, { 352, 288 }, { 640, 480 }, { 720, 576 }, { 1280, 720 }, { 1920, 1080 } };

		public int ID { get; private set; }

		public IPAddress IP { get; private set; }

		public RecordingTypeEnum RecordingType { get; private set; }

		public string RecordingTypeName { get; private set; }

		public long TimeoutInMS { get; private set; }

		public string Filename { get; private set; }

		public MuxerEnum Muxer { get; private set; }

		public string MuxerName { get; private set; }

		public CameraManufacturerEnum Manufacturer { get; private set; }

		public bool EnableAudio { get; private set; }

		public int StreamIndex { get; private set; }

		public string Username { get; private set; }

		public string Password { get; private set; }

		public bool EnableTranscoding { get; private set; }

		public string VideoCodecName { get; private set; }

		public string AudioCodecName { get; private set; }

		public int FPS { get; private set; }

		public ResolutionEnum Resolution { get; private set; }

		public static int GetWidthFromResolutionEnum(ResolutionEnum resolution)
		{
			return _resolutions[(int)resolution, 0];
		}

		public static int GetHeightFromResolutionEnum(ResolutionEnum resolution)
		{
			return _resolutions[(int)resolution, 1];
		}

		/// <summary>
		/// ID, IP, RecordingType, TimeoutInMS, Filename and Muxer are required; false when one is
		/// missing or invalid. An unknown RecordingType is kept as Unknown with its name.
		/// </summary>
		public bool FromXElement(XElement element)
		{
			try
			{
				ID = (int)element.Attribute("ID");
				IP = IPAddress.Parse((string)element.Attribute("IP"));
				RecordingTypeName = (string)element.Attribute("RecordingType");
				RecordingTypeEnum recordingType;
				RecordingType = Enum.TryParse(RecordingTypeName, true, out recordingType) ? recordingType : RecordingTypeEnum.Unknown;
				TimeoutInMS = (long)element.Attribute("TimeoutInMS");
				Filename = (string)element.Attribute("Filename") ?? throw new ArgumentException("Filename");
				MuxerName = (string)element.Attribute("Muxer");
				Muxer = (MuxerEnum)Enum.Parse(typeof(MuxerEnum), MuxerName, true);
				CameraManufacturerEnum manufacturer;
				Enum.TryParse((string)element.Attribute("Manufacturer"), true, out manufacturer);
				Manufacturer = manufacturer;
				EnableAudio = (bool?)element.Attribute("EnableAudio") ?? false;
				StreamIndex = (int?)element.Attribute("StreamIndex") ?? 1;
				Username = (string)element.Attribute("Username") ?? string.Empty;
				Password = (string)element.Attribute("Password") ?? string.Empty;
				EnableTranscoding = (bool?)element.Attribute("EnableTranscoding") ?? false;
				VideoCodecName = (string)element.Attribute("VideoCodecName");
				AudioCodecName = (string)element.Attribute("AudioCodecName");
				FPS = (int?)element.Attribute("FPS") ?? 0;
				Resolution = (ResolutionEnum)Enum.Parse(typeof(ResolutionEnum), (string)element.Attribute("Resolution") ?? "VGA", true);
				return true;
			}
			catch (Exception ex)
			{
				Resource.Logger.Add("Camera", "FromXElement", ex.Message, LogLevelType.Error);
				return false;
			}
		}
	}
}
