// Stands in for Android.App's components: Activity, Application, Service, IntentService, their manifest attributes, and the system's part in starting them (the activity stack, services, broadcasts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

	public class Application : ContextWrapper
	{
		static Application instance;
		static readonly object gate = new object();

		public Application() { }
		public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

		// The process's Application, made (and OnCreate called) on first use.
		internal static Application Instance
		{
			get
			{
				lock (gate)
				{
					if (instance != null) return instance;
					var type = Host.AppAssembly?.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ApplicationAttribute>() != null);
					instance = type == null ? new Application() : (Application)Activator.CreateInstance(type, true);
				}
				instance.OnCreate();
				return instance;
			}
		}

		public static Context Context => Instance;
		public override Context ApplicationContext => this;
		public virtual void OnCreate() { }
	}

	public class ContextThemeWrapper : ContextWrapper { }

	public class Activity : ContextThemeWrapper
	{
		Intent intent;
		Window window;
		internal Activity caller;
		internal int requestCode = -1;
		internal Result resultCode = Result.Canceled;
		internal Intent resultData;
		// The state OnSaveInstanceState gave when the activity was last stopped; kept by the system, given to OnCreate when it is made again.
		internal Bundle savedState;
		internal bool created, started, resumed, finishing, destroyed;
		bool windowFeatureNoTitle;

		public Activity() { }
		public Activity(IntPtr javaReference, JniHandleOwnership transfer) { }

		public Intent Intent { get => intent; set => intent = value; }
		public Window Window => window ??= new Window(this);
		public IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);
		public LayoutInflater LayoutInflater => new LayoutInflater(this);
		public ActionBar ActionBar => windowFeatureNoTitle ? null : actionBar ??= new ActionBar();
		ActionBar actionBar;
		/// <summary>
		/// The value is only stored here; on Android, setting it can rotate the screen and recreate
		/// the activity.
		/// </summary>
		public ScreenOrientation RequestedOrientation { get; set; }
		public bool IsFinishing => finishing;
		public bool IsDestroyed => destroyed;
		public override Context ApplicationContext => Application.Instance;
		// The view the activity shows (what SetContentView gave).
		public View ContentView => Window.ContentView;

		public bool RequestWindowFeature(WindowFeatures feature)
		{
			if (feature == WindowFeatures.NoTitle) windowFeatureNoTitle = true;
			return true;
		}

		public virtual void SetContentView(int layoutResID) => Window.SetContentView(LayoutInflater.Inflate(layoutResID, null));
		public virtual void SetContentView(View view) => Window.SetContentView(view);
		public View FindViewById(int id) => Window.ContentView?.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

		public void RunOnUiThread(Action action)
		{
			if (Looper.MainLooper.IsCurrentThread) action();
			else Looper.MainLooper.Post(action, 0);
		}

		public override void StartActivity(Intent intent) => ActivityThread.StartActivity(this, intent, -1, null);
		public void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.StartActivity(this, intent, requestCode, this);
		public void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);

		public void SetResult(Result resultCode) { this.resultCode = resultCode; resultData = null; }
		public void SetResult(Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }

		public virtual void Finish()
		{
			if (finishing) return;
			finishing = true;
			ActivityThread.Finish(this);
		}

		public virtual void OnBackPressed() => Finish();

		// Permissions are all granted; the answer comes on the main loop as from the system dialog.
		public void RequestPermissions(string[] permissions, int requestCode)
		{
			var granted = permissions.Select(p => CheckSelfPermission(p)).ToArray();
			Looper.MainLooper.Post(() => { if (!destroyed) OnRequestPermissionsResult(requestCode, permissions, granted); }, 0);
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
		public virtual void OnConfigurationChanged(Configuration newConfig) { }
		public virtual void OnLowMemory() { }

		internal void PerformCreate(Bundle state) { created = true; OnCreate(state); }
		internal void PerformStart() { started = true; OnStart(); }
		internal void PerformRestart() { OnRestart(); }
		internal void PerformResume() { resumed = true; OnResume(); }
		internal void PerformPause() { resumed = false; OnPause(); }
		/// <summary>
		/// State is saved on every stop, before OnStop, even for a finishing activity; Android
		/// skips the save when the activity is finishing and, for newer apps, saves after OnStop.
		/// </summary>
		internal void PerformStop() { OnSaveInstanceState(savedState = new Bundle()); started = false; OnStop(); }
		internal void PerformDestroy() { destroyed = true; OnDestroy(); }
		internal void PerformNewIntent(Intent i) => OnNewIntent(i);
		internal void PerformActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
		internal bool Resumed => resumed;
	}

	public abstract class Service : ContextWrapper
	{
		internal int lastStartId;

		public Service() { }
		public Service(IntPtr javaReference, JniHandleOwnership transfer) { }

		public override Context ApplicationContext => Application.Instance;

		public virtual void OnCreate() { }
		public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
		public abstract IBinder OnBind(Intent intent);
		public virtual void OnDestroy() { }

		public void StartForeground(int id, Notification notification)
		{
			Foreground = notification;
			NotificationManager.FromContext(this).Notify(id, notification);
			foregroundId = id;
		}

		public void StopForeground(bool removeNotification)
		{
			if (removeNotification && foregroundId != 0) NotificationManager.FromContext(this).Cancel(foregroundId);
			Foreground = null;
			foregroundId = 0;
		}

		int foregroundId;
		internal Notification Foreground { get; private set; }

		public void StopSelf() => ActivityThread.StopService(this);
	}

	public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }
	[Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

	// Handles each start intent in turn on one worker thread, then stops itself.
	public abstract class IntentService : Service
	{
		readonly Queue<Intent> pending = new Queue<Intent>();
		bool working;

		public IntentService() { }
		public IntentService(string name) { }
		public IntentService(IntPtr javaReference, JniHandleOwnership transfer) { }

		protected abstract void OnHandleIntent(Intent intent);

		public override IBinder OnBind(Intent intent) => null;

		public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
		{
			lock (pending)
			{
				pending.Enqueue(intent);
				if (working) return StartCommandResult.NotSticky;
				working = true;
			}
			var worker = new Thread(Work) { IsBackground = true, Name = "IntentService[" + GetType().Name + "]" };
			worker.Start();
			return StartCommandResult.NotSticky;
		}

		void Work()
		{
			while (true)
			{
				Intent next;
				lock (pending)
				{
					if (pending.Count == 0) { working = false; break; }
					next = pending.Dequeue();
				}
				// A throwing handler is only recorded, and the next intent is handled; on Android
				// an uncaught exception in OnHandleIntent crashes the app's process.
				try { OnHandleIntent(next); }
				catch (System.Exception e) { Host.Record("service " + GetType().Name + " crashed: " + e.Message); }
			}
			Looper.MainLooper.Post(() => { lock (pending) if (working || pending.Count > 0) return; StopSelf(); }, 0);
		}
	}

	// The system's side: which activities are up, which services run, and their lifecycles, all on the main loop.
	static class ActivityThread
	{
		static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();

		static void Post(Action a) => Looper.MainLooper.Post(a, 0);

		internal static void StartActivity(Context from, Intent intent, int requestCode, Activity caller)
		{
			var type = intent.ComponentType;
			// Every implicit intent goes outside the app here, even one the app's own intent
			// filters match; Android resolves it against all apps, this one included, and throws
			// ActivityNotFoundException when none matches.
			if (type == null)
			{
				// An implicit intent: another app answers it.
				lock (Host.ExternalIntents) Host.ExternalIntents.Add(intent);
				type = typeof(ExternalActivity);
			}
			if (!typeof(Activity).IsAssignableFrom(type))
				throw new ActivityNotFoundException("Unable to find explicit activity class " + type.FullName);
			var delivered = intent.Delivered();
			Post(() => Launch(type, delivered, requestCode, caller));
		}

		static void Launch(Type type, Intent intent, int requestCode, Activity caller)
		{
			var top = Host.CurrentActivity;
			var launchMode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
			if ((intent.Flags & ActivityFlags.ClearTop) != 0)
			{
				List<Activity> above;
				lock (Host.stack)
				{
					var at = Host.stack.FindLastIndex(a => a.GetType() == type);
					above = at < 0 ? new List<Activity>() : Host.stack.Skip(at + 1).ToList();
				}
				foreach (var a in above.AsEnumerable().Reverse()) { a.finishing = true; Destroy(a); }
				top = Host.CurrentActivity;
			}
			// SingleTask and SingleInstance reuse an instance only when it is on top, and ClearTop
			// alone reuses it in the default mode; Android also brings a lower singleTask instance
			// forward, and with ClearTop but no SingleTop in the default mode it finishes the
			// found instance and creates a new one.
			if (top != null && top.GetType() == type && !top.finishing &&
				(launchMode == LaunchMode.SingleTop || launchMode == LaunchMode.SingleTask || launchMode == LaunchMode.SingleInstance
				 || (intent.Flags & (ActivityFlags.SingleTop | ActivityFlags.ClearTop)) != 0))
			{
				if (top.Resumed) top.PerformPause();
				else if (!top.started) { top.PerformRestart(); top.PerformStart(); }
				top.PerformNewIntent(intent);
				top.PerformResume();
				Host.OnActivityChanged(top, "new intent");
				return;
			}

			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			activity.caller = requestCode >= 0 ? caller : null;
			activity.requestCode = requestCode;
			if (top != null && top.Resumed) top.PerformPause();
			lock (Host.stack) Host.stack.Add(activity);
			activity.PerformCreate(null);
			Host.OnActivityChanged(activity, "created");
			if (!activity.finishing)
			{
				activity.PerformStart();
				activity.PerformResume();
				Host.OnActivityChanged(activity, "resumed");
			}
			if (top != null && !top.destroyed && top.started && (activity.finishing == false)) top.PerformStop();
		}

		internal static void Finish(Activity activity) => Post(() =>
		{
			bool wasTop = Host.CurrentActivity == activity;
			if (activity.Resumed) activity.PerformPause();
			lock (Host.stack) Host.stack.Remove(activity);
			// An activity below whose process died is made again, with its saved state, before it gets the result.
			var under = Host.CurrentActivity;
			if (wasTop && under != null && !under.created && !under.finishing)
			{
				under.PerformCreate(under.savedState);
				Host.OnActivityChanged(under, "created");
				under.PerformStart();
			}
			var caller = activity.caller;
			if (caller != null && caller.created && !caller.destroyed)
				caller.PerformActivityResult(activity.requestCode, activity.resultCode, activity.resultData?.Delivered());
			var below = Host.CurrentActivity;
			if (wasTop && below != null && !below.Resumed && !below.finishing)
			{
				if (!below.started) { below.PerformRestart(); below.PerformStart(); }
				below.PerformResume();
				Host.OnActivityChanged(below, "resumed");
			}
			Destroy(activity);
		});

		static void Destroy(Activity a)
		{
			if (a.destroyed) return;
			if (!a.created) { lock (Host.stack) Host.stack.Remove(a); return; }
			if (a.Resumed) a.PerformPause();
			if (a.started) a.PerformStop();
			lock (Host.stack) Host.stack.Remove(a);
			a.PerformDestroy();
			Host.OnActivityChanged(a, "destroyed");
		}

		// Where the system keeps the task while the app's process is dead.
		static string TaskFile => System.IO.Path.Combine(Host.Dir("system"), "task");

		// The system kills the app's process while another app is in front (with the app in front, the user
		// first leaves it for the home screen: its activity is paused and stopped). No callback runs then; the
		// task's records (activity, intent, request, caller, the state saved when it stopped) are kept outside it.
		internal static string Die()
		{
			var stack = Host.Activities.ToList();
			if (stack.Count == 0)
				return "the app is closed";
			var top = stack.Last();
			if (!(top is ExternalActivity))
			{
				if (top.Resumed) top.PerformPause();
				if (top.started) top.PerformStop();
			}
			var parcel = new Parcel();
			parcel.WriteValue(stack.Count);
			foreach (var a in stack)
			{
				parcel.WriteValue(a.GetType().AssemblyQualifiedName);
				a.Intent.WriteToParcel(parcel, ParcelableWriteFlags.None);
				parcel.WriteValue(a.requestCode);
				parcel.WriteValue(a.caller == null ? -1 : stack.IndexOf(a.caller));
				parcel.WriteValue(a.savedState != null);
				a.savedState?.WriteToParcel(parcel, ParcelableWriteFlags.None);
			}
			System.IO.File.WriteAllBytes(TaskFile, parcel.Marshall());
			lock (Host.stack) Host.stack.Clear();
			Host.Record("process died");
			return "";
		}

		// A new process takes the kept task: the activity in front is made and resumed; those below are made
		// (with their saved state) when they come to the front again.
		internal static bool Revive()
		{
			if (!System.IO.File.Exists(TaskFile)) return false;
			var parcel = Parcel.Unmarshall(System.IO.File.ReadAllBytes(TaskFile));
			System.IO.File.Delete(TaskFile);
			var task = new List<Activity>();
			for (int n = (int)parcel.ReadValue(); n > 0; n--)
			{
				var a = (Activity)Activator.CreateInstance(Type.GetType((string)parcel.ReadValue(), true));
				a.Intent = (Intent)Intent.Creator.CreateFromParcel(parcel);
				a.requestCode = (int)parcel.ReadValue();
				int caller = (int)parcel.ReadValue();
				a.caller = caller < 0 ? null : task[caller];
				a.savedState = (bool)parcel.ReadValue() ? Bundle.ReadFromParcel(parcel) : null;
				task.Add(a);
			}
			lock (Host.stack) Host.stack.AddRange(task);
			var top = task.Last();
			top.PerformCreate(top.savedState);
			Host.OnActivityChanged(top, "created");
			top.PerformStart();
			top.PerformResume();
			Host.OnActivityChanged(top, "resumed");
			return true;
		}

		internal static ComponentName StartService(Context from, Intent intent, bool foreground)
		{
			var type = intent.ComponentType;
			// An implicit or non-service intent gives null here; current Android throws
			// IllegalArgumentException for an implicit service intent.
			if (type == null || !typeof(Service).IsAssignableFrom(type)) return null;
			var delivered = intent.Delivered();
			Host.Record("service " + type.Name + " started" + (foreground ? " (foreground)" : ""));
			Post(() =>
			{
				Service s;
				lock (services)
				{
					if (!services.TryGetValue(type, out s))
					{
						s = (Service)Activator.CreateInstance(type);
						services[type] = s;
					}
					else s = null;
				}
				if (s != null) s.OnCreate();
				lock (services) s = services[type];
				s.OnStartCommand(delivered, 0, ++s.lastStartId);
			});
			return intent.Component;
		}

		internal static void StopService(Service service) => Post(() =>
		{
			lock (services)
			{
				if (!services.TryGetValue(service.GetType(), out var s) || s != service) return;
				services.Remove(service.GetType());
			}
			service.OnDestroy();
			Host.Record("service " + service.GetType().Name + " stopped");
		});

		// The services now running.
		internal static IReadOnlyList<Service> Running { get { lock (services) return services.Values.ToList(); } }

		internal static void SendBroadcast(Context from, Intent intent)
		{
			var type = intent.ComponentType;
			// Only an explicit receiver class gets the broadcast; Android also delivers to
			// receivers whose manifest filters or runtime registrations match.
			if (type == null || !typeof(BroadcastReceiver).IsAssignableFrom(type))
			{
				Host.Record("broadcast " + intent + " (no receiver)");
				return;
			}
			var delivered = intent.Delivered();
			Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Application.Instance, delivered));
		}
	}

	// ----- Manifest attributes -----

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool Exported { get; set; }
		public bool NoHistory { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
		public string DataPath { get; set; }
		public string DataMimeType { get; set; }
		public string[] DataSchemes { get; set; }
		public string[] DataHosts { get; set; }
		public bool AutoVerify { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public MetaDataAttribute(string name) { Name = name; }
		public string Name { get; }
		public string Resource { get; set; }
		public string Value { get; set; }
	}
}

namespace Android.Content
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public bool Exported { get; set; }
		public bool Enabled { get; set; }
	}
}

namespace Android.App
{
	public class ActionBar : Java.Lang.Object
	{
		public Android.Graphics.Drawables.Drawable StackedBackground { get; private set; }
		public Android.Graphics.Drawables.Drawable SplitBackground { get; private set; }
		public int Icon { get; private set; }
		public Android.Graphics.Drawables.Drawable IconDrawable { get; private set; }
		public void SetIcon(int resId) => Icon = resId;
		public void SetIcon(Android.Graphics.Drawables.Drawable icon) => IconDrawable = icon;
		public void SetStackedBackgroundDrawable(Android.Graphics.Drawables.Drawable d) => StackedBackground = d;
		public void SetSplitBackgroundDrawable(Android.Graphics.Drawables.Drawable d) => SplitBackground = d;
	}
}
