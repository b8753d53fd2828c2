// Stands in for Android.Content.PM and Android.Content.Res: the package manager answering for the app itself, and the app's resources read from its Resources folder and its designer ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.Res;
using Android.Util;

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	[Flags]
	public enum ConfigChanges { Orientation = 0x80, KeyboardHidden = 0x20, ScreenSize = 0x400, LayoutDirection = 0x2000 }

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, SensorLandscape = 6, SensorPortrait = 7 }

	[Flags]
	public enum PackageInfoFlags { MetaData = 0x80, Permissions = 0x1000 }

	public class PackageItemInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
	}

	public sealed class ApplicationInfo : PackageItemInfo
	{
		internal static ApplicationInfo App => new ApplicationInfo { PackageName = Host.PackageName, Enabled = true, Uid = 10001 };
		public bool Enabled { get; internal set; }
		public int Uid { get; internal set; }
	}

	public sealed class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
		public string VersionName { get; internal set; }
		public string[] RequestedPermissions { get; internal set; }
	}

	// Knows one package, the app; every other name is not installed.
	public sealed class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();
		public const string FeatureCameraAutofocus = "android.hardware.camera.autofocus";
		public const string FeatureCameraFlash = "android.hardware.camera.flash";
		static readonly string[] features = { "android.hardware.camera", FeatureCameraAutofocus, FeatureCameraFlash, "android.hardware.location.gps" };

		void Check(string packageName)
		{
			if (packageName != Host.PackageName) throw new NameNotFoundException(packageName);
		}

		/// <summary>
		/// Unlike Android, which fills RequestedPermissions only when the Permissions flag is
		/// passed, this stub ignores the flags and always fills it with the app's requested
		/// permissions.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			Check(packageName);
			return new PackageInfo { PackageName = packageName, VersionName = Host.VersionName, RequestedPermissions = Host.RequestedPermissions };
		}
		public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);

		public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
		{
			Check(packageName);
			return ApplicationInfo.App;
		}
		public ApplicationInfo GetApplicationInfo(string packageName, int flags) => GetApplicationInfo(packageName, (PackageInfoFlags)flags);

		/// <summary>
		/// Android lists every installed application; this stub returns only the app, and the flags
		/// are ignored.
		/// </summary>
		public IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags) => new List<ApplicationInfo> { ApplicationInfo.App };

		public Intent GetLaunchIntentForPackage(string packageName)
		{
			if (packageName != Host.PackageName || Host.LauncherActivity == null) return null;
			return new Intent(Android.App.Application.Context, Host.LauncherActivity).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
		}

		/// <summary>
		/// The answer comes from a fixed list, not from the device: the camera, autofocus, flash
		/// and GPS features give true, and every other name gives false.
		/// </summary>
		public bool HasSystemFeature(string name) => features.Contains(name);

		public class NameNotFoundException : Java.Lang.Exception
		{
			public NameNotFoundException(string name) : base(name) { }
		}
	}
}

namespace Android.Content.Res
{
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

	public sealed class Configuration : Java.Lang.Object
	{
		public Orientation Orientation { get; set; } = Orientation.Portrait;
	}

	// The app's resources: ids from its designer class (Resource.Layout, Id, Drawable, Mipmap, Color, Array, String),
	// values and files from its Resources folder.
	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources App = new Resources(false);
		static readonly Resources system = new Resources(true);
		readonly bool isSystem;
		Resources(bool isSystem) { this.isSystem = isSystem; }

		public static Resources System => system;
		public Configuration Configuration { get; } = new Configuration();
		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

		/// <summary>
		/// This stub gives 0 for any name asked of the system resources or of the "android"
		/// package, whereas Android resolves the framework's own resources there; app names come
		/// only from the designer ids.
		/// </summary>
		public int GetIdentifier(string name, string defType, string defPackage) =>
			isSystem || defPackage == "android" ? 0 : ResourceTable.Id(defType, name);

		public string[] GetStringArray(int id) =>
			ResourceTable.Values("string-array", ResourceTable.Name(id, "array"))?.Elements("item").Select(e => ResourceTable.Text(e.Value)).ToArray()
			?? throw new NotFoundException(id);

		public string GetString(int id) =>
			ResourceTable.Values("string", ResourceTable.Name(id, "string")) is XElement e ? ResourceTable.Text(e.Value) : throw new NotFoundException(id);

		public int GetColor(int id) =>
			ResourceTable.Values("color", ResourceTable.Name(id, "color")) is XElement e ? Android.Graphics.Color.ParseColor(e.Value.Trim()).ToArgb() : throw new NotFoundException(id);

		public class NotFoundException : Java.Lang.RuntimeException
		{
			public NotFoundException(int id) : base("Resource ID #0x" + id.ToString("x")) { }
		}
	}

	// Id <-> name of the app's resources, from the designer class found by reflection.
	static class ResourceTable
	{
		static Dictionary<int, (string type, string name)> byId;
		static Dictionary<(string, string), int> byName;

		static void Load()
		{
			if (byId != null) return;
			var ids = new Dictionary<int, (string, string)>();
			var names = new Dictionary<(string, string), int>();
			var assemblies = new[] { Host.AppAssembly }.Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != null && !a.IsDynamic).Distinct();
			foreach (var asm in assemblies)
			{
				Type[] types;
				try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				foreach (var t in types.Where(t => t.Name == "Resource" && t.Namespace != "Android" && t.GetNestedTypes().Length > 0))
					foreach (var nested in t.GetNestedTypes())
						foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
						{
							var type = nested.Name.ToLowerInvariant();
							var id = (int)f.GetValue(null);
							ids.TryAdd(id, (type, f.Name));
							names.TryAdd((type, f.Name), id);
						}
				if (ids.Count > 0) break;
			}
			byId = ids;
			byName = names;
		}

		internal static string Name(int id, string type)
		{
			Load();
			return byId.TryGetValue(id, out var v) && (type == null || v.type == type) ? v.name : null;
		}

		internal static string Type(int id) { Load(); return byId.TryGetValue(id, out var v) ? v.type : null; }

		internal static int Id(string type, string name)
		{
			Load();
			return byName.TryGetValue((type, name), out var id) ? id : 0;
		}

		// An "@id/x", "@+id/x" or "@drawable/x" reference to its id.
		internal static int Reference(string value)
		{
			if (value == null || !value.StartsWith("@")) return 0;
			var parts = value.TrimStart('@', '+').Split('/');
			return parts.Length == 2 ? Id(parts[0], parts[1]) : 0;
		}

		// A file under Resources/<type>*/ named after the resource (a layout, a drawable...).
		internal static string File(int id, string type)
		{
			var name = Name(id, type);
			if (name == null || !Directory.Exists(Host.ResourcesDir)) return null;
			return Directory.GetDirectories(Host.ResourcesDir, type + "*").OrderBy(d => d.Length)
				.SelectMany(d => Directory.GetFiles(d, name + ".*")).FirstOrDefault();
		}

		static List<XElement> values;
		internal static XElement Values(string kind, string name)
		{
			if (name == null) return null;
			if (values == null)
			{
				var dir = Path.Combine(Host.ResourcesDir, "values");
				values = Directory.Exists(dir)
					? Directory.GetFiles(dir, "*.xml").SelectMany(f => XDocument.Load(f).Root?.Elements() ?? Enumerable.Empty<XElement>()).ToList()
					: new List<XElement>();
			}
			return values.FirstOrDefault(e => e.Name.LocalName == kind && (string)e.Attribute("name") == name);
		}

		// A value's text as aapt compiles it: quotes dropped, escapes resolved.
		internal static string Text(string raw)
		{
			var s = raw.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s.Substring(1, s.Length - 2);
			return s.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
		}

		// A string value or "@string/x" reference.
		internal static string Resolve(string value)
		{
			if (value != null && value.StartsWith("@string/"))
				return Values("string", value.Substring(8)) is XElement e ? Text(e.Value) : value;
			return value;
		}
	}
}
