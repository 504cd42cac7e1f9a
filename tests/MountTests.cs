/*
 * Exercises drive mounting through MountDrives and through the mounts a Start command carries,
 * judging each outcome only from lines the server prints. Mounts holds one drive mapping and one
 * share connection, both with credentials. One test appends a share with a bare relative path so
 * that it fails. Each test runs its own server, stopped on dispose.
 */
using System;
using Xunit;

namespace RecordingServer.Tests
{
	/// <summary>
	/// Drive mounts through the stand-in of the Windows network API (issue 5).
	/// </summary>
	public class MountTests : IDisposable
	{
		private const string Mounts = "<DriveMount Type=\"DosDevice\" Drive=\"R:\" Path=\"\\\\fileserver\\videos\" Username=\"recorder\" Domain=\"plant\" Password=\"secret\"/>"
			+ "<DriveMount Type=\"Share\" Path=\"\\\\fileserver\\archive\" Username=\"recorder\" Password=\"secret\"/>";

		private readonly ServerProcess _server = new ServerProcess();

		public void Dispose()
		{
			_server.Dispose();
		}

		[Fact]
		public void MountDrives_MountsDriveAndShare_LogsAShareThatFails()
		{
			using (var client = new Client())
			{
				// The command still answers Succeeded true although its last share fails; that
				// failure shows up only as a printed line with code 67.
				var response = client.Request("<Command Type=\"MountDrives\">" + Mounts + "<DriveMount Type=\"Share\" Path=\"archive\"/></Command>");
				Assert.Equal("true", (string)response.Attribute("Succeeded"));
			}
			string output = _server.Output;
			Assert.Contains("Drive mounted: R: \\\\fileserver\\videos", output);
			Assert.Contains("Connected to UNC Path: \\\\fileserver\\archive", output);
			Assert.Contains("Unable to connect to UNC Path (67): archive", output);
		}

		[Fact]
		public void Start_MountsItsDrivesAgainBeforeRecording()
		{
			using (var client = new Client())
			{
				client.Request("<Command Type=\"MountDrives\">" + Mounts + "</Command>");
				client.Request("<Command Type=\"Start\" SenderGUID=\"" + Helpers.Sender + "\">" + Mounts + Helpers.Camera(1, "VLC", "R:\\cam1") + "</Command>");
			}
			string output = _server.Output;
			// Comparing positions shows the drive is mounted again after the Start command is read
			// and before any recorder starts; LastIndexOf is needed because the earlier
			// MountDrives printed the same line.
			Assert.True(output.LastIndexOf("Drive mounted: R:") > output.IndexOf("Command Type: Start"));
			Assert.True(output.LastIndexOf("Drive mounted: R:") < output.IndexOf("Recorder started"));
			Assert.DoesNotContain("Unable", output);
		}

		[Fact]
		public void ServerStop_WithAClientConnected_RemovesEveryMount()
		{
			string output;
			using (var client = new Client())
			{
				client.Request("<Command Type=\"MountDrives\">" + Mounts + "</Command>");
				// The server is stopped while the client is still connected, and both mounts must
				// still be removed, each logged with result code 0.
				output = _server.Stop();
			}
			Assert.Contains("Drive removed (0): R:", output);
			Assert.Contains("Disconnected from UNC Path (0): \\\\fileserver\\archive", output);
		}
	}
}
