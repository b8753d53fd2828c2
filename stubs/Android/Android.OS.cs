// Stands in for Android.OS: Bundle and Parcel, the main Looper with its Handler, Build, storage figures, AsyncTask, Binder and the vibrator.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;
using Java.Interop;

namespace Android.OS
{
	public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28 }

	public static class Build
	{
		public static string Device => "standin";
		public static string Manufacturer => "Android";
		public static string Model => "Stand-in";

		public static class VERSION
		{
			/// <summary>
			/// Fixed at Pie (28, release "9") here, whatever the host runs on, while on Android
			/// these report the running device's version.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
			public static string Release => "9";
		}
	}

	public enum ParcelableWriteFlags { None = 0, ReturnValue = 1 }

	public interface IParcelable : IJavaObject
	{
		int DescribeContents();
		void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags);
	}

	public interface IParcelableCreator : IJavaObject
	{
		Java.Lang.Object CreateFromParcel(Parcel source);
		Java.Lang.Object[] NewArray(int size);
	}

	// A flat sequence of values read back in the order written.
	public sealed class Parcel : Java.Lang.Object
	{
		readonly List<object> values = new List<object>();
		int position;

		public void WriteString(string value) => values.Add(value);
		public void WriteDouble(double value) => values.Add(value);
		/// <summary>
		/// Reading past the last value throws here, and so does reading a value of another type, at
		/// the cast. Android's Parcel returns null or zero past the end.
		/// </summary>
		public string ReadString() => (string)values[position++];
		public double ReadDouble() => (double)values[position++];

		internal void WriteValue(object value) => values.Add(value);
		internal object ReadValue() => values[position++];

		// The values as bytes (an enum as its number), as a parcel is flattened to be kept outside the process.
		internal byte[] Marshall()
		{
			var stream = new System.IO.MemoryStream();
			using (var w = new System.IO.BinaryWriter(stream))
				foreach (var v in values)
					switch (v)
					{
						case null: w.Write((byte)0); break;
						case string s: w.Write((byte)1); w.Write(s); break;
						case bool b: w.Write((byte)2); w.Write(b); break;
						case Enum e: w.Write((byte)3); w.Write(Convert.ToInt32(e)); break;
						case int i: w.Write((byte)3); w.Write(i); break;
						case long l: w.Write((byte)4); w.Write(l); break;
						case float f: w.Write((byte)5); w.Write(f); break;
						case double d: w.Write((byte)6); w.Write(d); break;
						case string[] a: w.Write((byte)7); w.Write(a.Length); foreach (var s in a) w.Write(s != null); foreach (var s in a) if (s != null) w.Write(s); break;
						default: throw new InvalidOperationException("Parcel: can't marshall a " + v.GetType());
					}
			return stream.ToArray();
		}

		internal static Parcel Unmarshall(byte[] data)
		{
			var p = new Parcel();
			using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
			while (r.BaseStream.Position < data.Length)
				switch (r.ReadByte())
				{
					case 0: p.values.Add(null); break;
					case 1: p.values.Add(r.ReadString()); break;
					case 2: p.values.Add(r.ReadBoolean()); break;
					case 3: p.values.Add(r.ReadInt32()); break;
					case 4: p.values.Add(r.ReadInt64()); break;
					case 5: p.values.Add(r.ReadSingle()); break;
					case 6: p.values.Add(r.ReadDouble()); break;
					default:
						var set = new bool[r.ReadInt32()];
						for (int i = 0; i < set.Length; i++) set[i] = r.ReadBoolean();
						p.values.Add(set.Select(b => b ? r.ReadString() : null).ToArray());
						break;
				}
			return p;
		}

		// Writes a parcelable as its type name and its own fields.
		internal void WriteParcelable(IParcelable p)
		{
			values.Add(p.GetType().AssemblyQualifiedName);
			p.WriteToParcel(this, ParcelableWriteFlags.None);
		}

		// Rebuilds a parcelable through the CREATOR its type exports, as Android does.
		internal IParcelable ReadParcelable()
		{
			var type = Type.GetType((string)values[position++], true);
			var member = type.GetMembers(BindingFlags.Public | BindingFlags.Static)
				.FirstOrDefault(m => m.GetCustomAttribute<ExportFieldAttribute>()?.Name == "CREATOR" || m.GetCustomAttribute<RegisterAttribute>()?.Name == "CREATOR" || m.Name == "CREATOR")
				?? throw new InvalidOperationException("BadParcelableException: " + type.FullName + " has no CREATOR");
			var creator = (IParcelableCreator)(member is MethodInfo mi ? mi.Invoke(null, null)
				: member is FieldInfo fi ? fi.GetValue(null) : ((PropertyInfo)member).GetValue(null));
			return (IParcelable)creator.CreateFromParcel(this);
		}
	}

	public class BaseBundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> map = new Dictionary<string, object>();

		public bool ContainsKey(string key) => map.ContainsKey(key);
		public ICollection<string> KeySet() => map.Keys;
		public bool IsEmpty => map.Count == 0;
		public int Size() => map.Count;
		public void Remove(string key) => map.Remove(key);
		public object Get(string key) => map.TryGetValue(key, out var v) ? v : null;

		T Value<T>(string key, T defaultValue) => map.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

		public string GetString(string key) => Value<string>(key, null);
		public string GetString(string key, string defaultValue) => Value(key, defaultValue);
		public void PutString(string key, string value) => map[key] = value;
		public bool GetBoolean(string key) => Value(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Value(key, defaultValue);
		public void PutBoolean(string key, bool value) => map[key] = value;
		public int GetInt(string key) => Value(key, 0);
		public int GetInt(string key, int defaultValue) => Value(key, defaultValue);
		public void PutInt(string key, int value) => map[key] = value;
		public long GetLong(string key) => Value(key, 0L);
		public long GetLong(string key, long defaultValue) => Value(key, defaultValue);
		public void PutLong(string key, long value) => map[key] = value;
		public double GetDouble(string key) => Value(key, 0.0);
		public void PutDouble(string key, double value) => map[key] = value;
		public string[] GetStringArray(string key) => Value<string[]>(key, null);
		public void PutStringArray(string key, string[] value) => map[key] = value;
	}

	public sealed class Bundle : BaseBundle, IParcelable
	{
		public Bundle() { }
		public Bundle(Bundle other) { if (other != null) foreach (var kv in other.map) map[kv.Key] = kv.Value; }

		public float GetFloat(string key) => GetFloat(key, 0f);
		public float GetFloat(string key, float defaultValue) => map.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
		public void PutFloat(string key, float value) => map[key] = value;
		public string GetCharSequence(string key) => map.TryGetValue(key, out var v) ? v?.ToString() : null;
		public void PutCharSequence(string key, string value) => map[key] = value;
		public Bundle GetBundle(string key) => map.TryGetValue(key, out var v) ? v as Bundle : null;
		public void PutBundle(string key, Bundle value) => map[key] = value;
		public IList<IParcelable> GetParcelableArrayList(string key) => map.TryGetValue(key, out var v) ? v as IList<IParcelable> : null;
		/// <summary>
		/// The list is copied here, so later changes to the caller's list do not show in the
		/// bundle. Android stores the list it is given.
		/// </summary>
		public void PutParcelableArrayList(string key, IList<IParcelable> value) => map[key] = value == null ? null : new List<IParcelable>(value);
		public IParcelable GetParcelable(string key) => map.TryGetValue(key, out var v) ? v as IParcelable : null;
		public void PutParcelable(string key, IParcelable value) => map[key] = value;
		/// <summary>
		/// Empty here, so the loader is ignored. On Android it sets the class loader used when
		/// unparcelling.
		/// </summary>
		public void SetClassLoader(Java.Lang.ClassLoader loader) { }
		public void PutAll(Bundle other) { foreach (var kv in other.map) map[kv.Key] = kv.Value; }

		public int DescribeContents() => 0;

		public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags)
		{
			dest.WriteValue(map.Count);
			foreach (var kv in map)
			{
				dest.WriteValue(kv.Key);
				switch (kv.Value)
				{
					case Bundle b: dest.WriteValue("bundle"); b.WriteToParcel(dest, flags); break;
					case IList<IParcelable> list:
						dest.WriteValue("parcelables"); dest.WriteValue(list.Count);
						foreach (var p in list) dest.WriteParcelable(p);
						break;
					case IParcelable p: dest.WriteValue("parcelable"); dest.WriteParcelable(p); break;
					case string[] a: dest.WriteValue("value"); dest.WriteValue(a.ToArray()); break;
					default: dest.WriteValue("value"); dest.WriteValue(kv.Value is Java.Lang.ICharSequence cs ? cs.ToString() : kv.Value); break;
				}
			}
		}

		internal static Bundle ReadFromParcel(Parcel source)
		{
			var b = new Bundle();
			var count = (int)source.ReadValue();
			for (int i = 0; i < count; i++)
			{
				var key = (string)source.ReadValue();
				switch ((string)source.ReadValue())
				{
					case "bundle": b.map[key] = ReadFromParcel(source); break;
					case "parcelables":
						var n = (int)source.ReadValue();
						var list = new List<IParcelable>();
						for (int j = 0; j < n; j++) list.Add(source.ReadParcelable());
						b.map[key] = list;
						break;
					case "parcelable": b.map[key] = source.ReadParcelable(); break;
					default: b.map[key] = source.ReadValue(); break;
				}
			}
			return b;
		}

		// The copy another component receives: marshalled through a Parcel, as across processes.
		internal Bundle Marshalled()
		{
			var parcel = new Parcel();
			WriteToParcel(parcel, ParcelableWriteFlags.None);
			return ReadFromParcel(parcel);
		}
	}

	// The device's main thread: one queue of messages run in order of due time on one thread.
	// A host runs it with Loop() on its own thread or StartThread(), or pumps it with RunPending()/RunUntil().
	public sealed class Looper : Java.Lang.Object
	{
		sealed class Message { public long Due; public long Seq; public Action Action; public object Token; }

		public static Looper MainLooper { get; } = new Looper();
		public static Looper MyLooper() => MainLooper.IsCurrentThread ? MainLooper : null;

		readonly object gate = new object();
		readonly List<Message> queue = new List<Message>();
		readonly Stopwatch clock = Stopwatch.StartNew();
		long seq, skipped;
		volatile bool quit;
		Thread thread;

		public Thread Thread => thread;
		public bool IsCurrentThread => thread == System.Threading.Thread.CurrentThread;
		// Milliseconds on the loop's clock (real time plus whatever Skip added).
		public long UptimeMillis { get { lock (gate) return clock.ElapsedMilliseconds + skipped; } }
		public int PendingCount { get { lock (gate) return queue.Count; } }

		internal bool Post(Action action, long delayMillis, object token = null)
		{
			if (quit) return false;
			lock (gate)
			{
				var m = new Message { Due = clock.ElapsedMilliseconds + skipped + Math.Max(0, delayMillis), Seq = ++seq, Action = action, Token = token };
				int i = queue.FindIndex(q => q.Due > m.Due);
				queue.Insert(i < 0 ? queue.Count : i, m);
				Monitor.PulseAll(gate);
			}
			return true;
		}

		internal void Remove(object token)
		{
			lock (gate) queue.RemoveAll(m => ReferenceEquals(m.Token, token) || ReferenceEquals(m.Action, token));
		}

		// Runs now on the main thread: inline when called there, else posted and waited for.
		public void Invoke(Action action)
		{
			if (IsCurrentThread || !looping) { action(); return; }
			var done = new ManualResetEventSlim();
			System.Exception error = null;
			Post(() => { try { action(); } catch (System.Exception e) { error = e; } finally { done.Set(); } }, 0);
			done.Wait();
			if (error != null) throw new TargetInvocationException(error);
		}

		Message Next(bool wait, long deadline)
		{
			lock (gate)
			{
				while (true)
				{
					var now = clock.ElapsedMilliseconds + skipped;
					if (queue.Count > 0 && queue[0].Due <= now)
					{
						var m = queue[0];
						queue.RemoveAt(0);
						return m;
					}
					if (!wait || quit) return null;
					var until = queue.Count > 0 ? queue[0].Due : long.MaxValue;
					until = Math.Min(until, deadline);
					if (until <= now && deadline <= now) return null;
					Monitor.Wait(gate, (int)Math.Clamp(until - now, 1, 1000));
				}
			}
		}

		volatile bool looping;

		// The pumping thread becomes the main thread; await continuations started there come back to the loop.
		SynchronizationContext Bind()
		{
			var current = System.Threading.Thread.CurrentThread;
			if (looping && thread != current) throw new InvalidOperationException("The main looper runs on another thread");
			thread = current;
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(LooperSynchronizationContext.Main);
			return previous;
		}

		// Runs every message that is due now, on the calling thread; returns how many ran.
		public int RunPending()
		{
			var previous = Bind();
			try
			{
				int n = 0;
				for (Message m; (m = Next(false, 0)) != null; n++) m.Action();
				return n;
			}
			finally { SynchronizationContext.SetSynchronizationContext(previous); }
		}

		// Pumps messages on the calling thread until done() holds or the timeout passes; returns done().
		public bool RunUntil(Func<bool> done, TimeSpan timeout)
		{
			var previous = Bind();
			try
			{
				var end = clock.ElapsedMilliseconds + skipped + (long)timeout.TotalMilliseconds;
				while (!done())
				{
					var now = clock.ElapsedMilliseconds + skipped;
					if (now >= end) return done();
					var m = Next(true, Math.Min(end, now + 50));
					m?.Action();
				}
				return true;
			}
			finally { SynchronizationContext.SetSynchronizationContext(previous); }
		}

		// Moves the loop's clock forward, so that delayed messages fall due sooner.
		public void Skip(TimeSpan span) { lock (gate) { skipped += (long)span.TotalMilliseconds; Monitor.PulseAll(gate); } }

		// Runs the loop on the calling thread until Quit().
		public void Loop()
		{
			quit = false;
			Bind();
			looping = true;
			try { Run(); } finally { looping = false; quit = false; }
		}

		void Run()
		{
			while (!quit)
			{
				var m = Next(true, long.MaxValue);
				if (m == null) continue;
				try { m.Action(); }
				catch (System.Exception e) { UnhandledException?.Invoke(e); if (UnhandledException == null) throw; }
			}
		}

		// Starts the loop on a dedicated thread (the device's main thread).
		public Thread StartThread()
		{
			var ready = new ManualResetEventSlim();
			var t = new System.Threading.Thread(() => { thread = System.Threading.Thread.CurrentThread; ready.Set(); Loop(); })
			{ IsBackground = true, Name = "main" };
			t.Start();
			ready.Wait();
			return t;
		}

		public void Quit() { quit = true; lock (gate) Monitor.PulseAll(gate); }

		// What a host sees of an exception thrown by a message while Loop() runs; without a handler it ends the loop.
		public event Action<System.Exception> UnhandledException;
	}

	// Lets await continuations started on the main thread come back to it.
	sealed class LooperSynchronizationContext : SynchronizationContext
	{
		internal static readonly LooperSynchronizationContext Main = new LooperSynchronizationContext();
		public override void Post(SendOrPostCallback d, object state) => Looper.MainLooper.Post(() => d(state), 0);
		public override void Send(SendOrPostCallback d, object state) => Looper.MainLooper.Invoke(() => d(state));
		public override SynchronizationContext CreateCopy() => this;
	}

	public class Handler : Java.Lang.Object
	{
		readonly Looper looper;
		/// <summary>
		/// Off the main thread this falls back to the main looper. Android's parameterless Handler
		/// constructor throws on a thread that has no Looper.
		/// </summary>
		public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
		public Handler(Looper looper) { this.looper = looper ?? Looper.MainLooper; }
		public Looper Looper => looper;
		public bool Post(Action action) => looper.Post(action, 0, this);
		public bool PostDelayed(Action action, long delayMillis) => looper.Post(action, delayMillis, this);
		/// <summary>
		/// The token is ignored here, and every message this handler posted is removed. Android
		/// removes them all only for a null token, and otherwise only those whose obj is that
		/// token.
		/// </summary>
		public void RemoveCallbacksAndMessages(Java.Lang.Object token) => looper.Remove(this);
	}

	public class Binder : Java.Lang.Object, IBinder { }
	public interface IBinder : IJavaObject { }

	public class CancellationSignal : Java.Lang.Object
	{
		public bool IsCanceled { get; private set; }
		public void Cancel() => IsCanceled = true;
	}

	// The free and total space of the file system holding a path.
	public sealed class StatFs : Java.Lang.Object
	{
		readonly System.IO.DriveInfo drive;
		public StatFs(string path)
		{
			var full = System.IO.Path.GetFullPath(path);
			drive = System.IO.DriveInfo.GetDrives().Where(d => full.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
				.OrderByDescending(d => d.RootDirectory.FullName.Length).First();
		}
		public long AvailableBytes => drive.AvailableFreeSpace;
		public long TotalBytes => drive.TotalSize;
	}

	public static class Environment
	{
		public static string DirectoryPictures => "Pictures";
		public static string DirectoryDownloads => "Download";
		public static Java.IO.File ExternalStorageDirectory => Android.Host.Mkdirs(new Java.IO.File(Android.Host.DataDir, "sdcard"));
		/// <summary>
		/// The directory is created here before it is returned. Android returns the path without
		/// creating it.
		/// </summary>
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Android.Host.Mkdirs(new Java.IO.File(ExternalStorageDirectory, type));
	}

	// The vibrator records each buzz for the host.
	public sealed class Vibrator : Java.Lang.Object
	{
		/// <summary>
		/// Always true here, and Vibrate only records the duration through the host, with no device
		/// involved.
		/// </summary>
		public bool HasVibrator => true;
		public void Vibrate(long milliseconds) => Android.Host.Record("vibrate " + milliseconds + " ms");
	}

	public sealed class ParcelFileDescriptor : Java.Lang.Object
	{
		internal ParcelFileDescriptor(string path) { Path = path; }
		internal string Path { get; }
		public Java.IO.FileDescriptor FileDescriptor => new Java.IO.FileDescriptor(Path);
	}

	// Runs DoInBackground on a pool thread, then OnPostExecute on the main loop.
	public abstract class AsyncTask : Java.Lang.Object
	{
		volatile bool cancelled;
		public bool IsCancelled => cancelled;
		/// <summary>
		/// Cancel only sets the flag and always returns true. OnPostExecute still runs after a
		/// cancel. Android returns false for a task that has already finished, and calls
		/// onCancelled instead of onPostExecute.
		/// </summary>
		public bool Cancel(bool mayInterruptIfRunning) { cancelled = true; return true; }
		protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params);
		protected virtual void OnPreExecute() { }
		protected virtual void OnPostExecute(Java.Lang.Object result) { }

		public AsyncTask Execute(params Java.Lang.Object[] @params)
		{
			OnPreExecute();
			// Each Execute starts its own Task.Run, so tasks run concurrently and a second Execute
			// of the same task is allowed. Android runs tasks one at a time by default, and throws
			// IllegalStateException on a second execute.
			Task.Run(() =>
			{
				var result = DoInBackground(@params);
				Looper.MainLooper.Post(() => OnPostExecute(result), 0);
			});
			return this;
		}
	}

	public abstract class AsyncTask<TParams, TProgress, TResult> : Java.Lang.Object
	{
		volatile bool cancelled;
		public bool IsCancelled => cancelled;
		/// <summary>
		/// Behaves as the non-generic Cancel above: it always returns true, and OnPostExecute still
		/// runs.
		/// </summary>
		public bool Cancel(bool mayInterruptIfRunning) { cancelled = true; return true; }
		protected abstract TResult RunInBackground(params TParams[] @params);
		protected virtual void OnPreExecute() { }
		protected virtual void OnPostExecute(TResult result) { }

		public AsyncTask<TParams, TProgress, TResult> Execute(params TParams[] @params)
		{
			OnPreExecute();
			Task.Run(() =>
			{
				var result = RunInBackground(@params);
				Looper.MainLooper.Post(() => OnPostExecute(result), 0);
			});
			return this;
		}
	}
}
