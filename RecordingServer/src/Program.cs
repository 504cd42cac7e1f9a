using System;

namespace RecordingServer
{
	internal static class Program
	{
		/// <summary>
		/// Runs the server until Enter is pressed, printing the log and the recorder count.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			var server = new Server();
			server.OnLogEntry += (sender, e) => Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}.{3}: {4}", e.Time, e.Level, e.Source, e.Method, e.Message);
			server.OnRecorderCountChanged += (sender, e) => Console.WriteLine("Recorder count: {0}", e.Count);
			server.Start();
			Console.ReadLine();
			server.Stop();
		}
	}
}
