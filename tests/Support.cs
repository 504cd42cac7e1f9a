using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecordingServer.Tests
{
	/// <summary>
	/// The server as the README starts it: mono RecordingServer.exe in its build folder, stopped with Enter.
	/// </summary>
	public sealed class ServerProcess : IDisposable
	{
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		private readonly Process _process;
		private readonly StringBuilder _output = new StringBuilder();

		public ServerProcess()
		{
			var info = new ProcessStartInfo("mono", "RecordingServer.exe")
			{
				WorkingDirectory = Path.Combine(Root, "RecordingServer/bin/Debug/net48"),
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			_process = Process.Start(info);
			new Thread(() =>
			{
				string line;
				while ((line = _process.StandardOutput.ReadLine()) != null)
				{
					lock (_output)
					{
						_output.AppendLine(line);
					}
				}
			}) { IsBackground = true }.Start();
			WaitForOutput("Server started");
		}

		public string Output
		{
			get { lock (_output) { return _output.ToString(); } }
		}

		public void WaitForOutput(string text)
		{
			Helpers.WaitFor(() => Output.Contains(text), "server output: " + text);
		}

		public string Stop()
		{
			_process.StandardInput.WriteLine();
			Assert.True(_process.WaitForExit(30000), "the server did not stop");
			Thread.Sleep(200);
			return Output;
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				Stop();
			}
		}
	}

	/// <summary>
	/// A client of the wire format: each packet is a 4-byte little-endian length and that many bytes of UTF-8 XML.
	/// </summary>
	public sealed class Client : IDisposable
	{
		private readonly TcpClient _tcp = new TcpClient("127.0.0.1", 4001) { ReceiveTimeout = 60000 };

		/// <param name="pauseMidway">a pause after the first half of the packet, so that it arrives in two pieces</param>
		public void Send(string xml, int pauseMidway = 0)
		{
			var data = Encoding.UTF8.GetBytes(xml);
			_tcp.GetStream().Write(BitConverter.GetBytes(data.Length), 0, 4);
			_tcp.GetStream().Write(data, 0, data.Length / 2);
			Thread.Sleep(pauseMidway);
			_tcp.GetStream().Write(data, data.Length / 2, data.Length - data.Length / 2);
		}

		public XElement Receive()
		{
			int length = BitConverter.ToInt32(Read(4), 0);
			return XElement.Parse(Encoding.UTF8.GetString(Read(length)));
		}

		/// <summary>
		/// The next response of this Type; status pushes of other types in between are passed over.
		/// </summary>
		public XElement Receive(string type)
		{
			XElement response;
			while ((string)(response = Receive()).Attribute("Type") != type)
			{
			}
			return response;
		}

		public XElement Request(string xml)
		{
			Send(xml);
			return Receive((string)XElement.Parse(xml).Attribute("Type"));
		}

		private byte[] Read(int count)
		{
			var buffer = new byte[count];
			for (int read = 0; read < count;)
			{
				int n = _tcp.GetStream().Read(buffer, read, count - read);
				if (n == 0)
				{
					throw new EndOfStreamException();
				}
				read += n;
			}
			return buffer;
		}

		public void Dispose()
		{
			_tcp.Close();
		}
	}

	public static class Helpers
	{
		public const string Sender = "6f9619ff-8b86-d011-b42d-00cf4fc964ff";
		public const string OtherSender = "0b5e6f1c-9f4e-4a43-9d5b-1d2f0f6b4c11";

		public static void WaitFor(Func<bool> condition, string what)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < 30000, "timed out waiting for " + what);
				Thread.Sleep(100);
			}
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "RecordingServerTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string Camera(int id, string recordingType, string filename, long timeoutInMS = 60000, string ip = "127.0.0.1", string more = "")
		{
			return string.Format("<Camera ID=\"{0}\" IP=\"{1}\" RecordingType=\"{2}\" TimeoutInMS=\"{3}\" Filename=\"{4}\" Muxer=\"mp4\" {5}/>", id, ip, recordingType, timeoutInMS, filename, more);
		}

		public static IEnumerable<XElement> Recorders(XElement response)
		{
			return response.Elements("Recorder");
		}

		/// <summary>
		/// ffprobe's duration of a video in seconds; it fails on a file that is not complete.
		/// </summary>
		public static double Duration(string file)
		{
			return double.Parse(Probe(file, "format=duration"), CultureInfo.InvariantCulture);
		}

		public static string Probe(string file, string entries)
		{
			var info = new ProcessStartInfo("ffprobe", "-v error -show_entries " + entries + " -of csv=p=0 \"" + file + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (var process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, "ffprobe could not read " + file);
				return output.Trim();
			}
		}

		/// <summary>
		/// A video of the ffmpeg test pattern, one key frame a second.
		/// </summary>
		public static string MakeVideo(string file, int seconds)
		{
			var info = new ProcessStartInfo("ffmpeg", string.Format("-v error -f lavfi -i testsrc=duration={0}:size=160x120:rate=25 -c:v libx264 -g 25 -y \"{1}\"", seconds, file))
			{
				UseShellExecute = false
			};
			using (var process = Process.Start(info))
			{
				process.WaitForExit();
			}
			return file;
		}
	}

	/// <summary>
	/// The camera stand-in of stubs/camera, started when nothing serves RTSP on 127.0.0.1 yet.
	/// </summary>
	public sealed class CameraFixture : IDisposable
	{
		private readonly Process _camera;

		public CameraFixture()
		{
			try
			{
				new TcpClient("127.0.0.1", 554).Close();
			}
			catch (SocketException)
			{
				_camera = Process.Start(new ProcessStartInfo("/usr/bin/python3", Path.Combine(ServerProcess.Root, "stubs/camera/rtsp_camera.py")) { UseShellExecute = false });
				Helpers.WaitFor(() =>
				{
					try
					{
						new TcpClient("127.0.0.1", 554).Close();
						return true;
					}
					catch (SocketException)
					{
						return false;
					}
				}, "the camera stand-in");
			}
		}

		public void Dispose()
		{
			if (_camera != null)
			{
				_camera.Kill();
			}
		}
	}
}
