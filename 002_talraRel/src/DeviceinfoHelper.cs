/*
 * Declares the platform-facing contracts that shared code calls for device facts and native
 * services: an OS version check, the notification kinds passed to NotifyOS, the keys for stored
 * values, and IDeviceInfoHelper. IDeviceInfoHelper gathers storage and file queries, permissions
 * and settings, geofencing, notifications, calendar, clipboard, credentials, maps, travel time and
 * app launching behind one interface, so each platform supplies its own implementation. Calls such
 * as media access, calendar entry, push status and travel time return a Task.
 */
using talraRel.Controls;
using talraRel.Standard;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public interface IDeviceOSVersion
    {
        bool BelowLollipop();
    }

    /// <summary>
    /// Chosen as the first argument of NotifyOS. The data that goes with it is an untyped object,
    /// so sender and receiver must agree on its shape for each kind.
    /// </summary>
    public enum OSNotificationType
    {
        PAGE_CHANGE,
        GET_PENDING_MEDIA,
        CONSUME_PENDING_MEDIA,
        PAGE_APPEAR,
        PAGE_DISAPPEAR
    }

    /// <summary>
    /// Keys for GetStoredValue and SetStoredValue. An optional extra string is passed alongside the
    /// key.
    /// </summary>
    public enum StoredValueType
    {
        EMAIL,
        PASSWORD,
        Googl_UserID
    }

    public interface IDeviceInfoHelper
    {
        int GetVersionNumber();
        string GetVersionName();
        bool IsLowOnStorage();
        long GetFileSize(string fileName);
        DateTime GetFileLastModified(string filePath);
        bool IsCameraAllowed();
        Task<bool> RequestAccessToMedia();
        long GetAvailableStorageBytes();
        long GetTotalStorageBytes();
        long GetAppStorageBytes();
        /// <summary>
        /// Omitting pageType opens the LOCATION page.
        /// </summary>
        void LaunchApplicationSettings(SettingsPageType pageType = SettingsPageType.LOCATION);
        string GetExternalFolder();
        void NotifyOS(OSNotificationType type, object data);
        string GetBundlePath();
        bool CanOpenUrl(string url);
        /// <summary>
        /// Setting takes an ObservableCollection, while removal takes a List of the same PlaceModel
        /// type.
        /// </summary>
        void SetGeofencing(System.Collections.ObjectModel.ObservableCollection<PlaceModel> places);
        void RemoveGeofencing(List<PlaceModel> places);
        void ScheduleBackgroundFetch();
        /// <summary>
        /// NOTE:
        /// There is a known issue where scheduled iOS notifications don't show in the Notification Center 
        /// if Background App Refresh == OFF 
        /// (this option is in "Settings" -> "General" -> "Background App Refresh" for the app). 
        /// This seems to be fixed in iOS 12 so you can schedule notifications even with Background App Refresh off.
        /// </summary>
        void ScheduleNotification(string text, double secondsFromNow, string survey_id = null, string place_id = null);
        Task<bool> IsPushEnabled();
        void ShowNotification(string text, Dictionary<string, string> extras = null, string title = null);
        /// <summary>
        /// Takes the same survey_id and place_id pair that ScheduleNotification accepts as optional
        /// arguments.
        /// </summary>
        void CancelNotification(string survey_id, string place_id);
        Task<bool> AddToNativeCalendar(AssignmentModel assignment);
        Task<bool> AddToNativeCalendar(DateTime date, string title, string location);
        bool IsWebImagePreviewSupported();
        bool IsInBackground();
        void CopyToClipboard(string content);
        string GetSharedPreferenceValue(string key);
        void CheckMapAvailability(Action<bool> callback);
        double MeasureTextSize(string text, double width, double fontSize, string fontName = null, double padding = 0);
        /// <summary>
        /// The Obsolete attribute has no error flag, so callers only get a compiler warning and the
        /// member stays part of the contract.
        /// </summary>
        [Obsolete("Removing this for now due to use case complaints / not being useful")]
        Task MoveMediaToPublicFolder(List<string> files);
        string GetStoredValue(StoredValueType type, string extra = null);
        void SetStoredValue(StoredValueType type, string value, string extra = null);
        void AttemptCredentialRestore(Action<Dictionary<string, string>> credentialCallback);
        void StoreCredentials(Dictionary<string, string> credentials);
        void OpenUri(Uri uri);
        Task<ImageSource> GetMapThumbnail(PlaceModel place);
        void SetBusyIndicator(bool is_busy);
        bool IsiPhoneX();
        void Vibrate(int ms);
        string GetPushNotificationType();
        bool IsAirplaneModeEnabled();
        Task<TravelEstimateModel> CalculateTravelTime(List<Position> locations);
        Task<BarcodeScanTestModel> ScanTest();
        bool IsOtherAppInstalled();
        void OpenOtherApp();
        void UninstallRetail(string message);
        Task<string> GetCaptcha();
        void ShowDirections(double latitude, double longitude);
    }
}
