/*
 * Hosts the Xamarin.Forms app on Android and bridges it to platform services. OnCreate resets
 * shared static state, picks a fused or legacy geolocator depending on Play Services, starts
 * Forms, collects device details and then routes the launch from a saved bundle, the intent extras
 * or a link data string. The lifecycle methods pair up: OnStart connects the location client and
 * cancels the repeating upload alarm, and OnStop disconnects and re-arms it. OnResume and OnPause
 * start or stop location listening and reload or save pending media and page state in a private
 * preferences file. Capture and picker results reach OnActivityResult and are passed to static
 * callback fields, which must be set before the matching request is launched. The static helpers
 * share one reference-counted database helper and create the App-wide platform helpers on first
 * use.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Locations;
using Android.Hardware;
using Android.Preferences;
using Android.Provider;
using Android.Media;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Database;
using Android.Support.V7.App;
using Com.Viewpagerindicator;
using Java.Text;
using Java.Util;
using talraRel.Droid;
using talraRel.Android.MultiImage;
using Xamarin;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using AD = global::Android;
using talraRel.Controls;
using Newtonsoft.Json;
using Survey.Helper;
using Android.Gms.Common;
using Android.Gms.Location;
using Android.Gms.Common.Apis;
using Plugin.Toasts;

namespace talraRel.Android
{
	/// <summary>
	/// SingleTop sends a new intent for an instance already on top to OnNewIntent rather than
	/// creating another activity. The listed configuration changes are handled in place, so
	/// rotation does not recreate the activity. The three intent filters accept a custom-scheme
	/// link, verified http(s) links under the /link path, and calendar custom-event views;
	/// ProcessIntentScheme interprets all three.
	/// </summary>
	[Activity(Label = "Retail", Name = "com.survey.android.MainActivity", MainLauncher = true, Icon = "@drawable/Icon", LaunchMode = LaunchMode.SingleTop,
		ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Portrait, Exported=true)]
	[IntentFilter(new[] { AD.Content.Intent.ActionView }, DataScheme="surveymerchandiser", DataHost="", Categories=new string[] { AD.Content.Intent.CategoryBrowsable, AD.Content.Intent.CategoryDefault })]
	[IntentFilter(new[] { AD.Content.Intent.ActionView },
		DataSchemes = new[] { "http", "https" },
		DataHosts = new[] {
			"www.app.fieldaudit.example",
			"app.fieldaudit.example",
			"www.app.fieldaudit-stage.example",
			"app.fieldaudit-stage.example",
		},
		DataPath = "/link",
		Categories = new[] {
			AD.Content.Intent.CategoryBrowsable,
			AD.Content.Intent.CategoryDefault
		},
		AutoVerify = true)]
	[IntentFilter(new string[] { AD.Provider.CalendarContract.ActionHandleCustomEvent },
		Categories = new string[] { AD.Content.Intent.CategoryDefault },
		DataMimeType = "vnd.android.cursor.item/event")]
	[MetaData("android.app.shortcuts", Resource = "@xml/app_shortcuts")]
	public class MainActivity : FormsAppCompatActivity, AD.Gms.Common.Apis.GoogleApiClient.IConnectionCallbacks,
		AD.Gms.Common.Apis.GoogleApiClient.IOnConnectionFailedListener, AD.Gms.Location.ILocationListener, AD.Gms.Common.Apis.IResultCallback
	{
		// 1,200,000 ms is 1,200 s, or 20 minutes. ScheduleUploads uses it both as the delay before
		// the first alarm and as the repeat interval.
		const long UPLOADER_SERVICE_INTERVAL = 1200000; // 20min
		// (long)1.5e+7 is 15,000,000 bytes. In OnActivityResult, a picked video larger than this
		// is copied inside an extra Task.Run that catches failures. Smaller files take the direct
		// CopyFile path.
		public static long FFMPEG_ENCODE_THRESHOLD_BYTES = (long)1.5e+7; // 15MB

		// Request codes for PendingIntents. UPLOAD must be the same code when the upload alarm is
		// created, looked up and cancelled, because a PendingIntent is matched by its request code
		// and intent. ScheduleUploads, IsAlarmSet and StopScheduleUploads all rely on this.
		public class PendingServiceId
		{
			public const int UPLOAD = 0;
			public const int NOTIFICATION_ACTION = 1;
			public const int NOTIFICATION_REPLY = 513;
			public const int BACKGROUND_FETCH = 66;
			public const int LEGACY_LOCATION = 256;
			public const int LOCATION_TWO = 257;
			public const int DAILY = 512;
			public const int GEOFENCE = 513;
		}

		// Request codes that OnActivityResult, or for 83 OnRequestPermissionsResult, compare to
		// decide which branch handles a returning result.
		public const int REQUEST_TAKE_IMAGE = 73;
		public const int REQUEST_TAKE_VIDEO = 80;
		public const int REQUEST_CHOOSE_IMAGE = 81;
		public const int REQUEST_CHOOSE_VIDEO = 82;
		public const int REQUEST_PERMISSION_ACCESS = 83;
		public const int REQUEST_TAKE_PANORAMIC_IMAGE = 85;
		public const int REQUEST_TAKE_MULTI_IMAGE = 86;

		// Keys used in the private restore preferences and read from notification or intent
		// extras. SaveRestoreState writes one group and RestoreSaveState reads the same keys back.
		// RestoreFromBundle matches the DATA_OPEN_* and similar values against the "type" extra.
		public const string DATA_IMAGE_URI = "dataImageUri";
		public const string DATA_VIDEO_URI = "dataVideoUri";
		public const string DATA_TITLE = "dataTitle";
		public const string DATA_MESSAGE = "dataMessage";
		public const string DATA_PENDING_IMAGE_PATH = "dataPendingImagePath";
		public const string DATA_PENDING_VIDEO_PATH = "dataPendingVideoPath";
		public const string DATA_PENDING_MEDIA_QUESTION = "dataPendingMediaQuestion";
		public const string DATA_SURVEY_ID = "dataSurveyId";
		public const string DATA_RESPONSE_ID = "response_id";
		public const string DATA_PLACE_ID = "dataPlaceId";

		public const string DATA_QUESTION_NAME = "questionName";
		public const string DATA_PLACE_NOTIFICATION_ID = "dataPlaceNotificationId";
		public const string DATA_ASSIGNMENT_ID = "dataAssignmentId";
		public const string DATA_SECTION_KEY = "dataSectionKey";
		public const string DATA_ITEM_PRODUCT = "dataItemProduct";
		public const string DATA_ITEM_PRODUCT_ID = "dataItemProductId";
		public const string DATA_ITEM_BRAND = "dataItemBrand";
		public const string DATA_ITEM_STORE = "dataItemStore";
		public const string DATA_SECTION_IS_INVENTORY = "dataSectionIsInventory";
		public const string DATA_SECTION_IS_LEGACY_INVENTORY = "dataSectionIsLegacyInventory";
		public const string DATA_PAGE_REQUEST = "dataPageRequest";
		public const string DATA_SHOW_RECOMMENDED = "show_recommended";
		public const string DATA_SHOW_DENIED_EXTENSIONS = "ExtensionDenied";
		public const string DATA_SHOW_CONFIRMATIONS = "ShowConfirmations";
		public const string DATA_SHOW_AT_RISK_CONFIRMATIONS = "ShowAtRiskConfirmations";
		public const string DATA_OPEN_RECOMMENDED_MAPS = "OpenRecommendedPlaces";
		public const string DATA_OPEN_REFERRAL = "OpenReferral";
		public const string DATA_OPEN_HISTORY = "OpenHistory";
		public const string DATA_OPEN_PROFILE = "OpenProfile";
		public const string DATA_OPEN_PAYMENTS = "OpenPayments";
		public const string DATA_OPEN_UPLOADS = "OpenUploads";
		public const string DATA_OPEN_ASSIGNMENTS = "OpenAssignments";
		public const string DATA_OPEN_MESSAGES = "OpenMessages";
		public const string DATA_CHAT_MESSAGE = "ChatMessage";
		public const string DATA_FORCE_ASSIGNMENT_UPLOAD = "ForceAssignmentUpload";
		public const string DATA_CONFIRM_ASSIGNMENT = "ConfirmAssignment";
		public const string DATA_CONFIRM_ASSIGNMENTS = "ConfirmAssignments";
		public const string DATA_CONFIRM_AT_RISK_ASSIGNMENTS = "ConfirmAtRiskAssignments";
		public const string DATA_OFFER_ASSIGNMENTS = "OfferAssignments";
		public const string DATA_CONFIRM_BATCH_ID = "confirmation_batch_id";
		public const string DATA_OFFER_BATCH_ID = "offer_batch_id";
		public const string DATA_NEW_BATCH_ID = "new_batch_id";
		public const string DATA_RESPONSE_REMINDERS = "ResponseReminders";
		public const string DATA_NEW_ASSIGNMENTS = "NewAssignments";
		public const string DATA_QUESTION_ID = "dataQuestionId";
		public const string DATA_SHARE_TEXT = "ShareText";
		public const string DATA_OPEN_PLACE_DETAIL = "OpenPlaceDetail";
		public const string DATA_VIDEO_QUALITY = "dataVideoQuality";
		public const string DATA_VIDEO_LENGTH = "dataVideoLength";
		public const string DATA_USER_ON_PROBATION = "UserOnProbation";
		public const string DATA_USER_OFF_PROBATION = "UserOffProbation";
		public const string DATA_OPEN_RESPONSE = "OpenResponse";
		public const string DATA_RESPONSEID = "ResponseId";

		// Pending media state is kept across the gap between launching a camera or picker and
		// receiving its result. OnPause saves it through SaveRestoreState, and OnResume reloads
		// it, so a process restarted while the external app was open can still find the path and
		// question.
		public static string TAKE_IMAGE_PATH = "";
		public static string PENDING_IMAGE_PATH = string.Empty;
		public static string PENDING_VIDEO_PATH = string.Empty;
		public static bool PENDING_IMAGE_FROM_CAMERA = true;
		public static string[] PENDING_IMAGE_FILES = null;
		public static string PENDING_MEDIA_QUESTION = string.Empty;
		// Set to the newest instance in OnCreate. The telephony lookup in OnCreate goes through
		// it.
		public static MainActivity CONTEXT;
		// Each callback is notified only when it is non-null at the time the result arrives. When
		// it is null, the picked image or multi-image paths are persisted instead so the page can
		// be rebuilt later.
		public static ITakeVideoCallback TAKE_VIDEO_CALLBACK;
		public static ITakeImageCallback TAKE_IMAGE_CALLBACK;
		public static IChooseImageCallback CHOOSE_IMAGE_CALLBACK;
		public static IChooseVideoCallback CHOOSE_VIDEO_CALLBACK;
		public static ITakePanoramicCallback TAKE_PANORAMIC_CALLBACK;
		public static ITakeMultiImageCallback TAKE_MULTI_IMAGE_CALLBACK;
		// At most one permission request is awaited at a time. RequestNeededPermissions resolves a
		// replaced callback with false, and OnRequestPermissionsResult invokes the current one and
		// clears it.
		public static Action<bool> PERMISSION_CALLBACK;
		// Prevents ScheduleUploads from re-arming the alarm on every stop. StopScheduleUploads
		// resets it in OnStart.
		static bool isUploadScheduled = false;
		// Static for the whole process: after OnConnectionFailed sets it, IsPlayServicesAvailable
		// returns false, so later OnCreate calls use the legacy geolocator and skip building the
		// client and initialising Firebase.
		static bool googleConnectionFailed = false;

		// One database helper is shared by every context that requests it. DbHelperReferences
		// records those contexts, and the helper is closed only when the list empties while
		// App.Instance is null.
		static SurveyDbHelper DbHelper { get; set; }
		static List<AD.Content.Context> DbHelperReferences { get; set; }

		// Result of the URI-to-path lookups. On failure, path is null or empty and error carries a
		// message meant for the user.
		private class PathResult
		{
			public string path { get; set; }
			public string error { get; set; }
		}

		// Holds the PendingIntent most recently passed to AddGeofences in SetGeofencing.
		AD.App.PendingIntent geofencePendingIntent;
		AD.Content.Intent uploadServiceIntent;
		public AD.Gms.Common.Apis.GoogleApiClient googleApiClient;
		// Places whose geofences could not be registered because the client was null,
		// disconnected, lacking the API or lacking permission. OnConnected retries them and clears
		// the list only when SetGeofencing reports success.
		List<PlaceModel> pendingGeofences;
		// Consumed once in OnCreate: each id is copied, the field is cleared, and only then is it
		// dispatched, so a second pass cannot handle it again.
		string pendingNotificationSurveyId;
		string pendingNotificationPlaceId;

		protected override void OnCreate(AD.OS.Bundle bundle)
		{
			// FormsAppCompatActivity inflates these layouts during base.OnCreate, so they have to
			// be assigned first.
			ToolbarResource = Resource.Layout.toolbar;
			TabLayoutResource = Resource.Layout.tabs;

			base.OnCreate(bundle);
			App.IsAndroid = true;
			// A fresh instance clears leftover static callbacks, paths and the page request.
			// Without this, a result could be delivered to a callback or path from an earlier
			// activity instance.
			CONTEXT = this;
			TAKE_IMAGE_CALLBACK = null;
			TAKE_MULTI_IMAGE_CALLBACK = null;
			CHOOSE_IMAGE_CALLBACK = null;
			PENDING_IMAGE_PATH = string.Empty;
			PENDING_VIDEO_PATH = string.Empty;
			PENDING_MEDIA_QUESTION = string.Empty;
			App.PageRequest = null;

			InitCalendar();

			// Falls back to the token saved under "dataFirebaseToken" in default preferences when
			// App does not already hold one.
			if (string.IsNullOrEmpty(App.DeviceToken)) {
				App.DeviceToken = PreferenceUtils.GetDefaultPreference(this, "dataFirebaseToken");
			}

			// The client is built only when Play Services is usable, and it reports back to this
			// activity through OnConnected or OnConnectionFailed. OnStart connects it and OnStop
			// disconnects it.
			if (IsPlayServicesAvailable(this) && googleApiClient == null) {
				googleApiClient = new AD.Gms.Common.Apis.GoogleApiClient.Builder(this)
												.AddConnectionCallbacks(this)
												.AddOnConnectionFailedListener(this)
												.AddApi(AD.Gms.Location.LocationServices.API)
												.Build();
			}

			// Geolocator_Android2 is chosen with Play Services and Geolocator_Android without it.
			// OnConnectionFailed and OnRequestPermissionsResult can later swap in the legacy one.
			if (IsPlayServicesAvailable(this)) {
				App.SetGeo(new Geolocator_Android2());
			} else {
				App.SetGeo(new Geolocator_Android());
			}

			// Forms, maps, the custom renderers and the toast plugin are initialised here; they
			// must be ready before LoadApplication builds the App.
			Forms.Init(this, bundle);
			FormsMaps.Init(this, bundle);
			NControl.Droid.NControlViewRenderer.Init();
			CarouselView.FormsPlugin.Android.CarouselViewRenderer.Init();
			SegmentedControl.FormsPlugin.Android.SegmentedControlRenderer.Init();

			DependencyService.Register<ToastNotificatorImplementation>();
			Plugin.Toasts.ToastNotificatorImplementation.Init(this, new ToastRenderer());

			// For every native view Forms creates, copies a non-blank StyleId into
			// ContentDescription, so the Forms identifier is visible on the Android view.
			Forms.ViewInitialized += (sender, e) =>
			{
				if (!string.IsNullOrWhiteSpace(e.View.StyleId))
				{
					e.NativeView.ContentDescription = e.View.StyleId;
				}
			};

			// LoadApplication has to run before the restore below, because RestoreFromBundle
			// returns early while App.Instance is null.
			Xamarin.Forms.Application forms = new App();
			LoadApplication(forms);

			// Identify on startup instead of app login to avoid referencing login activity
			App.GAHelper?.IdentifyUser();

			// Verify if bundle values are sent when notification is clicked in accordance to this method of restoring
			// Else if MainActivity is cleared out, detect intent extras and restore from that
			bool? schemeHandled = null;
			// Only one source is used, in this order: the saved-instance bundle, then intent
			// extras, then the intent data string. schemeHandled records the result of the
			// data-string branch so the check near the end does not process the same link twice.
			if (bundle != null) {
				RestoreFromBundle(bundle);
			} else if (Intent?.Extras != null) {
				RestoreFromBundle(Intent.Extras);
			} else if (!string.IsNullOrEmpty(Intent?.DataString)) {
				schemeHandled = ProcessIntentScheme(Intent?.DataString);
			}

			if (!string.IsNullOrEmpty(pendingNotificationSurveyId))
			{
				string surveyId = pendingNotificationSurveyId;
				pendingNotificationSurveyId = null;
				App.OnSurveyNotificationReceived(surveyId);
			}

			if (!string.IsNullOrEmpty(pendingNotificationPlaceId))
			{
				string placeId = pendingNotificationPlaceId;
				pendingNotificationPlaceId = null;
				App.OnPlaceNotificationReceived(placeId);
			}

			// The cast yields null when there is no telephony service, and the whole block is then
			// skipped. Reading DeviceId can throw on the platform, and that case is reported as a
			// handled exception with the id known so far.
			if (((AD.Telephony.TelephonyManager)CONTEXT.GetSystemService(AD.Content.Context.TelephonyService)) is AD.Telephony.TelephonyManager telephonyManager)
			{
				try {
					if (!string.IsNullOrEmpty(telephonyManager.DeviceId)) {
						App.DeviceId = telephonyManager.DeviceId;
					}
				} catch (Exception ex) {
					var Ex = new Exception("DeviceId Error", ex);
					var Data = new Dictionary<string, string> {
						{ "from", "telephony" },
						{ "device_id", string.IsNullOrEmpty(App.DeviceId) ? string.Empty : App.DeviceId },
					};
					TrackingHelper.TrackHandledException(Ex, Data, TrackingHelper.ExceptionSeverity.Error);
				}

				// Reports the current device id through the handled-exception tracker on every
				// start where the telephony service exists, whether or not the read succeeded.
				var ex2 = new Exception("DeviceId");
				var data2 = new Dictionary<string, string> {
					{ "from", "telephony" },
					{ "device_id", string.IsNullOrEmpty(App.DeviceId) ? string.Empty : App.DeviceId },
				};
				TrackingHelper.TrackHandledException(ex2, data2, TrackingHelper.ExceptionSeverity.Error);
			}
			
			// When telephony gave no id, Settings.Secure.AndroidId is used instead and the chosen
			// id is reported the same way.
			if (string.IsNullOrEmpty(App.DeviceId)) {
				var androidId = AD.Provider.Settings.Secure.GetString(ContentResolver, AD.Provider.Settings.Secure.AndroidId);
				if (!string.IsNullOrEmpty(androidId)) {
					App.DeviceId = androidId;

					var ex2 = new Exception("DeviceId");
					var data2 = new Dictionary<string, string> {
						{ "from", "telephony" },
						{ "device_id", string.IsNullOrEmpty(App.DeviceId) ? string.Empty : App.DeviceId },
					};
					TrackingHelper.TrackHandledException(ex2, data2, TrackingHelper.ExceptionSeverity.Error);
				}
			}


			try {
				if (!string.IsNullOrEmpty(AD.OS.Build.VERSION.Release)) {
					App.DeviceOsVersion = AD.OS.Build.VERSION.Release;
				}
			} catch {}

			// Builds a readable model name. For manufacturer "acme" and model "acme X1", the model
			// starts with the manufacturer, giving capitalize("acme X1"). For model "Z9", the
			// result is capitalize("acme") + " Z9". StartsWith is case-sensitive here, and any
			// failure leaves App.DeviceModel unchanged.
			try {
				var manufacturer = AD.OS.Build.Manufacturer;
				var model = AD.OS.Build.Model;

				var name = "";
				if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(model)) {
					if (model.StartsWith(manufacturer)) {
						name = AndroidUtilities.capitalize(model);
					} else {
						name = AndroidUtilities.capitalize(manufacturer) + " " + model;
					}
				}

				if (!string.IsNullOrEmpty(name)) {
					App.DeviceModel = name;
				}
			} catch {}

			// Uses VersionName from the package, or "0.0.0" if the lookup throws. Api.AppVersion
			// is filled from it only when still null, so a value set earlier is kept.
			try
			{
				App.Version = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
			} catch {
				App.Version = "0.0.0";
			}

			if (App.Api.AppVersion == null) {
				App.Api.AppVersion = App.Version;
			}

			// Firebase is started only when Play Services is usable; any exception is swallowed.
			try {
				if (IsPlayServicesAvailable(this)) {
					Firebase.FirebaseApp.InitializeApp(this);
				}
			} catch {}


			// With a permission missing, location listening is not started here but after
			// OnRequestPermissionsResult. With all permissions granted, listening starts
			// immediately if not already running.
			if (!PermissionUtils.HasAllRequiredPermissions(this))
			{
				RequestNeededPermissions(PermissionUtils.REQUIRED_PERMISSIONS, null);
			} else if (App.Geo != null && !App.Geo.IsListening) {
				App.Geo.StartListening(App.GEOLOCATION_INTERVAL_MS, App.GEOLOCATION_INTERVAL_METERS);
			}

			// ProcessIntentScheme runs here unless the data string was already handled above. A true
			// result marks the launch as push.
			if (schemeHandled ?? ProcessIntentScheme(Intent?.DataString)) {
				App.GAHelper?.SetLaunchMethod(AppLaunchMethod.Push);
			} else {
				App.GAHelper?.SetLaunchMethod(GAHelper_Android.ProcessLaunchMethod(Intent));
			}
		}

		// An empty request resolves the callback with true at once. Otherwise any callback still
		// waiting is resolved with false before being replaced, and the request uses
		// REQUEST_PERMISSION_ACCESS so OnRequestPermissionsResult picks it up.
		public void RequestNeededPermissions(string[] permissions, Action<bool> callback)
		{
			if (!permissions.HasItems())
			{
				callback?.Invoke(true);
			}
			else
			{
				if (PERMISSION_CALLBACK != null)
				{
					PERMISSION_CALLBACK?.Invoke(false);
				}

				PERMISSION_CALLBACK = callback;
				RequestPermissions(permissions.ToArray<string>(), REQUEST_PERMISSION_ACCESS);
			}
		}

		// Only ServiceMissing and ServiceInvalid count as unavailable, so other non-success codes
		// still return true. Once googleConnectionFailed is set, the method returns false whatever
		// the code.
		public static bool IsPlayServicesAvailable(AD.Content.Context context)
		{
			int resultCode = AD.Gms.Common.GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(context);
			List<int> badCodes = new List<int>{AD.Gms.Common.ConnectionResult.ServiceMissing, AD.Gms.Common.ConnectionResult.ServiceInvalid};
			return !badCodes.Contains(resultCode) && !googleConnectionFailed;
		}

		// Collects denied permissions by matching indexes in permissions and grantResults. If any
		// were denied, shows a dialog that cannot be cancelled, whose positive button opens this
		// package's app settings and whose negative button only dismisses. Location listening is
		// then started whatever was granted. The pending callback gets false when the result
		// arrays are empty, which happens when the platform interrupts the request, and otherwise
		// true only when nothing was denied. It is then cleared.
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] AD.Content.PM.Permission[] grantResults)
		{
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			if (requestCode == REQUEST_PERMISSION_ACCESS)
			{
				var deniedPermissions = new List<string>();

				if (permissions.HasItems())
				{
					for (int i = 0; i < permissions.Length; i++)
					{
						if (grantResults[i] == AD.Content.PM.Permission.Denied)
						{
							deniedPermissions.Add(permissions[i]);
						}
					}
				}

				if (deniedPermissions.Count > 0) {
					new AD.App.AlertDialog.Builder(this)
						.SetTitle("Permissions Required")
						.SetMessage("This app requires all permissions. Functionality may break if you proceed without enabling these permissions.\n\nPlease choose \"Manage Permissions\", then select \"Permissions\", and then enable all permissions.")
						.SetPositiveButton("Manage Permissions", (view, s) => {
							var intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS");
							var uri = AD.Net.Uri.FromParts("package", PackageName, null);
							intent.SetData(uri);
							StartActivity(intent);
						})
						.SetNegativeButton("Proceed Anyways", (AD.Content.IDialogInterfaceOnClickListener)null)
						.SetCancelable(false)
						.Show();
				}

				if (App.Geo == null && !IsPlayServicesAvailable(this)) {
					App.SetGeo(new Geolocator_Android());
				}

				if (App.Geo != null && !App.Geo.IsListening) {
					App.Geo.StartListening(App.GEOLOCATION_INTERVAL_MS, App.GEOLOCATION_INTERVAL_METERS);
				}

				if (PERMISSION_CALLBACK != null)
				{
					if (!permissions.HasItems())
					{
						PERMISSION_CALLBACK?.Invoke(false);
					}
					else
					{
						PERMISSION_CALLBACK?.Invoke(!deniedPermissions.HasItems());
					}
					PERMISSION_CALLBACK = null;
				}
			}
		}

		// A private preferences file, so the saved media and page state outlives process death,
		// unlike the instance bundle.
		ISharedPreferences GetRestorePreferences()
		{
			return GetSharedPreferences("restorationPreferences", FileCreationMode.Private);
		}

		// Called from OnPause and from the choose-image branch when no callback waits. The page
		// type is stored by its assembly-qualified name so RestoreSaveState can resolve it with
		// Type.GetType. A missing restore page stores "" for the type and the default field values
		// of a new PageData. Commit writes synchronously before OnPause returns.
		void SaveRestoreState()
		{
			ISharedPreferencesEditor editor = GetRestorePreferences().Edit();
			var sb = new StringBuilder();

			// AsNotNull turns a null PENDING_IMAGE_FILES into an empty set, so the stored set is
			// always present.
			List<string> pendingImageFiles = PENDING_IMAGE_FILES.AsNotNull().ToList();
			editor.PutStringSet(CameraActivity.DATA_IMAGE_FILES, pendingImageFiles);
			editor.PutString(DATA_PENDING_IMAGE_PATH, PENDING_IMAGE_PATH);
			editor.PutString(DATA_PENDING_VIDEO_PATH, PENDING_VIDEO_PATH);
			editor.PutString(DATA_PENDING_MEDIA_QUESTION, PENDING_MEDIA_QUESTION);

			sb.Append(string.Format("pending image {0}, pending video {1}, pending question {2}, pending images {3}", PENDING_IMAGE_PATH, PENDING_VIDEO_PATH, PENDING_MEDIA_QUESTION, pendingImageFiles.Count));

			PageInfo pg = RestoreUtils.GetRestore();
			PageData pd = pg?.data ?? new PageData();
			string pageType = pg?.pageType != null ? pg.pageType.AssemblyQualifiedName : "";
			editor.PutString(DATA_PAGE_REQUEST, pageType);
			editor.PutString(DATA_SURVEY_ID, pd.survey_id);
			editor.PutString(DATA_PLACE_ID, pd.place_id);
			editor.PutString(DATA_ASSIGNMENT_ID, pd.assignment_id);
			editor.PutString(DATA_SECTION_KEY, pd.section_key);
			editor.PutString(DATA_ITEM_PRODUCT, pd.item_product);
			editor.PutString(DATA_ITEM_PRODUCT_ID, pd.item_product_id);
			editor.PutString(DATA_ITEM_BRAND, pd.item_brand);
			editor.PutString(DATA_ITEM_STORE, pd.item_store);
			editor.PutBoolean(DATA_SECTION_IS_INVENTORY, pd.is_inventory);
			editor.PutBoolean(DATA_SECTION_IS_LEGACY_INVENTORY, pd.is_legacy_inventory);

			// The placeholders are out of argument order on purpose: {8} picks item_product_id,
			// the last argument, so the log still reads product, product_id, brand, store.
			sb.Append(string.Format("survey {0}, place {1}, section {2}, product {3}, product_id {8}, brand {4}, store {5}, is_inv {6}, is_legacy {7}", pd.survey_id, pd.place_id, pd.section_key, pd.item_product, pd.item_brand, pd.item_store, pd.is_inventory, pd.is_legacy_inventory, pd.item_product_id));

			Log.DebugWrite("MainActivity.SaveRestoreState()-> Data during bundle: {0}", sb.ToString());
			editor.Commit();
		}

		// Clears only the pending image set, both in memory and in preferences. The other restore
		// keys stay until the next SaveRestoreState overwrites them.
		void ClearRestoreState()
		{
			ISharedPreferencesEditor editor = GetRestorePreferences().Edit();
			PENDING_IMAGE_FILES = null;
			editor.PutStringSet(CameraActivity.DATA_IMAGE_FILES, new List<string>());
			editor.Commit();
		}

		// Runs on every OnResume. The media paths are always reloaded, but the page request is
		// rebuilt only when no notification navigation is pending and no restorable page is open.
		void RestoreSaveState()
		{
			// The three media values are reloaded on every resume, with empty strings when the
			// keys are absent.
			ISharedPreferences preferences = GetRestorePreferences();
			if (preferences != null) {
				PENDING_MEDIA_QUESTION = preferences.GetString(DATA_PENDING_MEDIA_QUESTION, string.Empty);
				PENDING_IMAGE_PATH = preferences.GetString(DATA_PENDING_IMAGE_PATH, string.Empty);
				PENDING_VIDEO_PATH = preferences.GetString(DATA_PENDING_VIDEO_PATH, string.Empty);
			}

			// A page request coming from a notification takes precedence, so the saved page is not
			// rebuilt over it.
			if (App.PageRequest != null && App.PageRequest.is_notification) {
				return;
			}

			// Type.GetType with this overload returns null when the name cannot be resolved, and
			// an empty name is turned into null first, so either case skips the rebuild.
			string pageType = preferences.GetString(DATA_PAGE_REQUEST, "");
			Type pageTypeObject = string.IsNullOrEmpty(pageType) ? null : Type.GetType(pageType);
			// The page is rebuilt only when RestoreUtils has no restorable page, which keeps a
			// page that is already open from being replaced. The pending media question and image
			// set go into the new request.
			if (pageTypeObject != null && RestoreUtils.GetRestore() == null) {
				App.PageRequest = new PageInfo {
					pageType = pageTypeObject,
					data = new PageData {
						survey_id = preferences.GetString(DATA_SURVEY_ID, ""),
						place_id = preferences.GetString(DATA_PLACE_ID, ""),
						assignment_id = preferences.GetString(DATA_ASSIGNMENT_ID, ""),
						section_key = preferences.GetString(DATA_SECTION_KEY, ""),
						is_inventory = preferences.GetBoolean(DATA_SECTION_IS_INVENTORY, false),
						item_product = preferences.GetString(DATA_ITEM_PRODUCT, ""),
						item_product_id = preferences.GetString(DATA_ITEM_PRODUCT_ID, ""),
						item_brand = preferences.GetString(DATA_ITEM_BRAND, ""),
						item_store= preferences.GetString(DATA_ITEM_STORE, ""),
						is_legacy_inventory = preferences.GetBoolean(DATA_SECTION_IS_LEGACY_INVENTORY, false),
						question_id = preferences.GetString(DATA_PENDING_MEDIA_QUESTION, string.Empty),
						pending_images = preferences.GetStringSet(CameraActivity.DATA_IMAGE_FILES, new List<string>()).ToArray(),
					},
				};
				// Clears the pending image set once it has been copied into the page request, so
				// the same images are not handed over again on a later resume.
				ClearRestoreState();
			}
		}

		// Adds nothing to outState; the activity keeps its own state through SaveRestoreState in
		// OnPause.
		protected override void OnSaveInstanceState(AD.OS.Bundle outState)
		{
			base.OnSaveInstanceState(outState);
		}

		// Routes a notification or extras bundle to a page. The branches form an else-if chain, so
		// only the first match acts. For example, a bundle with survey_id "s1" and type
		// "OpenHistory" opens the survey and ignores the history request. The survey branch is
		// skipped when the current Intent carries LaunchedFromHistory, so reopening from recents
		// does not replay the survey open.
		void RestoreFromBundle(AD.OS.Bundle bundle)
		{
			if (bundle == null) {
				Log.DebugWrite("MainActivity.RestoreFromBundle()-> Attempted to restore from null bundle");
				return;
			}

			if (App.Instance == null) {
				Log.DebugWrite("MainActivity.RestoreFromBundle()-> Attempted to restore before xamarin init");
				return;
			}

			string placeNotificationId = bundle.GetString(DATA_PLACE_NOTIFICATION_ID);
			string surveyId = bundle.GetString("survey_id");
			string responseId = bundle.GetString(DATA_RESPONSE_ID);
			bool showRecommended = bundle.GetBoolean(DATA_SHOW_RECOMMENDED, false);
			bool openRecommendedPlaces = bundle.GetBoolean(DATA_OPEN_RECOMMENDED_MAPS, false);
			string type = bundle.GetString("type");
			bool showConfirmations = bundle.GetBoolean(DATA_SHOW_CONFIRMATIONS, false);
			bool showAtRiskConfirmations = bundle.GetBoolean(DATA_SHOW_AT_RISK_CONFIRMATIONS, false);
			string confirmBatchId = bundle.GetString(DATA_CONFIRM_BATCH_ID);
			bool showOffer = bundle.GetBoolean(DATA_OFFER_ASSIGNMENTS, false);
			string offerBatchId = bundle.GetString(DATA_OFFER_BATCH_ID);
			string newBatchId = bundle.GetString(DATA_NEW_BATCH_ID);
			string placeId = bundle.GetString("place_id");
			string placeSurveyId = bundle.GetString("place_survey_id");
			string assignmentId = bundle.GetString("assignment_id");

			if (!string.IsNullOrEmpty(placeNotificationId))
			{
				App.OnPlaceNotificationReceived(placeNotificationId);
			}
			else if (!string.IsNullOrEmpty(surveyId) && !Intent.Flags.HasFlag(AD.Content.ActivityFlags.LaunchedFromHistory))
			{
				App.OnSurveyNotificationReceived(surveyId);

				// Cancels the notification identified by notification_id once its survey has been
				// opened.
				if (bundle.ContainsKey("notification_id"))
				{
					var notificationManager = GetSystemService(AD.Content.Context.NotificationService) as AD.App.NotificationManager;
					notificationManager.Cancel(bundle.GetInt("notification_id"));
				}

				Log.DebugWrite("MainActivity.RestoreFromBundle()-> Set notification for survey");
			}
			else if (showRecommended)
			{
				App.OnRecommendedSurveysNotificationReceived();
			}
			else if (openRecommendedPlaces)
			{
				HomePage.ShowRecommendedPlacesMap(false);
			}
			else if (!string.IsNullOrEmpty(assignmentId))
			{
				HomePage.ShowAssignment(assignmentId, false);
			}
			else if (Utilities.IsValid(type))
			{
				// The "type" extra is compared to the DATA_OPEN_* and related constants. Unknown
				// values fall through without navigating, and the analytics event below is still
				// sent.
				if (type == DATA_OPEN_HISTORY)
				{
					App.RootPage?.NavigateToPage(new NewHistoryPage());
				}
				else if (type == DATA_OPEN_PROFILE)
				{
					App.RootPage?.NavigateToPage(new ProfilePage());
				}
				else if (type == DATA_OPEN_ASSIGNMENTS)
				{
					if (HomePage.INSTANCE != null) {
						HomePage.INSTANCE.RequestTab(HomePage.HomeTab.ASSIGNMENTS);
					}
				}
				else if (type == DATA_OPEN_REFERRAL)
				{
					HomePage.ShowReferrals();
				}
				else if (type == DATA_SHOW_DENIED_EXTENSIONS)
				{
					// Resets the root to HomePage and then pushes the denied-extensions page
					// without animation, so it sits on top of home.
					App.RootPage?.NavigateToPage(new HomePage());
					((MasterDetailPage)App.RootPage)?.Detail?.Navigation?.PushAsync(new ExtensionsDeniedPage(), false);
				}
				else if (type == DATA_OPEN_MESSAGES)
				{
					App.RootPage?.NavigateToPage(new MessagesPage());
				}
				else if (type == DATA_OPEN_UPLOADS)
				{
					App.RootPage?.NavigateToPage(new UploadPage());
				}
				else if (type == DATA_NEW_ASSIGNMENTS && Utilities.IsValid(newBatchId))
				{
					HomePage.ShowNewAssignments(newBatchId);
				}
				else if (type == DATA_OPEN_PAYMENTS)
				{
					HomePage.ShowPayments();
				}
				else if (type == DATA_OPEN_PLACE_DETAIL)
				{
					App.OnPlaceNotificationReceived(placeId, placeSurveyId);
				}
				else if (type == DATA_OPEN_RESPONSE)
				{
					// Opens a response only if its id is among App.Responses.active_responses. Any
					// exception on this path is tracked rather than thrown.
					try {
						var responseId2 = bundle.GetString(DATA_RESPONSEID);
						if (!string.IsNullOrEmpty(responseId2) && App.Responses != null && App.Responses.active_responses.HasItems()) {
							var response = App.Responses.active_responses.FirstOrDefault(x => x._id == responseId2);
							if (response != null) {
								((MasterDetailPage)App.RootPage).Detail.Navigation.PushAsync(new ResponsePage(response), App.ShouldAnimate);
							}
						}
					} catch (Exception ex2) {
						TrackingHelper.TrackHandledException(ex2, TrackingHelper.ExceptionSeverity.High);
					}
				}
			}
			else if (Utilities.IsValid(responseId))
			{
				App.RootPage?.NavigateToPage(new HomePage { pending_revision_id = responseId });
			}
			else if (showConfirmations && Utilities.IsValid(confirmBatchId))
			{
				((MasterDetailPage)App.RootPage)?.Detail?.Navigation?.PushAsync(new AssignmentConfirmationPage(confirmBatchId), App.ShouldAnimate);
			}
			else if (showAtRiskConfirmations && Utilities.IsValid(confirmBatchId))
			{
				((MasterDetailPage)App.RootPage)?.Detail?.Navigation?.PushAsync(new AtRiskConfirmationPage(confirmBatchId), App.ShouldAnimate);
			}
			else if (showOffer && Utilities.IsValid(offerBatchId))
			{
				HomePage.ShowOffer(offerBatchId);
			}

			// A missing dataLaunchMethod reads as 0, so every value except 1 is logged as a push
			// open, and 1 is logged as a local notification open.
			var launchMethod = bundle.GetInt("dataLaunchMethod", 0);

			if (launchMethod == 1) {
				string localNotification = "Local";
				string localAction = "Notification";
				string localLabel = "Opened";
				var extraData = new Dictionary<string, string>();
				extraData.Add("type", type);
				extraData.Add("survey_id", surveyId);
				extraData.Add("place_id", placeId);
				extraData.Add(DATA_RESPONSE_ID, responseId);
				TrackingHelper.TrackEvent(localNotification, localAction, localLabel, extraData);
			} else {
				string neutralNotification = "Push";
				string neutralAction = "Notification";
				string neutralLabel = "Opened";
				var extraData = new Dictionary<string, string>();
				extraData.Add("type", type);
				extraData.Add("survey_id", surveyId);
				extraData.Add("place_id", placeId);
				extraData.Add(DATA_RESPONSE_ID, responseId);
				TrackingHelper.TrackEvent(neutralNotification, neutralAction, neutralLabel, extraData);
			}

			// Removes these five extras from the activity's current Intent so a later restore from
			// the same intent does not handle them again. Other extras, such as assignment_id, are
			// left in place.
			Intent?.RemoveExtra(DATA_PLACE_NOTIFICATION_ID);
			Intent?.RemoveExtra(DATA_SHOW_RECOMMENDED);
			Intent?.RemoveExtra(DATA_RESPONSE_ID);
			Intent?.RemoveExtra("type");
			Intent?.RemoveExtra("survey_id");
		}

		// Runs after the Google API client connects. It retries queued geofences, seeds
		// App.Position with the last known fused location when there is one, and starts listening
		// if stopped. It then schedules LocationService with the connected client.
		public void OnConnected(AD.OS.Bundle connectionHint)
		{
			Log.DebugWrite("MainActivity.OnConnected()-> Google API connected, starting geofence and location listening");

			if (pendingGeofences != null && SetGeofencing(googleApiClient, pendingGeofences)) {
				pendingGeofences = null;
			}

			var lastLocation = AD.Gms.Location.LocationServices.FusedLocationApi.GetLastLocation(googleApiClient);
			if (lastLocation != null) {
				App.Position = lastLocation.ToFormsPosition();
			}

			App.LogNextLocation = true;
			if (App.Geo != null && !App.Geo.IsListening) {
				App.Geo.StartListening(App.GEOLOCATION_INTERVAL_MS, App.GEOLOCATION_INTERVAL_METERS);
			}

			talraRel.Android.LocationService.Schedule(this, googleApiClient);
		}

		public void OnConnectionSuspended(int cause)
		{
		}

		// Sets the process-wide failure flag and, only if a geolocator was already set, replaces
		// it with the legacy Geolocator_Android and starts listening.
		public void OnConnectionFailed(AD.Gms.Common.ConnectionResult result)
		{
			Log.DebugWrite("MainActivity.OnConnectionFailed()-> Failed to connect Google API ({0}), falling back to old geo listener", result.ErrorCode);
			googleConnectionFailed = true;

			// Extra safety check with IsPlayServicesAvailable call in OnCreate
			if (App.Geo != null) {
				App.SetGeo(new Geolocator_Android());
				if (App.Geo != null && !App.Geo.IsListening) {
					App.Geo.StartListening(App.GEOLOCATION_INTERVAL_MS, App.GEOLOCATION_INTERVAL_METERS);
				}
			}
		}

		// Mirrors OnPause: restarts location listening with LogNextLocation set, then reloads the
		// saved media and page state.
		protected override void OnResume()
		{
			base.OnResume();

			App.LogNextLocation = true;
			if (App.Geo != null && !App.Geo.IsListening) {
				App.Geo.StartListening(App.GEOLOCATION_INTERVAL_MS, App.GEOLOCATION_INTERVAL_METERS);
			}

			RestoreSaveState();
		}

		public override void OnLowMemory()
		{
			Log.Write("MainActivity()->OnLowMemory");
			base.OnLowMemory();
		}

		// Stops location listening while in the background and saves the restore state before the
		// process may be killed. It also schedules the daily and location background services.
		protected override async void OnPause()
		{
			base.OnPause();

			if (App.Geo != null && App.Geo.IsListening) {
				App.Geo.StopListening();
			}

			SaveRestoreState();
			DailyService.Schedule(this);
			talraRel.Android.LocationService.Schedule(this, googleApiClient);
		}

		// Connects the client before base.OnStart, so OnConnected can follow, and cancels the
		// upload alarm while the activity is visible.
		protected override void OnStart()
		{
			googleApiClient?.Connect();
			base.OnStart();
			StopScheduleUploads();
		}

		// Disconnects the client and re-arms the repeating upload alarm while the activity is not
		// visible.
		protected override void OnStop()
		{
			googleApiClient?.Disconnect();
			base.OnStop();
			ScheduleUploads();
		}

		// App.Instance is cleared before DisposeDbHelper because the helper is closed only when no
		// references remain and App.Instance is null.
		protected override void OnDestroy()
		{
			Log.Write("MainActivity()->OnDestroy");

			TAKE_IMAGE_CALLBACK = null;
			TAKE_MULTI_IMAGE_CALLBACK = null;
			CHOOSE_IMAGE_CALLBACK = null;

			App.Instance = null;
			DisposeDbHelper(this);
			base.OnDestroy();
		}

		protected override void OnRestart()
		{
			Log.Write("MainActivity()->OnRestart");
			base.OnRestart();
		}

		public override void OnConfigurationChanged(AD.Content.Res.Configuration newConfig)
		{
			Log.Write("MainActivity()->OnConfigurationChanged");
			base.OnConfigurationChanged(newConfig);
		}

		// Skipped when App.IgnoreBackgroundTask is set or the flag says it is already scheduled.
		// An existing alarm found by IsAlarmSet is left alone, but the flag is still set. The RTC
		// alarm fires first 20 minutes after now and then every 20 minutes; stopping at t=0 gives
		// alarms at 20, 40 and 60 minutes. RTC does not wake a sleeping device.
		void ScheduleUploads()
		{
			if (!App.IgnoreBackgroundTask && !isUploadScheduled) {
				if (!IsAlarmSet()) {
					var alarm = (AlarmManager)GetSystemService(AlarmService);
					uploadServiceIntent = new AD.Content.Intent(this, typeof(UploadService));
					var pendingUpload = AD.App.PendingIntent.GetService(this, PendingServiceId.UPLOAD, uploadServiceIntent, AD.App.PendingIntentFlags.CancelCurrent);
					long milliseconds = Java.Util.Calendar.Instance.TimeInMillis;
					alarm.SetRepeating(AlarmType.Rtc, milliseconds + UPLOADER_SERVICE_INTERVAL, UPLOADER_SERVICE_INTERVAL, pendingUpload);
				}
				isUploadScheduled = true;
			}
		}

		// Builds the same UPLOAD PendingIntent with CancelCurrent and cancels it both in
		// AlarmManager and on itself, so a later IsAlarmSet returns false and ScheduleUploads can
		// arm a new one.
		void StopScheduleUploads()
		{
			var uploadServiceIntent = new AD.Content.Intent(this, typeof(UploadService));
			var pendingUpload = AD.App.PendingIntent.GetService(this, PendingServiceId.UPLOAD, uploadServiceIntent, AD.App.PendingIntentFlags.CancelCurrent);
			var alarm = (AlarmManager)GetSystemService(AlarmService);
			if (pendingUpload != null) { alarm.Cancel(pendingUpload); pendingUpload.Cancel(); }
			isUploadScheduled = false;
		}

		public void ScheduleBackgroundFetch()
		{
			BackgroundFetchService.Schedule(this);
		}

		public void OnLocationChanged(Location location)
		{
		}

		// Maps the rotation metadata string to ffmpeg transpose filters with a leading comma,
		// ready to append to a filter chain. "90" gives one clockwise transpose=1. "270" and "-90"
		// give one counter-clockwise transpose=2. "180" and "-180" give two transpose=2 steps.
		// Null, empty or any other value gives "".
		string GetFFMpegOrientation (string metaOrientation)
		{
			// To ffmpeg rotation:
			// https://superuser.com/questions/578321/how-to-rotate-a-video-with-ffmpeg-by-command-line
			if (string.IsNullOrEmpty(metaOrientation)) {
				return "";
			}

			switch (metaOrientation) {
				case "90": return ",transpose=1";
				case "-90": // Fall-through
				case "270": return ",transpose=2";
				case "180": return ",transpose=2,transpose=2";
				case "-180": return ",transpose=2,transpose=2";
			}

			return "";
		}

		// With NoCreate, GetService returns null when no matching PendingIntent exists, so a
		// non-null result means the upload alarm is still registered. The method also overwrites
		// the uploadServiceIntent field.
		bool IsAlarmSet()
		{
			uploadServiceIntent = new AD.Content.Intent(this, typeof(UploadService));
			return AD.App.PendingIntent.GetService(this, PendingServiceId.UPLOAD, uploadServiceIntent, PendingIntentFlags.NoCreate) != null;
		}

		// Receives new intents for the SingleTop instance. The link is tried first and decides the
		// launch method, and the extras are then routed through RestoreFromBundle. The activity's
		// Intent property is not replaced here, so RestoreFromBundle's history-flag check and
		// extra removal apply to the earlier intent.
		protected override void OnNewIntent(AD.Content.Intent intent)
		{
			if (ProcessIntentScheme(intent?.DataString)) {
				App.GAHelper?.SetLaunchMethod(AppLaunchMethod.Push);
			} else {
				App.GAHelper?.SetLaunchMethod(GAHelper_Android.ProcessLaunchMethod(intent));
			}

			base.OnNewIntent(intent);
			if (intent?.Extras != null) {
				RestoreFromBundle(intent.Extras);
			}
		}

		// Dispatches each returning camera or picker result by request code to its static
		// callback. Pending paths and questions are read back from the restore preferences where
		// the process may have been restarted while the other app was open.
		protected override void OnActivityResult(int requestCode, [GeneratedEnum] AD.App.Result resultCode, AD.Content.Intent data)
		{
			Log.Write("MainActivity()->OnActivityResult");
			base.OnActivityResult(requestCode, resultCode, data);

			// The path comes from the VideoRecordActivity extra. A non-OK result or null data
			// counts as failure. The pending question is cleared even when no callback was set.
			if (requestCode == REQUEST_TAKE_VIDEO)
			{
				if (TAKE_VIDEO_CALLBACK != null)
				{
					if (resultCode.Equals((AD.App.Result)Result.Ok) && data != null)
					{
						string path = data.GetStringExtra(VideoRecordActivity.DATA_VIDEO_URI);
						TAKE_VIDEO_CALLBACK.OnTakeVideoSuccess(path);
					}
					else
					{
						TAKE_VIDEO_CALLBACK.OnTakeVideoFailure();
					}
				}
				PENDING_MEDIA_QUESTION = string.Empty;
			} 
			else if(requestCode == REQUEST_CHOOSE_IMAGE)
			{
				// A picked image is resolved to a file path. If no callback waits, the path is
				// saved through SaveRestoreState so RestoreSaveState can rebuild the page. OK with
				// no Data, or any other result, reports OnChooseImage(null) to a waiting callback.
				if (resultCode.Equals((AD.App.Result)Result.Ok) && data != null)
				{
					if (data.Data != null)
					{
						var path = GetImagePathFromURI(data.Data);
						PENDING_IMAGE_PATH = path?.path;
						PENDING_IMAGE_FROM_CAMERA = false;
						if (string.IsNullOrEmpty(PENDING_MEDIA_QUESTION))
						{
							PENDING_MEDIA_QUESTION = GetRestorePreferences().GetString(DATA_PENDING_MEDIA_QUESTION, string.Empty);
						}

						if (CHOOSE_IMAGE_CALLBACK != null) {
							if (Utilities.IsValid(PENDING_IMAGE_PATH)) {
								CHOOSE_IMAGE_CALLBACK.OnChooseImage(PENDING_IMAGE_PATH);
							} else {
								CHOOSE_IMAGE_CALLBACK.OnChooseImageFail(path?.error);
							}
						} else {
							SaveRestoreState();
						}
					} else  if (CHOOSE_IMAGE_CALLBACK != null) {
						CHOOSE_IMAGE_CALLBACK.OnChooseImage(null);
					}
				} else if (CHOOSE_IMAGE_CALLBACK != null) {
					 CHOOSE_IMAGE_CALLBACK.OnChooseImage(null);
				}
			}
			else if (requestCode == REQUEST_TAKE_IMAGE) {
				// The pending capture path may have been lost with the process, so it is reloaded
				// from preferences. Success needs both an OK result and a valid path; anything
				// else calls OnTakeImageFailure.
				if (!Utilities.IsValid(PENDING_IMAGE_PATH)) {
					PENDING_IMAGE_PATH = GetRestorePreferences().GetString(DATA_PENDING_IMAGE_PATH, string.Empty);
				}

				if (TAKE_IMAGE_CALLBACK != null)
				{
					if (resultCode.Equals((AD.App.Result)Result.Ok) && Utilities.IsValid(PENDING_IMAGE_PATH))
					{
						TAKE_IMAGE_CALLBACK.OnTakeImageSuccess(PENDING_IMAGE_PATH);
					}
					else
					{
						TAKE_IMAGE_CALLBACK.OnTakeImageFailure();
					}
				}
			}
			else if (requestCode == REQUEST_CHOOSE_VIDEO)
			{
				// Copies the picked video into the app's personal folder under
				// "talraRel-Merchandiser_" plus the UTC time as yyyy-MM-dd-HH-mm-ss and the source
				// extension in lower case. For example, a source ending ".MOV" gives ".mov", and
				// Utilities.OnNull supplies ".mp4" for fileExt. A missing path or a missing file
				// reports failure and returns before the progress dialog appears.
				if (CHOOSE_VIDEO_CALLBACK != null)
				{
					if (resultCode.Equals((AD.App.Result)Result.Ok) && data != null)
					{
						string destinationDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
						string fileName = "talraRel-Merchandiser_" + System.DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss");
						string fileExt = string.Empty;
						var path = GetVideoPathFromURI(data.Data);

						if (string.IsNullOrEmpty(path.path)) {
							CHOOSE_VIDEO_CALLBACK.OnChooseVideoFail(path.error);
							return;
						}

						var file = new Java.IO.File(path.path);
						if (!file.Exists()) {
							CHOOSE_VIDEO_CALLBACK.OnChooseVideoFail("Couldn't find file");
							return;
						}

						if (path.path.Contains(".")) {
							fileExt = path.path.Substring(path.path.LastIndexOf(".")).ToLower();
						}

						string newPath = destinationDirectory + "/" + fileName + Utilities.OnNull(fileExt, ".mp4");

						var alert = new ProgressDialog(this);
						alert.SetMessage("Attaching Video");
						alert.SetCancelable(false);
						alert.Show();

						string orientation = "";
						// The rotation metadata is read only on API 17 or later, where
						// MetadataKey.VideoRotation exists; on older versions orientation stays
						// "".
						if ((int)AD.OS.Build.VERSION.SdkInt >= 17) {
							var retriever = new AD.Media.MediaMetadataRetriever();
							retriever.SetDataSource(path.path);
							string MetaOrientation = retriever.ExtractMetadata(AD.Media.MetadataKey.VideoRotation);
							orientation = GetFFMpegOrientation (MetaOrientation);
						}

						// Both branches copy the content stream to newPath, and CopyFile posts its
						// callback to the main thread. The callback treats the file's existence as
						// success and dismisses the dialog. The large-file branch also catches
						// exceptions, including from opening the stream, and reports failure on
						// the main thread.
						if (file.Length() > FFMPEG_ENCODE_THRESHOLD_BYTES) {
							Task.Run(() => {
								try {
									CopyFile(ContentResolver.OpenInputStream(data.Data), newPath, () => {
										if (System.IO.File.Exists(newPath)) {
											CHOOSE_VIDEO_CALLBACK.OnChooseVideo(newPath);
										} else {
											CHOOSE_VIDEO_CALLBACK.OnChooseVideoFail("Couldn't attach video");
										}
										if (alert != null && alert.IsShowing) {
											alert.Dismiss();
										}
									});
								} catch (Exception ex) {
									TrackingHelper.TrackHandledException(ex);
									Device.BeginInvokeOnMainThread(() => {
										CHOOSE_VIDEO_CALLBACK.OnChooseVideoFail("Couldn't attach video");
										if (alert != null && alert.IsShowing) {
											alert.Dismiss();
										}
									});
								}
							});
						} else {
							CopyFile(ContentResolver.OpenInputStream(data.Data), newPath, () => {
								if (System.IO.File.Exists(newPath)) {
									CHOOSE_VIDEO_CALLBACK.OnChooseVideo(newPath);
								} else {
									CHOOSE_VIDEO_CALLBACK.OnChooseVideoFail("Couldn't attach video");
								}
								if (alert != null && alert.IsShowing) {
									alert.Dismiss();
								}
							});
						}
					}
					else
					{
						CHOOSE_VIDEO_CALLBACK.OnChooseVideo(null);
					}
					// Cleared only inside the callback branch, so with no callback the pending
					// question stays set.
					PENDING_MEDIA_QUESTION = string.Empty;
				}
			}
			else if (requestCode == REQUEST_TAKE_PANORAMIC_IMAGE) {
				if (TAKE_PANORAMIC_CALLBACK != null)
				{
					// An OK result with data passes the image paths from
					// PanoramicActivity.DATA_IMAGE_FILES. Any other result reports "No images were
					// taken".
					if ((int) resultCode == (int) Result.Ok && data != null)
					{
						var imagePaths = new List<string>(data.GetStringArrayExtra(PanoramicActivity.DATA_IMAGE_FILES));
						if (imagePaths != null) {
							TAKE_PANORAMIC_CALLBACK.OnPanoramicSuccess(imagePaths);
						} else {
							TAKE_PANORAMIC_CALLBACK.OnPanoramicCanceled();
						}
					}
					else
					{
						TAKE_PANORAMIC_CALLBACK.OnPanoramicFailure("No images were taken");
					}
				}
			}
			else if (requestCode == REQUEST_TAKE_MULTI_IMAGE) {
				// receivedData becomes true only when image paths actually arrived. Every other
				// outcome, including cancel, ends in OnTakeMultiImageFailure when a callback
				// exists.
				bool receivedData = false;

				if ((int) resultCode == (int) Result.Ok && data != null) {
					var imagePaths = data.GetStringArrayExtra(CameraActivity.DATA_IMAGE_FILES);
					var text = data.GetStringExtra(CameraActivity.DATA_RECOGNIZED_TEXTS);
					if (string.IsNullOrEmpty(PENDING_MEDIA_QUESTION))
					{
						PENDING_MEDIA_QUESTION = GetRestorePreferences().GetString(DATA_PENDING_MEDIA_QUESTION, string.Empty);
					}

					List<SurveyTextRecognition> pendingText = new List<SurveyTextRecognition>();
					// A null or malformed recognised-text extra makes deserialisation throw. The
					// exception is tracked and pendingText stays an empty list.
					try
					{
						pendingText = JsonConvert.DeserializeObject<List<SurveyTextRecognition>>(text);
					}
					catch (Exception ex)
					{
						TrackingHelper.TrackHandledException(ex);
					}

					var unselectedPhotos = data.GetStringArrayExtra(CameraActivity.DATA_UNSELECTED_IMAGE_FILES);
					if (imagePaths != null && imagePaths.HasItems()) {
						receivedData = true;
						if (TAKE_MULTI_IMAGE_CALLBACK != null) {
							TAKE_MULTI_IMAGE_CALLBACK.OnTakeMultiImageSuccess(imagePaths.ToList(), null, pendingText, unselectedPhotos.ToList());
						} else {
							// With no callback the paths are kept both in memory and in the
							// restore preferences, so a later RestoreSaveState can hand them to
							// the rebuilt page.
							PENDING_IMAGE_FILES = imagePaths;
							GetRestorePreferences().Edit().PutStringSet(CameraActivity.DATA_IMAGE_FILES, imagePaths).Commit();
						}
					}
				}
				else if (resultCode == Result.Canceled && data != null) {
					// A cancel carrying DATA_DEFER_OLD_CAMERA switches the preferred camera to
					// "single_capture" for later captures.
					if (data.GetBooleanExtra(CameraActivity.DATA_DEFER_OLD_CAMERA, false)) {
						talraRel.Helpers.Settings.PreferredCameraType = "single_capture";
					}
				}
				if (!receivedData && TAKE_MULTI_IMAGE_CALLBACK != null) {
					TAKE_MULTI_IMAGE_CALLBACK.OnTakeMultiImageFailure();
				}
				// Cleared after every multi-image result, so a callback is used once.
				TAKE_MULTI_IMAGE_CALLBACK = null;
			}
		}

		// Copies the stream to path on a thread-pool task in 1024-byte chunks; a 2500-byte stream
		// is read as 1024, 1024 and 452, then a 0 ends the loop. On any exception the error is
		// tracked and a partial file is deleted. The callback is posted to the main thread in both
		// cases, so callers must check whether the file exists to tell success from failure.
		public static void CopyFile(Stream stream, string path, Action callback = null)
		{
			Task.Run(() => {
				try {
					using (var output = new Java.IO.File(path))
					using (Java.IO.OutputStream outputStream = new Java.IO.FileOutputStream(output))
					{
						byte[] buffer = new byte[1024];
						int length;
						while ((length = stream.Read(buffer, 0, 1024)) > 0)
						{
							outputStream.Write(buffer, 0, length);
						}
						stream.Close();
						outputStream.Flush();
						outputStream.Close();
					}
				} catch (Exception ex) {
					TrackingHelper.TrackHandledException(ex);
					try { System.IO.File.Delete(path); } catch {}
				}

				if (callback != null) {
					Device.BeginInvokeOnMainThread(callback);
				}
			});
		}

		// https://stackoverflow.com/questions/19834842/android-gallery-on-kitkat-returns-different-uri-for-intent-action-get-content
		// https://hero.handmade.network/forums/code-discussion/t/1407-file_access_from_android_app#13048794629603629
		PathResult GetImagePathFromURI(AD.Net.Uri contentURI)
		{
			// Resolves a content Uri to a file path in stages. With no rows, the Uri's own Path is
			// used. Otherwise column 0 gives a name, and the id is the text after its last ':' and
			// after any "doc=", so "image:1234" gives "1234". Without external storage permission
			// no lookup is made and only the error is set. Otherwise the id is looked up in the
			// external then internal MediaStore, then for download documents in the public
			// downloads provider, and the data column becomes the path. Any exception, including a
			// non-numeric id in Convert.ToInt64, is tracked and returns what was gathered so far.
			string returnValue = string.Empty;
			string errorMessage = string.Empty;

			try {
			ICursor cursor = ContentResolver.Query(contentURI, null, null, null, null);
			if (cursor == null || !cursor.MoveToFirst() || cursor.Count == 0) {
				if (cursor != null) {
					cursor.Close();
				}

				// Just use file path
				returnValue = contentURI?.Path;
				if (string.IsNullOrEmpty(returnValue)) {
					TrackingHelper.TrackHandledException(new Exception(string.Format("Content couldn't be resolved from image Uri: {0}", contentURI?.Path)));
				}
			} else {
				string documentName = cursor.GetString(0);
				string documentId = !string.IsNullOrEmpty(documentName) ? documentName.Substring(documentName.LastIndexOf(":") + 1) : "";
				if (documentId.Contains("doc=")) {
					documentId = documentId.Substring(documentId.LastIndexOf("doc=") + 4);
				}

				cursor.Close();

				if (!PermissionUtils.HasExternalStoragePermission(this)) {
					// If app doesn't have external permission, we know we won't find it
					errorMessage = "External permissions have not been granted for app";
				} else {
					cursor = ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri, null, "_id = ? ", new String[]{ documentId  }, null);

					bool found = cursor != null && cursor.MoveToFirst();
					if (!found) {
						Log.Write("MainActivity.GetImagePathFromURI()-> Failed external: documentName: {0}, documentId: {1}", documentName, documentId);

						if (cursor != null) {
							cursor.Close();
						}

						cursor = ContentResolver.Query(MediaStore.Images.Media.InternalContentUri, null, "_id = ? ", new String[]{ documentId  }, null);
						found = cursor != null && cursor.MoveToFirst();
						if (!found) {
							if (contentURI.IsDownloadsDocument()) {
								// Positive Id's only
								var contentUri = ContentUris.WithAppendedId(AD.Net.Uri.Parse("content://downloads/public_downloads"), Convert.ToInt64(documentId));

								if (cursor != null) {
									cursor.Close();
								}

								cursor = ContentResolver.Query(contentUri, new []{ MediaStore.Images.ImageColumns.Data }, null, null, null);
								found = cursor != null && cursor.MoveToFirst();
								if (!found) {
									if (cursor != null) {
										cursor.Close();
									}

									Log.Write("MainActivity.GetImagePathFromURI()-> Failed public download content uri: documentName: {0}, documentId: {1}, auth: {2}", documentName, documentId, contentURI.Authority);
									return new PathResult {
										error = "Couldn't find file. Please save the file locally if you're attempting to attach from the cloud.",
									};
								}
							} else {
								if (cursor != null) {
									cursor.Close();
								}

								Log.Write("MainActivity.GetImagePathFromURI()-> Failed internal: documentName: {0}, documentId: {1}", documentName, documentId);
								return new PathResult {
									error = "Couldn't find file. Please save the file locally if you're attempting to attach from the cloud.",
								};
							}
						}
					}

					// Every failed stage returns the same message. The cursor is closed before
					// each return so no query result stays open.
					int pathIndex = cursor == null ? -1 : cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data);
					if (pathIndex < 0) {
						if (cursor != null) {
							cursor.Close();
						}

						Log.Write("MainActivity.GetImagePathFromURI()-> Failed column look-up: documentName: {0}, documentId: {1}", documentName, documentId);
						return new PathResult {
							error = "Couldn't find file. Please save the file locally if you're attempting to attach from the cloud.",
						};
					}

					returnValue = cursor.GetString(pathIndex);
					if (!Utilities.IsValid(returnValue)) {
						cursor.Close();

						Log.Write("MainActivity.GetImagePathFromURI()-> Failed resolving path from data projection: documentName: {0}, documentId: {1}", documentName, documentId);
						return new PathResult {
							error = "Couldn't find file. Please save the file locally if you're attempting to attach from the cloud.",
						};
					}
					cursor.Close();
				}
			}

			return new PathResult {
				path = returnValue,
				error = errorMessage,
			};

		} catch (Exception ex) {
			TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.High);
			return new PathResult {
				path = returnValue,
				error = errorMessage,
			};
		}
	}

		private PathResult GetVideoPathFromURI(AD.Net.Uri contentURI)
		{
			string returnValue = string.Empty;
			string errorMessage = string.Empty;
			// Follows the image resolver's first steps but looks only in the external video
			// MediaStore, with no permission check and no exception handling. With no rows from
			// the first query, the raw Uri path is used and the case is tracked.
			ICursor cursor = ContentResolver.Query(contentURI, null, null, null, null);
			if (cursor == null || !cursor.MoveToFirst() || cursor.Count == 0)
			{
				if (cursor != null) {
					cursor.Close();
				}

				// Just use file path
				returnValue = contentURI?.Path;
				TrackingHelper.TrackHandledException(new Exception(string.Format("Content couldn't be resolved from video Uri: {0}", contentURI?.Path)));
			}
			else
			{
				String documentName = cursor.GetString(0);
				String documentId = documentName.Substring(documentName.LastIndexOf(":") + 1);
				if (documentId.Contains("doc=")) { documentId = documentId.Substring(documentId.LastIndexOf("doc=") + 4); }
				cursor.Close();

				cursor = ContentResolver.Query(MediaStore.Video.Media.ExternalContentUri, null, "_id = ? ", new String[]{ documentId  }, null);

				if (!cursor.MoveToFirst())
				{
					return new PathResult {
						error = "Couldn't find file. Please save the file locally if you're attempting to attach from the cloud.",
					};
				}

				returnValue = cursor.GetString(cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data));
				cursor.Close();
			}

			return new PathResult {
				path = returnValue,
				error = errorMessage,
			};
		}

		// Returns false and queues places in pendingGeofences when the client is null, the
		// geofencing API is missing, the client is disconnected or location permission is absent,
		// and OnConnected retries later. Otherwise the fences for every known survey place are
		// removed by place _id before adding. An empty list then returns false without queueing.
		// It returns true even if adding throws, since that exception is only tracked; the add
		// result arrives in OnResult.
		public bool SetGeofencing(AD.Gms.Common.Apis.GoogleApiClient apiClient, List<PlaceModel> places) {
			if (apiClient == null) {
				Log.DebugWrite("MainActivity.SetGeofencing()-> Attempted to set geofencing but google client was null");
				pendingGeofences = places;
				return false;
			}

			if (AD.Gms.Location.LocationServices.GeofencingApi == null) {
				Log.DebugWrite("MainActivity.SetGeofencing()-> Attempted to set geofencing but geofencing api was null");
				pendingGeofences = places;
				return false;
			}

			if (!apiClient.IsConnected) {
				Log.DebugWrite("MainActivity.SetGeofencing()-> Attempted to set geofencing but google client is not yet connected");
				pendingGeofences = places;
				return false;
			}

			if (!PermissionUtils.HasLocationPermission(this)) {
				Log.DebugWrite("MainActivity.SetGeofencing()-> Attempted to set geofencing but location permissions aren't granted.");
				pendingGeofences = places;
				return false;
			}

			// When App.Surveys or its list is null, the null-conditional chain yields null, and
			// RemoveGeofencing returns without doing anything.
			RemoveGeofencing(apiClient, App.Surveys?.surveys?.SelectMany(x => x.places.AsNotNull()).ToList());

			if (!places.HasItems()) {
				return false;
			}

			if (apiClient.IsConnected) {
				try {
					var geofenceRequest = GeofenceUtils.GetGeofenceRequest(GeofenceUtils.GetGeofenceList(places));
					geofencePendingIntent = GeofenceUtils.CreateGeofenceIntent(this, places);
					AD.Gms.Location.LocationServices.GeofencingApi
				   		.AddGeofences(apiClient, geofenceRequest, geofencePendingIntent)
				   		.SetResultCallback(this);

				} catch (Exception ex) {
					TrackingHelper.TrackHandledException(ex);
				}
			}

			return true;
		}

		// Receives the AddGeofences result and only logs its text.
		public void OnResult(Java.Lang.Object result)
		{
			string message= result?.ToString();
			Log.DebugWrite("MainActivity.OnResult()-> Add geofence result: {0}", message);
		}

		// Removes fences by the places' _id values. A null list, an empty id list or a
		// disconnected client makes it do nothing, and errors are tracked.
		public static void RemoveGeofencing(AD.Gms.Common.Apis.GoogleApiClient apiClient, List<PlaceModel> places) {
			if (places == null) {
				return;
			}

			var watchNames = places.AsNotNull().Select(x => x._id).ToList();
			try
			{
				if (watchNames.HasItems() && apiClient != null && apiClient.IsConnected) {
					AD.Gms.Location.LocationServices.GeofencingApi.RemoveGeofences(apiClient, watchNames);
				}
			} catch (Exception ex) {
				TrackingHelper.TrackHandledException(ex);
			}
		}

		public bool ProcessIntentScheme (string scheme) {
			if (!Utilities.IsValid(scheme)) {
				return false;
			}

			// Uses the App's calendar helper, or a temporary one bound to this activity when none
			// has been created yet.
			var calendarHelper = (CalendarHelper_Android)App.CalendarHelper ?? new CalendarHelper_Android {
				context = this,
			};

			if (calendarHelper.IsEventScheme(scheme)) {
				var CalendarEvent = calendarHelper.GetEventScheme(scheme);
				if (CalendarEvent != null && Utilities.IsValid(CalendarEvent.assignment_id)) {
					HomePage.ShowAssignment(CalendarEvent.assignment_id, false);
					return true;
				}
				return false;
			}

			Uri uri = null;
			Uri.TryCreate(scheme, UriKind.Absolute, out uri);

			if (uri == null || !Utilities.IsValid(uri.Host)) {
				return false;
			}

			string action = uri.Host;
			string value = uri.Segments != null && uri.Segments.Length >= 2 ? Uri.UnescapeDataString(uri.Segments[1]) : string.Empty;

			// If our link, check for query params that might be in the url
			if (action?.ToLower() == "app.fieldaudit.example" || action?.ToLower() == "app.fieldaudit-stage.example" || action?.ToLower() == "www.app.fieldaudit.example" || action?.ToLower() == "www.app.fieldaudit-stage.example") {
				// For the app's own web links with "link" in the path, the action and value come
				// from the p= and i= query parameters instead. The query "?p=offer&i=77" gives
				// action "offer" and value "77". With no p= the action becomes null and the method
				// returns false.
				if (uri.AbsolutePath != null && uri.AbsolutePath.Contains("link")) {
					try {
						var queryData = Uri.UnescapeDataString(uri.Query?.Replace("?", ""))?.Split("&");
						if (queryData.HasItems()) {
							action = queryData.FirstOrDefault(x => x.StartsWith("p=", StringComparison.CurrentCultureIgnoreCase))?.Replace("p=", "");
							value = queryData.FirstOrDefault(x => x.StartsWith("i=", StringComparison.CurrentCultureIgnoreCase))?.Replace("i=", "");
						}
					} catch {}
				}
			}

			if (action == "survey" && Utilities.IsValid(value)) {
				App.RootPage.NavigateToPage(new HomePage());
				App.OnSurveyNotificationReceived(value);
				return true;
			} else if (action == "history") {
				App.RootPage.NavigateToPage(new NewHistoryPage());
				return true;
			} else if (action == "payments") {
				HomePage.ShowPayments();
				return true;
			} else if (action == "upload") {
				App.RootPage.NavigateToPage(new UploadPage());
				return true;
			} else if (action == "revision" && Utilities.IsValid(value)) {
				App.RootPage.NavigateToPage(new HomePage { pending_revision_id = value });
				return true;
			} else if (action == "recommended_places") {
				HomePage.ShowRecommendedPlacesMap(false);
				return true;
			} else if (action == "offer" && Utilities.IsValid(value)) {
				HomePage.ShowOffer(value);
				return true;
			} else if (action == "view_assignment" && Utilities.IsValid(value)) {
				HomePage.ShowAssignment(value, true);
				return true;
			} else if (action == "referrals") {
				HomePage.ShowReferrals();
				return true;
			} else if (action == "messages") {
				HomePage.ShowMessages();
				return true;
			} else if (action == "place" && Utilities.IsValid(value)) {
				App.OnPlaceNotificationReceived(value);
				return true;
			} else if (action == "confirm" && Utilities.IsValid(value)) {
				((MasterDetailPage)App.RootPage)?.Detail?.Navigation?.PushAsync(new AssignmentConfirmationPage(value), App.ShouldAnimate);
				return true;
			} else if (action == "example_responses" && Utilities.IsValid(value)) { 
				App.RootPage.NavigateToPage(new HomePage());
				App.OnSurveyNotificationReceived(value, true);
				return true;
			} else if (action == "assignments") {
				if (HomePage.INSTANCE != null) {
					HomePage.INSTANCE.RequestTab(HomePage.HomeTab.ASSIGNMENTS);
				}
				return true;
			}
			return false;
		}

		public static void InitCalendar()
		{
			try
			{
				// Only for the th_TH default locale, a ThaiBuddhistCalendar is constructed and
				// discarded; any exception is ignored.
				if (Java.Util.Locale.Default.ToString() == "th_TH")
				{
					new System.Globalization.ThaiBuddhistCalendar();
				}
			}
			catch (Exception)
			{
			}
		}

		// A null context returns null. Each context is recorded once. A new helper is created when
		// there is none or either database is not open; reading WritableDatabase and
		// ReadableDatabase can itself open the database. Every caller gets the same shared
		// instance.
		public static SurveyDbHelper RequestDbHelper (AD.Content.Context context)
		{
			if (context == null) {
				return null;
			}

			DbHelperReferences = DbHelperReferences ?? new List<AD.Content.Context>();
			if (!DbHelperReferences.Contains(context)) {
				DbHelperReferences.Add(context);
			}

			if (DbHelper == null || DbHelper.WritableDatabase == null || !DbHelper.WritableDatabase.IsOpen || DbHelper.ReadableDatabase == null || !DbHelper.ReadableDatabase.IsOpen) {
				DbHelper = new SurveyDbHelper(context);
			}

			return DbHelper;
		}

		// Drops the context and closes the shared helper only when no context remains and
		// App.Instance is null. For example, if the activity and a service both requested it,
		// destroying the activity leaves one reference and keeps it open. The service's later
		// dispose then closes it.
		public static void DisposeDbHelper (AD.Content.Context context)
		{
			DbHelperReferences = DbHelperReferences ?? new List<AD.Content.Context>();
			DbHelperReferences.RemoveAll(x => x == context);
			if (App.LogHelper != null) {
				Log.DebugWrite("MainActivity.DisposeDbHelper()-> Removed context from db helper references {0}, reference count {1}", context?.GetType().Name, DbHelperReferences.Count);
			}

			if (!DbHelperReferences.HasItems() && DbHelper != null && App.Instance == null) {
				if (App.LogHelper != null) {
					Log.DebugWrite("MainActivity.DisposeDbHelper()-> All references removed and main app instance doesn't exist, closing db connection.");
				}

				DbHelper.Close();
				DbHelper = null;
			}
		}

		// Each App helper is created only if absent, so it stays bound to the first context that
		// called this. The user model is loaded only when loadUser is true and no user is set, and
		// analytics setup runs last so it can see that user.
		public static async Task InitHelpers (AD.Content.Context context, bool loadUser = false)
		{
			App.IsAndroid = true;
			App.IOHelper = App.IOHelper ?? new IOHelper_Android
			{
				context = context
			};

			App.DeviceInfo = App.DeviceInfo ?? new DeviceInfoHelper_Android
			{
				defaultContext = context
			};

			App.LogHelper = App.LogHelper ?? new LogHelper_Android
			{
				context = context
			};

			App.CalendarHelper = App.CalendarHelper ?? new CalendarHelper_Android
			{
				context = context
			};

			if (loadUser) {
				App.User = App.User ?? await Model.Load<UserModel>();
			}

			InitAnalytics(context);
		}

		// Creates the analytics helper once for a non-null context and identifies the user only
		// when someone is logged in.
		public static void InitAnalytics(AD.Content.Context context)
		{
			if (context == null) {
				return;
			}

			App.GAHelper = App.GAHelper ?? new GAHelper_Android {
				context = context,
			};

			if (App.User != null && App.User.IsLoggedIn()) {
				App.GAHelper.IdentifyUser();
			}
		}
    }
}
