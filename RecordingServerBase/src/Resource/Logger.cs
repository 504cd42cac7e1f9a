namespace RecordingServerBase.Resource
{
	/// <summary>
	/// The server's one log, for the classes that write to it without going through the server.
	/// </summary>
	public static class Logger
	{
		public static readonly XmlLogger Instance = new XmlLogger();

		public static void Add(string source, string method, string message, LogLevelType level)
		{
			Instance.Add(source, method, message, level);
		}
	}
}
