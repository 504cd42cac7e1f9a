/*
 * Checks the VideoEdit command, which runs a list of Job elements on files and answers Succeeded
 * both per job and for the whole command. Each test generates source videos with MakeVideo in a
 * fresh temporary folder, and results are measured with ffprobe. Job builds one Job element from a
 * type, a destination, extra attributes and any number of SourceFile children. The server is
 * stopped and the folder deleted on dispose.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static RecordingServer.Tests.Helpers;

namespace RecordingServer.Tests
{
	/// <summary>
	/// The VideoEdit command (issue 6).
	/// </summary>
	public class VideoEditTests : IDisposable
	{
		private readonly ServerProcess _server = new ServerProcess();
		private readonly string _folder = NewFolder();

		public void Dispose()
		{
			_server.Dispose();
			Directory.Delete(_folder, true);
		}

		private string File(string name)
		{
			return Path.Combine(_folder, name);
		}

		private static string Job(string type, string destination, string attributes, params string[] sources)
		{
			return string.Format("<Job JobType=\"{0}\" DestinationFile=\"{1}\" {2}>{3}</Job>", type, destination, attributes,
				string.Concat(sources.Select(source => "<SourceFile>" + source + "</SourceFile>")));
		}

		[Fact]
		public void CutAndConcat_MakeTheVideosTheJobsSay()
		{
			// The two sources last 4 s and 2 s, so the 1000 to 3000 ms cut should last about 2 s
			// and the concatenation about 6 s. The asserts allow half a second either way.
			MakeVideo(File("a.mp4"), 4);
			MakeVideo(File("b.mp4"), 2);
			using (var client = new Client())
			{
				// Both destinations lie in an out subfolder that the test never creates, so it
				// must exist once the jobs have succeeded.
				var response = client.Request("<Command Type=\"VideoEdit\" VideoEditID=\"edit-1\">"
					+ Job("Cut", File("out/cut.mp4"), "StartTimeInMS=\"1000\" EndTimeInMS=\"3000\"", File("a.mp4"))
					+ Job("Concat", File("out/concat.mp4"), "", File("a.mp4"), File("b.mp4")) + "</Command>");

				Assert.Equal("true", (string)response.Attribute("Succeeded"));
				Assert.Equal("edit-1", (string)response.Attribute("VideoEditID"));
				Assert.Equal(new[] { "true", "true" }, response.Elements("Job").Select(job => (string)job.Attribute("Succeeded")));
			}
			Assert.InRange(Duration(File("out/cut.mp4")), 1.5, 2.5);
			Assert.InRange(Duration(File("out/concat.mp4")), 5.5, 6.5);
		}

		[Fact]
		public void CopyMoveDelete_DoWhatTheJobsSay()
		{
			MakeVideo(File("a.mp4"), 1);
			MakeVideo(File("b.mp4"), 1);
			using (var client = new Client())
			{
				var response = client.Request("<Command Type=\"VideoEdit\" VideoEditID=\"edit-2\">"
					+ Job("Copy", File("out/copy.mp4"), "", File("a.mp4"))
					+ Job("Move", File("out/moved.mp4"), "", File("b.mp4"))
					+ "<Job JobType=\"Delete\"><SourceFile>" + File("a.mp4") + "</SourceFile></Job></Command>");

				Assert.Equal("true", (string)response.Attribute("Succeeded"));
				Assert.Equal(3, response.Elements("Job").Count(job => (string)job.Attribute("Succeeded") == "true"));
			}
			Assert.True(System.IO.File.Exists(File("out/copy.mp4")) && System.IO.File.Exists(File("out/moved.mp4")));
			// Move and Delete together leave neither source file behind.
			Assert.False(System.IO.File.Exists(File("a.mp4")) || System.IO.File.Exists(File("b.mp4")));
		}

		[Fact]
		public void SendStatusMessages_SendsFFMPEGsLinesBeforeTheResponse()
		{
			MakeVideo(File("a.mp4"), 2);
			using (var client = new Client())
			{
				// Sent and read by hand because, with SendStatusMessages, VideoEditStatus packets
				// carrying ffmpeg's output arrive before the VideoEdit response. The first of them
				// holds ffmpeg's version banner.
				client.Send("<Command Type=\"VideoEdit\" VideoEditID=\"edit-3\" SendStatusMessages=\"true\">"
					+ Job("Cut", File("cut.mp4"), "StartTimeInMS=\"0\" EndTimeInMS=\"1000\"", File("a.mp4")) + "</Command>");

				var first = client.Receive();
				Assert.Equal("VideoEditStatus", (string)first.Attribute("Type"));
				Assert.StartsWith("ffmpeg version", (string)first.Element("Status"));
				Assert.Equal("true", (string)client.Receive("VideoEdit").Attribute("Succeeded"));
			}
		}

		[Fact]
		public void FailingJobs_AnswerSucceededFalse_TheServerGoesOn()
		{
			using (var client = new Client())
			{
				// A missing source fails its own job and, with it, the whole command.
				var missing = client.Request("<Command Type=\"VideoEdit\" VideoEditID=\"missing\">" + Job("Copy", File("copy.mp4"), "", File("none.mp4")) + "</Command>");
				Assert.Equal("false", (string)missing.Attribute("Succeeded"));
				Assert.Equal("false", (string)missing.Element("Job").Attribute("Succeeded"));

				// A Cut job with no source and no times is rejected before anything runs, so the
				// response lists no Job at all.
				var invalid = client.Request("<Command Type=\"VideoEdit\" VideoEditID=\"invalid\">" + Job("Cut", File("cut.mp4"), "") + "</Command>");
				Assert.Equal("false", (string)invalid.Attribute("Succeeded"));
				Assert.Empty(invalid.Elements("Job"));

				// A command with no jobs also fails, and the GetVersion answer afterwards shows
				// the server is still serving.
				Assert.Equal("false", (string)client.Request("<Command Type=\"VideoEdit\" VideoEditID=\"empty\"/>").Attribute("Succeeded"));
				Assert.Equal("1.0.0.0", (string)client.Request("<Command Type=\"GetVersion\"/>").Element("Version"));
			}
		}
	}
}
