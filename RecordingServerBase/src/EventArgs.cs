/*
 * Event payloads for the log and for the recorder count. Both are immutable after construction.
 * XmlLogger stores each LogEntryEventArgs it creates as the log entry itself and hands that same
 * object to OnLogEntry handlers.
 */
using System;

namespace RecordingServerBase
{
	/// <summary>
	/// One entry of the log.
	/// </summary>
	public class LogEntryEventArgs : EventArgs
	{
		public LogEntryEventArgs(DateTime time, LogLevelType level, string source, string method, string message)
		{
			Time = time;
			Level = level;
			Source = source;
			Method = method;
			Message = message;
		}

		public DateTime Time { get; private set; }

		public LogLevelType Level { get; private set; }

		public string Source { get; private set; }

		public string Method { get; private set; }

		public string Message { get; private set; }
	}

	/// <summary>
	/// Carries a count together with the command that produced it. The console program prints only
	/// Count.
	/// </summary>
	public class RecorderCountEventArgs : EventArgs
	{
		public RecorderCountEventArgs(int count, CommandType type)
		{
			Count = count;
			Type = type;
		}

		public int Count { get; private set; }

		public CommandType Type { get; private set; }
	}
}
