// Stands in for Android.Content: Context (files, preferences, system services, starting activities and services), Intent, receivers, shared preferences, ContentValues and the clipboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0, Append = 32768 }

	public abstract class Context : Java.Lang.Object
	{
		public const string AccountService = "account";
		public const string AlarmService = "alarm";
		public const string CameraService = "camera";
		public const string ClipboardService = "clipboard";
		public const string ConnectivityService = "connectivity";
		public const string LayoutInflaterService = "layout_inflater";
		public const string LocationService = "location";
		public const string NotificationService = "notification";
		public const string PrintService = "print";
		public const string SensorService = "sensor";
		public const string TelephonyService = "phone";
		public const string VibratorService = "vibrator";
		public const string WindowService = "window";

		public virtual Context ApplicationContext => Application.Instance;
		public virtual ApplicationInfo ApplicationInfo => ApplicationInfo.App;
		public virtual string PackageName => Host.PackageName;
		public virtual PackageManager PackageManager => PackageManager.Instance;
		public virtual Resources Resources => Resources.App;
		public virtual ContentResolver ContentResolver => ContentResolver.Instance;
		public virtual Looper MainLooper => Looper.MainLooper;
		public virtual Java.IO.File FilesDir => new Java.IO.File(Host.Dir("files"));
		public virtual Java.IO.File CacheDir => new Java.IO.File(Host.Dir("cache"));

		public virtual Java.IO.File GetDatabasePath(string name) => new Java.IO.File(Path.Combine(Host.Dir("databases"), name));

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

		/// <summary>
		/// Every permission is reported as granted, so code that asks the user for a permission
		/// never sees the denied path here.
		/// </summary>
		public virtual Permission CheckSelfPermission(string permission) => Permission.Granted;

		public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(this, name);

		public virtual void StartActivity(Intent intent) => ActivityThread.StartActivity(this, intent, -1, null);

		public virtual ComponentName StartService(Intent intent) => ActivityThread.StartService(this, intent, false);

		public virtual ComponentName StartForegroundService(Intent intent) => ActivityThread.StartService(this, intent, true);

		public virtual void SendBroadcast(Intent intent) => ActivityThread.SendBroadcast(this, intent);
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
		/// <summary>
		/// The JNI handle and its ownership are ignored, and no base context is wrapped: every
		/// member answers from the app-wide stubs above.
		/// </summary>
		public ContextWrapper(IntPtr javaReference, JniHandleOwnership transfer) { }
	}

	public sealed class ComponentName : Java.Lang.Object
	{
		internal ComponentName(string package, Type type) { PackageName = package; Type = type; }
		public string PackageName { get; }
		public string ClassName => Type?.FullName;
		internal Type Type { get; }
	}

	public class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x1,
		GrantWriteUriPermission = 0x2,
		NoHistory = 0x40000000,
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		ClearTop = 0x4000000,
		LaunchedFromHistory = 0x100000,
		ReorderToFront = 0x20000,
		ClearTask = 0x8000,
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionInsert = "android.intent.action.INSERT";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";

		Bundle extras;
		readonly List<string> categories = new List<string>();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { ComponentType = type; }
		public Intent(Intent other)
		{
			Action = other.Action; Data = other.Data; Type = other.Type; Package = other.Package; Flags = other.Flags;
			ComponentType = other.ComponentType; categories.AddRange(other.categories);
			if (other.extras != null) extras = new Bundle(other.extras);
		}

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string DataString => Data?.ToString();
		public string Type { get; set; }
		public string Package { get; set; }
		public ActivityFlags Flags { get; set; }
		public ICollection<string> Categories => categories;
		// The class an explicit intent names.
		public Type ComponentType { get; private set; }
		public ComponentName Component => ComponentType == null ? null : new ComponentName(Host.PackageName, ComponentType);
		internal void SetComponentType(Type type) => ComponentType = type;

		// A copy of the extras, as Android hands out.
		public Bundle Extras => extras == null ? null : new Bundle(extras);

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetPackage(string package) { Package = package; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent AddCategory(string category) { if (!categories.Contains(category)) categories.Add(category); return this; }
		public Intent SetClass(Context packageContext, Type type) { ComponentType = type; return this; }

		Intent Put(string name, object value) { (extras ??= new Bundle()).map[name] = value; return this; }
		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, bool value) => Put(name, value);
		public Intent PutExtra(string name, int value) => Put(name, value);
		public Intent PutExtra(string name, long value) => Put(name, value);
		public Intent PutExtra(string name, float value) => Put(name, value);
		public Intent PutExtra(string name, double value) => Put(name, value);
		public Intent PutExtra(string name, string[] value) => Put(name, value);
		public Intent PutExtra(string name, Bundle value) => Put(name, value);
		public Intent PutExtra(string name, IParcelable value) => Put(name, value);
		public Intent PutExtras(Bundle bundle) { foreach (var kv in bundle.map) Put(kv.Key, kv.Value); return this; }
		public void RemoveExtra(string name) => extras?.map.Remove(name);
		public bool HasExtra(string name) => extras?.map.ContainsKey(name) == true;

		public string GetStringExtra(string name) => extras?.GetString(name);
		public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
		/// <summary>
		/// Unlike Android's Bundle, which gives the default when an int is stored under a long key,
		/// this stub widens a stored int to long and returns it.
		/// </summary>
		public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.map.TryGetValue(name, out var v) && (v is long || v is int) ? Convert.ToInt64(v) : defaultValue;
		public Bundle GetBundleExtra(string name) => extras?.GetBundle(name);
		public IParcelable GetParcelableExtra(string name) => extras?.GetParcelable(name);

		public static Intent CreateChooser(Intent target, string title) =>
			new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
		public static Intent CreateChooser(Intent target, Java.Lang.ICharSequence title) => CreateChooser(target, title?.ToString());

		public int DescribeContents() => 0;

		public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags)
		{
			dest.WriteValue(Action); dest.WriteValue(Data?.ToString()); dest.WriteValue(Type); dest.WriteValue(Package);
			dest.WriteValue(Flags); dest.WriteValue(ComponentType?.AssemblyQualifiedName); dest.WriteValue(categories.ToArray());
			dest.WriteValue(extras != null);
			extras?.WriteToParcel(dest, flags);
		}

		[Register("CREATOR")]
		public static IParcelableCreator Creator { get; } = new IntentCreator();
		sealed class IntentCreator : Java.Lang.Object, IParcelableCreator
		{
			public Java.Lang.Object CreateFromParcel(Parcel p)
			{
				var i = new Intent { Action = (string)p.ReadValue() };
				var data = (string)p.ReadValue();
				if (data != null) i.Data = Android.Net.Uri.Parse(data);
				i.Type = (string)p.ReadValue(); i.Package = (string)p.ReadValue(); i.Flags = (ActivityFlags)p.ReadValue();
				var t = (string)p.ReadValue();
				if (t != null) i.ComponentType = System.Type.GetType(t, true);
				i.categories.AddRange((string[])p.ReadValue());
				if ((bool)p.ReadValue()) i.extras = Bundle.ReadFromParcel(p);
				return i;
			}
			public Java.Lang.Object[] NewArray(int size) => new Intent[size];
		}

		// The intent another component receives: its extras marshalled, as across processes.
		internal Intent Delivered()
		{
			var parcel = new Parcel();
			WriteToParcel(parcel, ParcelableWriteFlags.None);
			return (Intent)Creator.CreateFromParcel(parcel);
		}

		public override string ToString() =>
			"Intent { " + string.Join(" ", new[] {
				Action != null ? "act=" + Action : null, categories.Count > 0 ? "cat=[" + string.Join(",", categories) + "]" : null,
				Data != null ? "dat=" + Data : null, Type != null ? "typ=" + Type : null, Flags != 0 ? "flg=" + Flags : null,
				ComponentType != null ? "cmp=" + ComponentType.Name : null, extras != null ? "(has extras)" : null }.Where(s => s != null)) + " }";
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);

		// The process is never killed here, so the broadcast needs no holding open.
		public PendingResult GoAsync() => new PendingResult();

		public sealed class PendingResult : Java.Lang.Object
		{
			public void Finish() { }
		}
	}

	// Preferences: a name's values kept in shared_prefs/<name>.xml in Android's own format.
	public interface ISharedPreferences : IJavaObject
	{
		bool Contains(string key);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		float GetFloat(string key, float defValue);
		string GetString(string key, string defValue);
		ICollection<string> GetStringSet(string key, ICollection<string> defValues);
		IDictionary<string, object> All { get; }
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		bool Commit();
		void Apply();
	}

	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
		readonly string file;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly string dataDir;

		internal static SharedPreferences Get(string name)
		{
			lock (open)
			{
				var path = Path.Combine(Host.Dir("shared_prefs"), name + ".xml");
				if (!open.TryGetValue(path, out var p) || p.dataDir != Host.DataDir)
					open[path] = p = new SharedPreferences(path);
				return p;
			}
		}

		SharedPreferences(string file)
		{
			this.file = file;
			dataDir = Host.DataDir;
			if (!File.Exists(file)) return;
			foreach (var e in XDocument.Load(file).Root.Elements())
			{
				var key = (string)e.Attribute("name");
				values[key] = e.Name.LocalName switch
				{
					"string" => e.Value,
					"boolean" => (bool)e.Attribute("value"),
					"int" => (int)e.Attribute("value"),
					"long" => (long)e.Attribute("value"),
					"float" => (float)e.Attribute("value"),
					"set" => new HashSet<string>(e.Elements("string").Select(s => s.Value)),
					_ => (object)e.Value,
				};
			}
		}

		/// <summary>
		/// Android throws a ClassCastException when a key holds a value of another type, such as
		/// GetInt on a stored string; this stub returns the default instead.
		/// </summary>
		T Value<T>(string key, T def) { lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : def; }
		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		public bool GetBoolean(string key, bool defValue) => Value(key, defValue);
		public int GetInt(string key, int defValue) => Value(key, defValue);
		public long GetLong(string key, long defValue) => Value(key, defValue);
		public float GetFloat(string key, float defValue) => Value(key, defValue);
		public string GetString(string key, string defValue) => Value(key, defValue);
		public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Value<HashSet<string>>(key, null)?.ToList() ?? defValues;
		public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Write()
		{
			XElement El(KeyValuePair<string, object> kv) => kv.Value switch
			{
				string s => new XElement("string", new XAttribute("name", kv.Key), s),
				bool b => new XElement("boolean", new XAttribute("name", kv.Key), new XAttribute("value", b)),
				int i => new XElement("int", new XAttribute("name", kv.Key), new XAttribute("value", i)),
				long l => new XElement("long", new XAttribute("name", kv.Key), new XAttribute("value", l)),
				float f => new XElement("float", new XAttribute("name", kv.Key), new XAttribute("value", f)),
				HashSet<string> set => new XElement("set", new XAttribute("name", kv.Key), set.Select(x => new XElement("string", x))),
				_ => null,
			};
			XDocument doc;
			lock (values) doc = new XDocument(new XElement("map", values.Select(El)));
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			var tmp = file + ".tmp";
			doc.Save(tmp);
			File.Move(tmp, file, true);
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			bool clear;
			static readonly object Removed = new object();
			public Editor(SharedPreferences prefs) { this.prefs = prefs; }

			ISharedPreferencesEditor Put(string key, object value) { changes[key] = value ?? Removed; return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new HashSet<string>(values));
			public ISharedPreferencesEditor Remove(string key) => Put(key, Removed);
			public ISharedPreferencesEditor Clear() { clear = true; return this; }

			public bool Commit()
			{
				lock (prefs.values)
				{
					if (clear) prefs.values.Clear();
					foreach (var kv in changes)
						if (kv.Value == Removed) prefs.values.Remove(kv.Key); else prefs.values[kv.Key] = kv.Value;
					changes.Clear();
					clear = false;
				}
				prefs.Write();
				// Android reports a failed write by returning false; here a failing save or move
				// throws out of Commit instead, so true is the only value it returns.
				return true;
			}

			/// <summary>
			/// Android's Apply updates memory at once and writes the file in the background; this
			/// stub writes the file before returning.
			/// </summary>
			public void Apply() => Commit();
		}
	}

	public sealed class ContentValues : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public void Put(string key, string value) => values[key] = value;
		public void Put(string key, int value) => values[key] = value;
		public void Put(string key, long value) => values[key] = value;
		public void Put(string key, bool value) => values[key] = value;
		public void Put(string key, double value) => values[key] = value;
		public void Put(string key, float value) => values[key] = value;
		public void Put(string key, Java.Lang.Integer value) => values[key] = value == null ? null : (object)(int)value;
		public void PutNull(string key) => values[key] = null;
		public bool ContainsKey(string key) => values.ContainsKey(key);
		public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
		public ICollection<string> KeySet() => values.Keys;
		public int Size() => values.Count;
	}

	public static class ContentUris
	{
		public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) => contentUri.BuildUpon().AppendPath(id.ToString()).Build();
		public static long ParseId(Android.Net.Uri contentUri)
		{
			var last = contentUri.LastPathSegment;
			return last == null ? -1 : long.Parse(last);
		}
	}

	public interface IDialogInterface : IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnCancelListener : IJavaObject
	{
		void OnCancel(IDialogInterface dialog);
	}

	public interface IDialogInterfaceOnClickListener : IJavaObject
	{
		void OnClick(IDialogInterface dialog, int which);
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public sealed class ClipData : Java.Lang.Object
	{
		ClipData(string label, string text) { Label = label; Text = text; }
		public string Label { get; }
		public string Text { get; }
		public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
	}

	public sealed class ClipboardManager : Java.Lang.Object
	{
		ClipData clip;
		public ClipData PrimaryClip
		{
			get => clip;
			// The clip lives only in this ClipboardManager, the one SystemServices keeps for the
			// process, and is not shared with other apps as the system clipboard is.
			set { clip = value; Host.Record("clipboard: " + value?.Text); }
		}
	}

	// The system services a Context hands out, one of each per process.
	static class SystemServices
	{
		static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

		internal static Java.Lang.Object Get(Context context, string name)
		{
			if (name == Context.LayoutInflaterService) return new Android.Views.LayoutInflater(context);
			lock (services)
			{
				if (services.TryGetValue(name, out var s)) return s;
				s = name switch
				{
					Context.AccountService => new Android.Accounts.AccountManager(),
					Context.AlarmService => new AlarmManager(),
					"appops" => new AppOpsManager(),
					Context.CameraService => new Android.Hardware.Camera2.CameraManager(),
					Context.ClipboardService => new ClipboardManager(),
					Context.ConnectivityService => new Android.Net.ConnectivityManager(),
					Context.LocationService => new Android.Locations.LocationManager(),
					Context.NotificationService => new NotificationManager(),
					Context.PrintService => new Android.Print.PrintManager(),
					Context.SensorService => new Android.Hardware.SensorManager(),
					Context.TelephonyService => new Android.Telephony.TelephonyManager(),
					Context.VibratorService => new Vibrator(),
					Context.WindowService => new Android.Views.WindowManager(),
					_ => null,
				};
				if (s != null) services[name] = s;
				return s;
			}
		}
	}
}
