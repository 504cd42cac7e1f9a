using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static RecordingServer.Tests.Helpers;

namespace RecordingServer.Tests
{
	/// <summary>
	/// Recording with ffmpeg from the camera stand-in (issue 3), and with the VLC and Bosch stand-ins (issue 4).
	/// </summary>
	public class RecordingTests : IClassFixture<CameraFixture>, IDisposable
	{
		private readonly ServerProcess _server = new ServerProcess();
		private readonly string _folder = NewFolder();

		public void Dispose()
		{
			_server.Dispose();
			Directory.Delete(_folder, true);
		}

		/// <summary>
		/// TimeStamp is a fixed seconds value, so the first test can compare the file's
		/// creation_time tag against a known string.
		/// </summary>
		private string Start(string sender, params string[] cameras)
		{
			return string.Format("<Command Type=\"Start\" SenderGUID=\"{0}\" TimeStamp=\"1700000000\">{1}</Command>", sender, string.Concat(cameras));
		}

		private string File(string name)
		{
			return Path.Combine(_folder, name);
		}

		[Fact]
		public void StartTwoCameras_StatusIsPushed_StopBySenderLeavesPlayableFiles()
		{
			using (var client = new Client())
			{
				// The second camera passes Manufacturer and StreamIndex through more, yet its
				// RecordingType is still FFMPEG.
				var started = client.Request(Start(Sender, Camera(1, "FFMPEG", File("cam1")), Camera(2, "FFMPEG", File("cam2"), more: "Manufacturer=\"Bosch\" StreamIndex=\"2\"")));
				Assert.Equal("true", (string)started.Attribute("Succeeded"));
				Assert.Equal(new[] { "true", "true" }, Recorders(started).Select(recorder => (string)recorder.Attribute("IsRecording")));
				// Blocks until the server prints a count of 2, failing after WaitFor's 30-second
				// limit.
				_server.WaitForOutput("Recorder count: 2");

				XElement status;
				// Status arrives as GetRecordingStatus pushes, not as answers to a request. The
				// empty loop keeps reading them until the first Recorder reports at least 25
				// frames, so that size, duration and bitrate have had time to rise above zero.
				while ((long)(status = client.Receive("GetRecordingStatus").Element("Recorder")).Attribute("Frame") < 25)
				{
				}
				Assert.True((long)status.Attribute("Size") > 0 && (long)status.Attribute("Duration") > 0 && (int)status.Attribute("Bitrate") > 0);
				Assert.NotNull(status.Attribute("StartDelay"));

				// A Stop with only a SenderGUID stops every recorder of that sender and lists both
				// of them.
				Assert.Equal(2, Recorders(client.Request("<Command Type=\"Stop\" SenderGUID=\"" + Sender + "\"/>")).Count());
			}
			// Duration fails on an incomplete file, so these checks also show that Stop closed
			// both files properly.
			Assert.True(Duration(File("cam1.mp4")) > 0.5);
			Assert.True(Duration(File("cam2.mp4")) > 0.5);
			Assert.StartsWith("2023-11-14T22:13:20", Probe(File("cam1.mp4"), "format_tags=creation_time"));
		}

		[Fact]
		public void StopOneRecorderByID_ThenStopAllStopsTheRest()
		{
			using (var client = new Client())
			{
				var started = client.Request(Start(Sender, Camera(1, "FFMPEG", File("cam1")), Camera(2, "Bosch", File("bosch"))));
				// The first listed recorder belongs to the ffmpeg camera, and stopping it by
				// RecorderID must answer with that ID alone.
				string id = (string)Recorders(started).First().Attribute("RecorderID");

				var stopped = client.Request("<Command Type=\"Stop\" SenderGUID=\"" + Sender + "\"><Recorder RecorderID=\"" + id + "\"/></Command>");
				Assert.Equal(new[] { id }, Recorders(stopped).Select(recorder => (string)recorder.Attribute("RecorderID")));

				var all = client.Request("<Command Type=\"StopAll\"/>");
				// StopAll must return exactly the recorders that are left, in the order Start
				// listed them, and afterwards the count across all cameras must be 0.
				Assert.Equal(Recorders(started).Skip(1).Select(recorder => (string)recorder.Attribute("RecorderID")), Recorders(all).Select(recorder => (string)recorder.Attribute("RecorderID")));
				Assert.Equal("0", (string)client.Request("<Command Type=\"GetRecorderCount\" AllCameras=\"true\" SenderGUID=\"" + Sender + "\"/>").Element("RecorderCount"));
			}
		}

		[Fact]
		public void TimeoutStopsTheRecorders_AndCompletesTheFile_WhileAnotherStartArrives()
		{
			using (var client = new Client())
			using (var other = new Client())
			{
				// All three recorders time out after 2000 ms. The second client's Start is sent
				// between the ffmpeg and VLC timeout lines, so a new Start arrives while the
				// server is still handling timeouts.
				client.Request(Start(Sender, Camera(1, "FFMPEG", File("cam1"), 2000), Camera(2, "FFMPEG", File("cam2"), 2000), Camera(3, "VLC", File("vlc"), 2000)));
				_server.WaitForOutput("Recording timeout - Recorder stopped: Type: FFMPEG");
				other.Request(Start(OtherSender, Camera(4, "FFMPEG", File("other"))));
				_server.WaitForOutput("Recording timeout - Recorder stopped: Type: Vlc");
				_server.WaitForOutput("Recorder count: 0");
				Assert.DoesNotContain("Recorder timeout failed", _server.Output);
			}
			// The recording that timed out must be readable by ffprobe and last about two seconds;
			// the range allows 0.5 to 4.
			Assert.InRange(Duration(File("cam1.mp4")), 0.5, 4);
		}

		[Fact]
		public void RecorderQueries_WhileRecording_SelectBySenderOrAll()
		{
			using (var mine = new Client())
			using (var other = new Client())
			using (var observer = new Client())
			{
				mine.Request(Start(Sender, Camera(1, "FFMPEG", File("mine"))));
				other.Request(Start(OtherSender, Camera(2, "FFMPEG", File("other"))));
				string sender = " SenderGUID=\"" + Sender + "\"";

				// Without AllCameras, the queries return only the given sender's recorders. With
				// AllCameras, or for GetRecorderByIP with no sender, they return both.
				Assert.Equal(new[] { "1" }, Recorders(observer.Request("<Command Type=\"GetRecordingStatus\"" + sender + "/>")).Select(recorder => (string)recorder.Attribute("CameraID")));
				Assert.Equal(2, Recorders(observer.Request("<Command Type=\"GetRecordingStatus\" AllCameras=\"true\"" + sender + "/>")).Count());
				Assert.Equal(new[] { "1" }, Recorders(observer.Request("<Command Type=\"GetRecorderByGUID\"" + sender + "/>")).Select(recorder => (string)recorder.Attribute("CameraID")));
				Assert.Equal(2, Recorders(observer.Request("<Command Type=\"GetRecorderByIP\"/>")).Count());
				Assert.Equal("1", (string)observer.Request("<Command Type=\"GetRecorderCount\"" + sender + "/>").Element("RecorderCount"));
				Assert.Equal("2", (string)observer.Request("<Command Type=\"GetRecorderCount\" AllCameras=\"true\"" + sender + "/>").Element("RecorderCount"));
				observer.Request("<Command Type=\"StopAll\"/>");
			}
		}

		[Fact]
		public void CameraWithNothingListening_GetsStopSucceededFalse_UnknownAndInvalidCamerasMakeNoRecorder()
		{
			using (var client = new Client())
			{
				client.Send(Start(Sender, Camera(1, "FFMPEG", File("none"), ip: "127.0.0.2"), Camera(2, "Tape", File("tape")), "<Camera ID=\"3\" IP=\"127.0.0.1\" RecordingType=\"FFMPEG\"/>"));
				var responses = new[] { client.Receive(), client.Receive() };

				var started = responses.Single(response => (string)response.Attribute("Type") == "Start");
				// Only the unreachable camera becomes a recorder; the unknown type and the
				// incomplete camera make none.
				Assert.Equal(new[] { "127.0.0.2" }, Recorders(started).Select(recorder => (string)recorder.Attribute("CameraIP")));
				var stopped = responses.Single(response => (string)response.Attribute("Type") == "Stop");
				// The recorder that could not connect is reported in a separate Stop response,
				// with both Succeeded and IsRecording false.
				Assert.Equal("false", (string)stopped.Attribute("Succeeded"));
				Assert.Equal("false", (string)stopped.Element("Recorder").Attribute("IsRecording"));
				Assert.Contains("Unknown recording type: Tape", _server.Output);

				// A Start whose only camera has an unknown type fails as a whole.
				Assert.Equal("false", (string)client.Request(Start(Sender, Camera(4, "Tape", File("tape")))).Attribute("Succeeded"));
			}
		}

		[Fact]
		public void VlcAndBoschRecorders_RecordBesideFFMPEG_AndStop()
		{
			using (var client = new Client())
			using (var observer = new Client())
			{
				// The VLC and SDK-backed recorders run beside an ffmpeg one, and a second client
				// must see all three.
				var started = client.Request(Start(Sender, Camera(1, "VLC", File("vlc")), Camera(2, "Bosch", File("bosch"), more: "Manufacturer=\"Bosch\""), Camera(3, "FFMPEG", File("ffmpeg"))));
				Assert.Equal(new[] { "true", "true", "true" }, Recorders(started).Select(recorder => (string)recorder.Attribute("IsRecording")));
				Assert.Equal(3, Recorders(observer.Request("<Command Type=\"GetRecordingStatus\" AllCameras=\"true\"/>")).Count());

				client.Request("<Command Type=\"Stop\" SenderGUID=\"" + Sender + "\"/>");
			}
			string output = _server.Output;
			Assert.Contains("Recorder started: Type: Vlc", output);
			// The VLC recorder prints its sout chain, which must write the .mp4 path built from
			// Filename using the mp4 muxer.
			Assert.Contains("Debug VLCRecorder.Start: RecordOptions: :sout=#std{access=file,dst=\"" + File("vlc.mp4") + "\",mux=mp4}", output);
			Assert.Contains("Recorder started: Type: Bosch", output);
			Assert.DoesNotContain("Bosch SDK not found", output);
			Assert.Contains("Recorder stopped: Type: Vlc", output);
			Assert.Contains("Recorder stopped: Type: Bosch", output);
			// The quoted Filename line shows that the SDK recorder received the .mp4 path.
			Assert.Contains("Filename: \"" + File("bosch.mp4") + "\"", output);
		}
	}
}
