/*
 * Wraps one recorder object, which can be a Bosch, VLC or FFMPEG recorder, behind a single
 * interface. Each query and each start or stop call is dispatched by a runtime type test on
 * RecorderItem. Recorders built through the parameterised constructors each take a sequence number
 * from a counter that all instances share. Only FFMPEG recorders are hooked up for events: their
 * status reports update the start delay and duration kept here and are passed on as this class's
 * own events, but only while a connected client connection is set, whereas their error reports are
 * passed on every time. Start and Stop log their outcome, and any exception they catch is logged
 * as fatal instead of being thrown.
 */
using RecordingServerBase;
using RecordingServerBase.Resource;
using Vlc.DotNet.Core;

namespace RecordingServer
{
    using TcpLib;

    internal class Recorder
    {
        /// <summary>
        /// Shared by every Recorder, and only the IndexCounter getter reads and advances it, under
        /// _lockObject. It starts at zero, so the first recorder created through the two-argument
        /// constructor gets index 0.
        /// </summary>
        private static int _indexCounter;
        private static object _lockObject = new object();

        #region index counter

        /// <summary>
        /// Reading this property has a side effect, because each read uses up a number, so the
        /// constructor reads it exactly once per recorder.
        /// </summary>
        public int IndexCounter
        {
            get
            {
                lock (_lockObject)
                {
                    // Hands out the current value and advances the shared counter, so every read
                    // yields a new number. The lock object is static like the counter, so two
                    // recorders built at the same time on different threads get different numbers.
                    return _indexCounter++;
                }
            }
        }

        #endregion

        #region local variables

        public delegate void FFMPEGStartdelayEventHander(object sender, System.EventArgs e);
        public event FFMPEGStartdelayEventHander OnFFMPEGStartdelayChanged;

        public delegate void RecorderErrorEventHander(object sender, System.EventArgs e);
        public event RecorderErrorEventHander OnRecorderError;

        public delegate void RecorderStatusChangedEventHander(object sender, System.EventArgs e);

        public event RecorderStatusChangedEventHander OnRecorderStatusChanged;

        #endregion

        #region properties

        /// <summary>
        /// The runtime type of this object alone decides which branch each member below takes. With
        /// null or any other type, they fall back to their defaults: "Unknown", false, 0, an empty
        /// string or null. Events are subscribed only in the constructor, so assigning an FFMPEG
        /// recorder here later leaves it unhooked.
        /// </summary>
        public object RecorderItem { get; set; }

        public int RecorderIndex { get; set; }

        public string SenderIP { get; set; }

        public System.Guid SenderGUID { get; set; }

        public long TimeOut { get; set; }

        public string CameraIP { get; set; }

        public int CameraID { get; set; }

        /// <summary>
        /// Only the status handler reads this. While it is null or not connected, status reports
        /// still refresh the stored delay and duration but raise no events.
        /// </summary>
        public TcpConnection Connection { get; set; }

        /// <summary>
        /// Copied from the FFMPEG recorder's StartDelay in Start and whenever a status report
        /// brings a different value. It is -1 until then, as set by the default constructor.
        /// </summary>
        public long FFMPEGStartDelay { get; internal set; }

        /// <summary>
        /// Refreshed on every FFMPEG status report, whether or not a connection is present, and
        /// stays 0 for the other recorder kinds.
        /// </summary>
        public long FFMPEGRecordingDuration { get; internal set; }

        #endregion

        #region constructors

        /// <summary>
        /// Sets the defaults the other constructors build on. The start delay of -1 means the first
        /// status report that carries any other delay counts as a change.
        /// </summary>
        public Recorder()
        {
            this.SenderGUID = System.Guid.Empty;
            this.FFMPEGStartDelay = -1;
        }

        /// <summary>
        /// Only an FFMPEG recorder gets its status and error events subscribed, while Bosch and VLC
        /// recorders get no subscription. Each call draws a new RecorderIndex from the shared
        /// counter.
        /// </summary>
        public Recorder(long timeout, object recorder)
            : this()
        {
            this.TimeOut = timeout;
            this.RecorderItem = recorder;

            if (IsFFMPEGRecorder)
            {
                GetFFMPEGRecorder.OnSendStatus += RecorderOnSendStatus;
                GetFFMPEGRecorder.OnErrorRecordingStopped += RecorderOnErrorRecordingStopped;
            }

            this.RecorderIndex = this.IndexCounter;
        }

        /// <summary>
        /// Chains through the two-argument constructor, so event subscription and index assignment
        /// happen first and the identifying fields are filled in after them.
        /// </summary>
        public Recorder(long timeout, object recorder, string senderIP, int cameraID, string cameraIP, System.Guid senderGUID)
            : this(timeout, recorder)
        {
            this.SenderIP = senderIP;
            this.CameraIP = cameraIP;
            this.SenderGUID = senderGUID;
            this.CameraID = cameraID;
        }

        #endregion

        #region recorder

        public bool IsVlcRecorder
        {
            get
            {
                if (this.RecorderItem != null && this.RecorderItem is VLCRecorder)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsBoschRecorder
        {
            get
            {
                if (RecorderItem != null && RecorderItem is BoschRecorder)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsFFMPEGRecorder
        {
            get
            {
                if (this.RecorderItem != null && this.RecorderItem is FFMPEGRecorder)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the item cast to VLCRecorder, or null for any other kind, which is why the
        /// members below test IsVlcRecorder before calling it.
        /// </summary>
        public VLCRecorder GetVlcRecorder
        {
            get
            {
                if (this.RecorderItem != null && this.RecorderItem is VLCRecorder)
                {
                    return this.RecorderItem as VLCRecorder;
                }
                return null;
            }
        }

        public BoschRecorder GetBoschRecorder
        {
            get
            {
                if (this.RecorderItem != null && this.RecorderItem is BoschRecorder)
                {
                    return this.RecorderItem as BoschRecorder;
                }
                return null;
            }
        }

        public FFMPEGRecorder GetFFMPEGRecorder
        {
            get
            {
                if (this.RecorderItem != null && this.RecorderItem is FFMPEGRecorder)
                {
                    return this.RecorderItem as FFMPEGRecorder;
                }
                return null;
            }
        }

        #endregion

        #region recorder type

        /// <summary>
        /// Checks Bosch, then VLC, then FFMPEG, and the name returned is the type label used in the
        /// start and stop log lines.
        /// </summary>
        public string Type
        {
            get
            {
                if (this.IsBoschRecorder)
                {
                    return "Bosch";
                }
                if (this.IsVlcRecorder)
                {
                    return "Vlc";
                }
                if (this.IsFFMPEGRecorder)
                {
                    return "FFMPEG";
                }
                return "Unknown";
            }
        }

        #endregion

        #region isRecording

        /// <summary>
        /// Asks the wrapped recorder, and reports false rather than throwing when no recognised
        /// recorder is set.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                if (this.IsBoschRecorder)
                {
                    return GetBoschRecorder.IsRecording;
                }

                if (this.IsVlcRecorder)
                {
                    return GetVlcRecorder.IsRecording;
                }

                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.IsRecording;
                }

                return false;
            }
        }

        #endregion

        #region ffmpeg status

        /// <summary>
        /// Frame, FPS, Size and Bitrate come only from an FFMPEG recorder, and Bosch and VLC
        /// recorders report 0 for all four.
        /// </summary>
        public long Frame
        {
            get
            {
                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.Frame;
                }

                return 0;
            }
        }

        public int FPS
        {
            get
            {
                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.FPS;
                }

                return 0;
            }
        }

        public long Size
        {
            get
            {
                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.Size;
                }

                return 0;
            }
        }

        public int Bitrate
        {
            get
            {
                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.Bitrate;
                }

                return 0;
            }
        }

        #endregion

        #region recording location

        /// <summary>
        /// Gives the camera's base name without an extension, or an empty string when no recognised
        /// recorder is set.
        /// </summary>
        public string FileName
        {
            get
            {
                if (IsBoschRecorder)
                {
                    return GetBoschRecorder.Camera.Filename;
                }

                if (this.IsVlcRecorder)
                {
                    return GetVlcRecorder.Camera.Filename;
                }

                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.Camera.Filename;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Joins the camera's Filename and MuxerName with a dot, so Filename "cam1" with MuxerName
        /// "mp4" gives "cam1.mp4".
        /// </summary>
        public string FileNameWithExtension
        {
            get
            {
                if (this.IsBoschRecorder)
                {
                    var recorder = this.GetBoschRecorder;
                    return string.Format("{0}.{1}", recorder.Camera.Filename, recorder.Camera.MuxerName);
                }

                if (this.IsVlcRecorder)
                {
                    var recorder = this.GetVlcRecorder;
                    return string.Format("{0}.{1}", recorder.Camera.Filename, recorder.Camera.MuxerName);
                }

                if (this.IsFFMPEGRecorder)
                {
                    var recorder = this.GetFFMPEGRecorder;
                    return string.Format("{0}.{1}", recorder.Camera.Filename, recorder.Camera.MuxerName);
                }

                return string.Empty;
            }
        }
        #endregion

        #region camera params

        /// <summary>
        /// Null when no recognised recorder is set, and Start and Stop check for this before
        /// building the file name for their log lines.
        /// </summary>
        public Camera RecorderCamera
        {
            get
            {
                if (IsBoschRecorder)
                {
                    return GetBoschRecorder.Camera;
                }

                if (this.IsVlcRecorder)
                {
                    return GetVlcRecorder.Camera;
                }

                if (this.IsFFMPEGRecorder)
                {
                    return GetFFMPEGRecorder.Camera;
                }

                return null;
            }
        }

        #endregion

        #region start / stop

        /// <summary>
        /// Because the item has one runtime type, at most one branch runs. For FFMPEG the start
        /// delay is copied right after starting, so FFMPEGStartDelay holds the recorder's value
        /// before any status report arrives.
        /// </summary>
        public bool Start()
        {
            bool result = false;
            try
            {
                if (IsBoschRecorder)
                {
                    result = GetBoschRecorder.Start();
                }

                if (IsVlcRecorder)
                {
                    result = GetVlcRecorder.Start();
                }

                if (this.IsFFMPEGRecorder)
                {
                    var recorder = GetFFMPEGRecorder;
                    result = recorder.Start();
                    this.FFMPEGStartDelay = recorder.StartDelay;
                }

                // Used for the log line only, and built from Filename and Muxer joined by a dot.
                // It stays empty when no camera is available.
                var fileName = string.Empty;
                if (this.RecorderCamera != null)
                {
                    fileName = string.Format("{0}.{1}", this.RecorderCamera.Filename, this.RecorderCamera.Muxer);
                }

                // The file name line is logged only when the start call returned true.
                if (result)
                {
                    Logger.Add("Recorder", "Start", string.Format("Recorder started: Type: {0}, Camera IP: {1}, Sender IP: {2}, Recorder ID: {3}", this.Type, this.CameraIP, this.SenderIP, this.RecorderIndex), LogLevelType.Info);
                    Logger.Add("Recorder", "Start", string.Format("Filename: \"{0}\"", fileName), LogLevelType.Info);
                }
                else
                {
                    Logger.Add("Recorder", "Start", string.Format("Recorder started: Type: {0}, Camera IP: {1}, Sender IP: {2}, Recorder ID: {3}", this.Type, this.CameraIP, this.SenderIP, this.RecorderIndex), LogLevelType.Info);
                }
            }
            catch (System.Exception ex)
            {
                // An exception from the start call or from logging is logged as fatal and
                // swallowed. The method then returns the result reached so far, which is false if
                // the start call itself threw.
                Logger.Add("Recorder", "Start", ex.ToString(), LogLevelType.Fatal);
            }
            return result;
        }

        /// <summary>
        /// isTimeout only changes the wording of the log line, and the stop call is the same either
        /// way.
        /// </summary>
        public void Stop(bool isTimeout)
        {
            try
            {
                if (IsBoschRecorder)
                {
                    GetBoschRecorder.Stop();
                }

                if (IsVlcRecorder)
                {
                    GetVlcRecorder.Stop();
                }

                if (IsFFMPEGRecorder)
                {
                    GetFFMPEGRecorder.Stop();
                }

                var camera = string.Empty;
                if (RecorderCamera != null)
                {
                    camera = string.Format("{0}.{1}", RecorderCamera.Filename, RecorderCamera.Muxer);
                }

                if (isTimeout)
                {
                    Logger.Add("Recorder", "Stop", string.Format("Recording timeout - Recorder stopped: Type: {0}, Camera IP: {1}, Sender IP: {2}, Recorder ID: {3}", this.Type, this.CameraIP, this.SenderIP, this.RecorderIndex), LogLevelType.Info);
                    // The file name line is skipped when no camera was available.
                    if (camera != string.Empty)
                    {
                        Logger.Add("Recorder", "Stop", string.Format("Filename: \"{0}\"", camera), LogLevelType.Info);
                    }
                }
                else
                {
                    Logger.Add("Recorder", "Stop", string.Format("Recorder stopped: Type: {0}, Camera IP: {1}, Sender IP: {2}, Recorder ID: {3}", this.Type, this.CameraIP, this.SenderIP, this.RecorderIndex), LogLevelType.Info);
                    if (camera != string.Empty)
                    {
                        Logger.Add("Recorder", "Stop", string.Format("Filename: \"{0}\"", camera), LogLevelType.Info);
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Exceptions are logged as fatal and not rethrown, so callers get no sign that
                // stopping failed.
                Logger.Add("Recorder", "Stop", ex.ToString(), LogLevelType.Fatal);
            }
        }

        #endregion

        #region ffmpeg events

        #region recorder status

        /// <summary>
        /// Handles each status report from the wrapped FFMPEG recorder. If the stored delay is -1
        /// and a report brings 250, the stored value becomes 250 and a change is flagged, while a
        /// second report of 250 flags nothing. As a result, OnFFMPEGStartdelayChanged fires only
        /// when the delay actually changes.
        /// </summary>
        void RecorderOnSendStatus(object sender, System.EventArgs e)
        {
            try
            {
                var startDelayChanged = false;

                // The sender is expected to be the FFMPEG recorder subscribed in the constructor.
                // Any exception in this handler, including one from the event handlers raised
                // below, is caught and logged as fatal.
                var recorder = sender as FFMPEGRecorder;
                if (recorder.StartDelay != this.FFMPEGStartDelay)
                {
                    this.FFMPEGStartDelay = recorder.StartDelay;
                    startDelayChanged = true;
                }

                this.FFMPEGRecordingDuration = recorder.Duration;

                // Events go out only over a live connection, but the stored values update either
                // way. A delay change seen while disconnected is therefore never raised later,
                // since the stored value already matches.
                if (this.Connection != null && this.Connection.IsConnected)
                {
                    if (startDelayChanged && OnFFMPEGStartdelayChanged != null)
                    {
                        OnFFMPEGStartdelayChanged(this, System.EventArgs.Empty);
                    }

                    // Raised on every report while connected, and after the delay event when both
                    // fire.
                    if (OnRecorderStatusChanged != null)
                    {
                        OnRecorderStatusChanged(this, System.EventArgs.Empty);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Add("Recorder", "RecorderOnSendStatus", ex.ToString(), LogLevelType.Fatal);
            }
        }

        #endregion

        #region error

        /// <summary>
        /// Passes on this wrapper as the sender, as the server's handler reads it, and is not gated
        /// on the client connection.
        /// </summary>
        void RecorderOnErrorRecordingStopped(object sender, System.EventArgs e)
        {
            // The recorder's own event arguments are passed through unchanged.
            if (OnRecorderError != null)
            {
                OnRecorderError(this, e);
            }
        }

        #endregion

        #endregion
    }
}
