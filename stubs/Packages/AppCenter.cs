// Stand-in for the Microsoft.AppCenter packages (AppCenter, .Analytics, .Crashes): what would be sent is written to the trace log instead.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		static string userId;
		static bool crashesStarted;

		public static void Start(string appSecret, params Type[] services)
		{
			Record("Start " + string.Join(", ", services.Select(s => s.Name)));
			if (services.Contains(typeof(Crashes.Crashes)) && !crashesStarted)
			{
				crashesStarted = true;
				AppDomain.CurrentDomain.UnhandledException += (sender, e) => Crashes.Crashes.RecordCrash(e.ExceptionObject as Exception);
			}
		}

		public static void SetUserId(string userId)
		{
			AppCenter.userId = userId;
			Record("SetUserId " + userId);
		}

		internal static void Record(string line)
		{
			Trace.WriteLine($"AppCenter {DateTime.UtcNow:o} user={userId}: {line}");
		}

		internal static string Format(IDictionary<string, string> properties) =>
			properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			AppCenter.Record("Event " + name + AppCenter.Format(properties));
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class ErrorReport
	{
	}

	public class ErrorAttachmentLog
	{
		ErrorAttachmentLog(string text, string fileName)
		{
			Text = text;
			FileName = fileName;
		}

		internal string Text { get; }
		internal string FileName { get; }

		public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new ErrorAttachmentLog(text, fileName);
	}

	public static class Crashes
	{
		/// <summary>Asked for the attachments of each crash report.</summary>
		public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments { get; set; }

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			AppCenter.Record("Error " + exception + AppCenter.Format(properties));
		}

		internal static void RecordCrash(Exception exception)
		{
			AppCenter.Record("Crash " + exception);
			// Attachments are asked for at once in the crashing process, with an empty report. The
			// App Center SDK asks for them when it processes the stored report on a later start.
			foreach (var attachment in GetErrorAttachments?.Invoke(new ErrorReport()) ?? Enumerable.Empty<ErrorAttachmentLog>())
			{
				if (attachment != null)
					AppCenter.Record("Crash attachment " + attachment.FileName + ":\n" + attachment.Text);
			}
		}
	}
}
