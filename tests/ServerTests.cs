/*
 * Checks startup and shutdown, the log commands and connection handling against a live server,
 * over the length-prefixed XML protocol. Each test starts its own server, which is stopped on
 * dispose. Levels reduces a log response to the distinct levels of its entries.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace RecordingServer.Tests
{
	/// <summary>
	/// The start, the log and the connection (issue 2).
	/// </summary>
	public class ServerTests : IDisposable
	{
		private readonly ServerProcess _server = new ServerProcess();

		public void Dispose()
		{
			_server.Dispose();
		}

		private static string[] Levels(XElement log)
		{
			return log.Elements("LogEntry").Select(entry => (string)entry.Attribute("Level")).Distinct().ToArray();
		}

		[Fact]
		public void StartPrintsVersionAndRecorderCount_EnterStopsIt()
		{
			// Stop writes an empty line to the server's input. The pattern requires the version,
			// start, count and stop lines in that order.
			Assert.Matches(@"FFMPEG Version: \S+[\s\S]*Server started[\s\S]*Recorder count: 0[\s\S]*Server stopped", _server.Stop());
		}

		[Fact]
		public void GetVersion_AnswersTheVersion()
		{
			using (var client = new Client())
			{
				Assert.Equal("1.0.0.0", (string)client.Request("<Command Type=\"GetVersion\"/>").Element("Version"));
			}
		}

		[Fact]
		public void GetLogDetail_CarriesTheSourceAndMethodThatGetLogLeavesOut()
		{
			using (var client = new Client())
			{
				var log = client.Request("<Command Type=\"GetLog\"/>");
				var detail = client.Request("<Command Type=\"GetLogDetail\"/>");

				Assert.Contains(log.Elements("LogEntry"), entry => (string)entry.Attribute("Message") == "Server started");
				// GetLog entries carry no Source attribute; only GetLogDetail adds Source and
				// Method to each entry.
				Assert.All(log.Elements("LogEntry"), entry => Assert.Null(entry.Attribute("Source")));
				Assert.Contains(detail.Elements("LogEntry"), entry => (string)entry.Attribute("Message") == "Server started"
					&& (string)entry.Attribute("Source") == "Server" && (string)entry.Attribute("Method") == "FFMPEGOnVersionChanged");
			}
		}

		[Fact]
		public void SetLogLevel_GetLogShowsThatLevelAndAbove()
		{
			using (var client = new Client())
			{
				Assert.Equal("true", (string)client.Request("<Command Type=\"SetLogLevel\" LogLevel=\"Warning\"/>").Attribute("Succeeded"));
				// At Warning, only Error and Warning entries remain. Sorting the levels makes the
				// check independent of log order.
				Assert.Equal(new[] { "Error", "Warning" }, Levels(client.Request("<Command Type=\"GetLog\"/>")).OrderBy(level => level));

				client.Request("<Command Type=\"SetLogLevel\" LogLevel=\"None\"/>");
				// At None, no entry is shown at all.
				Assert.Empty(Levels(client.Request("<Command Type=\"GetLog\"/>")));

				client.Request("<Command Type=\"SetLogLevel\" LogLevel=\"Verbose\"/>");
				var log = client.Request("<Command Type=\"GetLog\"/>");
				// After Verbose is requested, the response reports Info as its level and still
				// includes Info entries.
				Assert.Equal("Info", (string)log.Attribute("LogLevel"));
				Assert.Contains("Info", Levels(log));
			}
		}

		[Fact]
		public void ClearLog_EmptiesTheLog()
		{
			using (var client = new Client())
			{
				Assert.Equal("true", (string)client.Request("<Command Type=\"ClearLog\"/>").Attribute("Succeeded"));
				Assert.Empty(client.Request("<Command Type=\"GetLog\"/>").Elements("LogEntry"));
			}
		}

		[Fact]
		public void RecorderQueries_WithNoRecorder_AnswerEmpty()
		{
			using (var client = new Client())
			{
				string sender = "SenderGUID=\"" + Helpers.Sender + "\"";
				Assert.Equal("0", (string)client.Request("<Command Type=\"GetRecorderCount\" AllCameras=\"true\" " + sender + "/>").Element("RecorderCount"));
				// With nothing recording, each recorder query answers with an element that has no
				// children.
				Assert.Empty(client.Request("<Command Type=\"GetRecorderByIP\"/>").Elements());
				Assert.Empty(client.Request("<Command Type=\"GetRecorderByGUID\" " + sender + "/>").Elements());
				Assert.Empty(client.Request("<Command Type=\"GetRecordingStatus\"/>").Elements());
			}
		}

		[Fact]
		public void UnknownCommandAndNonXml_AreLoggedAsErrors_TheServerGoesOn()
		{
			using (var client = new Client())
			{
				// A non-XML packet and an unknown command must each be logged as an error without
				// closing the connection. The 300 ms pause splits the GetVersion packet in two, so
				// the server has to reassemble it.
				client.Send("not xml");
				client.Send("<Command Type=\"Format\"/>");
				client.Send("<Command Type=\"GetVersion\"/>", pauseMidway: 300);
				// Receive with a type skips any other packets that arrive before the GetVersion
				// answer.
				Assert.Equal("1.0.0.0", (string)client.Receive("GetVersion").Element("Version"));

				var errors = client.Request("<Command Type=\"GetLog\"/>").Elements("LogEntry")
					.Where(entry => (string)entry.Attribute("Level") == "Error").Select(entry => (string)entry.Attribute("Message")).ToList();
				// The non-XML packet surfaces as an XmlException message, and the unknown command
				// gets its own plain message.
				Assert.Contains(errors, message => message.Contains("XmlException"));
				Assert.Contains("Unknown command: Format", errors);
			}
		}

		[Fact]
		public void TwoClients_OneDisconnecting_TheOtherIsStillServed()
		{
			using (var first = new Client())
			using (var second = new Client())
			{
				first.Request("<Command Type=\"GetVersion\"/>");
				second.Request("<Command Type=\"GetVersion\"/>");
				first.Dispose();
				// Waiting for this line makes sure the server has handled the closed socket before
				// the second client is used again.
				_server.WaitForOutput("Client disconnected");

				Assert.Equal("1.0.0.0", (string)second.Request("<Command Type=\"GetVersion\"/>").Element("Version"));
			}
		}
	}
}
