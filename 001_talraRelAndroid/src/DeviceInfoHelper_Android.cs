/*
 * Implements the Android side of the shared device-helper interface and registers it with the
 * Xamarin.Forms dependency service through the assembly attribute, so shared code reaches it by
 * interface. Most members resolve a Context through GetContext, which prefers defaultContext and
 * falls back to MainActivity.CONTEXT, then use it for storage queries, settings and calendar
 * intents, notifications, shared preferences, the clipboard and dialogs. Map access goes through
 * WithMap, which creates one static MapFragment, queues actions until OnMapReady stores the static
 * GoogleMap, and then runs them in order. MoveMediaToPublicFolder copies files from the app files
 * directory into a folder under public Pictures through CopyFile and then asks the media scanner
 * to index the copies. GetMapThumbnail downloads a static map image, draws a status pin with
 * Overlay, adds a border with WhiteBorder, and falls back to the plain URL on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Maps;
using Android.Gms.SafetyNet;
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Runtime;
using Android.Views.Animations;
using Android.Widget;
using Java.IO;
using Java.Nio.Channels;
using Java.Nio.Channels.Spi;
using Java.Util;
using Xamarin.Forms;
using Survey.Helper;
using talraRel.Controls;
using Debug = System.Diagnostics.Debug;
using Rect = Android.Graphics.Rect;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.DeviceInfoHelper_Android))]
namespace talraRel.Android
{
    /// <summary>
    /// Hold Android specific class
    /// </summary>
    public class DeviceInfoHelper_Android : Java.Lang.Object, IDeviceInfoHelper, IOnMapReadyCallback, GoogleMap.ISnapshotReadyCallback
    {
        #region Variables

        /// <summary>
        /// Shared by all instances and null until OnMapReady stores it; WithMap checks it to decide
        /// whether an action runs at once or waits in the queue.
        /// </summary>
        private static GoogleMap MapInstance;
        /// <summary>
        /// Created at most once, lazily on the main thread inside WithMap; its GetMapAsync call
        /// makes the instance that created it receive OnMapReady.
        /// </summary>
        private static MapFragment MapViewInstance;
        /// <summary>
        /// Appended straight to the public Pictures directory's absolute path in
        /// MoveMediaToPublicFolder, so its leading slash acts as the path separator.
        /// </summary>
        public const string ExternalFolder = "/zendanor";
        /// <summary>
        /// Returned unchanged by GetPushNotificationType so shared code can tell which push channel
        /// this platform uses.
        /// </summary>
        public const string PushNotificationType = "firebaseAndroid";

        #endregion

        #region Properties

        /// <summary>
        /// Read only by WithMap; because the getter returns true, WithMap takes its early default
        /// result only when no context can be resolved.
        /// </summary>
        private bool IsMapAvailable
        {
            get { return true; }
        }

        /// <summary>
        /// Takes precedence over MainActivity.CONTEXT in GetContext; leaving it null makes every
        /// context-based member use the activity context.
        /// </summary>
        public Context defaultContext { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The API level as a plain int, compared against 18, 21 and 23 elsewhere in this class to
        /// choose older or newer platform calls.
        /// </summary>
        public int GetVersionNumber()
        {
            return (int)Build.VERSION.SdkInt;
        }

        /// <summary>
        /// Below API 18 it reports false without measuring; otherwise the check is inclusive, so
        /// free space exactly equal to App.STORAGE_THRESHOLD_BYTES already counts as low.
        /// </summary>
        public bool IsLowOnStorage()
        {
            if (GetVersionNumber() < 18) return false;

            // StatFs describes the whole filesystem that holds the app's local storage path, not
            // just the app's own files.
            StatFs stat = new StatFs(PCLStorage.FileSystem.Current.LocalStorage.Path);
            if (stat != null)
            {
                return stat.AvailableBytes <= App.STORAGE_THRESHOLD_BYTES;
            }
            return false;
        }

        /// <summary>
        /// fileName is taken relative to the local storage root; Java File.length returns 0 for a
        /// file that does not exist, so a missing file reports 0 bytes.
        /// </summary>
        public long GetFileSize(string fileName)
        {
            long bytes = 0;
            using (var file = new Java.IO.File(PCLStorage.FileSystem.Current.LocalStorage.Path, fileName))
            {
                bytes = file.Length();
            }
            return bytes;
        }

        /// <summary>
        /// File.lastModified gives milliseconds since the Unix epoch, added here to a UTC epoch;
        /// for example 86,400,000 ms becomes 1970-01-02 00:00 UTC, and a missing file, which
        /// reports 0, yields 1970-01-01 UTC.
        /// </summary>
        public DateTime GetFileLastModified(string filePath)
        {
            using (var file = new Java.IO.File(filePath))
            {
                var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return dt.AddMilliseconds(file.LastModified());
            }
        }

        /// <summary>
        /// With no context it answers true before checking anything, so callers then see the camera
        /// as allowed.
        /// </summary>
        public bool IsCameraAllowed()
        {
            var context = GetContext();
            if (context == null)
                return true;

            // permission is automatically granted on sdk < 23 upon installation
            if ((int)Build.VERSION.SdkInt < 23)
                return true;

            // The runtime permission check only runs on API 23 and above, where camera access can
            // be granted or revoked after install.
            var status = context.CheckSelfPermission(global::Android.Manifest.Permission.Camera);
            return status == global::Android.Content.PM.Permission.Granted;
        }

        public Task<bool> RequestAccessToMedia()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Below API 18 a fixed byte count is returned instead of a measurement; 0 is returned only
        /// if StatFs cannot be built.
        /// </summary>
        public long GetAvailableStorageBytes()
        {
            // No external memory option before v18
            if (GetVersionNumber() < 18) return 8000000000;

            StatFs stat = new StatFs(PCLStorage.FileSystem.Current.LocalStorage.Path);
            if (stat != null)
            {
                return stat.AvailableBytes;
            }
            return 0;
        }

        /// <summary>
        /// Same pattern as GetAvailableStorageBytes but reports the filesystem's total capacity,
        /// with its own fixed fallback below API 18.
        /// </summary>
        public long GetTotalStorageBytes()
        {
            // No external memory option before v18
            if (GetVersionNumber() < 18) return 16000000000;

            StatFs stat = new StatFs(PCLStorage.FileSystem.Current.LocalStorage.Path);
            if (stat != null)
            {
                return stat.TotalBytes;
            }
            return 0;
        }

        /// <summary>
        /// Sums sizes recursively: a file adds its length, a directory adds the totals of its
        /// children, and a null or missing entry adds 0; for example a folder holding a 100-byte
        /// file and a subfolder with a 50-byte file gives 150.
        /// </summary>
        long GetFileBytes(Java.IO.File file)
        {
            long result = 0;
            if (file != null && file.Exists())
            {
                if (file.IsDirectory)
                {
                    var list = file.ListFiles();
                    // ListFiles returns null when the directory cannot be read, so such a
                    // directory contributes 0 instead of throwing.
                    if (list != null)
                    {
                        foreach (var child in list)
                        {
                            result += GetFileBytes(child);
                            // Each child's Java wrapper is disposed right after its subtree is
                            // counted, so a deep tree does not hold every handle open until the
                            // walk ends.
                            child.Dispose();
                        }
                    }
                }
                else
                {
                    result += file.Length();
                }
            }
            return result;
        }

        /// <summary>
        /// Measures everything under the local storage root through GetFileBytes and disposes the
        /// root wrapper when done.
        /// </summary>
        public long GetAppStorageBytes()
        {
            using (var root = new Java.IO.File(PCLStorage.FileSystem.Current.LocalStorage.Path))
            {
                return GetFileBytes(root);
            }
        }

        /// <summary>
        /// The default 0 is the enum's zero value; with no context nothing opens, and values not
        /// matched below fall through to the default branch and do nothing.
        /// </summary>
        public void LaunchApplicationSettings(SettingsPageType pageType = 0)
        {
            var context = GetContext();
            if (context == null)
            {
                return;
            }

            switch (pageType)
            {
                case SettingsPageType.LOCATION:
                    context.StartActivity(new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings));
                    break;
                case SettingsPageType.PERMISSIONS:
                    // PERMISSIONS opens the app's own details page, identified by a package: URI
                    // built from the running package name.
                    var intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings);
                    var uri = global::Android.Net.Uri.FromParts("package", context.PackageName, null);
                    intent.SetData(uri);
                    context.StartActivity(intent);
                    break;
                case SettingsPageType.NOTIFICATIONS:
                    // Errors while opening notification settings are logged with Moderate severity
                    // and never reach the caller.
                    try
                    {
                        var i = new Intent();
                        // API 21 and above use the app-notification settings action with package
                        // name and uid extras; older versions open the application details page
                        // through a package: data URI.
                        if ((int)Build.VERSION.SdkInt >= 21)
                        {
                            i.SetAction("android.settings.APP_NOTIFICATION_SETTINGS");
                            i.PutExtra("app_package", context.PackageName);
                            i.PutExtra("app_uid", context.ApplicationInfo.Uid);
                        }
                        else
                        {
                            i.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS");
                            i.AddCategory("android.intent.category.DEFAULT");
                            i.SetData(global::Android.Net.Uri.Parse("package:" + context.ApplicationInfo.PackageName));
                        }
                        context.StartActivity(i);
                    }
                    catch (Exception e)
                    {
                        TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Moderate);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the root of primary external storage, not the ExternalFolder subfolder used for
        /// exported media.
        /// </summary>
        public string GetExternalFolder()
        {
            return global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }

        /// <summary>
        /// Routes page and media events into static state; data must match the event, PageInfo for
        /// PAGE_APPEAR and PendingMedia for GET_PENDING_MEDIA, or the cast throws, and other event
        /// types are ignored.
        /// </summary>
        public void NotifyOS(OSNotificationType type, Object data)
        {
            switch (type)
            {
                case OSNotificationType.PAGE_APPEAR:
                    RestoreUtils.AddRestore((PageInfo)data);
                    break;
                case OSNotificationType.PAGE_DISAPPEAR:
                    RestoreUtils.UpdateRestore();
                    break;
                case OSNotificationType.GET_PENDING_MEDIA:
                    // Works like an out parameter: the caller's object is filled from
                    // MainActivity's static pending-media fields, and a null object is skipped.
                    var pending = (PendingMedia)data;
                    if (pending != null)
                    {
                        pending.image_path = MainActivity.PENDING_IMAGE_PATH;
                        pending.video_path = MainActivity.PENDING_VIDEO_PATH;
                        pending.question_id = MainActivity.PENDING_MEDIA_QUESTION;
                        pending.captured_using_camera = MainActivity.PENDING_IMAGE_FROM_CAMERA;
                    }
                    break;
                // Clears the pending paths and question id so the same media is not handed out
                // twice; PENDING_IMAGE_FROM_CAMERA is left as it was.
                case OSNotificationType.CONSUME_PENDING_MEDIA:
                    MainActivity.PENDING_IMAGE_PATH = string.Empty;
                    MainActivity.PENDING_VIDEO_PATH = string.Empty;
                    MainActivity.PENDING_MEDIA_QUESTION = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// The fixed URL root under which Android serves files packaged as assets.
        /// </summary>
        public string GetBundlePath() {
            return "/android_asset";
        }

        public bool CanOpenUrl(String url)
        {
            return false;
        }

        public void SetGeofencing(System.Collections.ObjectModel.ObservableCollection<PlaceModel> places)
        {
            // At most the first 100 places, in collection order, are passed on; when CONTEXT is
            // null the null-conditional skips the whole call, including evaluation of the place
            // list.
            MainActivity.CONTEXT?.SetGeofencing(MainActivity.CONTEXT?.googleApiClient, places.Take(100).ToList());
        }

        public void RemoveGeofencing(List<PlaceModel> places)
        {
            // Unlike SetGeofencing, the static call always runs and receives a null client when
            // CONTEXT is null, and the list is passed without a size cap.
            MainActivity.RemoveGeofencing(MainActivity.CONTEXT?.googleApiClient, places);
        }

        public void ScheduleBackgroundFetch()
        {
            MainActivity.CONTEXT?.ScheduleBackgroundFetch();
        }

        /// <summary>
        /// Reads the post-notification app-op by reflection: it finds checkOpNoThrow(int, int,
        /// String) and the static OP_POST_NOTIFICATION value on the app-ops service, calls it with
        /// the app's uid and package, and treats mode 0 (MODE_ALLOWED) as enabled; a missing
        /// context or any exception yields true.
        /// </summary>
        public Task<bool> IsPushEnabled()
        {
            var context = GetContext();
            if (context == null)
            {
                return Task.FromResult<Boolean>(true);
            }

            try
            {
                const string OP_POST_NOTIFICATION = "OP_POST_NOTIFICATION";
                var appOps = context.GetSystemService("appops");
                var appInfo = context.ApplicationInfo;
                var checkOpNoThrowMethod = appOps.Class.GetMethod("checkOpNoThrow",
                    new[] { Java.Lang.Integer.Type, Java.Lang.Integer.Type, Java.Lang.Class.FromType(typeof(Java.Lang.String)) });
                // Field.get ignores its argument for a static field, so the value passed here only
                // fills the required parameter.
                var opPostNotificationValue = (int)appOps.Class.GetField(OP_POST_NOTIFICATION).Get(Java.Lang.Integer.Type);
                var pkg = context.PackageName;
                var uid = appInfo.Uid;
                return Task.FromResult((int)checkOpNoThrowMethod.Invoke(appOps, opPostNotificationValue, uid, pkg) == 0);

            }
            catch
            {
                return Task.FromResult(true);
            }
        }

        public void ScheduleNotification(string text, double secondsFromNow, string survey_id = null, string place_id = null)
        {
            // The resolved context, possibly null, is handed straight to the reminder service
            // together with the survey and place ids that identify the reminder.
            UploadReminderService.ScheduleReminder(GetContext(), text, secondsFromNow, survey_id, place_id);
        }

        /// <summary>
        /// A notification is posted only when extras is non-null, because the tap intent is built
        /// from extras; with null extras nothing is shown.
        /// </summary>
        public void ShowNotification(string text, Dictionary<string, string> extras = null, string title = null)
        {
            var context = GetContext();
            if (context != null)
            {
                Intent notificationIntent = null;
                if (extras != null)
                {
                    notificationIntent = new Intent(context, typeof(MainActivity));
                    foreach (var e in extras)
                    {
                        // Keys that fail Utilities.IsValid are dropped; values are copied
                        // unchanged as string extras.
                        if (Utilities.IsValid(e.Key))
                            notificationIntent.PutExtra(e.Key, e.Value);
                    }
                    // Add place id from notification manual trigger
                    if (extras.ContainsKey("region.identifier") && !string.IsNullOrEmpty(extras["region.identifier"]))
                        notificationIntent.PutExtra("dataPlaceNotificationId", extras["region.identifier"]);
                }
                // notificationIntent is non-null exactly when extras was supplied, so this guard
                // carries the same rule.
                if (notificationIntent != null)
                {
                    // A null or empty title falls back to the fixed app title.
                    var notificationTitle = string.IsNullOrEmpty(title) ? "Survey Retail" : title;
                    NotificationUtils.Notify(context, notificationTitle, text, notificationIntent, NotificationUtils.notificationStandardCode, null);
                }
            }
        }

        public void CancelNotification(string survey_id, string place_id)
        {
            // Uses the same survey and place id pair as ScheduleNotification to find the reminder
            // to cancel.
            UploadReminderService.CancelReminder(GetContext(), survey_id, place_id);
        }

        public Task<bool> AddToNativeCalendar(AssignmentModel assignment)
        {
            // The assignment's start_time becomes the event date, title its title, and subtitle is
            // passed as the location.
            return AddToCalendar(assignment.start_time, assignment.title, assignment.subtitle);
        }

        public Task<bool> AddToNativeCalendar(DateTime date, string title, string location)
        {
            return AddToCalendar(date, title, location);
        }

        public bool IsWebImagePreviewSupported()
        {
            // True only below API 21.
            return GetVersionNumber() < 21;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the calendar's insert screen with begin and end at the same instant and the
        /// all-day flag set; true means the intent started, not that an event was saved, and any
        /// exception, including a null context, yields false.
        /// </summary>
        Task<bool> AddToCalendar(DateTime date, string title, string location)
        {
            try
            {
                // The DateTime is converted as local time before its millisecond value is sent as
                // the begin and end extras.
                Java.Util.Date beginTime = AndroidUtilities.ToJavaDateLocal(date);
                var intent = new Intent(Intent.ActionInsert)
                .SetData(CalendarContract.Events.ContentUri)
                .PutExtra(CalendarContract.ExtraEventBeginTime, beginTime.Time)
                .PutExtra(CalendarContract.ExtraEventEndTime, beginTime.Time)
                .PutExtra(CalendarContract.EventsColumns.AllDay, true)
                .PutExtra(CalendarContract.EventsColumns.Title, title)
                .PutExtra(CalendarContract.EventsColumns.EventLocation, location);

                GetContext().StartActivity(intent);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }

        public bool IsInBackground()
        {
            return false;
        }

        /// <summary>
        /// Places plain text on the primary clip under a fixed label; with no context it does
        /// nothing.
        /// </summary>
        public void CopyToClipboard(string content)
        {
            var context = GetContext();
            if (context == null) return;

            ClipboardManager clipboard = (ClipboardManager)context.GetSystemService(Context.ClipboardService);
            ClipData clip = ClipData.NewPlainText("Merchandiser", content);
            clipboard.PrimaryClip = clip;
        }

        public string GetVersionName()
        {
            try
            {
                // Prefixes the release string, so release "10" gives "Android 10"; an empty string
                // is returned if that read throws.
                return "Android " + Build.VERSION.Release;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the default shared preferences directly; a missing key, context or preferences
        /// object all yield an empty string, and the store used can differ from the one
        /// GetStoredValue reads through PreferenceUtils.
        /// </summary>
        public string GetSharedPreferenceValue(string key)
        {
            var context = GetContext();
            if (context == null)
            {
                return string.Empty;
            }

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(context);
            if (prefs == null)
            {
                return string.Empty;
            }
            return prefs.GetString(key, string.Empty);
        }

        public void CheckMapAvailability(Action<bool> callback)
        {
            if (callback != null)
            {
                // The callback gets the location-permission state rather than any map-service
                // status; a null callback means nothing is checked.
                callback(PermissionUtils.HasLocationPermission(GetContext()));
            }
        }

        private Context GetContext()
        {
            // Every context-based member goes through here, so setting defaultContext redirects
            // all of them at once.
            return defaultContext ?? MainActivity.CONTEXT;
        }

        /// <summary>
        /// Acquire the size of string int the view
        /// </summary>
        /// <param name="fontSize">Font size.</param>
        /// <param name="text">Text.</param>
        /// <param name="width">width of the view.</param>
        public double MeasureTextSize(string text, double width, double fontSize, string fontName = null, double padding = 0)
        {
            //create TextPaint instance
            var textPaint = new global::Android.Text.TextPaint();
            //set font size
            textPaint.TextSize = (float)fontSize;
            //set font name
            textPaint.SetTypeface(global::Android.Graphics.Typeface.Create(fontName, global::Android.Graphics.TypefaceStyle.Normal));
            //set style
            textPaint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
            //measure area of StaticLayout
            var staticLayout = new global::Android.Text.StaticLayout(text, textPaint, (int)width, global::Android.Text.Layout.Alignment.AlignNormal,
                1.0f, 0.0f, false);
            // StaticLayout wraps the text at the given pixel width with a 1.0 line spacing
            // multiplier and no extra spacing, so the height grows with the number of wrapped
            // lines.
            double height = staticLayout.Height;

            // The Java-side layout and paint are released once the height has been copied into a
            // managed double.
            staticLayout.Dispose();
            textPaint.Dispose();
            textPaint = null;

            return height;
        }

        private class MediaScannerListener : Java.Lang.Object, MediaScannerConnection.IOnScanCompletedListener
        {
            /// <summary>
            /// An empty scan-completion handler: the scan in MoveMediaToPublicFolder runs without
            /// waiting for or using its result.
            /// </summary>
            public void OnScanCompleted(string path, global::Android.Net.Uri uri)
            {
            }
        }

        /// <summary>
        /// Copies each named file from the app files directory into the public folder and leaves
        /// the source in place; without a context or storage permission it returns a completed
        /// false result before touching any file.
        /// </summary>
        public Task MoveMediaToPublicFolder(List<string> files)
        {
            if (GetContext() == null || !PermissionUtils.HasExternalStoragePermission(GetContext()))
                return Task.FromResult(false);

            var moved = 0;
            var failed = 0;
            var missing = 0;
            var exist = 0;
            var path = new List<string>();
            // The files directory, the public Pictures directory and the target subfolder are all
            // disposed when the copy loop ends.
            using (var filesDir = GetContext().FilesDir)
            {
                using (var directory = global::Android.OS.Environment.GetExternalStoragePublicDirectory(
                                            global::Android.OS.Environment.DirectoryPictures))
                {
                    using (var isurvey = new Java.IO.File(directory.AbsolutePath + ExternalFolder))
                    {
                        // Both directories are created if absent so the path checks and copies
                        // below have somewhere to look and write.
                        if (!filesDir.Exists())
                            filesDir.Mkdirs();
                        if (!isurvey.Exists())
                            isurvey.Mkdirs();

                        foreach (var file in files)
                        {
                            // Invalid names are skipped without adding to any counter.
                            if (!Utilities.IsValid(file))
                                continue;

                            // The file's string form is its path, so the source path is the files
                            // directory, a separator and the given name.
                            using (var source = new Java.IO.File($"{filesDir}{Java.IO.File.Separator}{file}"))
                            {
                                if (source.Exists())
                                {
                                    using (var destination = new Java.IO.File($"{isurvey}{Java.IO.File.Separator}{file}"))
                                    {
                                        // An existing destination is counted under exist and never
                                        // overwritten.
                                        if (destination.Exists())
                                        {
                                            exist++;
                                            continue;
                                        }
                                        bool copied;
                                        // An exception from CopyFile, for example when a stream
                                        // cannot be opened, counts as a failure and the loop moves
                                        // on to the next file.
                                        try
                                        {
                                            copied = CopyFile(source, destination);
                                        }
                                        catch (Exception e)
                                        {
                                            TrackingHelper.TrackHandledException(e);
                                            copied = false;
                                        }
                                        if (copied)
                                        {
                                            moved++;
                                            // Only destinations of successful copies are collected
                                            // for the media scan.
                                            path.Add(destination.AbsolutePath);
                                        }
                                        else
                                        {
                                            failed++;
                                        }
                                    }
                                }
                                else
                                {
                                    missing++;
                                }
                            }
                        }
                    }
                }
            }

            // Force media to scan file
            if (path.HasItems())
            {
                // Scanning registers the new files with the media store so gallery apps can list
                // them; a scan error is logged and does not change the result.
                try
                {
                    MediaScannerConnection.ScanFile(GetContext(), path.ToArray(), null,
                                                    new MediaScannerListener());
                }
                catch (Exception e)
                {
                    TrackingHelper.TrackHandledException(e);
                }
            }

            // For example, five names with three copied, one already present and one missing log
            // Moved 3, Failed 0, Missing 1, Exist 1.
            Log.DebugWrite("DeviceInfoHelper.MoveMediaToPublic()-> Moved: {0}, Failed: {1}, Missing: {2}, Exist: {3}",
                           new object[] { moved, failed, missing, exist });
            // Returns true once the loop finishes, whatever the per-file counts were.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Copies through NIO channels; FileOutputStream creates or truncates dst, and success
        /// requires the bytes transferred to equal the source size, so a short transfer returns
        /// false and an empty file returns true; errors while opening the streams reach the caller.
        /// </summary>
        public static bool CopyFile(Java.IO.File src, Java.IO.File dst)
        {
            var success = false;
            using (var inChannel = new FileInputStream(src).Channel)
            {
                using (var outChannel = new FileOutputStream(dst).Channel)
                {
                    try
                    {
                        success = inChannel.TransferTo(0, inChannel.Size(), outChannel) == inChannel.Size();
                    }
                    finally
                    {
                        // Channels are closed in finally so they are released even when TransferTo
                        // throws.
                        inChannel.Close();
                        outChannel.Close();
                    }
                }
            }
            return success;
        }

        #endregion

        #region IDeviceInfoHelper implementation

        public string GetStoredValue(StoredValueType type, string extra = null)
        {
            // Googl_UserID is never read from storage here and always comes back null.
            if (type == StoredValueType.Googl_UserID)
                return null;

            var context = GetContext();
            // A null context or one whose Java handle is already gone gives null, while a missing
            // preferences store below gives an empty string.
            if (context == null || context.Handle == IntPtr.Zero)
            {
                return null;
            }

            ISharedPreferences prefs = PreferenceUtils.GetDefaultPreferences(context);
            if (prefs == null || prefs.Handle == IntPtr.Zero)
            {
                return string.Empty;
            }
            // The enum member's name is the preference key, which is how SetStoredValue and
            // GetStoredValue find the same entry.
            return prefs.GetString(type.ToString(), string.Empty);
        }

        public void SetStoredValue(StoredValueType type, string value, string extra = null)
        {
            // Writes for Googl_UserID are dropped, matching GetStoredValue never reading it.
            if (type == StoredValueType.Googl_UserID)
                return;

            var context = GetContext();
            if (context == null)
                return;

            try
            {
                ISharedPreferencesEditor editor = PreferenceUtils.GetDefaultPreferences(context).Edit();
                editor.PutString(type.ToString(), value);
                // Apply saves asynchronously, so the new value is in memory at once and on disk
                // later; exceptions are logged with Moderate severity.
                editor.Apply();
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Moderate);
            }
        }

        public void AttemptCredentialRestore(Action<Dictionary<string, string>> credentialCallback)
        {
            // Restoration runs in PreferenceUtils, which reports what it finds through
            // credentialCallback.
            PreferenceUtils.RestoreLoginPreferences(GetContext(), credentialCallback);
        }

        public void StoreCredentials(Dictionary<string, string> credentials)
        {
            PreferenceUtils.StoreLoginPreferences(GetContext(), credentials);
        }

        public void OpenUri(System.Uri uri)
        {
        }

        public async Task<ImageSource> GetMapThumbnail(PlaceModel place)
        {
            // Maps place_status to a pin drawable; any status not listed leaves the resource id at
            // 0.
            int markerResource = 0;
            switch (place.place_status)
            {
                case "Available":
                    markerResource = Resource.Drawable.ic_free_pin;
                    break;
                case "Mine":
                    markerResource = Resource.Drawable.ic_my_place_pin;
                    break;
                case "Requested":
                    markerResource = Resource.Drawable.ic_requested_pin;
                    break;
                case "Unavailable (Join Wait List?)":
                    markerResource = Resource.Drawable.ic_free_pin;
                    break;
            }
            // Builds a square static-map request centered on the place at zoom 14, each side
            // THUMBNAIL_SIZE.
            var url = string.Format("https://maps.googleapis.com/maps/api/staticmap?center={0},{1}&zoom=14&scale=1&size={2}x{3}&maptype=normal",
                place.latitude, place.longitude, TabbedPopup.THUMBNAIL_SIZE, TabbedPopup.THUMBNAIL_SIZE);
            var uri = new System.Uri(url);

            // A failed download yields null, and the method then returns the URL itself as the
            // image source.
            var bitmap = await getMapBitMap(url);
            if (bitmap != null)
            {
                using (var marker = BitmapFactory.DecodeResource(MainActivity.CONTEXT.Resources, markerResource))
                {
                    try
                    {
                        // The pin is scaled to 30x30 px and drawn over the map, then WhiteBorder
                        // adds 3 px on each side, so a 200x200 map becomes 206x206.
                        var scaledMarker = Bitmap.CreateScaledBitmap(marker, 30, 30, false);
                        var res = Overlay(bitmap, scaledMarker);
                        res = WhiteBorder(res, 3);
                        // The factory compresses the composed bitmap to a JPEG at quality 100 each
                        // time it is called and rewinds the stream so it is read from the start.
                        return ImageSource.FromStream(() =>
                                                      {
                                                          var stream = new MemoryStream();
                                                          res.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
                                                          stream.Seek(0, SeekOrigin.Begin);
                                                          return stream;
                                                      });
                    }
                    catch (Exception)
                    {
                        // If composing the thumbnail throws, the plain map URL is used instead.
                        return ImageSource.FromUri(uri);
                    }
                }
            }
            return ImageSource.FromUri(uri);
        }

        private async Task<Bitmap> getMapBitMap(string url)
        {
            try
            {
                // The web client is disposed after the download; any exception yields null instead
                // of propagating.
                using (var webClient = new WebClient())
                {
                    var bytes = await webClient.DownloadDataTaskAsync(url);
                    return BytesToBitmap(bytes);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a new bitmap wider and taller by twice the border, filled white, with the
        /// original drawn offset by the border; a 100x80 image with border 3 becomes 106x86 with
        /// the image at (3,3).
        /// </summary>
        private Bitmap WhiteBorder(Bitmap bmp, int borderSize)
        {
            var bmpWithBorder = Bitmap.CreateBitmap(bmp.Width + borderSize * 2, bmp.Height + borderSize * 2, bmp.GetConfig());
            var canvas = new Canvas(bmpWithBorder);
            canvas.DrawColor(global::Android.Graphics.Color.White);
            canvas.DrawBitmap(bmp, borderSize, borderSize, null);
            return bmpWithBorder;
        }

        /// <summary>
        /// Centers the pin horizontally and uses the same offset, minus half the pin height, for y;
        /// with a 200 px square map and a 30 px pin, x is 85 and y is 70, so the pin's bottom edge
        /// sits at the vertical center.
        /// </summary>
        public static Bitmap Overlay(Bitmap map, Bitmap pin)
        {
            var bmOverlay = Bitmap.CreateBitmap(map.Width, map.Height, map.GetConfig());
            var canvas = new Canvas(bmOverlay);
            var lineX = map.Width;
            var pinX = pin.Width;
            var location = (lineX - pinX) / 2;
            canvas.DrawBitmap(map, new Matrix(), null);
            canvas.DrawBitmap(pin, location, location - pin.Height / 2, null);
            return bmOverlay;
        }


        public static Bitmap BytesToBitmap(byte[] imageBytes)
        {
            // DecodeByteArray returns null when the bytes are not a decodable image, which makes
            // GetMapThumbnail fall back to the URL.
            return BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
        }

        #endregion

        #region Google Map

        /// <summary>
        /// Per-instance list of map actions waiting for OnMapReady; it is only touched on the main
        /// thread, from WithMap's dispatched block and from the map callback.
        /// </summary>
        private List<Action<GoogleMap>> MapActionQueue = new List<Action<GoogleMap>>();

        /// <summary>
        /// Returns a task that completes with the action's result once a map exists; with no
        /// context it completes immediately with default(T), and a null map also yields default(T).
        /// </summary>
        private Task<T> WithMap<T>(Func<GoogleMap, T> action)
        {
            var callback = this;
            var task = new TaskCompletionSource<T>();
            if (!IsMapAvailable || GetContext() == null)
            {
                task.TrySetResult(default(T));
                return task.Task;
            }
            Action<GoogleMap> taskAction = (googleMap) =>
            {
                if (googleMap == null)
                {
                    task.TrySetResult(default(T));
                    return;
                }
                task.TrySetResult(action(googleMap));
            };

            // The fragment and map are created and used on the main thread, as the Maps SDK
            // requires, while the task can be awaited from any thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (MapViewInstance == null)
                {
                    MapViewInstance = new MapFragment();
                    MapViewInstance.GetMapAsync(callback);
                }

                if (MapInstance == null)
                {
                    this.MapActionQueue.Add(taskAction);
                }
                else
                {
                    taskAction(MapInstance);
                }
            });

            return task.Task;
        }

        /// <summary>
        /// Stores the map statically so later WithMap calls run at once, then runs the queued
        /// actions in the order they were added and clears the queue.
        /// </summary>
        public void OnMapReady(GoogleMap googleMap)
        {
            MapInstance = googleMap;

            if (MapActionQueue.HasItems())
            {
                foreach (var action in MapActionQueue)
                {
                    action?.Invoke(googleMap);
                }
                MapActionQueue.Clear();
            }
        }

        #endregion

        #region ISnapshotReadyCallback implementation

        public void OnSnapshotReady(Bitmap snapshot)
        {

        }

        #endregion

        public void SetBusyIndicator(bool is_busy)
        {
        }

        public bool IsiPhoneX()
        {
            return false;
        }

        public void Vibrate(int ms)
        {
            // Uses MainActivity.CONTEXT directly rather than GetContext, so defaultContext has no
            // effect here.
            var context = MainActivity.CONTEXT;
            if (context == null)
                return;
            
            var vibrator = (global::Android.OS.Vibrator)context.GetSystemService(Context.VibratorService);
            if (vibrator != null && vibrator.HasVibrator)
            {
                // Vibrates for ms milliseconds, and only on devices that report a vibrator.
                vibrator.Vibrate(ms);
            }
        }

        public string GetPushNotificationType()
        {
            return PushNotificationType;
        }

        public bool IsAirplaneModeEnabled()
        {
            // Reads the global airplane-mode setting, where any nonzero value means on; it uses
            // MainActivity.CONTEXT directly, which must be set.
            return global::Android.Provider.Settings.Global.GetInt(MainActivity.CONTEXT.ContentResolver, global::Android.Provider.Settings.Global.AirplaneModeOn) != 0;
        }

        public async Task<TravelEstimateModel> CalculateTravelTime(List<Position> locations)
        {
            // Returns zero distance and time whatever locations are given.
            return new TravelEstimateModel { distance = 0, expected_time = 0 };
        }

        /// <summary>
        /// Builds a diagnostic text report (app version, device, camera permission, Play Services,
        /// storage, barcode detection) and attaches the logcat file name; isOperational is set only
        /// when the bundled test image decodes to a barcode.
        /// </summary>
        public async Task<BarcodeScanTestModel> ScanTest()
        {
            BarcodeScanTestModel barcodeTest = new BarcodeScanTestModel();

            var result = new System.Text.StringBuilder();
            result.AppendLine($"App version: {App.Version}");
            result.AppendLine($"Device: {Build.Device} ({Build.Manufacturer})");

            var cameraPermission = IsCameraAllowed() ? "Yes" : "No";
            result.AppendLine($"Camera permission granted: {cameraPermission}");

            var playServices = MainActivity.IsPlayServicesAvailable(GetContext()) ?
                               $"Yes ({GoogleApiAvailability.GooglePlayServicesVersionCode})" : "No";
            result.AppendLine($"Google Play Services: {playServices}");

            // Bytes are divided by 1000 twice, so 8,000,000,000 bytes is reported as 8000MB.
            var availableMB = GetAvailableStorageBytes() / 1000.0 / 1000.0;
            var totalMB = GetTotalStorageBytes() / 1000.0 / 1000.0;
            result.AppendLine($"Available disk space: {availableMB}MB");
            result.AppendLine($"Total disk space: {totalMB}MB");

            String detectionStatus = "none";
            try
            {
                var bitmap = BitmapFactory.DecodeResource(GetContext().Resources, Resource.Drawable.qrtest);
                var frame = new global::Android.Gms.Vision.Frame.Builder().SetBitmap(bitmap).Build();

                var detector = new BarcodeDetector.Builder(GetContext()).SetBarcodeFormats(BarcodeFormat.AllFormats).Build();
                var barcodes = detector.Detect(frame);
                // Success needs at least one detected barcode with a non-null first entry; its raw
                // value is included in the report line.
                if (barcodes != null && barcodes.Size() > 0 && ((Barcode)barcodes.ValueAt(0)) != null)
                {
                    var barcode = (Barcode)barcodes.ValueAt(0);
                    detectionStatus = string.Format("Success ({0})", barcode?.RawValue);
                    barcodeTest.isOperational = true;
                }
                else
                {
                    detectionStatus = "Failed";
                }
                bitmap.Dispose();
            }
            catch (Exception e)
            {
                // Any exception while decoding or detecting is reported by its type name only.
                detectionStatus = string.Format("Exception - {0}", e.GetType());
            }

            result.AppendLine($"Detection status: {detectionStatus}");
            barcodeTest.result_string = result.ToString();

            try
            {
                // A failure collecting logs is tracked with High severity and leaves logs unset,
                // while the report text is still returned.
                barcodeTest.logs = await GetDeviceLogs();
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.High);
            }
            return barcodeTest;
        }

        /// <summary>
        /// Deletes any earlier log, runs logcat with -d so it dumps the current buffer and exits,
        /// writes it to logcat.txt in FilesDir, and returns that file name rather than its
        /// contents.
        /// </summary>
        private async Task<string> GetDeviceLogs()
        {
            var logFile = new Java.IO.File(GetContext().FilesDir, "logcat.txt");
            if (logFile.Exists())
            {
                logFile.Delete();
            }
            var logcatCmd = "logcat -d -f " + logFile.AbsolutePath;
            var proc = Java.Lang.Runtime.GetRuntime().Exec(logcatCmd);
            await proc.WaitForAsync();
            logFile.Dispose();
            return "logcat.txt";
        }

        public bool IsOtherAppInstalled()
        {
            String uri = "iSurvey.Android";
            var pm = GetContext().PackageManager;
            try
            {
                // GetApplicationInfo throws NameNotFoundException for a package that is not
                // installed, which becomes false.
                pm.GetApplicationInfo(uri, 0);
                return true;
            }
            catch (global::Android.Content.PM.PackageManager.NameNotFoundException)
            {
                return false;
            }
        }

        public void OpenOtherApp()
        {
            var context = GetContext();

            string uri = "iSurvey.Android";
            var pm = context.PackageManager;
            try
            {
                // Launches only when the package is installed and enabled and has a launch intent;
                // a missing package or launch activity is logged instead of thrown.
                bool isAppInstalled = pm.GetApplicationInfo(uri, 0).Enabled;
                if (isAppInstalled)
                {
                    Intent myIntent = pm.GetLaunchIntentForPackage(uri);
                    if (myIntent != null)
                        context.StartActivity(myIntent);
                }
            }
            catch (ActivityNotFoundException e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Moderate);
            }
            catch (global::Android.Content.PM.PackageManager.NameNotFoundException e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Moderate);
            }
        }

        /// <summary>
        /// Shows a two-button dialog: the first opens the settings details page of a fixed package
        /// so the user can uninstall it, the second only closes the dialog.
        /// </summary>
        public void UninstallRetail(string message)
        {
            var context = GetContext();
            if (context == null)
                return;

            AlertDialog alert = new AlertDialog.Builder(context).Create();
            alert.SetTitle("Warning");
            alert.SetMessage(message);
            alert.SetButton("Uninstall Retail", (senderAlert, args) =>
            {
                var intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings);
                var uri = global::Android.Net.Uri.FromParts("package", "com.survey.android", null);
                intent.SetData(uri);
                context.StartActivity(intent);
            });
            alert.SetButton2("Dismiss", (senderAlert, args) =>
            {

            });
            alert.Show();
        }

        /// <summary>
        /// Requests a reCAPTCHA token through the SafetyNet client; failures are tracked and the
        /// method returns null.
        /// </summary>
        public async Task<string> GetCaptcha()
        {
            string captcha = null;
            try
            {
                var recaptchaResponse = await SafetyNetClass
                .GetClient(MainActivity.CONTEXT)
                .VerifyWithRecaptchaAsync("YOUR_RECAPTCHA_SITE_KEY");
                captcha = recaptchaResponse?.TokenResult;
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e);
            }

            return captcha;
        }

        public void ShowDirections(double latitude, double longitude)
        {
            // The google.navigation URI starts turn-by-turn directions to the given coordinates.
            var gmmIntentUri = global::Android.Net.Uri.Parse($"google.navigation:q={latitude},{longitude}");
            var mapIntent = new Intent(Intent.ActionView, gmmIntentUri);
            // Restricting the intent to the Google Maps package means StartActivity throws
            // ActivityNotFoundException when that app is not installed.
            mapIntent.SetPackage("com.google.android.apps.maps");
            GetContext().StartActivity(mapIntent);
        }
    }
}
