/*
 * Acts as the app's shared hub: static fields hold the signed-in user, the survey and response
 * lists, the location and the platform helpers, and the lifecycle handlers keep them in step. The
 * constructor blocks while it loads stored models, wires the helpers and API events, builds the
 * root page and then calls CheckPageRestore. Push and geofence handlers either set PageRequest,
 * which CheckPageRestore turns into a navigation, or mark surveys and active responses as inside
 * or outside a place, then save them and report to the API. SetGeo attaches the position handler,
 * which updates the stored location, stops hourly timers when the user has moved away and sends
 * location logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Survey.Helper;
using talraRel.Helpers;
using Plugin.Settings;
using PCLStorage;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace talraRel
{
    public class App : Xamarin.Forms.Application
    {
        public const uint STORAGE_THRESHOLD_BYTES = 100000000u;
        public static readonly bool IS_BETA = false;
        public static readonly string IOS_APP_CENTER_ID = "YOUR_IOS_APP_CENTER_ID";
        public static readonly string ANDROID_APP_CENTER_ID = "YOUR_ANDROID_APP_CENTER_ID";
        public static readonly uint GEOLOCATION_INTERVAL_MS = 120000;
        /// <summary>
        /// Passed with GEOLOCATION_INTERVAL_MS as the distance argument every time OnStart or
        /// OnResume calls Geo.StartListening.
        /// </summary>
        public static double GEOLOCATION_INTERVAL_METERS = 0.0;
        public static readonly string MOST_RECENT_UPDATE_NOTES = "4.32.0";
        /// <summary>
        /// Starts at type load, so a track_user log waits one full GEOLOCATION_INTERVAL_MS after
        /// startup; start_app logs also pass when there is no previous position.
        /// </summary>
        public static DateTime LastLogTime = DateTime.Now;
        /// <summary>
        /// Reset to false in both OnStart and OnResume.
        /// </summary>
        public static bool IgnoreBackgroundTask = false;
        /// <summary>
        /// Gates CheckPageRestore on Android. The constructor turns it on, the recommended-surveys
        /// handler turns it on for Android, and CheckPageRestore turns it off once it acts on a
        /// request.
        /// </summary>
        public static bool RestoreStateEnabled = false;
        /// <summary>
        /// Set to true in OnResume and false in OnSleep; OnStart leaves it unchanged.
        /// </summary>
        public static bool IsInForeground = false;
        public static bool IsAndroid = false;
        /// <summary>
        /// Derived from IsAndroid alone, so any platform that is not Android counts as iOS here.
        /// </summary>
        public static bool IsIos { get { return !IsAndroid; } }
        /// <summary>
        /// Cleared by the position handler in SetGeo on the first real fix, which also logs a note
        /// to the API.
        /// </summary>
        public static bool IsFallbackLocationInUse = false;
        public static string ProfileImageString = "userplaceholder.png";
        public static App Instance;
        /// <summary>
        /// The getter creates an API the first time it is read, and again after null is assigned,
        /// so reads never return null.
        /// </summary>
        private static API _api; public static API Api { get { _api = _api ?? new API(); return _api; } set { _api = value; } }
        public static IDeviceInfoHelper DeviceInfo{get;set;}
        public static IIOHelper IOHelper { get; set; }
        public static ILogHelper LogHelper { get; set; }
        public static IGeolocator Geo { get; set; }
        public static IGAHelper GAHelper { get; set; }
        public static IWwwHelper WebHelper { get; set; }
        public static ICalendarHelper CalendarHelper { get; set; }
        public static Position Position { get; set; }
        public static Dictionary<string, MapSpan> MapSpans { get; set; }
        public static UserModel User { get; set; }
        public static RootPage RootPage{ get; set; }
        /// <summary>
        /// Becomes true the first time Surveys is assigned and stays true, even if the assigned
        /// value is null.
        /// </summary>
        private static bool _surveysavailable = false; public static bool SurveysAvailable { get { return _surveysavailable; } }
        private static SurveyListModel _surveys; public static SurveyListModel Surveys { get { return _surveys; } set { _surveys = value; _surveysavailable = true; } }
        /// <summary>
        /// Works like SurveysAvailable: any assignment to Responses, null included, sets it and
        /// nothing here clears it.
        /// </summary>
        private static bool _responsesavailable = false; public static bool ResponsesAvailable { get { return _responsesavailable; } }
        private static ResponseListModel _responses; public static ResponseListModel Responses { get { return _responses; } set { _responses = value; _responsesavailable = true; } }
        public static ProjectPlaceNotesListModel ProjectPlaceNotes { get; set; }
        public static S3ArchiveResponseListModel ArchiveResponses { get; set; }
        public static CalendarEventLookupModel CalendarLookup { get; set; }
        private static bool _upload_in_progress = false; public static bool UploadInProgress { get { return _upload_in_progress; } set { _upload_in_progress = value; } }
        private static bool _is_background_upload_in_progress = false; public static bool IsBackgroundUploadInProgress { get { return _is_background_upload_in_progress; } set { _is_background_upload_in_progress = value; } }
        public static string DeviceToken { get; set; }
        public static string Version { get; set; }
        /// <summary>
        /// Builds the label used as the note author and in crash attachments. For example, on
        /// Android with Version "1.2" it returns "Android Retail (v1.2)"; a null Version gives
        /// "Android Retail (v)".
        /// </summary>
        public static string GetAppVersionString(bool isAndroid)
        {
            var version = new StringBuilder();

            if (isAndroid)
            {
                version.Append("Android");
            }
            else
            {
                version.Append("iOS");
            }

            version.Append($" Retail (v{Version})");

            return version.ToString();
        }
        public static string UserType { get { return "Retailer"; } }
        public static string DeviceId { get; set; }
        public static string DeviceOsVersion { get; set; }
        public static string DeviceModel { get; set; }
        public static bool LogNextLocation { get; set; }
        public static bool SurveyRefreshInProgress { get; set; }
        public static bool NewAssignmentsAvailable { get; set; }
        public static bool NewProjectsListAvailable { get; set; }
        public static bool StorageSpaceErrorsHit { get; set; }
        public static DateTime LastStorageSpaceErrorNotification { get; set; }
        public static DateTime ConnectivityIssuesStart { get; set; }
        public static bool MediaDownloadInProgress { get; set; }

        /// <summary>
        /// One pending navigation request. Notification handlers set it and CheckPageRestore reads
        /// it, then clears it once it has dispatched.
        /// </summary>
        public static PageInfo PageRequest { get; set; }

        public event AppEventHandler EnterForeground;
        public event AppEventHandler EnterBackground;
        public static event AssignmentNotificationHandler OnAssignmentNotification;
        public static event EmptyHandler OnNewPageRequest;
        public static event MessageHandler OnNewMessage;

        public static bool ShouldAnimate { get { return true; } }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public static void OnAssignmentNotificationReceived(string pushMsg)
        {
            if (OnAssignmentNotification != null)
            {
                OnAssignmentNotification(pushMsg);
            }
        }

        /// <summary>
        /// Returns false when no handler is subscribed. With several handlers, the multicast call
        /// returns the last handler's result.
        /// </summary>
        public static bool OnNewMessageReceived(string author, string message)
        {
            var should_show_notification = false;
            if (OnNewMessage != null)
            {
                should_show_notification = OnNewMessage(author, message);
            }

            return should_show_notification;
        }

        /// <summary>
        /// A null or empty id is ignored. If the survey is already in memory, the page opens at
        /// once through CheckPageRestore. Otherwise OnNewPageRequest is raised and PageRequest
        /// stays set for the next CheckPageRestore call.
        /// </summary>
        public static void OnSurveyNotificationReceived(string survey_id, bool open_example_responses = false)
        {
            if (string.IsNullOrEmpty(survey_id)){ return; }

            PageRequest = new PageInfo
            {
                pageType = typeof(SurveyPage),
                data = new PageData
                {
                    survey_id = survey_id,
                    is_notification_survey = true,
                    open_example_responses = open_example_responses
                }
            };

            // CheckPageRestore is started without awaiting it, so this method returns before
            // navigation finishes.
            if (Surveys?.surveys != null && Surveys.surveys.FirstOrDefault(x => x._id == survey_id) != null)
            {
                App.Instance?.CheckPageRestore();
            }
            else
            {
                OnNewPageRequest?.Invoke();
            }
        }

        /// <summary>
        /// Queues a request to open the recommended places list. It restores at once only when both
        /// the surveys and their recommended_places are loaded; otherwise it raises
        /// OnNewPageRequest.
        /// </summary>
        public static void OnRecommendedSurveysNotificationReceived()
        {
            PageRequest = new PageInfo
            {
                pageType = typeof(SurveyPlacePage),
                data = new PageData
                {
                    is_recommended = true
                }
            };

            // On Android, CheckPageRestore skips requests while RestoreStateEnabled is false
            // unless they are flagged as notifications. Turning it on lets this request through.
            if (IsAndroid)
            {
                App.RestoreStateEnabled = true;
            }

            if (Surveys?.surveys != null && Surveys.recommended_places != null)
            {
                App.Instance?.CheckPageRestore();
            }
            else
            {
                OnNewPageRequest?.Invoke();
            }
        }

        /// <summary>
        /// As an async void handler, callers cannot await it or see its exceptions. It loads the
        /// stored survey list when none is cached. It restores the page when survey_id passes
        /// IsValidObjectId or some loaded survey lists the place; otherwise PageRequest stays set
        /// for a later CheckPageRestore.
        /// </summary>
        public static async void OnPlaceNotificationReceived(string place_id, string survey_id = null)
        {
            if (string.IsNullOrEmpty(place_id)) { return; }

            PageRequest = new PageInfo
            {
                pageType = typeof(PlaceDetailPage),
                data = new PageData
                {
                    place_id = place_id,
                    survey_id = survey_id,
                    is_notification_place = true
                }
            };

            Log.Write($"Place Notification received, id: {place_id}, App.Surveys?: {App.Surveys != null}, survey_id: {survey_id}");

            if (Surveys == null)
            {
                // Assigning through the Surveys property also sets SurveysAvailable, even when the
                // load returns null.
                Surveys = await Model.Load<SurveyListModel>(false);
            }

            // Any survey's places list is searched, not just the survey named by survey_id, so a
            // place id alone is enough when that place is cached.
            if (survey_id.IsValidObjectId() || (Surveys?.surveys != null && Surveys.surveys.AsNotNull().ToList().Exists(x => x.places.HasItems() && x.places.Exists(p => p._id == place_id))))
            {
                App.Instance?.CheckPageRestore();
            }
        }

        /// <summary>
        /// Marks every survey that lists the place as geo-triggered and records the entry time. It
        /// reports one location_entered per matching survey and may show a geo notification, then
        /// saves the survey list. After that it flags matching active responses that need silent
        /// validation as inside the geofence.
        /// </summary>
        public static async Task OnGeofenceEntered(string place_id, double latitude, double longitude)
        {
            // The stored list is loaded into this local only; App.Surveys is not filled from it
            // here.
            SurveyListModel surveys = App.Surveys;
            if (surveys == null)
            {
                surveys = await Model.Load<SurveyListModel>(false);
            }
            // Keeps each survey whose places include place_id. Surveys with no places are dropped
            // before the lookup.
            List<SurveyModel> updatedList = surveys?.surveys?.Where(x => {
                if (x.places.HasItems())
                {
                    var place = x.places.FirstOrDefault(y => y._id == place_id);
                    return (place != null);
                }
                return false;
            })?.ToList();
            // The place object comes from the first matching survey only and serves as the key
            // into current_geofences_entered; each survey's own copy is looked up again before it
            // is sent.
            var updatedPlace = updatedList?.FirstOrDefault()?.places.FirstOrDefault(p => p._id == place_id);
            if (updatedList != null && updatedList.Count > 0 && updatedPlace != null)
            {
                foreach (var survey in updatedList)
                {
                    survey.geo_triggered = true;
                }

                // keep track of which geofences we're currently inside
                if (surveys.current_geofences_entered == null)
                {
                    surveys.current_geofences_entered = new Dictionary<string, DateTime>();
                }
                // Re-entering a place overwrites its timestamp, so the map holds one entry per
                // place with the latest entry time.
                if (surveys.current_geofences_entered.ContainsKey(updatedPlace._id))
                {
                    surveys.current_geofences_entered[updatedPlace._id] = DateTime.UtcNow;
                }
                else
                {
                    surveys.current_geofences_entered.Add(updatedPlace._id, DateTime.UtcNow);
                }
                // Drops entries older than 24 hours. For example, a place entered 25 hours ago is
                // removed, while one entered 2 hours ago is kept. The rebuilt dictionary replaces
                // the old one.
                surveys.current_geofences_entered = surveys.current_geofences_entered.Where(x =>
                DateTime.Compare(x.Value, DateTime.UtcNow.Subtract(TimeSpan.FromDays(1))) > 0
                ).ToDictionary(i => i.Key, i => i.Value);

                // No location reports go out when no user is cached or stored.
                App.User = (App.User ?? await Model.Load<UserModel>(false));
                if (App.User != null)
                {
                    API api = App.Api ?? new API();
                    foreach (var survey in updatedList)
                    {
                        var surveyPlace = survey.places.AsNotNull().FirstOrDefault(p => p._id == place_id);
                        if (surveyPlace != null)
                        {
                            // The cached App.Position is preferred; the event's coordinates are
                            // used only when it is null.
                            api.SendLocation("location_entered", App.Position ?? new Position { Latitude = latitude, Longitude = longitude }, surveyPlace, survey);
                        }
                    }
                }

                if (surveys.ShouldShowGeoNotification(updatedList, place_id))
                {
                    surveys.ShowGeoNotification(updatedList, place_id);
                }
                // The survey list is saved before the response handling below, so the geo flags
                // and geofence map persist even if that part fails.
                await surveys.Save(true, false, null, "region_entered");

                if (updatedList.AsNotNull().Any(x => x.silent_geo_validation_required))
                {
                    // The loaded list is cached in App.Responses, which the loop below reads.
                    var responses = App.Responses ?? (App.Responses = await Model.Load<ResponseListModel>(true));
                    var refresh_needed = false;
                    foreach (var survey in updatedList.AsNotNull().Where(x => x.silent_geo_validation_required))
                    {
                        var project_place = survey.places.AsNotNull().FirstOrDefault(p => p._id == place_id);
                        if (project_place != null)
                        {
                            // GetActiveResponses is read from App.Responses, so when it is still
                            // null every survey is skipped, refresh_needed stays false and the
                            // save below is never reached with a null list.
                            var active_responses = App.Responses?.GetActiveResponses(survey, project_place);
                            if (active_responses == null) { continue; }
                            foreach (var active_survey in active_responses)
                            {
                                if (active_survey != null)
                                {
                                    if (!active_survey.should_upload) // don't bother if we're uploading it; server will ignore the factor_geo record
                                    {
                                        if (active_survey.validation_events == null)
                                        {
                                            active_survey.validation_events = new List<GeofenceValidationEvent>();
                                        }
                                        active_survey.validation_events.Add(new GeofenceValidationEvent()
                                        {
                                            event_reason = GeoValidationEventReason.geofence_entered,
                                            is_enter_event = true,
                                            event_time = DateTime.UtcNow
                                        });
                                    }
                                    // Set even for responses queued for upload, which get no
                                    // validation event.
                                    active_survey.user_in_geofence = true;
                                    refresh_needed = true;
                                }
                            }
                        }
                    }
                    if (refresh_needed)
                    {
                        // Saved only when at least one active response changed.
                        await App.Responses.Save(true, true, null, "region_entered");
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors OnGeofenceEntered for leaving a place, with some differences. Exits are reported
        /// first. The place leaves the geofence map, and the survey list is saved only if that
        /// place was recorded. The response list is loaded whether or not any survey needs silent
        /// validation. Running hourly timers are stopped with a notification.
        /// </summary>
        public static async Task OnGeofenceLeft(string place_id, double latitude, double longitude)
        {
            var surveys = App.Surveys;
            if (surveys == null)
            {
                surveys = await Model.Load<SurveyListModel>(false);
            }
            List<SurveyModel> updatedList = surveys?.surveys?.Where(x => {
                if (x.places.HasItems())
                {
                    var place = x.places.FirstOrDefault(y => y._id == place_id);
                    return (place != null);
                }
                return false;
            })?.ToList();
            var updatedPlace = updatedList?.FirstOrDefault()?.places.FirstOrDefault(p => p._id == place_id);
            if (updatedList != null && updatedList.Count > 0 && updatedPlace != null)
            {
                API api = App.Api ?? new API();
                foreach (var survey in updatedList)
                {
                    var surveyPlace = survey.places.AsNotNull().FirstOrDefault(p => p._id == place_id);
                    if (surveyPlace != null)
                    {
                        api.SendLocation("location_exited", App.Position ?? new Position { Latitude = latitude, Longitude = longitude }, surveyPlace, survey);
                    }
                }

                // keep track of which geofences we're currently inside
                if (surveys.current_geofences_entered != null && surveys.current_geofences_entered.ContainsKey(updatedPlace._id))
                {
                    surveys.current_geofences_entered.Remove(updatedPlace._id);
                    surveys.current_geofences_entered = surveys.current_geofences_entered.Where(x =>
                    DateTime.Compare(x.Value, DateTime.UtcNow.Subtract(TimeSpan.FromDays(1))) > 0
                    ).ToDictionary(i => i.Key, i => i.Value);
                    await surveys.Save(true, false, null, "region_left");
                }

                // automatic response upload validation
                var responses = App.Responses ?? (App.Responses = await Model.Load<ResponseListModel>(true));
                // Unlike the entry handler, this loop is not guarded by an Any check; it simply
                // finds no surveys when none need silent validation.
                var refresh_needed = false;
                foreach (var survey in updatedList.AsNotNull().Where(x => x.silent_geo_validation_required))
                {
                    var project_place = survey.places.AsNotNull().FirstOrDefault(p => p._id == place_id);
                    if (project_place != null)
                    {
                        var active_responses = App.Responses?.GetActiveResponses(survey, project_place);
                        if (active_responses == null) { continue; }
                        foreach (var active_survey in active_responses)
                        {
                            if (active_survey != null)
                            {
                                if (!active_survey.should_upload)
                                { // don't bother if we're uploading it; server will ignore the factor_geo record
                                    if (active_survey.validation_events == null)
                                    {
                                        active_survey.validation_events = new List<GeofenceValidationEvent>();
                                    }
                                    active_survey.validation_events.Add(new GeofenceValidationEvent()
                                    {
                                        event_reason = GeoValidationEventReason.geofence_exited,
                                        is_enter_event = false,
                                        event_time = DateTime.UtcNow
                                    });
                                    // Only hourly responses with a running timer are stopped.
                                    // AddTimerEvent is awaited before the notification, so the
                                    // user is told after the stop is recorded.
                                    if (active_survey.is_hourly && active_survey.hourly_timer_enabled)
                                    {
                                        await active_survey.AddTimerEvent(TimerValidationEventReason.geofence_exited, false);
                                        // send a push if we stop the timer
                                        var userInfo = new Dictionary<string, string> { { "type", "OpenResponse" }, { "ResponseId", active_survey._id } };
                                        App.DeviceInfo?.ShowNotification($"Timer for your assignment {active_survey.title} is stopped due to location changes.", userInfo);
                                    }
                                }
                                // Cleared for every active response at the place, including those
                                // already queued for upload.
                                active_survey.user_in_geofence = false;
                                refresh_needed = true;
                            }
                        }
                    }
                }
                if (refresh_needed)
                {
                    await App.Responses.Save(true, true, null, "region_left");
                }
            }
        }

        /// <summary>
        /// Runs once per launch as the Xamarin.Forms entry point. Instance is set first, so static
        /// handlers can reach this object. The user, archive and calendar models are loaded
        /// synchronously through Task.Run and Wait, so construction blocks until storage has been
        /// read.
        /// </summary>
        public App()
        {
            Instance = this;
            Position = new Position();
            LogHelper = DependencyService.Get<ILogHelper>();
            RestoreStateEnabled = true;
            // Fixes number and date formatting to en-US on every thread created later.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US") { };
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US") { };

            // The API target chosen on the debug page persists and applies from the next start.
            DebugPage.ApplyTarget(Helpers.Settings.APITarget, Helpers.Settings.APICustomTarget);
            if (Api == null) { Api = new API(); }

            // A fresh UserModel stands in first. If it is not logged in, the stored user replaces
            // it, and that may be null when nothing was saved.
            if (User == null)
            {
                User = new UserModel();
                if (!User.IsLoggedIn())
                {
                    var userTask = Task.Run(async () => await Model.Load<UserModel>(false));
                    userTask.Wait();
                    User = userTask.Result;
                }

            }

            if (ArchiveResponses == null)
            {
                var archiveResponsesTask = Task.Run(async () => await Model.Load<S3ArchiveResponseListModel>(false));
                archiveResponsesTask.Wait();
                ArchiveResponses = archiveResponsesTask.Result;
            }

            if (CalendarLookup == null)
            {
                var calendarLookupTask = Task.Run(async () => await Model.Load<CalendarEventLookupModel>(false));
                calendarLookupTask.Wait();
                CalendarLookup = calendarLookupTask.Result;
            }

            // A null user leaves the API token null.
            Api.Token = User?.token;
            if (Api.AppVersion == null)
            {
                // Version is copied only when the API has no version yet, so a value set earlier
                // is kept.
                Api.AppVersion = Version;
            }

            if (!IsAndroid) // android callsback setgeo when its ready
            {
                SetGeo(DependencyService.Get<IGeolocator>());
            }
            DeviceInfo = DependencyService.Get<IDeviceInfoHelper>();
            IOHelper = DependencyService.Get<IIOHelper>();
            GAHelper = DependencyService.Get<IGAHelper>();
            CalendarHelper = DependencyService.Get<ICalendarHelper>();
            MapSpans = new Dictionary<string, MapSpan>();
            MapSpans["map"] = Settings.LastMapSpan;
            // Uses a file named after the user id with ".jpg" in local storage when one exists,
            // checked synchronously through Result; otherwise the placeholder image. With no user,
            // the placeholder is used.
            ProfileImageString = User != null && FileSystem.Current.LocalStorage.CheckExistsAsync(User._id + ".jpg").Result == ExistenceCheckResult.FileExists
                ? FileSystem.Current.LocalStorage.Path + "/" + User._id + ".jpg"
                : "userplaceholder.png";
            // Each survey refresh from the API resets device geofencing to the refreshed list's
            // nearby places.
            API.OnSurveysRefreshed += (surveys) =>
            {
                DeviceInfo?.SetGeofencing(surveys.nearby_places);
            };
            // A new projects list resets geofencing from the cached Surveys, but only when both
            // the surveys and the device helper exist.
            API.OnNewProjectsListAvailable += () =>
            {
                if (Surveys != null && DeviceInfo != null)
                {
                    DeviceInfo.SetGeofencing(Surveys.nearby_places);
                }
            };
            // The root page must exist before CheckPageRestore runs, which is last and not
            // awaited.
            MainPage = new RootPage();
            RootPage = (RootPage)MainPage;
            CheckPageRestore();
        }

        /// <summary>
        /// Replaces the active locator. The old one stops listening before the handler is attached
        /// to the new one. Each call adds a fresh PositionChanged handler to the locator it
        /// receives.
        /// </summary>
        public static void SetGeo(IGeolocator locator)
        {
            if (Geo != null)
            {
                Geo.StopListening();
            }
            Geo = locator;
            Geo.PositionChanged += async (sender, e) =>
            {
                // The previous position is kept so the logging step below can tell whether there
                // was any earlier position.
                var oldPosition = Position;
                Position = e.Position;
                Settings.LastLatitude = e.Position.Latitude;
                Settings.LastLongitude = e.Position.Longitude;
                // The last fix is persisted to settings as well as kept in memory.
                Settings.LastLocationTimestamp = e.Position.Timestamp.UtcDateTime;

                if (IsFallbackLocationInUse)
                {
                    Log.DebugWrite("App.Geo.PositionChanged()-> Position updated, no longer using fallback position");
                    // Coordinates go into the note payload only when both are non-zero; otherwise
                    // the payload is null.
                    var translationPayload = (Position != null && Position.Latitude != 0 && Position.Longitude != 0) ? new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("latitude", Position.Latitude.ToString()), new KeyValuePair<string, string>("longitude", Position.Longitude.ToString()) } : null;
                    Api.LogLocalNotification(new UserNoteModel()
                    {
                        text = $"App position updated, no longer using fallback position. New position: ({Position.Latitude},{Position.Longitude})",
                        note_type = "note",
                        user_id = User?._id,
                        author = GetAppVersionString(IsAndroid),
                        converted_payload = translationPayload != null ? translationPayload.ToArray() : null
                    });
                    IsFallbackLocationInUse = false;
                }

                // check for responses whose timers are active that are no longer nearby, if so, stop their timers and notify the user via a local notification
                if (Responses == null)
                {
                    // Loaded from storage on demand and cached in App.Responses for later fixes.
                    Responses = await Model.Load<ResponseListModel>(true);
                }
                if (Responses != null)
                {
                    var in_progress_responses = Responses.active_responses;
                    foreach (var response in in_progress_responses)
                    {
                        // Stops an hourly response's running timer when PlaceModel.FlatEarth
                        // between its place and the new fix exceeds 1000, then tells the user with
                        // a notification that opens that response.
                        if (response.is_hourly && response.hourly_timer_enabled && response.is_timer_active && PlaceModel.FlatEarth(response.place.latitude, response.place.longitude, e.Position.Latitude, e.Position.Longitude) > 1000)
                        {
                            await response.AddTimerEvent(TimerValidationEventReason.away_from_store, false);
                            var userInfo = new Dictionary<string, string> { { "type", "OpenResponse" }, { "ResponseId", response._id } };
                            App.DeviceInfo?.ShowNotification($"Timer for your assignment {response.title} is stopped due to location changes.", userInfo);
                        }
                    }
                }

                // OnStart and OnResume set LogNextLocation. The first fix after that sends
                // start_app when there was no earlier position or the interval has passed;
                // otherwise the flag stays set and a later fix sends it.
                if (LogNextLocation)
                {
                    if (oldPosition == null || HasEnoughTimePassedForLog())
                    {
                        LogNextLocation = false;
                        LastLogTime = DateTime.Now;
                        Api.SendLocation("start_app", e.Position);
                    }
                }
                else if (HasEnoughTimePassedForLog() && User != null && User.is_sketch)
                {
                    LastLogTime = DateTime.Now;
                    Api.SendLocation("track_user", e.Position);
                }
            };
        }

        /// <summary>
        /// Compares elapsed local time since LastLogTime with the interval. For example, with
        /// 120000 ms, a log 90 seconds ago returns false and one 2 minutes ago returns true.
        /// </summary>
        private static bool HasEnoughTimePassedForLog()
        {
            return (DateTime.Now - LastLogTime).TotalMilliseconds >= GEOLOCATION_INTERVAL_MS;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Both platform ids go in one App Center string, and the library uses the entry for
            // the running platform.
            AppCenter.Start($"ios={IOS_APP_CENTER_ID};android={ANDROID_APP_CENTER_ID};", typeof(Analytics), typeof(Crashes));
            if (User != null && !string.IsNullOrEmpty(User._id))
            {
                AppCenter.SetUserId(User._id);
            }
            // The attachment is built when a crash report is sent, so it reflects the user and
            // version at that moment rather than at start.
            Crashes.GetErrorAttachments = (report) =>
            {
                var str = new StringBuilder();

                if (User != null)
                {
                    str.AppendLine($"User email: {User.email}");
                    str.AppendLine($"User id: {User._id}");
                }

                str.AppendLine($"App: {App.GetAppVersionString(IsAndroid)}");

                return new[] { ErrorAttachmentLog.AttachmentWithText(str.ToString(), "user_info.txt") };
            };
            App.IgnoreBackgroundTask = false;
            Log.Write("App.OnStart()-> Starting, version: {0}, notification token {1}", Version, App.DeviceToken);

            // Only iOS starts listening here; Android calls SetGeo and handles listening on its
            // own.
            if (!IsAndroid)
            {
                if (Geo?.IsListening != true)
                {
                    LogNextLocation = true;
                    Geo.StartListening(GEOLOCATION_INTERVAL_MS, GEOLOCATION_INTERVAL_METERS);
                }
            }
        }

        /// <summary>
        /// Clears IgnoreBackgroundTask, marks the app as foreground and, on iOS, restarts location
        /// listening with a pending start log. It then notifies EnterForeground subscribers.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            App.IgnoreBackgroundTask = false;
            App.IsInForeground = true;

            if (!IsAndroid)
            {
                if (Geo?.IsListening != true)
                {
                    LogNextLocation = true;
                    Geo.StartListening(GEOLOCATION_INTERVAL_MS, GEOLOCATION_INTERVAL_METERS);
                }
            }

            if (EnterForeground != null)
            {
                EnterForeground(this);
            }
        }

        /// <summary>
        /// Marks the app as background and, on iOS only, stops listening so no location updates
        /// arrive while asleep, then notifies EnterBackground subscribers.
        /// </summary>
        protected override void OnSleep()
        {
            base.OnSleep();
            App.IsInForeground = false;

            if (!IsAndroid)
            {
                if (Geo?.IsListening == true)
                {
                    Geo.StopListening();
                }
            }

            if (EnterBackground != null)
            {
                EnterBackground(this);
            }
        }

        /// <summary>
        /// Opens the page described by PageRequest. On Android it runs only while
        /// RestoreStateEnabled is true or for notification requests; for example, on Android with
        /// it false, a non-notification request is skipped and kept. A missing login or response
        /// list returns early and leaves the request set. After dispatch the request is cleared,
        /// even for page types not handled here.
        /// </summary>
        public async Task CheckPageRestore()
        {
            var disableForAndroid = IsAndroid && !RestoreStateEnabled;
            if (PageRequest != null)
            {
                if (disableForAndroid == false || PageRequest.is_notification)
                {
                    // Turned off before any restore, so later non-notification requests on Android
                    // are skipped until something turns it on again.
                    RestoreStateEnabled = false;
                    if (User == null)
                    {
                        User = await Model.Load<UserModel>(false);
                    }

                    if (User?.IsLoggedIn() != true)
                    {
                        Log.Write("App.CheckPageRestore()-> Couldn't restore page, user not logged in");
                        return;
                    }

                    if (Responses == null)
                    {
                        Responses = await Model.Load<ResponseListModel>(true);
                        // The update notice is raised after the load even when the load returns
                        // null.
                        ResponseListModel.ResponseListUpdated();
                        // Only the survey page may restore without a response list.
                        if (Responses == null && PageRequest.pageType != typeof(SurveyPage))
                        {
                            Log.Write("App.CheckPageRestore()-> Couldn't restore response list");
                            return;
                        }
                    }

                    if (PageRequest.pageType == typeof(SectionPage))
                    {
                        var restorableData = PageRequest.data;
                        if (restorableData != null)
                        {
                            await SectionPage.RestorePage(restorableData);
                        }
                    }
                    else if (PageRequest.pageType == typeof(ResponsePage))
                    {
                        var restorableData = PageRequest.data;
                        if (restorableData != null)
                        {
                            await ResponsePage.RestorePage(restorableData);
                        }
                    }
                    else if (PageRequest.pageType == typeof(InventoryPage))
                    {
                        var restorableData = PageRequest.data;
                        if (restorableData != null)
                        {
                            await InventoryPage.RestorePage(restorableData);
                        }
                    }
                    else if (PageRequest.pageType == typeof(InventoryDetailPage))
                    {
                        var restorableData = PageRequest.data;
                        if (restorableData != null)
                        {
                            await InventoryDetailPage.RestorePage(restorableData);
                        }
                    }
                    else if (PageRequest.pageType == typeof(PlaceDetailPage))
                    {
                        if (PageRequest.data != null)
                        {
                            await PlaceDetailPage.RestorePage(PageRequest.data.place_id, PageRequest.data.survey_id);
                        }
                    }
                    else if (PageRequest.pageType == typeof(SurveyPlacePage))
                    {
                        if (PageRequest.data != null)
                        {
                            if (PageRequest.data.is_recommended)
                            {
                                await SurveyPlacePage.RestoreRecommendedPage();
                            }
                        }
                    }
                    else if (PageRequest.pageType == typeof(SurveyPage))
                    {
                        if (PageRequest.data != null)
                        {
                            // The survey list is loaded synchronously here, and the assignment
                            // also sets SurveysAvailable.
                            if (Surveys == null)
                            {
                                var surveysTask = Task.Run(async () => await Model.Load<SurveyListModel>(false));
                                surveysTask.Wait();
                                Surveys = surveysTask.Result;
                            }

                            var updatedSurvey = Surveys?.surveys.AsNotNull().FirstOrDefault(x => x._id == PageRequest.data.survey_id);
                            if (updatedSurvey != null)
                            {
                                // Message surveys open as a message page, linear ones use the page
                                // without places, and all others use the standard survey page with
                                // the example-responses option.
                                if (updatedSurvey.is_msg)
                                {
                                    await MessagePage.RestorePage(updatedSurvey);
                                }
                                else if (updatedSurvey.is_linear)
                                {
                                    await SurveyPage_NoPlaces.RestorePage(updatedSurvey);
                                }
                                else
                                {
                                    await SurveyPage.RestorePage(updatedSurvey, PageRequest.data.open_example_responses);
                                }
                            }
                            else
                            {
                                // A missing survey shows a message only for notification requests;
                                // other requests close silently.
                                if (PageRequest.data.is_notification_survey)
                                {
                                    await HomePage.ShowRecommendedProjectsMessage("The project mentioned in the push notification is currently unavailable.");
                                }
                            }
                        }
                    }
                    else if (PageRequest.pageType == typeof(UploadPage))
                    {
                        await UploadPage.RestorePage();
                    }
                    else if (PageRequest.pageType == typeof(ProfilePage))
                    {
                        await ProfilePage.RestorePage();
                    }
                    else if (PageRequest.pageType == typeof(AttachFilesPage))
                    {
                        await AttachFilesPage.RestorePage(PageRequest.data);
                    }
                    PageRequest = null;
                }
            }
        }

        /// <summary>
        /// uwp is ignored; every non-Android platform gets the iOS value.
        /// </summary>
        public static T OnPlatform<T>(T ios, T android, T uwp)
        {
            if (!IsAndroid)
            {
                return ios;
            }
            return android;
        }

        /// <summary>
        /// Handler shapes for the events above. MessageHandler's bool result becomes the value
        /// returned by OnNewMessageReceived.
        /// </summary>
        public delegate Task EmptyHandlerAsync();
        public delegate void EmptyHandler();
        public delegate void AppEventHandler(App sender);
        public delegate void AssignmentNotificationHandler(string pushMsg);
        public delegate void IdHandler(string id);
        public delegate void BoolHandler(bool b);
        public delegate bool MessageHandler(string author, string message);
    }
}
