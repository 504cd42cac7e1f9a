namespace RecordingServerBase
{
	/// <summary>
	/// Ordered by weight: a log read at one level shows every entry at that level and above it.
	/// </summary>
	public enum LogLevelType
	{
		None,
		Fatal,
		Error,
		Warning,
		Info,
		Comment,
		Debug
	}

	public enum CommandType
	{
		GetRecorderCount
	}
}
