// Stand-in for Google Analytics for Android (Android.Gms.Analytics): hits are built and recorded on the device, nothing is sent.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Gms.Analytics
{
	/// <summary>The analytics instance of the app: its trackers, and whether the user opted out.</summary>
	public class GoogleAnalytics : Java.Lang.Object
	{
		static GoogleAnalytics instance;

		readonly List<Tracker> trackers = new List<Tracker>();

		public static GoogleAnalytics GetInstance(Context context) => instance ?? (instance = new GoogleAnalytics());

		public bool AppOptOut { get; set; }

		internal IReadOnlyList<Tracker> Trackers => trackers;

		public Tracker NewTracker(string trackingId)
		{
			var tracker = new Tracker(this, trackingId);
			trackers.Add(tracker);
			return tracker;
		}
	}

	/// <summary>
	/// A tracker: the fields set on it go with every hit; each hit sent is kept in Hits (none when
	/// the app opted out).
	/// </summary>
	public class Tracker : Java.Lang.Object
	{
		readonly GoogleAnalytics analytics;
		readonly Dictionary<string, string> fields = new Dictionary<string, string>();
		readonly List<IDictionary<string, string>> hits = new List<IDictionary<string, string>>();

		internal Tracker(GoogleAnalytics analytics, string trackingId)
		{
			this.analytics = analytics;
			fields["&tid"] = trackingId;
		}

		internal IReadOnlyList<IDictionary<string, string>> Hits
		{
			get
			{
				lock (hits)
					return hits.ToArray();
			}
		}

		internal bool ExceptionReporting { get; private set; }

		/// <summary>
		/// Only the flag is stored here: no handler for uncaught exceptions is installed, so a
		/// crash records no exception hit, while the real tracker reports uncaught exceptions once
		/// this is enabled.
		/// </summary>
		public void EnableExceptionReporting(bool enable)
		{
			ExceptionReporting = enable;
		}

		public void Set(string key, string value)
		{
			lock (fields)
			{
				if (value == null)
					fields.Remove(key);
				else
					fields[key] = value;
			}
		}

		public string Get(string key)
		{
			lock (fields)
				return fields.TryGetValue(key, out string value) ? value : null;
		}

		public void SetScreenName(string screenName)
		{
			Set("&cd", screenName);
		}

		/// <summary>
		/// Every hit that passes the opt-out check is kept, with no sampling or rate limit, where
		/// the real tracker drops hits sent too quickly past its limit.
		/// </summary>
		public void Send(IDictionary<string, string> parameters)
		{
			if (analytics.AppOptOut)
				return;
			var hit = new Dictionary<string, string>();
			lock (fields)
				foreach (var field in fields)
					hit[field.Key] = field.Value;
			foreach (var parameter in parameters)
				hit[parameter.Key] = parameter.Value;
			hit["&ht"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
			lock (hits)
				hits.Add(hit);
		}
	}

	/// <summary>Builders of hits: each gives the parameters of one hit.</summary>
	public class HitBuilders : Java.Lang.Object
	{
		public class HitBuilder : Java.Lang.Object
		{
			protected readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

			protected HitBuilder Put(string key, string value)
			{
				parameters[key] = value;
				return this;
			}

			public HitBuilder SetCustomDimension(int index, string dimension) => Put("&cd" + index, dimension);

			public HitBuilder SetCustomMetric(int index, float metric) => Put("&cm" + index, metric.ToString(System.Globalization.CultureInfo.InvariantCulture));

			public IDictionary<string, string> Build() => new Dictionary<string, string>(parameters);
		}

		public class EventBuilder : HitBuilder
		{
			public EventBuilder()
			{
				Put("&t", "event");
			}

			public EventBuilder SetCategory(string category) => (EventBuilder)Put("&ec", category);

			public EventBuilder SetAction(string action) => (EventBuilder)Put("&ea", action);

			public EventBuilder SetLabel(string label) => (EventBuilder)Put("&el", label);

			public EventBuilder SetValue(long value) => (EventBuilder)Put("&ev", value.ToString());
		}

		public class ExceptionBuilder : HitBuilder
		{
			public ExceptionBuilder()
			{
				Put("&t", "exception");
			}

			public ExceptionBuilder SetDescription(string description) => (ExceptionBuilder)Put("&exd", description);

			public ExceptionBuilder SetFatal(bool fatal) => (ExceptionBuilder)Put("&exf", fatal ? "1" : "0");
		}

		public class ScreenViewBuilder : HitBuilder
		{
			public ScreenViewBuilder()
			{
				Put("&t", "screenview");
			}
		}

		public class TimingBuilder : HitBuilder
		{
			public TimingBuilder(string category, string variable, long value)
			{
				Put("&t", "timing");
				Put("&utc", category);
				Put("&utv", variable);
				Put("&utt", value.ToString());
			}

			public TimingBuilder SetLabel(string label) => (TimingBuilder)Put("&utl", label);
		}
	}
}
