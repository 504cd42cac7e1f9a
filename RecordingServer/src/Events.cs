/*
 * Delegate types for log-entry and recorder-count event handlers.
 */
using RecordingServerBase;

namespace RecordingServer
{
	public delegate void LogEventHandler(object sender, LogEntryEventArgs e);

	public delegate void RecorderCountEventHandler(object sender, RecorderCountEventArgs e);
}
