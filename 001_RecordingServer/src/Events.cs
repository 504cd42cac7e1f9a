using RecordingServerBase;

namespace RecordingServer
{
	public delegate void LogEventHandler(object sender, LogEntryEventArgs e);
}
