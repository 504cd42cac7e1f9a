/*
 * Runs a list of file jobs one after another and blocks the caller until they finish. The jobs
 * delete, copy, move, or cut and concatenate files through ffmpeg. Batch starts the first job and
 * then waits on a manual-reset handle. Each job ends by calling ProcessExited: synchronous jobs
 * call it directly with a null sender, while ffmpeg jobs reach it through the process's Exited
 * event. ProcessExited records the job's outcome and starts the next job, or sets the handle after
 * the last one. Any exception also sets the handle, which ends the batch early. ffmpeg's output
 * lines can be forwarded as XML status packets over a TCP connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Xml.Linq;

using TcpLib;

using RecordingServerBase;
using RecordingServerBase.Resource;

namespace RecordingServer
{
	public class VideoEdit
	{
		/// <summary>
		/// This stays null unless status messages were requested, and then UpdateRecorderStatus
		/// sends nothing.
		/// </summary>
		private TcpConnection _statusConnection;
		/// <summary>
		/// The handle is set once, either after the last job or on any error, and Batch waits on
		/// it.
		/// </summary>
		private EventWaitHandle _waitHandle;

		private Process _process;
		/// <summary>
		/// A non-null stopwatch marks a batch as started. It is never cleared, so a second Batch
		/// call on the same instance returns at once.
		/// </summary>
		private Stopwatch _watch;

		private int _jobIndex;
		private List<VideoEditJob> _jobs;
		/// <summary>
		/// The path of the temporary concat list. ProcessExited deletes it after each job.
		/// </summary>
		private string _concatFile;

		public VideoEdit(TcpConnection connection, bool sendStatusMessages)
		{
			if (sendStatusMessages == true)
				_statusConnection = connection;

			_waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		public void Batch(List<VideoEditJob> jobs)
		{
			if (_watch != null)
				return;

			_jobs = jobs;
			_jobIndex = 0;

			_watch = new Stopwatch();
			_watch.Start();
			// Later jobs are started from ProcessExited. An empty list throws here, before the
			// wait begins.
			StartJob(_jobs[_jobIndex]);

			// 10 * 60 * 60 * 1000 = 36,000,000 ms, which is 10 hours. On timeout, the running
			// ffmpeg process is killed.
			if (_waitHandle.WaitOne(10 * 60 * 60 * 1000) == false)
			{
				if (_process != null)
				{
					_process.Kill();
				}
			}
		}

		private void StartJob(VideoEditJob job)
		{
			try
			{
				// Delete jobs write no destination, so they skip creating the directory.
				if (job.JobType != VideoEditJob.JobTypeEnum.Delete)
				{
					DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(job.DestinationFile));
					if (directory.Exists == false)
						directory.Create();
				}

				switch (job.JobType)
				{
					case VideoEditJob.JobTypeEnum.Delete:
						{
							DoDeleteJob(job);
							break;
						}
					case VideoEditJob.JobTypeEnum.Copy:
						{
							DoCopyJob(job);
							break;
						}
					case VideoEditJob.JobTypeEnum.Move:
						{
							DoMoveJob(job);
							break;
						}
					case VideoEditJob.JobTypeEnum.Cut:
					case VideoEditJob.JobTypeEnum.Concat:
						{
							DoFFMPEGJob(job);
							break;
						}
					default:
						{
							// An unknown job type still advances the batch, with its Succeeded
							// value left untouched.
							this.ProcessExited(null, EventArgs.Empty);
							break;
						}
				}
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "StartJob", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}

		private void DoDeleteJob(VideoEditJob job)
		{
			try
			{
				foreach (string file in job.SourceFiles)
				{
					FileInfo fileInfo = new FileInfo(file);
					if (fileInfo.Exists == true)
						fileInfo.Delete();
				}

				// The job counts as succeeded even when some of the listed files were already
				// gone.
				job.Succeeded = true;
				this.ProcessExited(null, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "DoDeleteJob", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}

		private void DoCopyJob(VideoEditJob job)
		{
			try
			{
				FileInfo sourceFileInfo = new FileInfo(job.SourceFiles[0]);
				if (sourceFileInfo.Exists == true)
				{
					// CopyTo does not overwrite, so an existing destination throws and ends the
					// batch. A missing source only leaves Succeeded unset.
					sourceFileInfo.CopyTo(job.DestinationFile);
					job.Succeeded = true;
				}

				this.ProcessExited(null, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "DoCopyJob", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}

		private void DoMoveJob(VideoEditJob job)
		{
			try
			{
				FileInfo sourceFileInfo = new FileInfo(job.SourceFiles[0]);
				if (sourceFileInfo.Exists == true)
				{
					// The move is done as a copy followed by a delete of the source.
					sourceFileInfo.CopyTo(job.DestinationFile);
					sourceFileInfo.Delete();
					job.Succeeded = true;
				}
				
				this.ProcessExited(null, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "DoMoveJob", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}

		private void DoFFMPEGJob(VideoEditJob job)
		{
			try
			{
				string ffmpegArgs = CreateFFMPEGArgs(job);
				Logger.Add("VideoEdit", "StartJob", string.Format("VideoEdit->StartJob: FFMPEG Arguments: {0}", ffmpegArgs), LogLevelType.Debug);

				_process = new Process();
				// ffmpeg.exe is expected in the application's startup folder.
				_process.StartInfo.FileName = Path.Combine(Application.StartupPath, "ffmpeg.exe");
				_process.StartInfo.Arguments = ffmpegArgs;
				_process.StartInfo.CreateNoWindow = true;
				_process.StartInfo.UseShellExecute = false;
				_process.StartInfo.RedirectStandardInput = true;
				_process.StartInfo.RedirectStandardOutput = true;
				_process.StartInfo.RedirectStandardError = true;
				// Exited is raised only when EnableRaisingEvents is true. The redirects route
				// ffmpeg's output to the line handlers.
				_process.EnableRaisingEvents = true;
				_process.Exited += new EventHandler(ProcessExited);
				_process.OutputDataReceived += new DataReceivedEventHandler(ProcessOutputDataReceived);
				_process.ErrorDataReceived += new DataReceivedEventHandler(ProcessErrorDataReceived);
				_process.Start();

				// Asynchronous line reading can only begin after Start.
				_process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "DoFFMPEGJob", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}

		private string CreateFFMPEGArgs(VideoEditJob job)
		{
			switch (job.JobType)
			{
				case VideoEditJob.JobTypeEnum.Cut:
					{
						// For example, 65500 ms becomes "65.500". The invariant culture keeps a
						// dot as the decimal separator.
						double startTime = job.StartTimeInMS / 1000.0;
						double endTime = job.EndTimeInMS / 1000.0;
						// -c copy cuts without re-encoding, and -y overwrites an existing
						// destination.
						return string.Format("-i \"{1}\" -ss {0} -to {2} -c copy -avoid_negative_ts 1 \"{3}\" -y",
							startTime.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
							job.SourceFiles[0],
							endTime.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
							job.DestinationFile);
					}
				case VideoEditJob.JobTypeEnum.Concat:
					{
						// A GUID name keeps the list from clashing with other files in the
						// destination folder.
						_concatFile = Path.Combine(Path.GetDirectoryName(job.DestinationFile), string.Format("{0}.txt", Guid.NewGuid().ToString()));
						if (File.Exists(_concatFile))
							File.Delete(_concatFile);

						using (StreamWriter hQConcatFile = File.CreateText(_concatFile))
						{
							foreach (string sourceFile in job.SourceFiles)
							{
								// Backslashes are doubled for the concat list syntax, so
								// C:\v\a.mp4 is written as file 'C:\\v\\a.mp4'. -safe 0 allows
								// these absolute paths.
								hQConcatFile.WriteLine(string.Format("file '{0}'", sourceFile.Replace("\\", "\\\\")));
							}
						}

						return string.Format("-f concat -safe 0 -i \"{0}\" -c copy \"{1}\" -y", _concatFile, job.DestinationFile);
					}
				default:
					{
						return string.Empty;
					}
			}
		}

		private void ProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			UpdateRecorderStatus(e.Data);
		}

		private void ProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			UpdateRecorderStatus(e.Data);
		}

		private void UpdateRecorderStatus(string message)
		{
			try
			{
				// A null line marks the end of a redirected stream and is not sent.
				if (message == null || _statusConnection == null || _statusConnection.IsConnected == false)
					return;

				XDocument response = new XDocument();
				response.Add(new XElement("Response"));
				response.Root.Add(new XAttribute("Type", "VideoEditStatus"));
				response.Root.Add(new XAttribute("Succeeded", true));
				// This produces, for example, <Response Type="VideoEditStatus"
				// Succeeded="true"><Status>line</Status></Response>.
				response.Root.Add(new XElement("Status", message));

				_statusConnection.SendPacket(Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "UpdateRecorderStatus", ex.ToString(), LogLevelType.Error);
			}
		}

		private void ProcessExited(object sender, EventArgs e)
		{
			try
			{
				// Exited can come before ffmpeg's last lines are read; this waits for them, then frees the process
				if (sender != null)
				{
					_process.WaitForExit();
					_process.Dispose();
				}

				VideoEditJob currentJob = _jobs[_jobIndex];
				// The stopwatch is restarted per job, so this is the duration of this job alone.
				currentJob.DurationInMS = _watch.ElapsedMilliseconds;

				// File.Exists returns false for a null path, so this is harmless when no concat
				// list was written.
				if (File.Exists(_concatFile) == true)
					File.Delete(_concatFile);

				// ffmpeg jobs are judged only by whether the destination file exists, not by
				// ffmpeg's exit code.
				if (currentJob.JobType == VideoEditJob.JobTypeEnum.Concat || currentJob.JobType == VideoEditJob.JobTypeEnum.Cut)
				{
					FileInfo infoFile = new FileInfo(currentJob.DestinationFile);
					if (infoFile.Exists == true)
						currentJob.Succeeded = true;
				}

				_jobIndex++;
				if (_jobIndex < _jobs.Count)
				{
					_watch.Restart();
					StartJob(_jobs[_jobIndex]);
				}
				else
				{
					// Setting the handle releases the wait in Batch.
					_waitHandle.Set();
				}
			}
			catch (Exception ex)
			{
				Logger.Add("VideoEdit", "ProcessExited", ex.ToString(), LogLevelType.Error);
				_waitHandle.Set();
			}
		}
	}
}
