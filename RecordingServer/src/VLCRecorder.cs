/*
 * Records one camera's RTSP stream to a file through a hidden VLC control. Start builds the stream
 * URL and the VLC media options from the camera's settings, sets them on the control and starts
 * playback. IsRecording tracks the state between calls. Stop halts and disposes the control that
 * the constructor created.
 */
using System;
using System.Windows.Forms;

using Vlc.DotNet.Forms;
using Vlc.DotNet.Core.Medias;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	internal class VLCRecorder
	{
		private Camera _camera;
		private VlcControl _vlcControl;

		public VLCRecorder(Camera camera)
		{
			_camera = camera;
			_vlcControl = new VlcControl();
			// The control only drives the stream output and is never shown.
			_vlcControl.Visible = false;

			IsRecording = false;
		}

		public Camera Camera
		{
			get { return _camera; }
		}

		public bool IsRecording
		{
			get;
			internal set;
		}

		public bool Start()
		{
			try
			{
				string url = string.Empty;

				if (_camera.Manufacturer == Camera.CameraManufacturerEnum.Bosch)
				{
					if (_camera.EnableAudio == true)
						url = string.Format("rtsp://{0}/?inst={1}&enableaudio=1&audio_line=1", _camera.IP.ToString(), _camera.StreamIndex.ToString());
					else
						url = string.Format("rtsp://{0}/?inst={1}", _camera.IP.ToString(), _camera.StreamIndex.ToString());
				}
				else
				{
					url = string.Format("rtsp://{0}/axis-media/media.amp", _camera.IP.ToString());
				}

				LocationMedia media = new LocationMedia(new Uri(url).ToString());
				media.AddOption(":http-reconnect");
				media.AddOption(":network-caching=1000");
				media.AddOption(":sout-mux-caching=20000");
				// Credentials are added only when both the user name and the password are
				// non-empty.
				if (_camera.Username.Length > 0 &&
					_camera.Password.Length > 0)
				{
					media.AddOption(":rtsp-user=" + _camera.Username);
					media.AddOption(":rtsp-pwd=" + _camera.Password);
				}

				// Filename "cam1" with Muxer "mp4" gives cam1.mp4, which is the destination file
				// of the stream output.
				string filename = string.Format("{0}.{1}", _camera.Filename, _camera.Muxer);

				string recordOptions;
				if (_camera.EnableTranscoding == true)
				{
					// Doubled braces are literal braces in string.Format. This chain re-encodes to
					// the camera's codecs, frame rate and resolution before muxing to the file.
					recordOptions = string.Format(":sout=#transcode{{vcodec={0},fps={1},width={2},height={3},acodec={4},scale=1,channels=1,audio-sync}}:standard{{access=file,mux={5},dst=\"{6}\"}}",
						_camera.VideoCodecName, _camera.FPS, Camera.GetWidthFromResolutionEnum(_camera.Resolution), Camera.GetHeightFromResolutionEnum(_camera.Resolution), _camera.AudioCodecName,
						_camera.Muxer, filename);
				}
				else
				{
					// Without transcoding, the stream is muxed straight into the file unchanged.
					recordOptions = string.Format(":sout=#std{{access=file,dst=\"{0}\",mux={1}}}", filename, _camera.Muxer);
				}
				media.AddOption(recordOptions);

				_vlcControl.Media = media;
				Logger.Add("VLCRecorder", "Start", string.Format("RecordOptions: {0}", recordOptions), LogLevelType.Debug);

				_vlcControl.Play();

				IsRecording = true;

				return true;
			}
			catch (Exception ex)
			{
				// On failure IsRecording keeps its earlier value and the caller gets false.
				Logger.Add("VLCRecorder", "Start", ex.ToString(), LogLevelType.Error);
				return false;
			}
		}

		public void Stop()
		{
			try
			{
				_vlcControl.Stop();
				_vlcControl.Dispose();
				IsRecording = false;
			}
			catch (Exception ex)
			{
				Logger.Add("VLCRecorder", "Stop", ex.ToString(), LogLevelType.Error);
			}
		}
	}
}
