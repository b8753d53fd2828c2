// Stands in for Android.App's notifications, alarms and pending intents: recorded in lists a host reads, and sent (their intents started) when a host fires an alarm or taps a notification.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
	/// <summary>
	/// OneShot and Immutable have no effect here, so a OneShot intent can be sent again and again;
	/// Android cancels a OneShot intent after its first send.
	/// </summary>
	[Flags]
	public enum PendingIntentFlags { OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

	// A token that lets another party start an intent later. Two are the same when their kind,
	// request code and intent (action, data, type, component, categories; not extras) match.
	public sealed class PendingIntent : Java.Lang.Object
	{
		enum Kind { Activity, Service, Broadcast }
		static readonly List<PendingIntent> live = new List<PendingIntent>();

		readonly Kind kind;
		readonly int requestCode;
		Intent intent;
		bool cancelled;

		PendingIntent(Kind kind, int requestCode, Intent intent) { this.kind = kind; this.requestCode = requestCode; this.intent = intent; }

		public Intent Intent => new Intent(intent);

		static bool Same(Intent a, Intent b) =>
			a.Action == b.Action && a.DataString == b.DataString && a.Type == b.Type && a.ComponentType == b.ComponentType
			&& a.Categories.OrderBy(c => c).SequenceEqual(b.Categories.OrderBy(c => c));

		static PendingIntent Get(Kind kind, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			lock (live)
			{
				var found = live.FirstOrDefault(p => p.kind == kind && p.requestCode == requestCode && Same(p.intent, intent));
				if (found != null && (flags & PendingIntentFlags.CancelCurrent) != 0)
				{
					found.Cancel();
					found = null;
				}
				if (found != null)
				{
					if ((flags & PendingIntentFlags.UpdateCurrent) != 0) found.intent = new Intent(intent);
					return found;
				}
				if ((flags & PendingIntentFlags.NoCreate) != 0) return null;
				var created = new PendingIntent(kind, requestCode, new Intent(intent));
				live.Add(created);
				return created;
			}
		}

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Activity, requestCode, intent, flags);
		public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Service, requestCode, intent, flags);
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Broadcast, requestCode, intent, flags);

		public void Cancel()
		{
			lock (live) { cancelled = true; live.Remove(this); }
		}

		// Whether a later Get finds it: the system keeps it while something holds it (an alarm does).
		internal bool Held { set { lock (live) { live.Remove(this); if (value && !cancelled) live.Add(this); } } }

		// Starts the intent as its creator would have (with extra fill-in values, as a notification reply adds).
		public void Send() => Send(null);

		public void Send(Intent fillIn)
		{
			if (cancelled) throw new CanceledException();
			var i = new Intent(intent);
			// Only the fill-in's extras are merged; Android's fill-in also sets the action, data,
			// type or categories where the stored intent has none.
			if (fillIn?.Extras is Bundle b) i.PutExtras(b);
			var context = Application.Instance;
			switch (kind)
			{
				case Kind.Activity:
					if (i.ComponentType == null) context.StartActivity(i);
					else { i.AddFlags(ActivityFlags.NewTask); context.StartActivity(i); }
					break;
				case Kind.Service: context.StartService(i); break;
				case Kind.Broadcast: context.SendBroadcast(i); break;
			}
		}

		public override string ToString() => $"PendingIntent {{ {kind} #{requestCode} {intent} }}";

		public sealed class CanceledException : Java.Lang.Exception { }
	}

	public enum AlarmType { RtcWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

	// Alarms are kept, not timed: a host reads AlarmManager.Alarms and fires the due ones (FireDue) on its clock.
	public sealed class AlarmManager : Java.Lang.Object
	{
		public sealed class Alarm
		{
			public AlarmType Type { get; internal set; }
			public long TriggerAtMillis { get; internal set; }
			public long IntervalMillis { get; internal set; }
			public PendingIntent Operation { get; internal set; }
			public override string ToString() =>
				$"alarm at {DateTimeOffset.FromUnixTimeMilliseconds(TriggerAtMillis).ToLocalTime():yyyy-MM-dd HH:mm:ss}" +
				(IntervalMillis > 0 ? $" every {TimeSpan.FromMilliseconds(IntervalMillis)}" : "") + " -> " + Operation;
		}

		static readonly List<Alarm> alarms = new List<Alarm>();
		public static IReadOnlyList<Alarm> Alarms { get { lock (alarms) return alarms.ToList(); } }

		void Add(Alarm a)
		{
			lock (alarms)
			{
				alarms.RemoveAll(x => x.Operation == a.Operation);
				alarms.Add(a);
			}
			a.Operation.Held = true;
			Host.Record("alarm set: " + a);
		}

		public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) =>
			Add(new Alarm { Type = type, TriggerAtMillis = triggerAtMillis, Operation = operation });

		public void SetRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) =>
			Add(new Alarm { Type = type, TriggerAtMillis = triggerAtMillis, IntervalMillis = intervalMillis, Operation = operation });

		// Drops the alarms of that operation; the operation stays usable, but no longer held by an alarm.
		public void Cancel(PendingIntent operation)
		{
			int n;
			lock (alarms) n = alarms.RemoveAll(x => x.Operation == operation);
			operation.Held = false;
			if (n > 0) Host.Record("alarm cancelled: " + operation);
		}

		// Sends every alarm due at the given wall-clock time (ms since 1970); repeating ones move to their next time.
		public static int FireDue(long nowMillis)
		{
			List<Alarm> due;
			lock (alarms)
			{
				// Every alarm type is compared with this one wall-clock value, including the
				// ElapsedRealtime types, which Android measures as time since boot.
				due = alarms.Where(a => a.TriggerAtMillis <= nowMillis).ToList();
				foreach (var a in due)
				{
					if (a.IntervalMillis > 0)
						while (a.TriggerAtMillis <= nowMillis) a.TriggerAtMillis += a.IntervalMillis;
					else alarms.Remove(a);
				}
			}
			foreach (var a in due)
			{
				Host.Record("alarm fired: " + a.Operation);
				try { a.Operation.Send(); } catch (PendingIntent.CanceledException) { }
			}
			return due.Count;
		}
	}

	public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
	public enum NotificationBadgeIconType { None = 0, Small = 1, Large = 2 }

	public sealed class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public string Description { get; set; }
		public bool Lights { get; private set; }
		public bool Vibration { get; private set; }
		/// <summary>
		/// ShowBadge starts false here; a new Android channel shows badges until
		/// SetShowBadge(false) is called.
		/// </summary>
		public bool ShowBadge { get; private set; }
		public void EnableLights(bool lights) => Lights = lights;
		public void EnableVibration(bool vibration) => Vibration = vibration;
		public void SetShowBadge(bool showBadge) => ShowBadge = showBadge;
	}

	// The notifications on show (by id) and the channels; a host reads Active, taps (Tap) and replies (Reply).
	public sealed class NotificationManager : Java.Lang.Object
	{
		static readonly Dictionary<int, Notification> active = new Dictionary<int, Notification>();
		static readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

		public static NotificationManager FromContext(Context context) => (NotificationManager)context.GetSystemService(Context.NotificationService);

		public static IReadOnlyDictionary<int, Notification> Active { get { lock (active) return new Dictionary<int, Notification>(active); } }
		public static IReadOnlyCollection<NotificationChannel> Channels { get { lock (channels) return channels.Values.ToList(); } }

		/// <summary>
		/// Re-creating an id replaces the whole channel here; Android keeps an existing channel and
		/// updates only a few fields, such as its name and description.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) channels[channel.Id] = channel; }

		public void Notify(int id, Notification notification)
		{
			// With the app's notifications switched off in the device settings nothing is posted.
			if (!Host.NotificationsEnabled) return;
			// The notification is posted here even with no small icon or created channel; Android
			// rejects a notification with no valid small icon and, where channels apply, drops one
			// whose channel does not exist.
			lock (active) active[id] = notification;
			Host.Record($"notification {id}: {notification}");
		}

		public void Cancel(int id)
		{
			bool removed;
			lock (active) removed = active.Remove(id);
			if (removed) Host.Record($"notification {id} removed");
		}

		// A tap on the notification: its content intent is sent, and it goes if it auto-cancels.
		public static void Tap(int id)
		{
			Notification n;
			lock (active) active.TryGetValue(id, out n);
			if (n == null) return;
			if (n.AutoCancel) lock (active) active.Remove(id);
			n.ContentIntent?.Send();
		}

		// A tap on one of its action buttons, with the text typed into the action's remote input if any.
		public static void TapAction(int id, int action, string replyText = null)
		{
			Notification n;
			lock (active) active.TryGetValue(id, out n);
			var a = n?.Actions.ElementAtOrDefault(action);
			if (a == null) return;
			Intent fill = null;
			if (a.RemoteInputs.Count > 0)
			{
				var results = new Bundle();
				foreach (var input in a.RemoteInputs) results.PutCharSequence(input.ResultKey, replyText);
				fill = new Intent().PutExtra(RemoteInput.ResultsExtra, results);
			}
			a.Intent?.Send(fill);
		}
	}

	public class Notification : Java.Lang.Object
	{
		internal string channelId, title, text, group, bigText;
		internal int smallIcon, progressMax, progress;
		internal bool progressIndeterminate, groupSummary;
		internal Style style;
		internal List<Action> actions = new List<Action>();

		public Android.Net.Uri Sound { get; set; }
		public PendingIntent ContentIntent { get; internal set; }
		public bool AutoCancel { get; internal set; }
		public string ChannelId => channelId;
		public string Title => title;
		public string Text => bigText ?? text;
		public IReadOnlyList<Action> Actions => actions;

		public override string ToString()
		{
			var s = "[" + title + "] " + Text;
			if (style is MessagingStyle ms) s += " (" + string.Join(" | ", ms.messages.Select(m => m.Sender + ": " + m.Text)) + ")";
			if (progressMax > 0 || progressIndeterminate) s += progressIndeterminate ? " (progress ...)" : $" (progress {progress}/{progressMax})";
			if (actions.Count > 0) s += " {" + string.Join(", ", actions.Select(a => a.Title)) + "}";
			return s;
		}

		public sealed class Builder : Java.Lang.Object
		{
			readonly Notification n = new Notification();
			public Builder(Context context) { }
			public Builder(Context context, string channelId) { n.channelId = channelId; }

			public Builder SetContentTitle(string title) { n.title = title; return this; }
			public Builder SetContentText(string text) { n.text = text; return this; }
			public Builder SetSmallIcon(int icon) { n.smallIcon = icon; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
			public Builder SetChannelId(string channelId) { n.channelId = channelId; return this; }
			/// <summary>
			/// The badge icon type is ignored here; Android stores it on the built notification for
			/// launchers to use.
			/// </summary>
			public Builder SetBadgeIconType(NotificationBadgeIconType type) => this;
			public Builder SetGroup(string group) { n.group = group; return this; }
			public Builder SetGroupSummary(bool isGroupSummary) { n.groupSummary = isGroupSummary; return this; }
			public Builder SetProgress(int max, int progress, bool indeterminate) { n.progressMax = max; n.progress = progress; n.progressIndeterminate = indeterminate; return this; }
			/// <summary>
			/// The big text is copied when the style is set, so a later BigText call on the same
			/// style is not seen; Android reads the style when Build runs.
			/// </summary>
			public Builder SetStyle(Style style) { n.style = style; if (style is BigTextStyle b) n.bigText = b.text; return this; }
			public Builder AddAction(Action action) { n.actions.Add(action); return this; }
			public Notification Build() => n.Copy();
			public Notification Notification => Build();
		}

		Notification Copy()
		{
			var c = (Notification)MemberwiseClone();
			c.actions = new List<Action>(actions);
			return c;
		}

		public abstract class Style : Java.Lang.Object { }

		public sealed class BigTextStyle : Style
		{
			internal string text;
			public BigTextStyle BigText(string text) { this.text = text; return this; }
		}

		public sealed class MessagingStyle : Style
		{
			internal readonly List<Message> messages = new List<Message>();
			public MessagingStyle(string userDisplayName) { UserDisplayName = userDisplayName; }
			public string UserDisplayName { get; }
			public MessagingStyle AddMessage(Message message) { messages.Add(message); return this; }
			public MessagingStyle AddMessage(string text, long timestamp, string sender) => AddMessage(new Message(text, timestamp, sender));

			public sealed class Message : Java.Lang.Object
			{
				public Message(string text, long timestamp, string sender) { Text = text; Timestamp = timestamp; Sender = sender; }
				public string Text { get; }
				public long Timestamp { get; }
				public string Sender { get; }
			}
		}

		public sealed class Action : Java.Lang.Object
		{
			internal readonly List<RemoteInput> remoteInputs = new List<RemoteInput>();
			Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; Intent = intent; }
			public int Icon { get; }
			public string Title { get; }
			public PendingIntent Intent { get; }
			public IReadOnlyList<RemoteInput> RemoteInputs => remoteInputs;

			public sealed class Builder : Java.Lang.Object
			{
				readonly Action a;
				public Builder(int icon, string title, PendingIntent intent) { a = new Action(icon, title, intent); }
				public Builder AddRemoteInput(RemoteInput remoteInput) { a.remoteInputs.Add(remoteInput); return this; }
				public Action Build() => a;
			}
		}
	}

	// A text field on a notification action; the typed text reaches the receiver in a results bundle.
	public sealed class RemoteInput : Java.Lang.Object
	{
		internal const string ResultsExtra = "android.remoteinput.resultsData";
		RemoteInput(string key) { ResultKey = key; }
		public string ResultKey { get; }
		public string Label { get; private set; }

		public static Bundle GetResultsFromIntent(Intent intent) => intent?.GetBundleExtra(ResultsExtra);

		public sealed class Builder : Java.Lang.Object
		{
			readonly RemoteInput r;
			public Builder(string resultKey) { r = new RemoteInput(resultKey); }
			public Builder SetLabel(string label) { r.Label = label; return this; }
			public RemoteInput Build() => r;
		}
	}

	// The system's app-op checks; only the notification op, which follows the device settings' switch for the app.
	public sealed class AppOpsManager : Java.Lang.Object
	{
		public const int MODE_ALLOWED = 0, MODE_IGNORED = 1;
		public const int OP_POST_NOTIFICATION = 11;

		/// <summary>
		/// Every other op, and this op for every other package, gives MODE_ALLOWED here; Android
		/// answers from its own per-app records.
		/// </summary>
		public int checkOpNoThrow(int op, int uid, string packageName) =>
			op == OP_POST_NOTIFICATION && packageName == Host.PackageName && !Host.NotificationsEnabled ? MODE_IGNORED : MODE_ALLOWED;
	}
}
