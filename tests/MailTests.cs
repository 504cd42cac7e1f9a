/*
 * Checks the SendReport command against a live server process: when the pickup folder exists, the
 * log is written there as a mail, and when the folder is missing, the command answers false and
 * logs the error. Each test starts its own server, which is stopped on dispose. The mail is found
 * by comparing the folder's file list before and after the request.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RecordingServer.Tests
{
	/// <summary>
	/// SendReport, with the pickup folder that RecordingServer.exe.config names (issue 7).
	/// </summary>
	public class MailTests : IDisposable
	{
		private const string PickupFolder = "/tmp/RecordingServerMail";

		private readonly ServerProcess _server = new ServerProcess();

		public void Dispose()
		{
			_server.Dispose();
		}

		[Fact]
		public void SendReport_MailsTheLogIntoThePickupFolder()
		{
			Directory.CreateDirectory(PickupFolder);
			// Taking a snapshot first means Single below picks the one mail this request wrote,
			// and fails if the request wrote none or several.
			var before = Directory.GetFiles(PickupFolder);
			using (var client = new Client())
			{
				Assert.Equal("true", (string)client.Request("<Command Type=\"SendReport\"/>").Attribute("Succeeded"));
			}
			string mail = File.ReadAllText(Directory.GetFiles(PickupFolder).Except(before).Single());
			Assert.Contains("To: reports@mail.example", mail);
			Assert.Contains("Subject: RecordingServer Error Report", mail);
			Assert.Contains("Message=\"Server started\"", mail);
		}

		[Fact]
		public void SendReport_ThatCannotBeDelivered_AnswersFalseAndLogsTheError()
		{
			if (Directory.Exists(PickupFolder))
			{
				// Deleting the folder is what makes delivery fail, and the failure is expected to
				// show up as an Error entry naming SmtpException.
				Directory.Delete(PickupFolder, true);
			}
			using (var client = new Client())
			{
				Assert.Equal("false", (string)client.Request("<Command Type=\"SendReport\"/>").Attribute("Succeeded"));
				Assert.Contains(client.Request("<Command Type=\"GetLog\"/>").Elements("LogEntry"),
					entry => (string)entry.Attribute("Level") == "Error" && ((string)entry.Attribute("Message")).Contains("SmtpException"));
			}
		}
	}
}
