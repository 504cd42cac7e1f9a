/*
 * Runs a TCP command server that receives XML commands from clients, starts and stops camera
 * recorders, mounts drives and shares, runs video edit batches, and answers each command with an
 * XML Response packet on the same connection. A BackgroundWorker accepts clients and wires each
 * TcpConnection to OnPacketReceived, which parses the packet, reads its Type attribute and
 * dispatches to a handler and then to a matching Send method. The active recorders live in one
 * pool guarded by a lock on _recordingTimer, shared by the command handlers, the status queries
 * and a one-second timer that stops recorders past their deadline. Deadlines and the TimeRemaining
 * values sent to clients are measured against one shared stopwatch. Start must run before commands
 * arrive, because it starts the listener, the stopwatches and the accept loop; Stop undoes all of
 * this.
 */
using RecordingServerBase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using TcpLib;

namespace RecordingServer
{
    public class Server
    {
        /// <summary>
        /// Clients accepted by the accept loop; entries are removed when a connection reports
        /// Closed or Lost, and the whole list is closed and cleared in Stop.
        /// </summary>
        private List<TcpConnection> _connections = new List<TcpConnection>();
        private BackgroundWorker _connectionThread;
        private UTF8Encoding _encoding = new UTF8Encoding();
        private TcpListener _listener;
        /// <summary>
        /// Fires RecordingTimerTick once a second between Start and Stop; the timer object also
        /// serves as the lock for every read or change of the _recorder pool.
        /// </summary>
        private System.Threading.Timer _recordingTimer;
        /// <summary>
        /// Created in the constructor and due at once, then every 3600000 ms, which is one hour, so
        /// it runs even before Start is called.
        /// </summary>
        private System.Threading.Timer _reportTimer;
        /// <summary>
        /// Started in Start; OnPacketReceived reads it when a packet arrives and passes that
        /// reading, together with the watch itself, to FFMPEG recorders.
        /// </summary>
        private Stopwatch _startDelayWatch;
        /// <summary>
        /// The pool of active recorders; it is only changed under lock (_recordingTimer), and
        /// StopAllRecordings swaps in a fresh list instead of clearing it.
        /// </summary>
        private List<Recorder> _recorder = new List<Recorder>();
        /// <summary>
        /// Common clock for recorder deadlines: each Recorder.TimeOut is an absolute reading of
        /// this watch, so it is only restarted when the pool is empty and no deadline depends on
        /// it.
        /// </summary>
        private Stopwatch _recorderTimeout = new Stopwatch();
        private bool _vlcInitDone;
        private bool _boschInitDone;
        /// <summary>
        /// Virtual (DosDevice) drive mounts added by MountDrives; Stop removes all of them.
        /// </summary>
        private DriveMountMPR _drives = new DriveMountMPR();
        /// <summary>
        /// Network shares connected by MountDrives, keyed by their path so the same path is not
        /// connected twice; Stop deletes and disposes each of them.
        /// </summary>
        private Dictionary<string, UNCAccessWithCredentials> _uncList = new Dictionary<string, UNCAccessWithCredentials>();
        /// <summary>
        /// Gates the hourly report and the report sent from Stop; it starts as false and nothing
        /// shown here sets it.
        /// </summary>
        private bool _autoSendReport = false;

        public event LogEventHandler OnLogEntry;

        public event RecorderCountEventHandler OnRecorderCountChanged;

        /// <summary>
        /// Reads and writes the shared Resource.LogLevel, so a change here also affects the
        /// threshold a SetLogLevel command changes.
        /// </summary>
        public LogLevelType LogLevel
        {
            get { return Resource.LogLevel; }
            set { Resource.LogLevel = value; }
        }

        public string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format("{0}.{1}.{2}.0", version.Major, version.Minor, version.Build);
            }
        }

        /// <summary>
        /// Only builds the listener, timers and accept worker. No socket is opened and no recording
        /// timer runs until Start, but the report timer is armed here.
        /// </summary>
        public Server()
        {
            LogLevel = LogLevelType.Info;

            // Listens on TCP port 4001 on every local interface once Start calls _listener.Start.
            _listener = new TcpListener(new IPEndPoint(IPAddress.Any, 4001));
            // Created without a due time, so it stays idle until Start calls Change with a
            // one-second period.
            _recordingTimer = new System.Threading.Timer(RecordingTimerTick);
            _reportTimer = new System.Threading.Timer(ReportTimerTick);
            // A due time of 0 makes the first report check run immediately on a thread-pool
            // thread.
            _reportTimer.Change(dueTime: 0, period: 3600000);
            _connectionThread = new BackgroundWorker();
            _connectionThread.WorkerSupportsCancellation = true;
            _connectionThread.DoWork += ConnectionThreadDoWork;
        }

        /// <summary>
        /// Sends the log by mail only when automatic reports are enabled and the logger has
        /// recorded an error; otherwise the tick does nothing.
        /// </summary>
        private void ReportTimerTick(Object state)
        {
            if (_autoSendReport && Resource.Logger.HasError)
            {
                Resource.SendLog("reports@mail.example", "Recording Server Report", true);
            }
        }

        /// <summary>
        /// Stops every recorder whose absolute deadline has passed and drops it from the pool,
        /// under the same lock the command handlers use so the pool cannot change during the scan.
        /// </summary>
        private void RecordingTimerTick(Object state)
        {
            lock (_recordingTimer)
            {
                var stopped = new List<Recorder>();

                //check if recorder has timed out
                try
                {
                    // Stopped recorders are only collected here and removed after the loop,
                    // because removing from a List during foreach would throw
                    // InvalidOperationException.
                    foreach (Recorder recorder in _recorder)
                    {
                        // Example: a recorder created when the clock read 5000 ms with a camera
                        // timeout of 60000 ms has TimeOut 65000 and is stopped by the first tick
                        // that reads more than 65000.
                        if (_recorderTimeout.ElapsedMilliseconds > recorder.TimeOut)
                        {
                            recorder.Stop(isTimeout: true);

                            //find recorder to be deleted
                            stopped.Add(recorder);
                        }
                    }
                }
                catch
                {
                    // If Stop or the enumeration throws, the catch ends the scan; only the
                    // recorders collected up to that point are removed on this tick.
                    Resource.Logger.Add("Server", "RecordingTimerTick", "Recorder timeout failed", LogLevelType.Warning);
                }

                //remove recorders that have been stopped
                if (stopped.Count > 0)
                {
                    // Removal happens inside the lock, and the count event is raised only when at
                    // least one recorder was actually stopped.
                    foreach (var rec in stopped)
                    {
                        _recorder.Remove(rec);
                    }
                    this.OnRecorderChanged();
                }
            }
        }

        /// <summary>
        /// Passes XmlLogger entries on to this server's OnLogEntry subscribers with the server as
        /// sender; it is attached in Start and detached in Stop.
        /// </summary>
        private void ResourceOnLogEntry(object sender, LogEntryEventArgs e)
        {
            if (OnLogEntry != null)
            {
                OnLogEntry(this, e);
            }
        }

        /// <summary>
        /// Raises the count event with the current pool size and CommandType.GetRecorderCount;
        /// callers invoke it after each change to the pool.
        /// </summary>
        private void OnRecorderChanged()
        {
            if (OnRecorderCountChanged != null)
            {
                OnRecorderCountChanged(this, new RecorderCountEventArgs(_recorder.Count, CommandType.GetRecorderCount));
            }
        }

        /// <summary>
        /// Brings the server up in a fixed order: the clocks start before the listener and the
        /// accept loop, so any packet that arrives already finds _startDelayWatch running. Any
        /// exception is logged, and the rest of the sequence is skipped.
        /// </summary>
        public void Start()
        {
            try
            {
                XmlLogger.OnLogEntry += ResourceOnLogEntry;

                // A new watch is created on each Start, so start-delay readings begin at zero for
                // this run.
                _startDelayWatch = Stopwatch.StartNew();

                // Stopwatch.Start keeps the elapsed time of an earlier run; the clock is reset
                // only by Restart in StartRecording when the pool is empty.
                _recorderTimeout.Start();
                _listener.Start();
                // Runs ConnectionThreadDoWork on a worker thread; it returns at once, and the loop
                // keeps accepting until cancellation is requested.
                _connectionThread.RunWorkerAsync();
                // Begins the timeout checks now, with a tick every 1000 ms.
                _recordingTimer.Change(dueTime: 0, period: 1000);
                // A missing player or SDK only logs a warning; startup continues, and the results
                // are stored in the init flags.
                _vlcInitDone = VlcPlayerHelper.InitVlcPlayer();
                if (!_vlcInitDone)
                {
                    Resource.Logger.Add("Server", "Start", "VLC Player not found", LogLevelType.Warning);
                }
                _boschInitDone = BoschSDKHelper.InitBoschSDK();
                if (!_boschInitDone)
                {
                    Resource.Logger.Add("Server", "Start", "Bosch SDK not found", LogLevelType.Warning);
                }

                //determine ffmpeg version
                var ffmpeg = new FFMPEGInfo();
                // The "Server started" entry is logged here only when FFMPEG is missing; otherwise
                // it is logged from FFMPEGOnVersionChanged after the version has been reported.
                if (!ffmpeg.IsInstalled)
                {
                    Resource.Logger.Add("Server", "Start", "FFMPEG not found", LogLevelType.Warning);
                    Resource.Logger.Add("Server", "Start", "Server started", LogLevelType.Info);
                }
                else
                {
                    // The handler is attached before GetVersion so the version report is not
                    // missed.
                    ffmpeg.OnVersionChanged += FFMPEGOnVersionChanged;
                    ffmpeg.GetVersion();
                }
                // Reports the current pool size to listeners as soon as the server is up.
                this.OnRecorderChanged();
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "Start", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Logs the FFMPEG version that FFMPEGInfo reports, then the startup message that Start
        /// defers until this point.
        /// </summary>
        private void FFMPEGOnVersionChanged(object sender, string e)
        {
            Resource.Logger.Add("Server", "FFMPEGOnVersionChanged", string.Format("FFMPEG Version: {0}", e), LogLevelType.Info);
            Resource.Logger.Add("Server", "FFMPEGOnVersionChanged", "Server started", LogLevelType.Info);
        }

        /// <summary>
        /// Tears the server down in reverse order: timeouts stop first, then all recorders, then
        /// the accept loop, the listener, client connections, helper libraries and mounts. Any
        /// exception outside the inner guarded steps is logged and ends the shutdown.
        /// </summary>
        public void Stop()
        {
            try
            {
                _startDelayWatch.Stop();
                // A due time and period of -1 disable the timer, so no timeout tick can run while
                // the recorders are being stopped below.
                _recordingTimer.Change(dueTime: -1, period: -1);
                _recorderTimeout.Stop();
                // Stops and drops every recorder and raises the count event; the returned list is
                // not used here.
                StopAllRecordings();
                try
                {
                    // This only sets CancellationPending; the loop sees it once AcceptTcpClient
                    // returns or throws.
                    _connectionThread.CancelAsync();
                }
                catch
                {
                    Resource.Logger.Add("Server", "Stop", "unable to stop connection thread", LogLevelType.Error);
                }
                try
                {
                    // Stopping the listener makes a blocked AcceptTcpClient throw, so the accept
                    // loop reaches its cancellation check and exits.
                    _listener.Stop();
                }
                catch
                {
                    Resource.Logger.Add("Server", "Stop", "unable to stop tcp listener", LogLevelType.Error);
                }
                // Only connections still in the Connected state are closed; an exception from
                // Close is swallowed so the remaining connections are still closed.
                foreach (var connection in _connections)
                {
                    if (connection.ConnectionState == ConnectionStates.Connected)
                    {
                        try
                        {
                            connection.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                // The list is cleared in one step after the loop, so the foreach above never
                // enumerates a list that is changing.
                _connections.Clear();
                VlcPlayerHelper.DisposeVlcPlayer();
                BoschSDKHelper.DisposeBoschSDK();
                _drives.RemoveAll();
                // Each share is disconnected and disposed on its own; a failure is logged and the
                // loop goes on with the next share.
                foreach (var pair in _uncList)
                {
                    try
                    {
                        pair.Value.NetUseDelete();   
                        pair.Value.Dispose(); 
                    }
                    catch
                    {
                        Resource.Logger.Add("Server", "Stop", "closing drive mount failed", LogLevelType.Error);
                    }
                }
                // A new dictionary replaces the old one, so a later Start and MountDrives connect
                // every share again.
                _uncList = new Dictionary<string,UNCAccessWithCredentials>();

                // Logged before the handler is detached, so OnLogEntry subscribers still receive
                // the stop message.
                Resource.Logger.Add("Server", "Stop", "Server stopped", LogLevelType.Info);
                XmlLogger.OnLogEntry -= ResourceOnLogEntry;

                // Sends a final report through the same check as the hourly timer, so mail is sent
                // only if errors were logged.
                if(_autoSendReport)
                {
                    ReportTimerTick(null);
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "Stop", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Accept loop on the BackgroundWorker thread. It blocks in AcceptTcpClient, wraps each
        /// client in a TcpConnection with the server's handlers attached, and adds it to
        /// _connections.
        /// </summary>
        private void ConnectionThreadDoWork(Object sender, DoWorkEventArgs e)
        {
            while (!_connectionThread.CancellationPending)
            {
                try
                {
                    TcpClient incomingClient = null;
                    try
                    {
                        // If the accept throws, for example because Stop has stopped the listener,
                        // the loop continues and checks CancellationPending again.
                        incomingClient = _listener.AcceptTcpClient();
                    }
                    catch
                    {
                        continue;
                    }
                    if (incomingClient != null)
                    {
                        // The connection is built with arguments 0 and 4 and a four-byte header,
                        // and its handlers are attached before SetTcpClient, so state changes
                        // raised while the client is attached are already handled.
                        TcpConnection connection = new TcpConnection(0, 4);
                        connection.Header = new byte[4];
                        connection.OnConnectionStateChanged += OnConnectionStateChanged;
                        connection.OnError += OnError;
                        connection.OnPacketReceived += OnPacketReceived;

                        connection.SetTcpClient(incomingClient);
                        // Added after SetTcpClient; from then on OnConnectionStateChanged can
                        // remove it again when the client goes away.
                        _connections.Add(connection);
                        Resource.Logger.Add("Server", "ConnectionThreadDoWork", string.Format("Client connected: SenderIP: {0}", connection.RemoteIPAddress), LogLevelType.Info);
                    }
                }
                catch (Exception ex)
                {
                    Resource.Logger.Add("Server", "ConnectionThreadDoWork", ex.ToString(), LogLevelType.Error);
                }
            }
        }

        /// <summary>
        /// Entry point for every client command. It decodes the packet as UTF-8 XML, reads the
        /// required Type attribute and the optional SenderGUID, dispatches on Type, and answers on
        /// the same connection. Any exception, such as malformed XML or a missing Type attribute,
        /// is logged and no response is sent.
        /// </summary>
        private void OnPacketReceived(Object sender, PacketReceivedEventArgs e)
        {
            try
            {
                //record time in ms when packet is received
                //used to calculate video file start delay
                var timeReceived = _startDelayWatch.ElapsedMilliseconds; 

                bool allCameras = false;

                // The whole payload is treated as one XML document with a root element whose
                // attributes carry the command.
                var aPacket = _encoding.GetString(e.Data, 0, e.Data.Length);
                var doc = XDocument.Parse(aPacket);
                var connection = (sender as TcpConnection);
                // Reading Value throws when Type is absent; that exception is caught at the end of
                // this method and logged.
                string type = doc.Root.Attribute("Type").Value;
                Guid senderGuid = Guid.Empty;
                // A missing SenderGUID leaves Guid.Empty; an unparsable one is logged, and
                // TryParse still leaves Guid.Empty, so handling goes on as if no sender was given.
                if (doc.Root.Attribute("SenderGUID") != null && !Guid.TryParse(doc.Root.Attribute("SenderGUID").Value, out senderGuid))
                {
                    Resource.Logger.Add("Server", "OnPacketReceived", "Invalid Sender GUID", LogLevelType.Error);
                }

                // The GetLog, GetRecorderCount and GetRecordingStatus commands are left out of the
                // info log; every other command is logged with the sender's IP, Type and GUID.
                if (type != "GetLog" && type != "GetRecorderCount" && type != "GetRecordingStatus")
                {
                    Resource.Logger.Add("Server", "OnPacketReceived", String.Format("Command received: Sender IP: {0}, Command Type: {1}, SenderGuid: {2}", connection.RemoteIPAddress, type, senderGuid), LogLevelType.Info);
                }

                bool emailsend = false;
                switch (type)
                {
                    case "Start":
                        // timeReceived is passed on as the start delay, so FFMPEG recorders can
                        // relate file start to the moment the command arrived.
                        var started = StartRecording(doc, connection.RemoteIPAddress, senderGuid, timeReceived, connection);
                        this.SendStartRecordingResponse(connection, started, type);
                        break;

                    case "Stop":
                        var stopped = StopRecording(doc, senderGuid);
                        this.SendStopRecordingResponse(connection, stopped, type);
                        break;

                    case "StopAll":
                        var all = StopAllRecordings();
                        this.SendStopRecordingResponse(connection, all, type);
                        break;

                    case "GetLog":
                        // GetLog and GetLogDetail differ only in the detailed flag passed to the
                        // logger's XML export.
                        SendLog(connection, Resource.LogLevel, true, false);
                        break;

                    case "GetLogDetail":
                        SendLog(connection, Resource.LogLevel, true, true);
                        break;

                    case "ClearLog":
                        Resource.Logger.Clear();
                        this.SendResponse(connection, type, true);
                        break;

                    case "GetVersion":
                        SendVersion(connection);
                        break;

                    case "SetLogLevel":
                        SetLogLevel(doc);
                        this.SendResponse(connection, type, true);
                        break;

                    case "MountDrives":
                        // The response always reports success: MountDrives logs its own failures
                        // and returns nothing.
                        MountDrives(doc);
                        this.SendResponse(connection, type, true);
                        break;

                    case "GetRecorderByIP":
                        SendGetRecorderByIP(connection, type);
                        break;

                    case "GetRecorderByGUID":
                        // With no valid sender GUID this command sends no response at all.
                        if (senderGuid != Guid.Empty)
                        {
                            SendGetRecorderByGUID(connection, senderGuid, type);
                        }
                        break;

                    case "GetRecorderCount":
                        // AllCameras is optional; a missing or unparsable value leaves allCameras
                        // false.
                        if (doc.Root.Attribute("AllCameras") != null)
                        {
                            bool.TryParse(doc.Root.Attribute("AllCameras").Value, out allCameras);
                        }
                        SendRecorderCount(connection, senderGuid, type, allCameras);
                        break;

                    case "SendReport":
                        // The reply's Succeeded value is the boolean that Resource.SendLog
                        // returns.
                        emailsend = Resource.SendLog("reports@mail.example", "RecordingServer Error Report", false);
                        SendResponse(connection, type, emailsend);
                        break;

                    case "GetRecordingStatus":
                        if (doc.Root.Attribute("AllCameras") != null)
                        {
                            bool.TryParse(doc.Root.Attribute("AllCameras").Value, out allCameras);
                        }
                        SendGetRecordingStatus(connection, senderGuid, type, allCameras);
                        break;

                    case "VideoEdit":
                        // VideoEditID is echoed back in the response and stays an empty string
                        // when the command has none.
                        var videoEditID = string.Empty;
                        if (doc.Root.Attribute("VideoEditID") != null)
                        {
                            videoEditID = doc.Root.Attribute("VideoEditID").Value;
                        }

                        var jobs = VideoEdit(connection, doc);

                        // When VideoEdit returns null because of an invalid job or an exception,
                        // the reply has Succeeded false and no job status nodes.
                        SendVideoEditResponse(connection, type, videoEditID, jobs, VideoEditBatchSucceeded(jobs));
                        break;

                    default:
                        // An unknown Type is only logged; the client gets no response.
                        Resource.Logger.Add("Server", "OnPacketReceived", "Unknown command: " + type, LogLevelType.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "OnPacketReceived", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Parses every Job element and runs them as one batch through a VideoEdit bound to the
        /// client's connection. It returns null instead of a list when any job fails to parse or
        /// anything throws, and in the invalid-job case Batch is never called.
        /// </summary>
        private List<VideoEditJob> VideoEdit(TcpConnection connection, XDocument doc)
        {
            bool sendStatusMessages = false;
            List<VideoEditJob> jobs = new List<VideoEditJob>();
            try
            {
                // SendStatusMessages is optional; a missing or unparsable value leaves status
                // messages off.
                if (doc.Root.Attribute("SendStatusMessages") != null)
                {
                    bool.TryParse(doc.Root.Attribute("SendStatusMessages").Value, out sendStatusMessages);
                }

                VideoEdit videoEdit = new VideoEdit(connection, sendStatusMessages);

                

                foreach (XElement e in doc.Root.Elements("Job"))
                {
                    VideoEditJob job = VideoEditJob.FromXElement(e);
                    // One invalid job aborts the whole command before any job is run.
                    if(job == null)
                    {
                        Resource.Logger.Add("Server", "VideoEdit", "Invalid VideoEdit Job -> abort", LogLevelType.Error);
                        return null;
                    }
                    jobs.Add(job);
                }

                // Runs after every job has parsed; the same job objects are then returned so their
                // Succeeded and StatusNode values can be read for the response.
                videoEdit.Batch(jobs);
                return jobs;
            }
            catch (Exception e)
            {
                Resource.Logger.Add("Server", "VideoEdit", e.ToString(), LogLevelType.Error);
                return null;
            }
        }

        /// <summary>
        /// Reduces the batch result to one flag: null gives false, any job without Succeeded gives
        /// false, and an empty list gives true because no job failed.
        /// </summary>
        private bool VideoEditBatchSucceeded(List<VideoEditJob> jobs)
        {
            try
            {
                if (jobs == null)
                {
                    return false;
                }

                foreach (VideoEditJob job in jobs)
                {
                    if (!job.Succeeded)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a VideoEdit response carrying the overall flag, the echoed VideoEditID and each
        /// job's StatusNode; nothing is sent if the client has already disconnected.
        /// </summary>
        private void SendVideoEditResponse(TcpConnection connection, string type, string videoEditID, List<VideoEditJob> jobs, bool succeeded)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));
                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", succeeded));
                    response.Root.Add(new XAttribute("VideoEditID", videoEditID));
                    // Status nodes are added only for a parsed batch; for a null list the response
                    // carries just the three attributes.
                    if (jobs != null)
                    {
                        foreach (VideoEditJob job in jobs)
                        {
                            response.Root.Add(job.StatusNode);
                        }
                    }

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception e)
            {
                Resource.Logger.Add("Server", "SendVideoEditResponse", e.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Logs the TcpError of any connection that reports an error; the connection itself is not
        /// removed here.
        /// </summary>
        private void OnError(object sender, TcpLib.ErrorEventArgs e)
        {
            Resource.Logger.Add("Server", "OnError", e.TcpError.ToString(), LogLevelType.Error);
        }

        /// <summary>
        /// Removes a connection from _connections when it is Closed or Lost; for any other state it
        /// sets AutoReceive on the connection.
        /// </summary>
        private void OnConnectionStateChanged(Object sender, ConnectionStateChangeEventArgs e)
        {
            var connection = sender as TcpConnection;
            if (e.State == ConnectionStates.Closed || e.State == ConnectionStates.Lost)
            {
                // The Contains check means a connection is removed and the disconnect logged only
                // once, even if several closing states are reported.
                if (_connections.Contains(connection) && _connections.Count > 0)
                {
                    Resource.Logger.Add("Server", "OnConnectionStateChanged", string.Format("Client disconnected: Sender IP: {0}", connection.RemoteIPAddress), LogLevelType.Info);
                    _connections.Remove(connection);
                }
            }
            else
            {
                connection.AutoReceive = true;
            }
        }

        /// <summary>
        /// start recording for all cameras
        /// </summary>
        /// <param name="command">command with camera information</param>
        /// <param name="senderIP">sender ip address</param>
        /// <param name="senderGUID">senderGUID</param>
        /// <returns>list of started recorders</returns>
        private List<Recorder> StartRecording(XDocument command, string senderIP, Guid senderGUID, long startDelay, TcpConnection connection)
        {
            // Filled by the start threads under a lock on this list and returned to
            // OnPacketReceived, which lists these recorders in the Start response.
            var started = new List<Recorder>();

            //start timer only if first Recorder is added
            try
            {
                // The timeout clock is restarted only when no recorder is running, because the
                // deadlines of running recorders are absolute readings of this clock.
                if (_recorder.Count == 0)
                {
                    _recorderTimeout.Restart();
                }

                //(re)mount drives
                MountDrives(command);

                //extract timestamp
                int timeStamp = 0;
                try
                {
                    // TimeStamp is optional and stays 0 when missing or unparsable; it is passed
                    // only to FFMPEG recorders.
                    if (command.Root.Attribute("TimeStamp") != null)
                    {
                        int.TryParse(command.Root.Attribute("TimeStamp").Value, out timeStamp);
                    }
                }
                catch (Exception ex)
                {
                    Resource.Logger.Add("Server", "StartRecording", ex.ToString(), LogLevelType.Error);
                }

                var toStart = new List<Recorder>();

                //create recorders
                foreach (var item in command.Root.Elements("Camera"))
                {
                    Recorder recorder = null;

                    try
                    {
                        // A Camera element that FromXElement rejects creates no recorder and is
                        // skipped without an entry in the log.
                        Camera camera = new Camera();

                        //convert XML into camera object
                        if (camera.FromXElement(item))
                        {
                            // create a new recorder depending on record type
                            // and connect with file, and add to recorder pool
                            Object recorderInstance = null;
                            // The camera's recording type selects the backend; an unknown type is
                            // logged and leaves recorderInstance null, so that camera is skipped.
                            switch (camera.RecordingType)
                            {
                                case Camera.RecordingTypeEnum.Bosch:
                                    recorderInstance = new BoschRecorder(camera);
                                    break;
                                case Camera.RecordingTypeEnum.VLC:
                                    recorderInstance = new VLCRecorder(camera); 
                                    break;
                                case Camera.RecordingTypeEnum.FFMPEG:
                                    // Only FFMPEG recorders get the timestamp, the live
                                    // start-delay watch and the reading taken when the packet
                                    // arrived.
                                    recorderInstance = new FFMPEGRecorder(camera, timeStamp, _startDelayWatch, startDelay);
                                    break;
                                default:
                                    Resource.Logger.Add("Server", "StartRecording", "Unknown recording type: " + camera.RecordingTypeName, LogLevelType.Error);
                                    break;
                            }

                            if (recorderInstance != null)
                            {
                                // The deadline is absolute on _recorderTimeout: for example, with
                                // the clock at 12000 ms and a camera timeout of 30000 ms, TimeOut
                                // becomes 42000.
                                recorder
                                     = new Recorder(
                                                 timeout: _recorderTimeout.ElapsedMilliseconds + camera.TimeoutInMS,
                                                 recorder: recorderInstance,
                                                 senderIP: senderIP,
                                                 cameraID: camera.ID,
                                                 cameraIP: camera.IP.ToString(),
                                                 senderGUID: senderGUID);
                                // The connection is kept on the recorder so status and error
                                // events can be pushed to the client that started it.
                                recorder.Connection = connection;
                                // The start-delay event and the status event share one handler, so
                                // both push a GetRecordingStatus packet.
                                recorder.OnFFMPEGStartdelayChanged += RecorderOnRecorderStatusChanged;
                                recorder.OnRecorderStatusChanged += RecorderOnRecorderStatusChanged;
                                recorder.OnRecorderError += RecorderOnRecorderError;
                            }
                            else
                            {
                                Resource.Logger.Add("Server", "StartRecording", string.Format("unable to create recorder - camera id: {0}, camera ip: {1}", camera.ID, camera.IP), LogLevelType.Info);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Resource.Logger.Add("Server", "StartRecording", ex.ToString(), LogLevelType.Error);
                    }
                    // Only cameras that produced a recorder are queued; an exception for one
                    // camera is logged and the other cameras go on.
                    if (recorder != null)
                    {
                        toStart.Add(recorder);
                    }
                }

                // Start all recordings in parallel in separate threads
                int recorderStarted = 0;
                // The handle starts signalled when there is nothing to start, so the wait below
                // returns at once for an empty camera list.
                var waitHandle = new EventWaitHandle(toStart.Count == 0, EventResetMode.ManualReset);

                foreach (var recorder in toStart)
                {
                    // Each recorder joins the pool before its Start runs, so the timeout tick and
                    // status queries can already see it while it is starting.
                    lock (_recordingTimer)
                    {
                        _recorder.Add(recorder);
                    }

                    // Each Start runs on its own thread so the cameras start at the same time; the
                    // last thread to finish, counted with Interlocked, signals the handle.
                    ThreadStart ts = () =>
                    {
                        recorder.Start();
                        lock (started)
                        {
                            started.Add(recorder);
                        }
                        // Example with three recorders: the counter reaches 1, 2 and then 3, and
                        // only the third increment, 3 >= 3, sets the handle.
                        if (Interlocked.Increment(ref recorderStarted) >= toStart.Count)
                             waitHandle.Set();
                    };
                    // The calling thread then waits up to 30000 ms, 30 seconds. Recorders whose
                    // Start has not returned by then are left out of the returned list but stay in
                    // the pool.
                    new Thread(ts).Start();
                }

                // Wait until all is done or max 30 seconds (timeout)
                // Execution on calling thread stops here
                waitHandle.WaitOne(30000);  

                // Raised after the wait, so the reported count already includes every recorder
                // queued by this command.
                OnRecorderChanged();
           }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "StartRecording", ex.ToString(), LogLevelType.Error);
            }

            return started;
        }

        /// <summary>
        /// Pushes an unsolicited GetRecordingStatus response with this recorder's node to the
        /// connection that started it; nothing is sent once that client has disconnected.
        /// </summary>
        private void RecorderOnRecorderStatusChanged(object sender, EventArgs e)
        {
            try
            {
                var recorder = sender as Recorder;
                if (recorder.Connection != null && recorder.Connection.IsConnected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));
                    response.Root.Add(new XAttribute("Type", "GetRecordingStatus"));
                    response.Root.Add(new XAttribute("Succeeded", true));

                    response.Root.Add(CreateRecorderNode(recorder));

                    recorder.Connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch(Exception ex)
            {
                Resource.Logger.Add("Server", "RecorderOnRecorderStatusChanged", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Reports a recorder error to its client as a Stop response with Succeeded false; send
        /// failures are swallowed, and the recorder stays in the pool until a timeout or stop
        /// removes it.
        /// </summary>
        private void RecorderOnRecorderError(object sender, EventArgs e)
        {
            try
            {
                var recorder = sender as Recorder;
                if (recorder.Connection != null && recorder.Connection.IsConnected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));
                    response.Root.Add(new XAttribute("Type", "Stop"));
                    response.Root.Add(new XAttribute("Succeeded", false));
                    response.Root.Add(CreateRecorderNode(recorder));

                    try
                    {
                        recorder.Connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "RecorderOnRecorderError", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Mounts each DriveMount element: DosDevice entries go to _drives, and any other type is
        /// connected as a network share with its credentials. Each element is handled on its own,
        /// so one failure is logged and the rest are still processed.
        /// </summary>
        private void MountDrives(XDocument command)
        {
            foreach (var item in command.Root.Elements("DriveMount"))
            {
                try
                {
                    DriveMount driveMount = new DriveMount();

                    //convert XML into drive mount object
                    if (driveMount.FromXElement(item))
                    {
                        if (driveMount.Type == DriveMount.MountType.DosDevice)
                        {
                            //mount virtual drive
                            _drives.Add(driveMount);
                        }
                        else
                        {
                            // A share is skipped when it is already in _uncList or its path is
                            // already reachable as a directory, so repeated Start commands do not
                            // connect it again.
                            if (!_uncList.ContainsKey(driveMount.Path) && !Directory.Exists(driveMount.Path))
                            {
                                //mount share
                                UNCAccessWithCredentials unc = new UNCAccessWithCredentials();
                                // On failure the path and the helper's LastError are logged and
                                // the helper is disposed; only successful connections are stored
                                // for Stop to release.
                                if (!unc.NetUseWithCredentials(driveMount.Path, driveMount.Username, driveMount.Domain, driveMount.Password))
                                {
                                    Resource.Logger.Add("Server", "MountDrives", string.Format("Unable to connect to UNC Path ({1}): {0}", driveMount.Path, unc.LastError), LogLevelType.Error);
                                    unc.Dispose();
                                }
                                else
                                {
                                    _uncList.Add(driveMount.Path, unc);
                                }
                            }
                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    Resource.Logger.Add("Server", "MountDrives", ex.ToString(), LogLevelType.Error);
                }
            }
        }

        /// <summary>
        /// stop video recording for sender
        /// </summary>
        /// <param name="doc">command with recorders to stop</param>
        /// <param name="senderGuid">senderGUID</param>
        /// <returns>list of stopped recorders</returns>
        private List<Recorder> StopRecording(XDocument doc, Guid senderGuid)
        {
            // Returns null only when something outside the per-element handling throws;
            // SendStopRecordingResponse then reports Succeeded false.
            try
            {
                // Stopping and removing happen under the pool lock, so the timeout tick cannot
                // stop or remove the same recorders at the same time.
                lock (_recordingTimer)
                {
                    var stopped = new List<Recorder>();
                    IEnumerable<XElement> elements = null;
                    if (doc != null)
                    {
                        elements = doc.Root.Elements("Recorder");
                    }

                    //stop all recordings for senderGUID if no recorders are specified
                    if (elements == null || elements.Count() == 0)
                    {
                        // With no Recorder elements, every recorder whose SenderGUID matches is
                        // stopped; a command without a GUID therefore stops the recorders that
                        // were started without one.
                        foreach (var recorder in _recorder)
                        {
                            if (recorder.SenderGUID == senderGuid)
                            {
                                recorder.Stop(isTimeout: false);

                                stopped.Add(recorder);
                            }
                        }
                        if (stopped.Count > 0)
                        {
                            // Removal waits until the scan is done, because changing _recorder
                            // inside its foreach would throw.
                            foreach(var rec in stopped)
                            {
                                _recorder.Remove(rec);
                            }
                            this.OnRecorderChanged();
                        }
                    }
                    //else stop all specified recorders
                    else
                    {
                        //find recorder for stop command
                        foreach (var element in elements)
                        {
                            try
                            {
                                // A Recorder element with a missing or non-numeric RecorderID
                                // throws here; this is logged, and the remaining elements are
                                // still processed.
                                var recorderID = int.Parse(element.Attribute("RecorderID").Value);

                                foreach (var recorder in _recorder)
                                {
                                    // A recorder is stopped only if both its index and its sender
                                    // GUID match, so a client cannot stop recorders started under
                                    // another GUID.
                                    if (recorderID == recorder.RecorderIndex && recorder.SenderGUID == senderGuid)
                                    {
                                        recorder.Stop(false);
                                        stopped.Add(recorder);
                                        // Only the first matching recorder is stopped for each
                                        // element.
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Resource.Logger.Add("Server", "StopRecording", ex.ToString(), LogLevelType.Error);
                            }
                        }
                        if (stopped.Count > 0)
                        {
                            foreach(var rec in stopped)
                            {
                                _recorder.Remove(rec);
                            }
                            this.OnRecorderChanged();
                        }
                    }
                    // An empty list means nothing matched; it is still sent as Succeeded true.
                    return stopped;
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "StopRecording", ex.ToString(), LogLevelType.Error);
                return null;
            }
        }

        /// <summary>
        /// stop all recording
        /// </summary>
        /// <returns>list of stopped recorders</returns>
        private List<Recorder> StopAllRecordings()
        {
            // Stops every recorder in the pool under the lock, then replaces the pool with an
            // empty list and raises the count event even when the pool was already empty.
            lock (_recordingTimer)
            {
                var stopped = new List<Recorder>();
                foreach (var recorder in _recorder)
                {
                    recorder.Stop(false);
                    stopped.Add(recorder);
                }
                _recorder = new List<Recorder>();
                this.OnRecorderChanged();
                return stopped;
            }
        }

        /// <summary>
        /// Maps the LogLevel attribute to the shared log level; any unknown value falls back to
        /// Info. A missing attribute throws and is logged, and the current level is kept.
        /// </summary>
        private void SetLogLevel(XDocument command)
        {
            try
            {
                switch (command.Root.Attribute("LogLevel").Value)
                {
                    case "None":
                        Resource.LogLevel = LogLevelType.None;
                        break;

                    case "Error":
                        Resource.LogLevel = LogLevelType.Error;
                        break;

                    case "Warning":
                        Resource.LogLevel = LogLevelType.Warning;
                        break;

                    case "Info":
                        Resource.LogLevel = LogLevelType.Info;
                        break;

                    case "Comment":
                        Resource.LogLevel = LogLevelType.Comment;
                        break;
                    default:
                        Resource.LogLevel = LogLevelType.Info;
                        break;
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SetLogLevel", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Sends the logger's own XML export, filtered by logLevel, as the response, but only while
        /// the connection is still Connected.
        /// </summary>
        private void SendLog(TcpConnection connection, LogLevelType logLevel, bool succeeded, bool detailed)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    connection.SendPacket(_encoding.GetBytes(Resource.Logger.GetXDocument(logLevel, succeeded, detailed).ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendLog", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Builds the plain Response used by commands with no payload: just Type and Succeeded.
        /// </summary>
        private void SendResponse(TcpConnection connection, string type, bool succeeded)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));
                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", succeeded));

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendResponse", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// The response carries the version as a child element instead of an attribute and has no
        /// Succeeded attribute.
        /// </summary>
        private void SendVersion(TcpConnection connection)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));
                    response.Root.Add(new XAttribute("Type", "GetVersion"));
                    response.Root.Add(new XElement("Version", Version));

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendVersion", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Reports the recorders that started, each as a node. Succeeded is true only when the list
        /// is non-empty and every recorder reports IsRecording.
        /// </summary>
        private void SendStartRecordingResponse(TcpConnection connection, List<Recorder> recorderList, string type)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));

                    response.Root.Add(new XAttribute("Type", type));

                    // Examples: no recorders gives false; three recorders with one not recording
                    // gives false; three that are all recording gives true.
                    bool success = recorderList.Count > 0;
                    foreach (var item in recorderList)
                    {
                        if (!item.IsRecording)
                        {
                            success = false;
                        }
                        response.Root.Add(CreateRecorderNode(item));
                    }

                    // Added after the recorder nodes because its value is known only after the
                    // loop; attribute order does not affect the XML.
                    response.Root.Add(new XAttribute("Succeeded", success));

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendStartRecordingResponse", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Succeeded reflects only whether the stop handler returned a list, so an empty list still
        /// reports true.
        /// </summary>
        private void SendStopRecordingResponse(TcpConnection connection, List<Recorder> recorderList, string type)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));

                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", (recorderList != null)));

                    if (recorderList != null)
                    {
                        foreach (var item in recorderList)
                        {
                            response.Root.Add(CreateRecorderNode(item));
                        }
                    }

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendStopRecordingResponse", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Lists the recorders started from the requesting client's IP address, compared as strings
        /// with the connection's RemoteIPAddress, whatever sender GUID they used.
        /// </summary>
        private void SendGetRecorderByIP(TcpConnection connection, string type)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));

                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", true));

                    //check recorders for matching IP
                    lock (_recordingTimer)
                    {
                        foreach (var recorder in _recorder)
                        {
                            if (recorder.SenderIP == connection.RemoteIPAddress)
                            {
                                response.Root.Add(CreateRecorderNode(recorder));
                            }
                        }
                    }

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendGetRecorderByIP", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Lists recorders for one sender, or all of them when the GUID is empty or AllCameras is
        /// set; Succeeded is always true.
        /// </summary>
        private void SendGetRecordingStatus(TcpConnection connection, Guid senderGUID, string type, bool allCameras)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));

                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", true));

                    //check recorders for matching senderGUID
                    lock (_recordingTimer)
                    {
                        foreach (var recorder in _recorder)
                        {
                            // An empty GUID widens the query to every recorder, the same as
                            // AllCameras.
                            if (recorder.SenderGUID == senderGUID || senderGUID == Guid.Empty || allCameras)
                            {
                                response.Root.Add(CreateRecorderNode(recorder));
                            }
                        }
                    }

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendGetRecordingStatus", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// Lists only the recorders whose sender GUID matches; OnPacketReceived calls it only with
        /// a non-empty GUID.
        /// </summary>
        private void SendGetRecorderByGUID(TcpConnection connection, Guid senderGUID, string type)
        {
            try
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    XDocument response = new XDocument();
                    response.Add(new XElement("Response"));

                    response.Root.Add(new XAttribute("Type", type));
                    response.Root.Add(new XAttribute("Succeeded", true));

                    //check recorders for matching senderGUID
                    lock (_recordingTimer)
                    {
                        foreach (var recorder in _recorder)
                        {
                            if (recorder.SenderGUID == senderGUID)
                            {
                                response.Root.Add(CreateRecorderNode(recorder));
                            }
                        }
                    }

                    connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
                }
            }
            catch (Exception ex)
            {
                Resource.Logger.Add("Server", "SendGetRecorderByGUID", ex.ToString(), LogLevelType.Error);
            }
        }

        /// <summary>
        /// This method has no try/catch; an exception here reaches the catch in OnPacketReceived,
        /// which logs it.
        /// </summary>
        private void SendRecorderCount(TcpConnection connection, Guid senderGuid, string type, bool allCameras)
        {
            if (connection.ConnectionState == ConnectionStates.Connected)
            {
                //count recorders for given senderGUID
                int count = 0;
                // Example: with an empty GUID and AllCameras false the count stays 0; AllCameras
                // returns the whole pool size; otherwise only recorders whose GUID matches are
                // counted.
                if (senderGuid != Guid.Empty || allCameras)
                {
                    if (!allCameras)
                    {
                        lock (_recordingTimer)
                        {
                            foreach (var recorder in _recorder)
                            {
                                if (recorder.SenderGUID == senderGuid)
                                {
                                    count++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The total is read without the pool lock, while the per-sender count
                        // above takes it.
                        count = _recorder.Count;
                    }
                }

                XDocument response = new XDocument();
                response.Add(new XElement("Response"));

                response.Root.Add(new XAttribute("Type", type));
                response.Root.Add(new XElement("RecorderCount", count));

                connection.SendPacket(_encoding.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
            }
        }

        /// <summary>
        /// Builds the Recorder element used by every status and stop response from the recorder's
        /// current values.
        /// </summary>
        private XElement CreateRecorderNode(Recorder rec)
        {
            XElement element = new XElement("Recorder");
            element.Add(new XAttribute("CameraIP", rec.CameraIP));
            element.Add(new XAttribute("CameraID", rec.CameraID));
            element.Add(new XAttribute("RecorderID", rec.RecorderIndex));
            // TimeRemaining is the absolute deadline minus the current clock: a TimeOut of 42000
            // read at 20000 ms gives 22000.
            element.Add(new XAttribute("TimeRemaining", rec.TimeOut - _recorderTimeout.ElapsedMilliseconds));
            // XmlConvert writes the flag in lowercase XML form ("true"/"false").
            element.Add(new XAttribute("IsRecording", XmlConvert.ToString(rec.IsRecording)));
            element.Add(new XAttribute("Frame", rec.Frame));
            element.Add(new XAttribute("FPS", rec.FPS));
            element.Add(new XAttribute("Size", rec.Size));
            element.Add(new XAttribute("Bitrate", rec.Bitrate));
            element.Add(new XAttribute("FileName", rec.FileNameWithExtension));
            element.Add(new XAttribute("SenderIP", rec.SenderIP));
            // The start delay and recording duration are added only for FFMPEG recorders; other
            // recorders omit both attributes.
            if (rec.IsFFMPEGRecorder)
            {
                element.Add(new XAttribute("StartDelay", rec.FFMPEGStartDelay));
                element.Add(new XAttribute("Duration", rec.FFMPEGRecordingDuration));
            }
            return element;
        }
    }
}
