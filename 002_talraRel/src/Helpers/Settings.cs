/*
 * Wraps the platform key/value store from CrossSettings.Current in typed static properties. The
 * rest of the app reads and writes saved preferences, flags and timestamps through these
 * properties without handling keys itself. Each property pairs a private key constant with a
 * default: getters call GetValueOrDefault and setters call AddOrUpdateValue. Nothing is cached
 * here, so every read and write goes straight to the store. A few getters do more: some DateTime
 * getters save their default on first read, PreferredCameraType migrates an older flag,
 * LastMapSpan and ProjectFilters convert between stored primitives or JSON and richer objects, and
 * LastHomePageTab round-trips an enum through its name.
 */
using System;
using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Xamarin.Forms.Maps;
using Newtonsoft.Json;

namespace talraRel.Helpers
{
	/// <summary>
	/// This is the Settings static class that can be used in your Core solution or in any
	/// of your client applications. All settings are laid out the same exact way with getters
	/// and setters. 
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// Fetched on every access instead of held in a field, so all properties share whatever
		/// instance the plugin currently exposes.
		/// </summary>
		static ISettings AppSettings
		{
			get
			{
				return CrossSettings.Current;
			}
		}

		#region Setting Constants

		/// <summary>
		/// These key strings are what is saved on the device. Renaming a constant is harmless, but
		/// changing its string makes existing installs fall back to the default for that setting.
		/// Several strings differ from their property names (the archive time uses a cache-named
		/// key, the home tab key ends in _string), and they must stay as written to keep reading
		/// saved values.
		/// </summary>
		const string SettingsKey = "settings_key";
		static readonly string SettingsDefault = string.Empty;

		const string EmailLoginKey = "email_login_key";
		static readonly string EmailLoginDefault = string.Empty;

		const string MapFilterKey = "map_filter_key";
		static readonly string MapFilterDefault = "Available";

		const string MapSpanLatitudeKey = "map_span_latitude_key";
		const string MapSpanLongitudeKey = "map_span_longitude_key";
		const string MapSpanRadiusKey = "map_span_radius_key";

		const string UseLegacyRecorderKey = "use_legacy_recorder_key";
		static readonly bool UseLegacyRecorderDefault = false;

		const string UseMultiImageCameraKey = "use_multi_image_camera_key";
		static readonly bool UseMultiImageCameraDefault = false;

		const string PreferredCameraTypeKey = "preferred_camera_key";
		static readonly string PreferredCameraTypeDefault = "multiple_capture";

		const string LastClearArchiveTimeKey = "last_clear_cache_time_key";
		/// <summary>
		/// Static readonly defaults are evaluated once, when the class initializes. DateTime.Now
		/// here is therefore the local time of the first use of Settings in this process, not the
		/// time of each read.
		/// </summary>
		static readonly DateTime LastClearArchiveTimeDefault = DateTime.Now;

		const string LastDefunctCheckKey = "last_defunct_check_key";
		static readonly bool LastDefunctCheckDefault = false;

		const string LastDefunctTimeKey = "last_defunct_time_key";
		/// <summary>
		/// Captured once at type initialization. The getter below detects an unset key by comparing
		/// with this exact value, which works only because the same value is reused for the whole
		/// process.
		/// </summary>
		static readonly DateTime LastDefunctTimeDefault = DateTime.UtcNow;

		const string LastDepreciateTimeKey = "last_depreciate_time_key";
		static readonly DateTime LastDepreciateTimeDefault = DateTime.UtcNow;

		const string LastLocationSummaryTimeKey = "last_location_summary_time_key";
		/// <summary>
		/// MinValue stands for no location summary time ever saved.
		/// </summary>
		static readonly DateTime LastLocationSummaryTimeDefault = DateTime.MinValue;

		const string LastRecentResultsCheckKey = "last_recent_results_check_key";
		/// <summary>
		/// Unlike the other UtcNow defaults, this one is moved back a week. If the class loads at
		/// noon UTC, the default is noon UTC seven days earlier, so a first check covers the past
		/// seven days.
		/// </summary>
		static readonly DateTime LastRecentResultsCheckDefault = DateTime.UtcNow.AddDays(-7);

		const string LastRatingsRequestKey = "last_ratings_request_key";
		static readonly DateTime LastRatingsRequestDefault = DateTime.UtcNow;

		const string LastHomePageTabKey = "last_home_page_tab_key_string";
		/// <summary>
		/// The tab is saved as its enum member name, hence the string key and the ToString call in
		/// LastHomePageTab.
		/// </summary>
		static readonly HomePage.HomeTab LastHomePageTabDefualt = HomePage.HomeTab.PROJECTS;

		const string RecentProjectUploadCountKey = "recent_project_upload_count";

		const string SuccessfulTokenLoginKey = "successful_token_login_key";

		const string LastLatitudeKey = "last_latitude_key";
		const string LastLongitudeKey = "last_longitude_key";
		const string LastLocationTimestampKey = "last_location_timestamp_key";
		static readonly DateTime LastLocationTimestampDefault = DateTime.UtcNow;

		const string FirstTimeClaimingKey = "first_time_claiming_key";
		const string FirstTimeRequestingKey = "first_time_requesting_key";
		const string FirstTimeRecurringKey = "first_time_recurring_key";
		const string FirstTimeShippingKey = "first_time_shipping_key";
		const string FirstTimePrintingKey = "first_time_printing_key";
		const string FirstTimeAssignmentTimerKey = "first_time_assignment_timer";
		const string FirstTimeHourlyAssignmentKey = "first_time_hourly_assignment";

		const string IOSMapsPreferenceKey = "ios_maps_preference_key";
		const string IOSMapsPreferenceSetKey = "ios_maps_preference_set_key";

		const string APITargetKey = "api_target_key";
		const string APICustomTargetKey = "api_custom_target_key";
		const string GoogleApiBaseUrlKey = "google_api_base_url_key";

		const string LastVersionMessageShownKey = "last_version_message_shown_key";
		const string FirstLoggedInVersionKey = "first_logged_in_version_key";

		const string GAOptOutKey = "ga_opt_out_key";

		const string RememberPasswordKey = "remember_password_key";

		const string SetDefaultMultiCameraKey = "set_default_multi_camera_key";

		const string iOS9NoticeShownKey = "ios_nine_version_shown_key";

		const string AndroidVersionNoticeShownKey = "android_version_shown_key";

		const string PayoutAvailableKey = "payout_available_key";

		const string NewMessageCountKey = "new_message_count_key";
		const string LastMessageCountCheckKey = "last_message_count_check_key";
		static readonly DateTime LastMessageCountCheckDefault = DateTime.UtcNow;
		const string LastMessageReadTimeKey = "last_message_read_time_key";
		static readonly DateTime LastMessageReadTimeDefault = DateTime.UtcNow;

		const string SegmentedTabIndexKey = "segmented_tab_index";

		const string ActiveFloatingMenuItemKey = "active_floating_menu_item_key";

		const string ScannerInitializedKey = "scanner_initialized";

		const string FeaturedAttachmentsCollapsedKey = "featured_attachments_collapsed_key";

		const string UseSimpleHttpKey = "use_simple_http";

		const string ShowSameStoreNoticeAtClaimTimeKey = "show_same_store_notice_at_claim_time_key";

		const string ShowSameStoreNoticeAtStartResponseKey = "show_same_store_notice_at_start_response_key";

		const string ShowSameStoreNoticeDuringResponseKey = "show_same_store_notice_during_response_key";

		const string ShowSameStoreNoticeAtCompleteResponseKey = "show_same_store_notice_at_complete_response_key";

		const string ShowStoreViewClaimKey = "show_store_view_claim_key";

		const string ShowStoreViewRecommendedKey = "show_store_view_recommended_key";

		const string ShowStoreViewAllKey = "show_store_view_all_key";

		const string EnableFavoriteStoresKey = "enable_favorite_stores_key";

		const string WorkRequestedTimeKey = "work_requested_time_key";
		/// <summary>
		/// MinValue stands for no work request time recorded.
		/// </summary>
		static readonly DateTime WorkRequestedTimeDefault = DateTime.MinValue;

		const string WorkTodayEnabledKey = "work_today_enabled_key";
		const string WorkTodayRecurrenceKey = "work_today_recurrence_key";

		const string ShownRoutesMessageKey = "shown_routes_message_key";

		const string MerchTransitionShownTimeKey = "merch_transition_shown_time_key";

		const string ProjectFiltersKey = "project_filter_key";

		const string AttachFilesVideoRestoreKey = "attach_files_video_restore_key";

		#endregion


		#region Setting Properties

		/// <summary>
		/// Same shape as nearly every property below: the getter returns the stored value, or the
		/// given default when the key is absent, and the setter writes through at once.
		/// </summary>
		public static string GeneralSettings
		{
			get
			{
				return AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(SettingsKey, value);
			}
		}

		public static string EmailLogin
		{
			get
			{
				return AppSettings.GetValueOrDefault(EmailLoginKey, EmailLoginDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(EmailLoginKey, value);
			}
		}

		public static string MapFilterPreference
		{
			get
			{
				return AppSettings.GetValueOrDefault(MapFilterKey, MapFilterDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(MapFilterKey, value);
			}
		}

		/// <summary>
		/// Saves a map viewport as three doubles (center latitude, center longitude and radius in
		/// miles) and rebuilds a MapSpan from them on read.
		/// </summary>
		public static MapSpan LastMapSpan
		{
			get
			{
				var latitude = AppSettings.GetValueOrDefault(MapSpanLatitudeKey, 0.0);
				var longitude = AppSettings.GetValueOrDefault(MapSpanLongitudeKey, 0.0);
				var radius = AppSettings.GetValueOrDefault(MapSpanRadiusKey, 0.0);

				// Three zeros are read as nothing saved, so callers get null and must choose their
				// own starting region. A span really centered at 0,0 with zero radius would also
				// come back as null.
				if (latitude == 0 && longitude == 0 && radius == 0)
					return null;

				var center = new Xamarin.Forms.Maps.Position(latitude, longitude);
				// The setter saves the radius in miles, so it must be read back with FromMiles.
				// For example, a span centered at 40.0, -74.0 with a 2-mile radius is stored as
				// 40.0, -74.0 and 2.0, then restored as the same center with
				// Distance.FromMiles(2.0).
				var distance = Distance.FromMiles(radius);
				return MapSpan.FromCenterAndRadius(center, distance);
			}
			set
			{
				// A null span is ignored, so the previously saved viewport stays in place instead
				// of being cleared.
				if (value == null)
					return;

				var center = value.Center;
				var distance = value.Radius;

				AppSettings.AddOrUpdateValue(MapSpanRadiusKey, value.Radius.Miles);
				AppSettings.AddOrUpdateValue(MapSpanLatitudeKey, value.Center.Latitude);
				AppSettings.AddOrUpdateValue(MapSpanLongitudeKey, value.Center.Longitude);
			}
		}

		public static bool UseLegacyRecorder
		{
			get
			{
				return AppSettings.GetValueOrDefault(UseLegacyRecorderKey, UseLegacyRecorderDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(UseLegacyRecorderKey, value);
			}
		}

		public static DateTime LastClearArchiveTime
		{
			get
			{
				DateTime time = AppSettings.GetValueOrDefault(LastClearArchiveTimeKey, LastClearArchiveTimeDefault);
				// Converted to local time before returning. The default is already local, so it is
				// unchanged. ToLocalTime treats a stored value of Unspecified kind as UTC and
				// shifts it.
				time = time.ToLocalTime();
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastClearArchiveTimeKey, value);
			}
		}

		public static bool LastDefunctCheck
		{
			get
			{
				return AppSettings.GetValueOrDefault(LastDefunctCheckKey, LastDefunctCheckDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastDefunctCheckKey, value);
			}
		}

		public static bool FirstTimeRecurring
		{
			get
			{
				// The FirstTime flags default to true, so an unset key reads as not yet done. Only
				// writing false stops the flag from reading true.
				return AppSettings.GetValueOrDefault(FirstTimeRecurringKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeRecurringKey, value);
			}
		}

		public static bool FirstTimeClaiming
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimeClaimingKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeClaimingKey, value);
			}
		}

		public static bool FirstTimeRequesting
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimeRequestingKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeRequestingKey, value);
			}
		}

		public static bool FirstTimeShipping
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimeShippingKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeShippingKey, value);
			}
		}

		public static bool FirstTimePrinting
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimePrintingKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimePrintingKey, value);
			}
		}

		public static bool FirstTimeAssignmentTimer
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimeAssignmentTimerKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeAssignmentTimerKey, value);
			}
		}

		public static bool FirstTimeHourlyAssignment
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstTimeHourlyAssignmentKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstTimeHourlyAssignmentKey, value);
			}
		}

		public static bool SuccessfulTokenLogin
		{
			get
			{
				// Defaults to false, so an install that has never recorded a token login reads
				// false.
				return AppSettings.GetValueOrDefault(SuccessfulTokenLoginKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(SuccessfulTokenLoginKey, value);
			}
		}

		public static DateTime LastDefunctTime
		{
			get
			{
				DateTime time = AppSettings.GetValueOrDefault(LastDefunctTimeKey, LastDefunctTimeDefault);
				// When the key is unset, the getter returns the class-load default and also writes
				// it to the store. The first read therefore becomes the saved value, and later
				// launches see that time instead of a new UtcNow. The assignment goes through the
				// setter, not this getter, so it does not recurse.
				if (time == LastDefunctTimeDefault)
				{
					LastDefunctTime = time;
				}
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastDefunctTimeKey, value);
			}
		}

		public static DateTime LastDepreciateTime
		{
			get
			{
				DateTime time = AppSettings.GetValueOrDefault(LastDepreciateTimeKey, LastDepreciateTimeDefault);
				// Same first-read saving as LastDefunctTime, so the first observed time survives
				// restarts.
				if(time == LastDepreciateTimeDefault)
				{
					LastDepreciateTime = time;
				}
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastDepreciateTimeKey, value);
			}
		}

		public static DateTime LastLocationSummaryTime
		{
			get
			{
				// No write-back here: an unset key keeps returning MinValue until a caller stores
				// a time.
				return AppSettings.GetValueOrDefault(LastLocationSummaryTimeKey, LastLocationSummaryTimeDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastLocationSummaryTimeKey, value);
			}
		}

		public static DateTime LastRecentResultsCheck
		{
			get
			{
				DateTime time = AppSettings.GetValueOrDefault(LastRecentResultsCheckKey, LastRecentResultsCheckDefault);
				// Saves the week-earlier default on first read, which fixes the start of the first
				// results window across restarts.
				if (time == LastRecentResultsCheckDefault)
				{
					LastRecentResultsCheck = time;
				}
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastRecentResultsCheckKey, value);
			}
		}

		public static double LastLatitude
		{
			get
			{
				// 0.0 is also what an unset key returns, so a stored zero cannot be told apart
				// from nothing saved.
				return AppSettings.GetValueOrDefault(LastLatitudeKey, 0.0);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastLatitudeKey, value);
			}
		}

		public static double LastLongitude
		{
			get
			{
				return AppSettings.GetValueOrDefault(LastLongitudeKey, 0.0);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastLongitudeKey, value);
			}
		}

		public static DateTime LastLocationTimestamp
		{
			get
			{
				DateTime time = AppSettings.GetValueOrDefault(LastLocationTimestampKey, LastLocationTimestampDefault);
				// Same first-read saving. The timestamp is stamped with the current time even when
				// no coordinates were ever written, so it does not on its own show that
				// LastLatitude and LastLongitude hold saved values.
				if (time == LastLocationTimestampDefault)
				{
					LastLocationTimestamp = time;
				}
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastLocationTimestampKey, value);
			}
		}

		public static int RecentProjectUploadCount
		{
			get
			{
				// Starts at 0. The getter and setter do no counting; callers read, change and
				// write the number back themselves.
				return AppSettings.GetValueOrDefault(RecentProjectUploadCountKey, 0);
			}
			set
			{
				AppSettings.AddOrUpdateValue(RecentProjectUploadCountKey, value);
			}
		}

		public static bool IOSMapsPreference
		{
			get
			{
				return AppSettings.GetValueOrDefault(IOSMapsPreferenceKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(IOSMapsPreferenceKey, value);
			}
		}

		/// <summary>
		/// A separate flag is needed because an explicit false and an unset key both read as false
		/// from IOSMapsPreference.
		/// </summary>
		public static bool IOSMapsPreferenceSet
		{
			get
			{
				return AppSettings.GetValueOrDefault(IOSMapsPreferenceSetKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(IOSMapsPreferenceSetKey, value);
			}
		}

		public static string APITarget
		{
			get
			{
				// Installs with nothing stored resolve to the string Staging.
				return AppSettings.GetValueOrDefault(APITargetKey, "Staging");
			}
			set
			{
				AppSettings.AddOrUpdateValue(APITargetKey, value);
			}
		}

		public static string APICustomTarget
		{
			get
			{
				// The default is a localhost scheme and host ending in a colon, with no port
				// number.
				return AppSettings.GetValueOrDefault(APICustomTargetKey, "https://localhost:");
			}
			set
			{
				AppSettings.AddOrUpdateValue(APICustomTargetKey, value);
			}
		}

		public static string GoogleApiBaseUrl
		{
			get
			{
				return AppSettings.GetValueOrDefault(GoogleApiBaseUrlKey, "https://maps.googleapis.com/maps/api/");
			}
			set
			{
				AppSettings.AddOrUpdateValue(GoogleApiBaseUrlKey, value);
			}
		}

		public static string LastVersionMessageShown
		{
			get
			{
				return AppSettings.GetValueOrDefault(LastVersionMessageShownKey, string.Empty);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastVersionMessageShownKey, value);
			}
		}

		public static string FirstLoggedInVersion
		{
			get
			{
				return AppSettings.GetValueOrDefault(FirstLoggedInVersionKey, string.Empty);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FirstLoggedInVersionKey, value);
			}
		}

		public static HomePage.HomeTab LastHomePageTab
		{
			get
			{
				HomePage.HomeTab tab;
				// Parses the stored name back into the enum. TryParse's result is ignored: if the
				// string is not a valid member name, tab keeps the enum's zero value, which is
				// returned with no sign of failure.
				Enum.TryParse(AppSettings.GetValueOrDefault(LastHomePageTabKey, LastHomePageTabDefualt.ToString()), out tab);
				return tab;
			}
			set
			{
				// Because tabs are saved by name, renumbering the enum keeps saved values valid,
				// while renaming a member makes old values fail to parse.
				AppSettings.AddOrUpdateValue(LastHomePageTabKey, value.ToString());
			}
		}

		public static bool UseMultiImageCamera
		{
			get
			{
				return AppSettings.GetValueOrDefault(UseMultiImageCameraKey, UseMultiImageCameraDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(UseMultiImageCameraKey, value);
			}
		}

		public static bool SetDefaultMultiCamera
		{
			get
			{
				return AppSettings.GetValueOrDefault(SetDefaultMultiCameraKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(SetDefaultMultiCameraKey, value);
			}
		}

		public static string PreferredCameraType
		{
			get
			{
				// Reading this property migrates the older UseMultiImageCamera flag. If that flag
				// is still true, it is cleared and the preference is set to multiple_capture. The
				// migration therefore runs at most once per install, but the getter can write to
				// the store.
				if (UseMultiImageCamera)
				{
					UseMultiImageCamera = false;
					PreferredCameraType = "multiple_capture";
				}

				// After a migration this returns the value just written; otherwise it returns the
				// stored type, or multiple_capture when none was ever set.
				return AppSettings.GetValueOrDefault(PreferredCameraTypeKey, PreferredCameraTypeDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(PreferredCameraTypeKey, value);
			}
		}

		public static bool OptedOutOfGA
		{
			get
			{
				return AppSettings.GetValueOrDefault(GAOptOutKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(GAOptOutKey, value);
			}
		}

		public static bool RememberPassword
		{
			get
			{
				// Defaults to true, unlike most flags in this class.
				return AppSettings.GetValueOrDefault(RememberPasswordKey, true);
			}
			set
			{
				AppSettings.AddOrUpdateValue(RememberPasswordKey, value);
			}
		}

		public static bool iOS9NoticeShown
		{
			get
			{
				return AppSettings.GetValueOrDefault(iOS9NoticeShownKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(iOS9NoticeShownKey, value);
			}
		}

		public static bool AndroidVersionNoticeShown
		{
			get
			{
				return AppSettings.GetValueOrDefault(AndroidVersionNoticeShownKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(AndroidVersionNoticeShownKey, value);
			}
		}

		public static bool PayoutAvailable
		{
			get
			{
				return AppSettings.GetValueOrDefault(PayoutAvailableKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(PayoutAvailableKey, value);
			}
		}

		public static int NewMessageCount
		{
			get
			{
				return AppSettings.GetValueOrDefault(NewMessageCountKey, 0);
			}
			set
			{
				AppSettings.AddOrUpdateValue(NewMessageCountKey, value);
			}
		}

		public static DateTime LastMessageCountCheck
		{
			get
			{
				// Unlike the first-read-saved timestamps above, this returns the class-load UtcNow
				// without storing it. Until a value is written, each launch sees a new default.
				return AppSettings.GetValueOrDefault(LastMessageCountCheckKey, LastMessageCountCheckDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastMessageCountCheckKey, value);
			}
		}

		public static DateTime LastMessageReadTime
		{
			get
			{
				// Same unsaved default as LastMessageCountCheck, so it moves with each launch
				// until set.
				return AppSettings.GetValueOrDefault(LastMessageReadTimeKey, LastMessageReadTimeDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastMessageReadTimeKey, value);
			}
		}

		public static DateTime LastRatingsRequest
		{
			get
			{
				var time = AppSettings.GetValueOrDefault(LastRatingsRequestKey, LastRatingsRequestDefault);
				// Saves the class-load time on first read, so the wait before a ratings prompt is
				// measured from the first time this was read, not from each launch.
				if (time == LastRatingsRequestDefault)
				{
					LastRatingsRequest = time;
				}
				return time;
			}
			set
			{
				AppSettings.AddOrUpdateValue(LastRatingsRequestKey, value);
			}
		}

		public static int SegmentedTabIndex
		{
			get
			{
				// -1 stands for no index saved, since a real index starts at 0.
				return AppSettings.GetValueOrDefault(SegmentedTabIndexKey, -1);
			}
			set
			{
				AppSettings.AddOrUpdateValue(SegmentedTabIndexKey, value);
			}
		}

		public static string ActiveFloatingMenuItem
		{
			get
			{
				// An empty string stands for no active item saved.
				return AppSettings.GetValueOrDefault(ActiveFloatingMenuItemKey, string.Empty);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ActiveFloatingMenuItemKey, value);
			}
		}

		public static bool ScannerInitialized
		{
			get
			{
				return AppSettings.GetValueOrDefault(ScannerInitializedKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ScannerInitializedKey, value);
			}
		}

		public static bool FeaturedAttachmentsCollapsed
		{
			get
			{
				return AppSettings.GetValueOrDefault(FeaturedAttachmentsCollapsedKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(FeaturedAttachmentsCollapsedKey, value);
			}
		}

		public static bool UseSimpleHttp
		{
			get
			{
				return AppSettings.GetValueOrDefault(UseSimpleHttpKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(UseSimpleHttpKey, value);
			}
		}

		public static bool ShowSameStoreNoticeAtClaimTime
		{
			get
			{
				// These notice and store-view toggles all default to false, so each is off until
				// written.
				return AppSettings.GetValueOrDefault(ShowSameStoreNoticeAtClaimTimeKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowSameStoreNoticeAtClaimTimeKey, value);
			}
		}

		public static bool ShowSameStoreNoticeAtStartResponse
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowSameStoreNoticeAtStartResponseKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowSameStoreNoticeAtStartResponseKey, value);
			}
		}

		public static bool ShowSameStoreNoticeDuringResponse
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowSameStoreNoticeDuringResponseKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowSameStoreNoticeDuringResponseKey, value);
			}
		}

		public static bool ShowSameStoreNoticeAtCompleteResponse
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowSameStoreNoticeAtCompleteResponseKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowSameStoreNoticeAtCompleteResponseKey, value);
			}
		}

		public static bool ShowStoreViewClaim
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowStoreViewClaimKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowStoreViewClaimKey, value);
			}
		}

		public static bool ShowStoreViewRecommended
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowStoreViewRecommendedKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowStoreViewRecommendedKey, value);
			}
		}

		public static bool ShowStoreViewAll
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShowStoreViewAllKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShowStoreViewAllKey, value);
			}
		}

		public static DateTime WorkRequestedTime
		{
			get
			{
				return AppSettings.GetValueOrDefault(WorkRequestedTimeKey, WorkRequestedTimeDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue(WorkRequestedTimeKey, value);
			}
		}

		public static bool ShownRoutesMessage
		{
			get
			{
				return AppSettings.GetValueOrDefault(ShownRoutesMessageKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ShownRoutesMessageKey, value);
			}
		}

		public static System.DateTime MerchTransitionShownTime
		{
			get 
			{
				// MinValue stands for never shown.
				return AppSettings.GetValueOrDefault(MerchTransitionShownTimeKey, System.DateTime.MinValue);
			}
			set 
			{
				AppSettings.AddOrUpdateValue(MerchTransitionShownTimeKey, value);
			}
		}

		/// <summary>
		/// Private raw JSON store behind ProjectFilters; other code goes through the typed
		/// property.
		/// </summary>
		static string ProjectFiltersString
		{
			get
			{
				return AppSettings.GetValueOrDefault(ProjectFiltersKey, string.Empty);
			}
			set
			{
				AppSettings.AddOrUpdateValue(ProjectFiltersKey, value);
			}
		}

		public static ProjectFilterModel ProjectFilters
		{
			get
			{
				// Missing or empty filters give a new default model, never null.
				if (string.IsNullOrEmpty(ProjectFiltersString))
					return new ProjectFilterModel();

				// Any deserialization exception, such as from malformed JSON, is swallowed and
				// replaced with a default model. The saved filters are then ignored without
				// notice.
				try
				{
					// Each read deserializes a new object, so changes to a returned model are not
					// saved until it is assigned back through the setter.
					return JsonConvert.DeserializeObject<ProjectFilterModel>(ProjectFiltersString);
				}
				catch
				{
					return new ProjectFilterModel();
				}
			}
			set
			{
				ProjectFiltersString = JsonConvert.SerializeObject(value);
			}
		}

        /// <summary>
        /// An in-memory auto-property, not saved to the store, so it is false again on every
        /// launch.
        /// </summary>
        public static bool ShowingSpecialOffers { get; set; }

		public static bool WorkTodayEnabled
		{
			get
			{
				return AppSettings.GetValueOrDefault(WorkTodayEnabledKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(WorkTodayEnabledKey, value);
			}
		}

		public static string AttachFilesVideoRestore
		{
			get
			{
				// An empty string stands for nothing to restore.
				return AppSettings.GetValueOrDefault(AttachFilesVideoRestoreKey, string.Empty);
			}
			set
			{
				AppSettings.AddOrUpdateValue(AttachFilesVideoRestoreKey, value);
			}
		}

		/// <summary>
		/// Held as a double. Whole tick counts up to 2^53 round-trip exactly; a one-day interval is
		/// 864,000,000,000 ticks.
		/// </summary>
		public static double WorkTodayRecurrenceTicks
		{
			get
			{
				// Any exception thrown while reading from the store becomes 0 instead of reaching
				// the caller.
				try
				{
					return AppSettings.GetValueOrDefault(WorkTodayRecurrenceKey, 0.0);
				}
				catch
				{
					return 0;
				}
			}
			set
			{
				AppSettings.AddOrUpdateValue(WorkTodayRecurrenceKey, value);
			}
		}

		public static bool EnableFavoriteStores
		{
			get
			{
				return AppSettings.GetValueOrDefault(EnableFavoriteStoresKey, false);
			}
			set
			{
				AppSettings.AddOrUpdateValue(EnableFavoriteStoresKey, value);
			}
		}

		#endregion
	}
}
