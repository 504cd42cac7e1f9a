/*
 * Records one stream of a Bosch camera to a file through the Bosch SDK's StreamRecorder, which is
 * given the camera's IP, credentials, stream index and audio setting. Start creates a new
 * StreamRecorder each time and sets IsRecording only once recording has begun. Stop stops and
 * disposes that recorder. Both methods log any exception and do not rethrow it.
 */
using System;

using BoschVideoSdk;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	internal class BoschRecorder
	{
		private Camera _camera;
		private StreamRecorder _recorder;

		public BoschRecorder(Camera camera)
		{
			_camera = camera;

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
				// The extension is the muxer's enum name, so Filename "cam1" with Muxer mp4 gives
				// "cam1.mp4".
				string filename = string.Format("{0}.{1}", _camera.Filename, _camera.Muxer);

				_recorder = new StreamRecorder(_camera.IP.ToString(), _camera.Username, _camera.Password);
				_recorder.Start(_camera.StreamIndex, _camera.EnableAudio, filename);
				Logger.Add("BoschRecorder", "Start", string.Format("Recording stream {0} of {1} to \"{2}\"", _camera.StreamIndex, _camera.IP, filename), LogLevelType.Debug);

				// This is reached only when the StreamRecorder constructor and Start did not
				// throw. On an exception IsRecording keeps its previous value.
				IsRecording = true;

				return true;
			}
			catch (Exception ex)
			{
				Logger.Add("BoschRecorder", "Start", ex.ToString(), LogLevelType.Error);
				return false;
			}
		}

		public void Stop()
		{
			try
			{
				_recorder.Stop();
				_recorder.Dispose();
				IsRecording = false;
			}
			catch (Exception ex)
			{
				Logger.Add("BoschRecorder", "Stop", ex.ToString(), LogLevelType.Error);
			}
		}
	}
}
