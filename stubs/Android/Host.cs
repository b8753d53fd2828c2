// Stands in for the device itself (what Android's system server and the user provide): the data folder, the app's package, the activity stack, what was shown, and the device feeds a host program sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android
{
	public static class Host
	{
		// The connectivity plugin reports the device's network (Network) as its connection types.
		static Host() =>
			Plugin.Connectivity.CrossConnectivity.DeviceConnectionTypes = () => Network switch
			{
				Net.ConnectivityType.Wifi => new[] { Plugin.Connectivity.Abstractions.ConnectionType.WiFi },
				Net.ConnectivityType.Mobile => new[] { Plugin.Connectivity.Abstractions.ConnectionType.Cellular },
				_ => new Plugin.Connectivity.Abstractions.ConnectionType[0],
			};

		// The app's private data folder (/data/data/<package> on a device): files/ (= PCLStorage's
		// LocalStorage and Context.FilesDir), databases/, shared_prefs/, cache/ and sdcard/ under it.
		// One setting for the whole device: PCLStorage's FileSystem.AppDataFolder ($TALRAREL_DATA, else ~/.talraRel).
		public static string DataDir
		{
			get => PCLStorage.FileSystem.AppDataFolder;
			set => PCLStorage.FileSystem.AppDataFolder = value;
		}

		internal static string Dir(string name)
		{
			var d = Path.Combine(DataDir, name);
			Directory.CreateDirectory(d);
			return d;
		}

		internal static Java.IO.File Mkdirs(Java.IO.File f) { f.Mkdirs(); return f; }

		static Assembly appAssembly;

		// The app: the assembly holding the [Activity(MainLauncher = true)] activity, unless set.
		public static Assembly AppAssembly
		{
			get => appAssembly ??= AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && MainActivityType(a) != null);
			set { appAssembly = value; manifest = null; }
		}

		static Type MainActivityType(Assembly a)
		{
			if (!a.GetReferencedAssemblies().Any(n => n.Name == typeof(Host).Assembly.GetName().Name)) return null;
			try { return a.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true); }
			catch (ReflectionTypeLoadException) { return null; }
		}

		// The activity a launcher starts.
		public static Type LauncherActivity => AppAssembly == null ? null : MainActivityType(AppAssembly);

		// The app's Resources folder (copied beside the program), read for layouts and values.
		public static string ResourcesDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");
		// The app's Assets folder (copied beside the program), what file:///android_asset/ reads.
		public static string AssetsDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");

		static XDocument manifest;
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		static XElement Manifest
		{
			get
			{
				if (manifest == null)
				{
					var path = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
					manifest = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("manifest"));
				}
				return manifest.Root;
			}
		}

		// The package name: the manifest's, else the namespace of the launcher activity's Java name.
		public static string PackageName =>
			(string)Manifest.Attribute("package")
			?? (LauncherActivity?.GetCustomAttribute<ActivityAttribute>()?.Name is string n && n.Contains('.') ? n.Substring(0, n.LastIndexOf('.')) : null)
			?? AppAssembly?.GetName().Name ?? "app";

		// The version name: the manifest's, else the app assembly's informational version.
		public static string VersionName =>
			(string)Manifest.Attribute(android + "versionName")
			?? AppAssembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
			?? AppAssembly?.GetName().Version?.ToString(3);

		public static string[] RequestedPermissions =>
			Manifest.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")).Where(s => s != null).ToArray();

		// The Application object of the process.
		public static Application Application => Application.Instance;

		// ----- Activities -----

		// The activity stack, bottom first; the last one is in front.
		public static IReadOnlyList<Activity> Activities { get { lock (stack) return stack.ToList(); } }
		internal static readonly List<Activity> stack = new List<Activity>();
		public static Activity CurrentActivity { get { lock (stack) return stack.LastOrDefault(); } }

		// Raised on the main loop after an activity was created, resumed, paused or destroyed.
		public static event Action<Activity, string> ActivityChanged;
		internal static void OnActivityChanged(Activity a, string what) { ActivityChanged?.Invoke(a, what); Record("activity " + a.GetType().Name + " " + what); }

		// Starts the launcher activity as a home-screen tap does (posted to the main loop); after the process died
		// (Die), the new process takes the kept task instead.
		public static void Launch(Intent intent = null)
		{
			if (intent == null && ActivityThread.Revive()) return;
			var type = LauncherActivity ?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] in the app");
			intent ??= new Intent(Intent.ActionMain);
			intent.SetComponentType(type);
			intent.AddCategory(Intent.CategoryLauncher);
			Application.ApplicationContext.StartActivity(intent);
		}

		// The system kills the app's process while another app is in front, or after the user left the app (see
		// ActivityThread.Die); "" when done, else why not.
		public static string Die() => ActivityThread.Die();

		// Presses the back key: the dialog in front takes it (a cancelable one is cancelled), else the front
		// activity's OnBackPressed (which finishes it by default).
		public static void Back() => OS.Looper.MainLooper.Post(() =>
		{
			var dialog = Dialog.Showing.LastOrDefault();
			if (dialog != null) dialog.OnBackPressed();
			else CurrentActivity?.OnBackPressed();
		}, 0);

		// Presses the home key: the front activity pauses and stops, the app goes to the background.
		public static void Home() => OS.Looper.MainLooper.Post(() =>
		{
			var top = CurrentActivity;
			if (top == null || !top.started) return;
			if (top.Resumed) top.PerformPause();
			top.PerformStop();
			OnActivityChanged(top, "stopped");
		}, 0);

		// The app brought back from the recent apps: its front activity restarts, starts and resumes.
		public static void Recents() => OS.Looper.MainLooper.Post(() =>
		{
			var top = CurrentActivity;
			if (top == null || top.started) return;
			top.PerformRestart();
			top.PerformStart();
			top.PerformResume();
			OnActivityChanged(top, "resumed");
		}, 0);

		// ----- What was shown or done outside the app -----

		// One line per thing a user would have seen or the system would have done (toasts, dialogs, notifications,
		// alarms, started services, intents no app here answers, vibrations, ...), oldest first.
		public static readonly List<string> Events = new List<string>();
		public static event Action<string> Event;
		internal static void Record(string line)
		{
			lock (Events) Events.Add(line);
			Event?.Invoke(line);
		}

		// Intents sent to other apps (browser, mail, settings, maps, share sheets, ...).
		public static readonly List<Intent> ExternalIntents = new List<Intent>();

		// ----- Device feeds -----

		// The network the device is on (null = none).
		public static Net.ConnectivityType? Network { get; set; } = Net.ConnectivityType.Wifi;

		// The position the GPS reports; null = no fix. Setting it delivers it to the location listeners.
		public static Locations.Location Location
		{
			get => location;
			set { location = value; Locations.LocationManager.Deliver(value); }
		}
		static Locations.Location location;

		// The picture file the camera takes (a JPEG); the camera app and the camera devices copy it.
		// Fed while the camera app waits in front, the camera takes it then.
		public static string CameraPicture
		{
			get => cameraPicture;
			set { cameraPicture = value; (CurrentActivity as ExternalActivity)?.PictureFed(); }
		}
		static string cameraPicture;
		// The video file the camera records.
		public static string CameraVideo { get; set; }
		// The switch for the app's notifications in the device settings (off: nothing is posted, the app-op says ignored).
		public static bool NotificationsEnabled { get; set; } = true;
		// The files a user picks in the gallery or file chooser.
		public static List<string> PickedFiles { get; } = new List<string>();
	}
}
