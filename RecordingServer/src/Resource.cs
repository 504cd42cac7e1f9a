using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

using RecordingServerBase;

namespace RecordingServer
{
	/// <summary>
	/// The log level and the log of the server, and the mailing of that log.
	/// </summary>
	public static class Resource
	{
		public static LogLevelType LogLevel { get; set; }

		public static XmlLogger Logger
		{
			get { return RecordingServerBase.Resource.Logger.Instance; }
		}

		/// <summary>
		/// Mails the detailed log, read at LogLevel, as the mailSettings of the exe's config say.
		/// clearLog empties the log once it is sent, so that the hourly report mails each error once.
		/// </summary>
		public static bool SendLog(string to, string subject, bool clearLog)
		{
			try
			{
				using (var message = new MailMessage())
				using (var client = new SmtpClient())
				{
					message.To.Add(to);
					message.Subject = subject;
					message.Body = Logger.GetXDocument(LogLevel, true, true).ToString();

					// Mono's SmtpClient takes only the network part of the mailSettings
					var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
					if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
					{
						client.DeliveryMethod = settings.DeliveryMethod;
						client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
					}
					client.Send(message);
				}

				if (clearLog)
				{
					Logger.Clear();
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Add("Resource", "SendLog", ex.ToString(), LogLevelType.Error);
				return false;
			}
		}
	}
}
