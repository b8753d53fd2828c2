// Stands in for Java.Util: Calendar, Date, TimeZone and Locale over .NET time and culture, Timer, ArrayList and the list interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Java.Util
{
	public class Date : Java.Lang.Object
	{
		public Date() : this(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }
		public Date(long time) { Time = time; }
		// Milliseconds since 1970-01-01 UTC.
		public long Time { get; set; }
		public override string ToString() => DateTimeOffset.FromUnixTimeMilliseconds(Time).ToLocalTime().ToString("ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture);
	}

	public class Calendar : Java.Lang.Object
	{
		public static Calendar Instance => new Calendar { TimeInMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
		public long TimeInMillis { get; set; }
		public Date Time
		{
			get => new Date(TimeInMillis);
			set => TimeInMillis = value.Time;
		}
	}

	public sealed class TimeZone : Java.Lang.Object
	{
		TimeZone(string id) { ID = id; }
		public static TimeZone Default => new TimeZone(TimeZoneInfo.Local.Id == "Local" ? "UTC" : TimeZoneInfo.Local.Id);
		public string ID { get; }
	}

	public sealed class Locale : Java.Lang.Object
	{
		readonly CultureInfo culture;
		Locale(CultureInfo culture) { this.culture = culture; }
		public static Locale Default => new Locale(CultureInfo.CurrentCulture);
		// language_COUNTRY, as Java prints it (th_TH, en_US); "" for the invariant culture.
		public override string ToString() => culture.Name.Replace('-', '_');
	}

	public interface ICollection : Android.Runtime.IJavaObject
	{
		int Size();
	}

	public interface IList : ICollection
	{
		Java.Lang.Object Get(int location);
	}

	public class ArrayList : Java.Lang.Object, IList, IEnumerable
	{
		readonly List<Java.Lang.Object> items = new List<Java.Lang.Object>();
		public bool Add(Java.Lang.Object item) { items.Add(item); return true; }
		public bool Contains(Java.Lang.Object item) => items.Contains(item);
		public int IndexOf(Java.Lang.Object item) => items.IndexOf(item);
		public void Clear() => items.Clear();
		public int Size() => items.Count;
		public Java.Lang.Object Get(int location) => items[location];
		public IEnumerator GetEnumerator() => items.GetEnumerator();
	}

	public abstract class TimerTask : Java.Lang.Object, Java.Lang.IRunnable
	{
		internal volatile bool cancelled;
		public abstract void Run();
		public bool Cancel() { var was = !cancelled; cancelled = true; return was; }
	}

	// Runs its tasks on its own background thread, as java.util.Timer does.
	public class Timer : Java.Lang.Object
	{
		readonly List<System.Threading.Timer> timers = new List<System.Threading.Timer>();
		readonly object gate = new object();
		bool cancelled;

		public void ScheduleAtFixedRate(TimerTask task, long delay, long period)
		{
			lock (gate)
			{
				if (cancelled) throw new Java.Lang.IllegalStateException("Timer already cancelled.");
				System.Threading.Timer t = null;
				t = new System.Threading.Timer(_ =>
				{
					if (task.cancelled) { t?.Dispose(); return; }
					lock (task) task.Run();
				}, null, delay, period);
				timers.Add(t);
			}
		}

		public void Cancel()
		{
			lock (gate)
			{
				cancelled = true;
				foreach (var t in timers) t.Dispose();
				timers.Clear();
			}
		}
	}
}

namespace Java.Text
{
	// Java's date formatting; 001 names the namespace only.
	public abstract class DateFormat : Java.Lang.Object { }
}
