// Stands in for Android.Provider and the ContentResolver: the device's calendar, media store and settings providers in one SQLite file, files behind file:// and FileProvider uris, and the other apps (camera, gallery, browser, settings...) that implicit intents reach.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Android.Graphics;
using Uri = Android.Net.Uri;

namespace Android.Content
{
	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();

		static SQLiteDatabase db;
		static string dbDir;

		// The providers' tables (calendars, events, images, video, settings), made on first use.
		internal static SQLiteDatabase Db
		{
			get
			{
				lock (Instance)
				{
					if (db != null && dbDir == Host.DataDir) return db;
					db?.Close();
					dbDir = Host.DataDir;
					db = new SQLiteDatabase(System.IO.Path.Combine(Host.Dir("system"), "providers.db"));
					db.ExecSQL("CREATE TABLE IF NOT EXISTS calendars (_id INTEGER PRIMARY KEY, name TEXT, calendar_displayName TEXT, visible INTEGER DEFAULT 1, " +
						"account_name TEXT, account_type TEXT, ownerAccount TEXT, sync_events INTEGER DEFAULT 0, calendar_color INTEGER, calendar_access_level INTEGER)");
					db.ExecSQL("CREATE TABLE IF NOT EXISTS events (_id INTEGER PRIMARY KEY, calendar_id INTEGER NOT NULL, title TEXT, description TEXT, eventLocation TEXT, " +
						"eventTimezone TEXT, allDay INTEGER DEFAULT 0, dtstart INTEGER, dtend INTEGER, customAppPackage TEXT, customAppUri TEXT, deleted INTEGER DEFAULT 0)");
					db.ExecSQL("CREATE TABLE IF NOT EXISTS images (_id INTEGER PRIMARY KEY, _data TEXT, _display_name TEXT, title TEXT, description TEXT, mime_type TEXT, date_added INTEGER, volume TEXT)");
					db.ExecSQL("CREATE TABLE IF NOT EXISTS video (_id INTEGER PRIMARY KEY, _data TEXT, _display_name TEXT, title TEXT, mime_type TEXT, date_added INTEGER, volume TEXT)");
					db.ExecSQL("CREATE TABLE IF NOT EXISTS settings (name TEXT PRIMARY KEY, value TEXT)");
					var values = new ContentValues();
					foreach (var (name, value) in new[] {
						("android_id", Guid.NewGuid().ToString("N").Substring(0, 16)), ("location_mode", "3"),
						("location_providers_allowed", "gps,network"), ("mock_location", "0"), ("airplane_mode_on", "0") })
						db.ExecSQL("INSERT OR IGNORE INTO settings (name, value) VALUES (?, ?)", new Java.Lang.Object[] { name, value });
					return db;
				}
			}
		}

		// Which table a content uri names, the row id it ends in, and the selection that adds.
		static (string table, long id) Route(Uri uri)
		{
			var seg = uri.PathSegments;
			long id = seg.Count > 0 && long.TryParse(seg[^1], out var n) ? n : -1;
			switch (uri.Authority)
			{
				case "com.android.calendar":
					if (seg.Count > 0 && (seg[0] == "calendars" || seg[0] == "events")) return (seg[0], id);
					break;
				case "media":
					// media/<volume>/images/media[/id], media/<volume>/video/media[/id]
					if (seg.Count >= 3 && (seg[1] == "images" || seg[1] == "video") && seg[2] == "media") return (seg[1], id);
					break;
				case "com.android.providers.media.documents":
					// document/image:<id>
					if (seg.Count == 2 && seg[0] == "document" && seg[1].Split(':') is var parts && parts.Length == 2 && long.TryParse(parts[1], out var doc))
						return (parts[0] == "video" ? "video" : "images", doc);
					break;
			}
			return (null, -1);
		}

		static string Where(string selection, long id) =>
			id < 0 ? selection : string.IsNullOrEmpty(selection) ? "_id = " + id : "(" + selection + ") AND _id = " + id;

		public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			if (uri.Authority == "com.android.providers.media.documents")
			{
				var (table, id) = Route(uri);
				if (table == null) return null;
				// This branch always answers with the same four document columns whatever
				// projection, selection or sort order is passed, whereas Android's media documents
				// provider builds its cursor from the projection it is given.
				var c = Db.Query(table, new[] { "_id", "_display_name", "mime_type", "_data" }, "_id = ?", new[] { id.ToString() }, null, null, null);
				if (!c.MoveToFirst()) return c;
				var result = new MatrixCursor(new[] { "document_id", "_display_name", "mime_type", "_size" });
				var path = c.GetString(3);
				result.AddRow(new object[] { (table == "video" ? "video:" : "image:") + id, c.GetString(1), c.GetString(2), File.Exists(path) ? new FileInfo(path).Length : 0 });
				return result;
			}
			if (FileProviderPaths.ToFile(uri) is string file)
			{
				// The projection is ignored here and both columns always come back. A missing file
				// also gives an empty cursor, whereas FileProvider builds its columns from the
				// projection and still returns one row, with a size of 0, for a file that does not
				// exist.
				var result = new MatrixCursor(new[] { "_display_name", "_size" });
				if (File.Exists(file)) result.AddRow(new object[] { System.IO.Path.GetFileName(file), new FileInfo(file).Length });
				return result;
			}
			var (t, rowId) = Route(uri);
			if (t == null) return null;
			return Db.Query(t, projection, Where(selection, rowId), selectionArgs, null, null, sortOrder);
		}

		public Uri Insert(Uri url, ContentValues values)
		{
			var (table, _) = Route(url);
			if (table == null) throw new Java.Lang.IllegalArgumentException("Unknown URL " + url);
			if (table == "calendars" && url.GetQueryParameter("caller_is_syncadapter") != "true")
				throw new Java.Lang.IllegalArgumentException("only sync adapters may write to calendars");
			if (table == "events")
			{
				if (!values.ContainsKey("calendar_id")) throw new Java.Lang.IllegalArgumentException("New events must specify a calendar id");
				if (!values.ContainsKey("dtstart")) throw new Java.Lang.IllegalArgumentException("DTSTART cannot be empty.");
				if (!values.ContainsKey("eventTimezone")) throw new Java.Lang.IllegalArgumentException("EVENT_TIMEZONE is required");
			}
			var id = Db.InsertOrThrow(table, null, values);
			return ContentUris.WithAppendedId(Uri.Parse(url.ToString().Split('?')[0]), id);
		}

		public int Update(Uri uri, ContentValues values, string where, string[] selectionArgs)
		{
			var (table, id) = Route(uri);
			if (table == null) throw new Java.Lang.IllegalArgumentException("Unknown URL " + uri);
			return Db.Update(table, values, Where(where, id), selectionArgs);
		}

		public int Delete(Uri url, string where, string[] selectionArgs)
		{
			var (table, id) = Route(url);
			if (table == null) throw new Java.Lang.IllegalArgumentException("Unknown URL " + url);
			if (table == "calendars")
				Db.Delete("events", "calendar_id IN (SELECT _id FROM calendars WHERE " + (Where(where, id) ?? "1") + ")", selectionArgs);
			return Db.Delete(table, Where(where, id), selectionArgs);
		}

		public Stream OpenInputStream(Uri uri)
		{
			var path = FilePath(uri);
			if (path == null || !File.Exists(path)) throw new Java.IO.FileNotFoundException("No content provider: " + uri);
			return File.OpenRead(path);
		}

		// The file behind a file://, FileProvider or media uri.
		internal static string FilePath(Uri uri)
		{
			if (uri == null) return null;
			if (uri.Scheme == "file" || uri.Scheme == null) return uri.Path;
			if (FileProviderPaths.ToFile(uri) is string f) return f;
			var (table, id) = Route(uri);
			if ((table == "images" || table == "video") && id >= 0)
			{
				var c = Db.Query(table, new[] { "_data" }, "_id = ?", new[] { id.ToString() }, null, null, null);
				return c.MoveToFirst() ? c.GetString(0) : null;
			}
			return null;
		}

		// Adds a file to the media store (as the media scanner does) and gives its content uri.
		internal static Uri AddMedia(string path, bool video, string title = null, string description = null)
		{
			var table = video ? "video" : "images";
			var c = Db.Query(table, new[] { "_id" }, "_data = ?", new[] { path }, null, null, null);
			long id;
			if (c.MoveToFirst()) id = c.GetLong(0);
			else
			{
				var v = new ContentValues();
				v.Put("_data", path);
				v.Put("_display_name", System.IO.Path.GetFileName(path));
				v.Put("title", title ?? System.IO.Path.GetFileNameWithoutExtension(path));
				if (!video && description != null) v.Put("description", description);
				v.Put("mime_type", Java.Net.URLConnection.GuessContentTypeFromName(path) ?? (video ? "video/mp4" : "image/jpeg"));
				v.Put("date_added", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
				v.Put("volume", "external");
				id = Db.InsertOrThrow(table, null, v);
			}
			return ContentUris.WithAppendedId(video ? Provider.MediaStore.Video.Media.ExternalContentUri : Provider.MediaStore.Images.Media.ExternalContentUri, id);
		}
	}

	// The app's FileProvider (from its manifest and paths file): content://<authority>/<name>/<path> to and from files.
	public static class FileProviderPaths
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

		static IEnumerable<(string authority, string name, string root)> Roots()
		{
			var manifest = System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
			if (!File.Exists(manifest)) yield break;
			foreach (var p in XDocument.Load(manifest).Descendants("provider").Where(p => ((string)p.Attribute(android + "name"))?.EndsWith("FileProvider") == true))
			{
				var res = (string)p.Elements("meta-data").FirstOrDefault(m => (string)m.Attribute(android + "name") == "android.support.FILE_PROVIDER_PATHS")?.Attribute(android + "resource");
				var file = res == null ? null : System.IO.Path.Combine(Host.ResourcesDir, "xml", res.Split('/').Last() + ".xml");
				if (file == null || !File.Exists(file)) continue;
				foreach (var auth in ((string)p.Attribute(android + "authorities") ?? "").Split(';'))
					foreach (var e in XDocument.Load(file).Root.Elements())
					{
						// Only these three path tags are understood here. Other tags FileProvider
						// accepts, such as external-files-path, external-cache-path and
						// external-media-path, are skipped, so a file under one of those roots
						// gets no uri.
						var baseDir = e.Name.LocalName switch
						{
							"files-path" => Host.Dir("files"),
							"cache-path" => Host.Dir("cache"),
							"external-path" => Host.Dir("sdcard"),
							_ => null,
						};
						if (baseDir != null)
							yield return (auth, (string)e.Attribute("name"), System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, (string)e.Attribute("path") ?? ".")));
					}
			}
		}

		public static Uri ToUri(string authority, Java.IO.File file)
		{
			// The absolute path is matched as written, whereas FileProvider first takes the
			// canonical path, so symbolic links and ".." segments are not resolved here before the
			// roots are compared.
			var full = file.AbsolutePath;
			foreach (var (auth, name, root) in Roots().Where(r => r.authority == authority).OrderByDescending(r => r.root.Length))
				if (full.StartsWith(root.TrimEnd('/') + "/"))
					return Uri.Parse("content://" + auth + "/" + Uri.Encode(name) + "/" + string.Join("/", full.Substring(root.TrimEnd('/').Length + 1).Split('/').Select(Uri.Encode)));
			throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + full);
		}

		public static string ToFile(Uri uri)
		{
			if (uri?.Scheme != "content" || uri.PathSegments.Count < 1) return null;
			var seg = uri.PathSegments;
			foreach (var (auth, name, root) in Roots())
				if (auth == uri.Authority && name == seg[0])
					return System.IO.Path.Combine(new[] { root }.Concat(seg.Skip(1)).ToArray());
			// A content uri whose authority and first segment match no configured root gives null
			// here, and ContentResolver then goes on to its media and calendar routes.
			// FileProvider itself throws IllegalArgumentException for such a uri.
			return null;
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

		internal static string Read(string name)
		{
			var c = ContentResolver.Db.Query("settings", new[] { "value" }, "name = ?", new[] { name }, null, null, null);
			return c.MoveToFirst() ? c.GetString(0) : null;
		}

		internal static int ReadInt(string name) =>
			int.TryParse(Read(name), out var v) ? v : throw new SettingNotFoundException(name);

		public static class Secure
		{
			public const string AndroidId = "android_id";
			public const string LocationMode = "location_mode";
			public const string LocationProvidersAllowed = "location_providers_allowed";
			public const string MockLocation = "mock_location";
			/// <summary>
			/// Both the Secure and Global readers ignore the resolver argument and look the name up
			/// in the one settings table, so a Global name can be read through Secure and the
			/// reverse, unlike Android, which keeps them in separate tables.
			/// </summary>
			public static string GetString(ContentResolver resolver, string name) => Read(name);
			public static int GetInt(ContentResolver resolver, string name) => ReadInt(name);
			public static int GetInt(ContentResolver resolver, string name, int def) => int.TryParse(Read(name), out var v) ? v : def;
		}

		public static class Global
		{
			public const string AirplaneModeOn = "airplane_mode_on";
			public static int GetInt(ContentResolver resolver, string name) => ReadInt(name);
			public static int GetInt(ContentResolver resolver, string name, int def) => int.TryParse(Read(name), out var v) ? v : def;
		}

		public class SettingNotFoundException : Java.Lang.Exception
		{
			public SettingNotFoundException(string name) : base(name) { }
		}
	}

	public static class CalendarContract
	{
		public const string ActionHandleCustomEvent = "android.provider.calendar.action.HANDLE_CUSTOM_EVENT";
		public const string ExtraEventBeginTime = "beginTime";
		public const string ExtraEventEndTime = "endTime";

		public static class Calendars
		{
			public static Uri ContentUri { get; } = Uri.Parse("content://com.android.calendar/calendars");
			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string CalendarDisplayName = "calendar_displayName";
			}
		}

		public static class Events
		{
			public static Uri ContentUri { get; } = Uri.Parse("content://com.android.calendar/events");
			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string Title = "title";
				public const string Description = "description";
				public const string CalendarId = "calendar_id";
				public const string EventLocation = "eventLocation";
				public const string EventTimezone = "eventTimezone";
				public const string AllDay = "allDay";
				public const string Dtstart = "dtstart";
				public const string Dtend = "dtend";
				public const string CustomAppPackage = "customAppPackage";
				public const string CustomAppUri = "customAppUri";
			}
		}

		public static class EventsColumns
		{
			public const string AllDay = "allDay";
			public const string EventLocation = "eventLocation";
			public const string Title = "title";
		}
	}

	public enum ThumbnailKind { MiniKind = 1, FullScreenKind = 2, MicroKind = 3 }

	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ActionVideoCapture = "android.media.action.VIDEO_CAPTURE";
		public const string ExtraOutput = "output";

		public static class Images
		{
			public static class ImageColumns { public const string Data = "_data"; }

			public static class Media
			{
				public static Uri ExternalContentUri { get; } = Uri.Parse("content://media/external/images/media");
				public static Uri InternalContentUri { get; } = Uri.Parse("content://media/internal/images/media");
				public static class InterfaceConsts { public const string Data = "_data"; }

				// Saves the bitmap as a JPEG in the pictures folder and adds it to the store; returns its uri as text, or null.
				public static string InsertImage(ContentResolver cr, Bitmap source, string title, string description)
				{
					try
					{
						var dir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;
						var path = System.IO.Path.Combine(dir, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".jpg");
						using (var f = File.Create(path)) source.Compress(Bitmap.CompressFormat.Jpeg, 50, f);
						return ContentResolver.AddMedia(path, false, title, description).ToString();
					}
					catch (System.Exception) { return null; }
				}
			}
		}

		public static class Video
		{
			public static class Media
			{
				public static Uri ExternalContentUri { get; } = Uri.Parse("content://media/external/video/media");
			}
		}
	}
}

namespace Android.App
{
	// Another app in front (camera, gallery, browser, settings, mail, maps, share sheet...). The camera
	// and the gallery answer at once from the host's feeds (Host.CameraPicture, Host.PickedFiles); a camera
	// given no picture yet waits until one is fed; the others stay in front until the host presses Back,
	// which returns Canceled as a real user would.
	public sealed class ExternalActivity : Activity
	{
		bool answered;

		// What a host shows: the intent this "app" was opened with.
		public override string ToString() => "another app: " + (Intent?.Action == Intent.ActionChooser && Intent.GetParcelableExtra(Intent.ExtraIntent) is Intent shared
			? "chooser for " + shared + (shared.HasExtra(Intent.ExtraText) ? "\ntext: " + shared.GetStringExtra(Intent.ExtraText) : "") : Intent?.ToString());

		protected override void OnResume()
		{
			base.OnResume();
			if (answered) return;
			answered = true;
			switch (Intent.Action)
			{
				case Provider.MediaStore.ActionImageCapture: if (Host.CameraPicture != null) Answer(TakePicture()); else answered = false; break;
				case Intent.ActionGetContent: Answer(Pick()); break;
			}
		}

		internal void PictureFed()
		{
			if (!answered && Resumed && Intent.Action == Provider.MediaStore.ActionImageCapture) { answered = true; Answer(TakePicture()); }
		}

		void Answer(Intent result)
		{
			if (result != null) SetResult(Result.Ok, result); else SetResult(Result.Canceled);
			Finish();
		}

		// The camera app writes the host's picture to the output uri (EXIF included, as it is in the file).
		Intent TakePicture()
		{
			var source = Host.CameraPicture;
			var output = Intent.GetParcelableExtra(Provider.MediaStore.ExtraOutput) as Uri;
			var target = ContentResolver.FilePath(output);
			if (source == null || !File.Exists(source) || target == null) return null;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
			File.Copy(source, target, true);
			Host.Record("camera took " + source + " -> " + target);
			return new Intent();
		}

		// The gallery hands back the next picked file as a media document uri.
		Intent Pick()
		{
			string file;
			lock (Host.PickedFiles)
			{
				file = Host.PickedFiles.FirstOrDefault(File.Exists);
				if (file == null) return null;
				Host.PickedFiles.Remove(file);
			}
			var video = (Intent.Type ?? "").StartsWith("video") || (Java.Net.URLConnection.GuessContentTypeFromName(file) ?? "").StartsWith("video");
			var media = ContentResolver.AddMedia(file, video);
			Host.Record("gallery picked " + file);
			return new Intent().SetData(Uri.Parse("content://com.android.providers.media.documents/document/" + Uri.Encode((video ? "video:" : "image:") + media.LastPathSegment)));
		}
	}
}
