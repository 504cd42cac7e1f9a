/*
 * A thread-safe in-memory log. Add stamps each entry with the local time, stores it under a lock
 * on the list, and raises the static OnLogEntry outside that lock. HasError, Clear and
 * GetXDocument take the same lock, so they never see a list half-changed by another thread.
 * GetXDocument filters entries by level and writes them into a Response element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RecordingServerBase
{
	/// <summary>
	/// Keeps the log entries and gives them out as the response to GetLog and GetLogDetail.
	/// </summary>
	public class XmlLogger
	{
		private readonly List<LogEntryEventArgs> _entries = new List<LogEntryEventArgs>();

		/// <summary>
		/// The event is static, so one subscription receives entries from every XmlLogger instance.
		/// </summary>
		public static event EventHandler<LogEntryEventArgs> OnLogEntry;

		public bool HasError
		{
			get
			{
				lock (_entries)
				{
					// True when any stored entry is at Fatal or Error level, until Clear empties
					// the list.
					return _entries.Exists(entry => entry.Level == LogLevelType.Fatal || entry.Level == LogLevelType.Error);
				}
			}
		}

		public void Add(string source, string method, string message, LogLevelType level)
		{
			var entry = new LogEntryEventArgs(DateTime.Now, level, source, method, message);
			lock (_entries)
			{
				_entries.Add(entry);
			}

			// The handler is copied and called outside the lock, so a slow subscriber does not
			// block other threads adding entries.
			var handler = OnLogEntry;
			if (handler != null)
			{
				handler(this, entry);
			}
		}

		public void Clear()
		{
			lock (_entries)
			{
				_entries.Clear();
			}
		}

		/// <summary>
		/// The entries at logLevel and above; the detailed form adds the milliseconds, the source and the method.
		/// </summary>
		public XDocument GetXDocument(LogLevelType logLevel, bool succeeded, bool detailed)
		{
			var response = new XElement("Response",
				new XAttribute("Type", detailed ? "GetLogDetail" : "GetLog"),
				new XAttribute("Succeeded", succeeded),
				new XAttribute("LogLevel", logLevel));

			lock (_entries)
			{
				foreach (var entry in _entries)
				{
					// Levels compare by enum order. Read at Warning, Fatal, Error and Warning
					// entries are kept while Info and Debug are skipped. None entries never
					// appear.
					if (entry.Level == LogLevelType.None || entry.Level > logLevel)
					{
						continue;
					}

					var node = new XElement("LogEntry",
						new XAttribute("Time", entry.Time.ToString(detailed ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss")),
						new XAttribute("Level", entry.Level));
					if (detailed)
					{
						node.Add(new XAttribute("Source", entry.Source), new XAttribute("Method", entry.Method));
					}
					node.Add(new XAttribute("Message", entry.Message));
					response.Add(node);
				}
			}

			return new XDocument(response);
		}
	}
}
