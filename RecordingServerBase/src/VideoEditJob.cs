/*
 * Parses one Job element into a VideoEditJob and reports its outcome back as a Job status element.
 * FromXElement returns either a validated job or null, logging any parse exception. Succeeded and
 * DurationInMS have public setters so that whoever runs the job can record its result. StatusNode
 * reads those two values together with JobType and DestinationFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RecordingServerBase
{
	/// <summary>
	/// One job of a VideoEdit command, read from a Job element.
	/// </summary>
	public class VideoEditJob
	{
		public enum JobTypeEnum
		{
			Delete,
			Copy,
			Move,
			Cut,
			Concat
		}

		public JobTypeEnum JobType { get; private set; }

		public List<string> SourceFiles { get; private set; }

		public string DestinationFile { get; private set; }

		public long StartTimeInMS { get; private set; }

		public long EndTimeInMS { get; private set; }

		/// <summary>
		/// Set after the job runs, and reported through StatusNode.
		/// </summary>
		public bool Succeeded { get; set; }

		public long DurationInMS { get; set; }

		public XElement StatusNode
		{
			get
			{
				// A new element is built on each read, so it reflects Succeeded and DurationInMS
				// as they stand at that moment. A Delete job's missing DestinationFile is written
				// as an empty attribute.
				return new XElement("Job",
					new XAttribute("JobType", JobType),
					new XAttribute("DestinationFile", DestinationFile ?? string.Empty),
					new XAttribute("Succeeded", Succeeded),
					new XAttribute("DurationInMS", DurationInMS));
			}
		}

		/// <summary>
		/// Null when the JobType is unknown, no SourceFile is given, or a job other than Delete has no DestinationFile.
		/// </summary>
		public static VideoEditJob FromXElement(XElement element)
		{
			try
			{
				var job = new VideoEditJob();
				// The parse ignores case, so "cut" yields Cut. A missing or unknown JobType
				// throws, and the catch below turns that into null.
				job.JobType = (JobTypeEnum)Enum.Parse(typeof(JobTypeEnum), (string)element.Attribute("JobType"), true);
				// SourceFile child elements are taken in document order, each by its text content.
				job.SourceFiles = element.Elements("SourceFile").Select(source => source.Value).ToList();
				job.DestinationFile = (string)element.Attribute("DestinationFile");
				// A missing StartTimeInMS or EndTimeInMS becomes 0.
				job.StartTimeInMS = (long?)element.Attribute("StartTimeInMS") ?? 0;
				job.EndTimeInMS = (long?)element.Attribute("EndTimeInMS") ?? 0;
				if (job.SourceFiles.Count == 0 || (job.DestinationFile == null && job.JobType != JobTypeEnum.Delete))
				{
					return null;
				}
				return job;
			}
			catch (Exception ex)
			{
				Resource.Logger.Add("VideoEditJob", "FromXElement", ex.Message, LogLevelType.Error);
				return null;
			}
		}
	}
}
