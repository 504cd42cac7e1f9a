using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	/// <summary>
	/// Records the RTSP stream of one camera with ffmpeg.exe and reads ffmpeg's progress reports.
	/// </summary>
	internal class FFMPEGRecorder
	{
		private Camera _camera;
		private int _timeStamp;
		private Stopwatch _startDelayWatch;
		private long _startDelay;
		private Process _process;
		private bool _stopping;
		private bool _firstFrame;
		private string _lastMessage;

		public event EventHandler OnSendStatus;

		public event EventHandler OnErrorRecordingStopped;

		/// <param name="timeStamp">the TimeStamp of the Start command, in seconds since 1970 (UTC): written as the creation time of the video</param>
		/// <param name="startDelayWatch">the server's watch, on which startDelay and the StartDelay of the recording are read</param>
		/// <param name="startDelay">the time on startDelayWatch at which the Start command arrived</param>
		public FFMPEGRecorder(Camera camera, int timeStamp, Stopwatch startDelayWatch, long startDelay)
		{
			_camera = camera;
			_timeStamp = timeStamp;
			_startDelayWatch = startDelayWatch;
			_startDelay = startDelay;

			IsRecording = false;
		}

		public Camera Camera
		{
			get { return _camera; }
		}

		public bool IsRecording { get; private set; }

		/// <summary>
		/// Milliseconds from the Start command to the start of ffmpeg, and once the first frame is
		/// written, to that frame.
		/// </summary>
		public long StartDelay { get; private set; }

		/// <summary>
		/// Milliseconds of video written.
		/// </summary>
		public long Duration { get; private set; }

		public long Frame { get; private set; }

		public int FPS { get; private set; }

		/// <summary>
		/// Bytes written.
		/// </summary>
		public long Size { get; private set; }

		/// <summary>
		/// kbit/s.
		/// </summary>
		public int Bitrate { get; private set; }

		public bool Start()
		{
			try
			{
				string credentials = string.Empty;
				if (_camera.Username.Length > 0 &&
					_camera.Password.Length > 0)
				{
					credentials = string.Format("{0}:{1}@", Uri.EscapeDataString(_camera.Username), Uri.EscapeDataString(_camera.Password));
				}

				string url;
				if (_camera.Manufacturer == Camera.CameraManufacturerEnum.Bosch)
				{
					url = string.Format("rtsp://{0}{1}/?inst={2}{3}", credentials, _camera.IP, _camera.StreamIndex, _camera.EnableAudio ? "&enableaudio=1&audio_line=1" : string.Empty);
				}
				else
				{
					url = string.Format("rtsp://{0}{1}/axis-media/media.amp", credentials, _camera.IP);
				}

				string codecs = "-c copy";
				if (_camera.EnableTranscoding == true)
				{
					codecs = string.Format("-c:v {0} -r {1} -s {2}x{3} -c:a {4}", _camera.VideoCodecName, _camera.FPS,
						Camera.GetWidthFromResolutionEnum(_camera.Resolution), Camera.GetHeightFromResolutionEnum(_camera.Resolution), _camera.AudioCodecName);
				}

				string metadata = string.Empty;
				if (_timeStamp > 0)
				{
					DateTime creationTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_timeStamp);
					metadata = string.Format("-metadata creation_time={0:yyyy-MM-ddTHH:mm:ssZ}", creationTime);
				}

				string arguments = string.Format("-hide_banner -nostats -rtsp_transport tcp -i \"{0}\" {1} {2} -progress pipe:1 -y \"{3}.{4}\"",
					url, codecs, metadata, _camera.Filename, _camera.Muxer);
				Logger.Add("FFMPEGRecorder", "Start", string.Format("FFMPEG Arguments: {0}", arguments), LogLevelType.Debug);

				_process = FFMPEGInfo.CreateProcess(arguments);
				_process.EnableRaisingEvents = true;
				_process.Exited += ProcessExited;
				_process.Start();
				// on threads of their own: under Mono each asynchronous read holds a pool thread, which the server's timers wait for
				StartReading(_process.StandardOutput, ReadProgress);
				StartReading(_process.StandardError, ReadMessage);

				StartDelay = _startDelayWatch.ElapsedMilliseconds - _startDelay;
				IsRecording = true;

				return true;
			}
			catch (Exception ex)
			{
				Logger.Add("FFMPEGRecorder", "Start", ex.ToString(), LogLevelType.Error);
				return false;
			}
		}

		/// <summary>
		/// Asks ffmpeg to quit, so that it finishes the file.
		/// </summary>
		public void Stop()
		{
			try
			{
				_stopping = true;
				if (_process != null && !_process.HasExited)
				{
					_process.StandardInput.Write("q");
					if (!_process.WaitForExit(10000))
					{
						_process.Kill();
					}
				}
				IsRecording = false;
			}
			catch (Exception ex)
			{
				Logger.Add("FFMPEGRecorder", "Stop", ex.ToString(), LogLevelType.Error);
			}
		}

		private static void StartReading(StreamReader reader, Action<string> readLine)
		{
			new Thread(() =>
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					readLine(line);
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Reads the key=value lines of "-progress"; each report ends with its "progress" line.
		/// </summary>
		private void ReadProgress(string line)
		{
			string[] pair = line.Split('=');
			if (pair.Length != 2)
			{
				return;
			}

			double value;
			double.TryParse(pair[1].Replace("kbits/s", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
			switch (pair[0])
			{
				case "frame":
					Frame = (long)value;
					break;
				case "fps":
					FPS = (int)value;
					break;
				case "bitrate":
					Bitrate = (int)value;
					break;
				case "total_size":
					Size = (long)value;
					break;
				case "out_time_us":
					Duration = (long)value / 1000;
					break;
				case "progress":
					if (!_firstFrame && Frame > 0)
					{
						_firstFrame = true;
						StartDelay = _startDelayWatch.ElapsedMilliseconds - _startDelay - Duration;
					}
					if (OnSendStatus != null)
					{
						OnSendStatus(this, EventArgs.Empty);
					}
					break;
			}
		}

		private void ReadMessage(string line)
		{
			_lastMessage = line;
			Logger.Add("FFMPEGRecorder", "ReadMessage", line, LogLevelType.Debug);
		}

		private void ProcessExited(object sender, EventArgs e)
		{
			IsRecording = false;
			if (!_stopping)
			{
				Logger.Add("FFMPEGRecorder", "ProcessExited", string.Format("FFMPEG stopped recording \"{0}.{1}\": {2}", _camera.Filename, _camera.Muxer, _lastMessage), LogLevelType.Error);
				if (OnErrorRecordingStopped != null)
				{
					OnErrorRecordingStopped(this, EventArgs.Empty);
				}
			}
		}
	}
}
