using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using PCLStorage;

namespace talraRel
{
	/// <summary>
	/// Static logger with two paths: on Android each message goes straight to App.LogHelper,
	/// elsewhere messages are queued and a single background task appends them in batches to a
	/// daily file under the local storage "logs" folder. GetLogs lists those daily files by the
	/// date in their names.
	/// </summary>
	public static class Log
	{
		#region Constants

		public const string FILE = "log.txt";
		public const string FILE_PREFIX = "Log_";
		public const string FILE_SUFFIX = ".txt";
		public static readonly TimeSpan ARCHIVE_LOG_SPAN = TimeSpan.FromDays(14);

		/// <summary>
		/// The Log directory
		/// </summary>
		private const string DIR = "logs";

		#endregion

		public static void DebugWrite(object value)
		{
			Write(value.ToString());
		}

		public static void DebugWrite(string format, params object[] args)
		{
			Write(string.Format(format, args));
		}

		/// <summary>
		/// The DebugWrite overloads do nothing beyond Write, so debug messages go through the same
		/// path as regular ones.
		/// </summary>
		public static void DebugWrite(string message)
		{
			Write(message);
		}

		public static void Write(object value)
		{
			Write(value.ToString());
		}

		public static void Write(string format, params object[] args)
		{
			Write(string.Format(format, args));
		}

		public static void Write(string message)
		{
			// On Android the message is handed over synchronously with a UTC timestamp. If
			// LogHelper is not set yet, the message is only reported as a warning and is not
			// stored.
			if (App.IsAndroid)
			{
				if (App.LogHelper != null)
				{
					App.LogHelper.Write(DateTime.UtcNow, message);
				}
				else
				{
					TrackingHelper.TrackHandledException(new LogException("Log.Write()-> Log helper was not prepared."), new Dictionary<string, string> { { "message", message } }, TrackingHelper.ExceptionSeverity.WARNING);
				}
			}
			else
			{
				// StartLogging is called while sLocker is still held. The background loop takes
				// the same lock to drain the queue and clear sLogTask, so a message enqueued here
				// is either picked up by the running task or starts a new one.
				lock (sLocker)
				{
					try
					{
						sLogQueue.Enqueue(new LogEntry { message = message, timestamp = DateTime.UtcNow });
					}
					catch (Exception)
					{
					}

					StartLogging();
				}
			}
		}

		#region Internal file logging

		/// <summary>
		/// Guards sLogQueue and sLogTask together.
		/// </summary>
		private static object sLocker = new object();

		private static object sFileLocker = new object();

		private static Queue<LogEntry> sLogQueue = new Queue<LogEntry>();

		/// <summary>
		/// Non-null while a writer task is draining the queue; StartLogging uses it to keep at most
		/// one such task.
		/// </summary>
		private static Task sLogTask = null;

		private static bool sVerbose = false;

		private static void StartLogging()
		{
			if (sLogTask != null)
			{
				return;
			}

			// Each pass takes every queued entry under the lock and writes them as one batch, then
			// loops. It exits, clearing sLogTask inside the lock, once a pass finds the queue
			// empty.
			var task = Task.Run(async () =>
			{
				var folder = FileSystem.Current.LocalStorage;
				// Cached across passes so the folder lookup happens only on the first Android
				// batch.
				IFolder logFolder = null;

				try
				{
					var running = true;
					var entries = new List<LogEntry>();
					while (running)
					{
						entries.Clear();
						lock (sLocker)
						{
							if (sLogQueue != null)
							{
								while (sLogQueue.Count > 0)
								{
									entries.Add(sLogQueue.Dequeue());
								}
							}
							else
							{
								TrackingHelper.TrackHandledException(new LogException("Log queue is null"), TrackingHelper.ExceptionSeverity.WARNING);
							}

							if (entries.Count == 0)
							{
								running = false;
								sLogTask = null;
								return;
							}
						}

						// The name is taken once per batch, so a batch that spans UTC midnight is
						// written entirely to one day's file.
						var logFileName = GetLogFileName();

						if (!App.IsAndroid)
						{
							// When IOHelper is missing, this batch is dropped silently and the
							// loop continues.
							if (App.IOHelper != null)
							{
								var builder = new StringBuilder();

								foreach (var entry in entries)
								{
									if (entry != null)
									{
										// Each line has the form "{timestamp}: {message}", using
										// the UTC DateTime's default ToString.
										builder.AppendLine($"{entry.timestamp}: {entry.message}");
									}
								}

								await App.IOHelper.Save(folder.Path, DIR, logFileName, builder.ToString(), true, false);
							}
						}
						else
						{
							if (logFolder == null)
							{
								if (await folder.CheckExistsAsync(DIR) != ExistenceCheckResult.FolderExists)
								{
									await folder.CreateFolderAsync(DIR, CreationCollisionOption.ReplaceExisting);
								}

								logFolder = await folder.GetFolderAsync(DIR);
							}

							if (logFolder == null)
							{
								TrackingHelper.TrackHandledException(new LogException(string.Format("Target folder doesn't exist: {0}", folder.Path)), TrackingHelper.ExceptionSeverity.WARNING);
								sLogTask = null;
								return;
							}

							if (await logFolder.CheckExistsAsync(logFileName) != ExistenceCheckResult.FileExists)
							{
								await logFolder.CreateFileAsync(logFileName, CreationCollisionOption.ReplaceExisting);
							}

							var logFile = await logFolder.GetFileAsync(logFileName);
							if (logFile == null)
							{
								TrackingHelper.TrackHandledException(new LogException(string.Format("Target file was null: {0}", logFileName)), TrackingHelper.ExceptionSeverity.WARNING);
								sLogTask = null;
								return;
							}

							using (var fs = await logFile.OpenAsync(FileAccess.ReadAndWrite))
							{
								if (fs != null)
								{
									// Moving to the end makes the writes append to the day's file
									// instead of overwriting it.
									fs.Position = fs.Length;

									using (var sw = new System.IO.StreamWriter(fs))
									{
										if (sw != null)
										{
											foreach (var entry in entries)
											{
												if (entry != null)
												{
													await sw.WriteLineAsync($"{entry.timestamp}: {entry.message}");
												}
											}
										}
										else
										{
											TrackingHelper.TrackHandledException(new LogException(string.Format("Stream writer was null for file {0}", logFileName)), TrackingHelper.ExceptionSeverity.WARNING);
										}
									}
								}
								else
								{
									TrackingHelper.TrackHandledException(new LogException(string.Format("Stream was null for file {0}", logFileName)), TrackingHelper.ExceptionSeverity.WARNING);
								}
							}
						}
					}
				}
				catch (Exception)
				{
					sLogTask = null;
				}
			});

			// Storing only a task that is still running keeps a finished task from blocking every
			// later StartLogging call.
			if (!task.IsCompleted)
			{
				sLogTask = task;
			}
		}

		/// <summary>
		/// The log file
		/// </summary>
		/// <value>The log file.</value>
		private static string GetLogFileName()
		{
			// Produces "Log_" + UTC date as yyyy-MM-dd + ".txt", the same layout GetLogs parses
			// back.
			return FILE_PREFIX + DateTime.UtcNow.ToString("yyyy-MM-dd") + FILE_SUFFIX;
		}

		private class LogException : Exception
		{
			public LogException(string message) : base(message)
			{
			}
		}

		#endregion

		#region Android specific methods

		public static List<DailyLog> GetDailyLogs()
		{
			// Without a helper, the list is empty rather than null.
			if (App.LogHelper != null)
			{
				return App.LogHelper.GetLogs();
			}
			else
			{
				return new List<DailyLog>();
			}
		}

		public static void ClearLogs(DateTime beforeDate)
		{
			if (App.LogHelper != null)
			{
				App.LogHelper.ClearLogs(beforeDate);
			}
		}

		#endregion

		#region General

		public static Task<List<IFile>> GetLogs(DateTime? fromDate = null, DateTime? toDate = null)
		{
			return Task.Run(async () =>
			{
				var logsWithinRange = new List<IFile>();

				var folder = FileSystem.Current.LocalStorage;
				if (await folder.CheckExistsAsync(DIR) != ExistenceCheckResult.FolderExists)
				{
					return logsWithinRange;
				}

				var logFile = await folder.GetFolderAsync(DIR);

				var list = await logFile.GetFilesAsync();

				if (list != null)
				{
					foreach (var logFiles in list)
					{
						if (logFiles != null)
						{
							// Stripping the prefix and suffix leaves "yyyy-MM-dd". Files whose
							// remainder does not split into exactly three parts are skipped.
							var names = logFiles.Name.Replace(FILE_PREFIX, "").Replace(FILE_SUFFIX, "").Split('-');

							if (names != null && names.Length == 3)
							{
								var year = Convert.ToInt16(names[0]);
								var month = Convert.ToInt16(names[1]);
								var day = Convert.ToInt16(names[2]);
								// The date has a midnight time, so a toDate on the same day with a
								// later time still includes that file. Both bounds are inclusive.
								var logDate = new DateTime(year, month, day);

								if (fromDate.HasValue && logDate < fromDate)
								{
									continue;
								}

								if (toDate.HasValue && logDate > toDate)
								{
									continue;
								}

								logsWithinRange.Add(logFiles);
							}
						}
					}
				}

				return logsWithinRange;
			});
		}

		#endregion
	}
}
