using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	/// <summary>
	/// The ffmpeg.exe in the start folder of the server.
	/// </summary>
	public class FFMPEGInfo
	{
		public event EventHandler<string> OnVersionChanged;

		private static string FileName
		{
			get { return Path.Combine(Application.StartupPath, "ffmpeg.exe"); }
		}

		public bool IsInstalled
		{
			get { return File.Exists(FileName); }
		}

		/// <summary>
		/// An ffmpeg process with its input and output redirected, not yet started.
		/// </summary>
		internal static Process CreateProcess(string arguments)
		{
			var process = new Process();
			process.StartInfo.FileName = FileName;
			process.StartInfo.Arguments = arguments;
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			return process;
		}

		/// <summary>
		/// Runs "ffmpeg -version" and raises OnVersionChanged with the version from its first line.
		/// </summary>
		public void GetVersion()
		{
			try
			{
				using (var process = CreateProcess("-version"))
				{
					process.Start();
					// ffmpeg version 5.1.6-0+deb12u1 Copyright (c) 2000-2024 the FFmpeg developers
					string version = process.StandardOutput.ReadLine().Split(' ')[2];
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();

					if (OnVersionChanged != null)
					{
						OnVersionChanged(this, version);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Add("FFMPEGInfo", "GetVersion", ex.ToString(), LogLevelType.Error);
			}
		}
	}
}
