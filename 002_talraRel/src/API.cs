/*
 * Wraps the app's REST backend in one class. Static Request* methods pair a server call with
 * updates to shared App state, local saves and static events. Instance methods each map to one
 * endpoint and go through the private Execute helper, which adds the auth token and app headers,
 * sends JSON for POST, PUT and PATCH, and turns HTTP failures into default or empty results.
 * Survey data flows from GetSurveys into CheckProjectsListAvailable, which asks CheckUpdates what
 * changed, fetches those surveys and hands them to SyncUpdates. IsConnected probes the API host
 * before many calls, and the nested GoogleApi calls outside endpoints through ExecuteExternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CarouselView.FormsPlugin.Abstractions;

using Newtonsoft.Json;

using PCLStorage;

using Plugin.Connectivity;

using Polly;
using Polly.Retry;

using Xamarin.Forms;

using ModernHttpClient;


using Plugin.Settings;

using talraRel.Helpers;

using Survey.Helper;


namespace talraRel
{
    /// <summary>
    /// Static members reach the instance through App.Api, which RefreshSurveys creates if it is
    /// missing. Token and AppVersion live on the instance, so whichever instance makes a request
    /// decides the x-auth-token header and the cached-version check.
    /// </summary>
    public class API
    {
        public const string GEOFENCE_ENTERED_IDENTIFIER = "location_entered";
        public const string GEOFENCE_EXITED_IDENTIFIER = "location_exited";

        /// <summary>
        /// Minimum gap between update checks in CheckProjectsListAvailable. A check runs only once
        /// DateTime.Now minus the survey list's last_checked reaches these 60 seconds.
        /// </summary>
        public static TimeSpan UPDATE_SURVEYS_SPAN = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Ids that CheckUpdates reported as updated but could not find in the local survey list.
        /// CheckProjectsListAvailable unions them into the ids it fetches. No method in this class
        /// removes entries from this shared list.
        /// </summary>
        public static List<string> PendingNewSurveyIds = new List<string>();

        /// <summary>
        /// Set to the requested id list while GetSurveyUpdates has its POST in flight and set back
        /// to null once that request returns. Other code can read it to see which surveys are being
        /// refreshed at that moment.
        /// </summary>
        public static List<string> ActiveSurveyUpdatesIds = null;

        /// <summary>
        /// Re-entrancy guard for CheckProjectsListAvailable. It is set before the first await and
        /// cleared at the end of the check, so an overlapping call sees true, skips the whole check
        /// and returns null.
        /// </summary>
        private static bool CheckUpdatesInProgress = false;

        public static bool VERBOSE_NETWORK = false;

        /// <summary>
        /// Prefix for every relative url passed to Execute. Its host is also what IsConnected and
        /// IsConnectedWifi probe, so changing it moves both the requests and the reachability test.
        /// </summary>
        public static string ROOT_URL = "https://app-api-v4.example/api/";

        public static string WEB_APP_ROOT_URL = "https://app.example";


        public delegate void SurveysEventHandler(SurveyListModel surveys);
        /// <summary>
        /// Backing field for the Google property, created on first access.
        /// </summary>
        private API.GoogleApi _google;
        #region SurveyMethods
        /// <summary>
        /// Raised by RefreshSurveys with App.Surveys, only after both the full list fetch and the
        /// update check have finished.
        /// </summary>
        public static event API.SurveysEventHandler OnSurveysRefreshed;
        /// <summary>
        /// Raised at the start of GetSurveys, before the cached list is even loaded, so listeners
        /// learn of a refresh even if it ends up using the cache.
        /// </summary>
        public static event App.EmptyHandler OnSurveysRefreshedStarted;
        public static event App.EmptyHandler OnNewProjectsListAvailable;
        public static event App.EmptyHandler OnSurveysChanged;
        /// <summary>
        /// Raised just before the update POST in GetSurveyUpdates with the requested ids. The
        /// matching Ended event carries the ids actually returned, or an empty list when nothing
        /// came back.
        /// </summary>
        public static event API.SurveyIdsHandler OnSurveyUpdatesStartedEvent;
        public static event API.SurveyIdsHandler OnSurveyUpdatesEndedEvent;

        /// <summary>
        /// Runs a full refresh and reports whether it fetched from the server. force defaults to
        /// true here, unlike GetSurveys, so callers refetch unless they opt out.
        /// </summary>
        public static async Task<bool> RefreshSurveys(bool force = true, bool countProcess = false) {
            string trackedSectionName = "survey_refresh_full";
            // Creates the shared API instance on first use, because everything below goes through
            // App.Api.
            App.Api = App.Api ?? new API();
            // The timing helper is disposed at the end of the using block, so the timing it
            // reports covers both the list fetch and the update check.
            using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("Survey", time, "Refresh", "Full"); }, trackedSectionName)) {
                // App.Surveys must be assigned before the next line, because
                // CheckProjectsListAvailable reads last_checked and the survey list from
                // App.Surveys rather than from a parameter.
                App.Surveys = await App.Api.GetSurveys(App.Position, force, countProcess);
                await App.Api.CheckProjectsListAvailable();
            }

            OnSurveysRefreshed?.Invoke(App.Surveys);

            // True only when GetSurveys replaced the cached list with a server response during
            // this refresh.
            return App.Surveys.updated_during_refresh;
        }

        /// <summary>
        /// Removes a survey locally and then asks the server to delete it. A null survey, or a
        /// missing list, makes it return without doing anything.
        /// </summary>
        public static async Task RequestDeleteSurvey(SurveyModel survey) {
            if (App.Surveys == null || App.Surveys.surveys == null || survey == null) {
                return;
            }

            Log.Write("App.RequestDeleteSurvey()-> Survey Delete {0}", survey._id);
            TrackingHelper.TrackEvent("Survey", "Delete", null, new Dictionary<string, string> {
                { "survey_id", survey._id }
            });

            // The list is changed, listeners are told and the change is saved before the server
            // call. DeleteSurvey discards its own failures, so the local removal stands even when
            // the request fails or the device is offline.
            App.Surveys.surveys.Remove(survey);
            OnSurveysChanged?.Invoke();

            await App.Surveys.Save(true, false, null, "request_delete");
            await App.Api.DeleteSurvey(survey);
        }

        /// <summary>
        /// Marks a place's response as deleted, archives it, and drops it from the local response
        /// list. It returns false without side effects when survey, place or App.Responses is null;
        /// otherwise it returns true.
        /// </summary>
        public static async Task<bool> RequestDeleteResponse(SurveyModel survey, PlaceModel place, AssignmentModel assignment) {
            if (survey == null || place == null || App.Responses == null) {
                return false;
            }
            Log.Write("App.RequestDeleteResponse()-> Survey Response Delete {0}-{1}, a:{2}", survey._id, place._id, assignment?._id);
            TrackingHelper.TrackEvent("Survey", "Response", "Delete", new Dictionary<string, string> {
                { "survey_id", survey._id },
                { "place_id", place._id },
                { "assignment_id", assignment?._id }
            });

            // StartOrContinue returns the in-progress response for this survey, place and
            // assignment, or starts one. Passing "none" is its last argument as given here.
            SurveyModel response = await App.Responses.StartOrContinue(survey, place, assignment, App.Position, App.User, "none");

            if (response != null) {
                response.is_deleted = true;
                // CreateResponse takes its snapshot after is_deleted is set, so the archived copy
                // carries the deleted flag.
                ResponseModel locationResponse = response.CreateResponse();

                // When online, the deleted response goes to S3 through ArchiveS3; offline, it is
                // archived locally with Archive(true, true).
                if (await App.Api.IsConnected()) {
                    await locationResponse.ArchiveS3(true);
                } else {
                    await locationResponse.Archive(true, true);
                }
            }

            // Rebuilds the list without this response, using the Delete extension, and replaces
            // App.Responses.responses with a new List.
            App.Responses.responses = App.Responses.responses.Delete(response).ToList();

            Log.Write("App.RequestDeleteResponse()-> Responses modified from Delete, remaining responses: {0}", App.Responses.responses.Count);

            // The list is saved first and listeners are notified afterwards, so handlers that
            // reload from storage see the removal.
            await App.Responses.Save(false, true, null, "request_delete_response");
            OnSurveysChanged?.Invoke();
            ResponseListModel.ResponseListUpdated();
            return true;
        }

        /// <summary>
        /// Polls the server for changes and, when there are any, fetches the affected surveys and
        /// merges them into App.Surveys. It returns the CheckUpdatesModel from the server, or null
        /// when the check is skipped or the device is offline.
        /// </summary>
        public async Task<CheckUpdatesModel> CheckProjectsListAvailable() {
            CheckUpdatesModel updates = null;

            // App.Surveys?.last_checked is null only when App.Surveys itself is null. Example:
            // last_checked 10:00:00 and now 10:00:45 gives 45 s, below the 60 s span, so nothing
            // runs and null is returned. At 10:01:00 the check proceeds.
            if (App.Surveys?.last_checked != null && !CheckUpdatesInProgress && (DateTime.Now - App.Surveys.last_checked >= API.UPDATE_SURVEYS_SPAN)) {
                Log.Write("App.CheckProjectsListAvailable()-> Starting should update check");
                CheckUpdatesInProgress = true;
                // Remembers that a log upload reset last_checked, so the else branch below still
                // saves the survey list when no sync happens.
                var force_logs_upload = false;
                // Stays at default(DateTime) when offline; it becomes the time passed to
                // SyncUpdates.
                var last_checked_check_time = default(DateTime);

                bool isConnected = await App.Api.IsConnected();

                if (isConnected) {
                    updates = await App.Api.CheckUpdates();

                    last_checked_check_time = DateTime.Now;

                    // There is something to fetch when the server reports updated surveys, new
                    // revisions, or surveys that are no longer published.
                    App.NewProjectsListAvailable = updates.HasSurveyUpdates() || updates.HasNewRevisions() || updates.unpublished_surveys.HasItems();

                    Settings.WorkTodayEnabled = updates.allow_work_today_request;

                    var work_today_time = updates.work_today_recurrence_time;
                    // The recurrence time is stored as ticks. For example, a 9-hour TimeSpan is
                    // saved as 324,000,000,000 ticks.
                    Settings.WorkTodayRecurrenceTicks = work_today_time.Ticks;

                    // A server request for logs clears the flag on the model, stamps this check
                    // time as both last_checked and last_updated, and starts the log upload.
                    if (updates.force_logs_upload) {
                        Log.DebugWrite("App.CheckProjectsListAvailable()-> Uploading Logs");
                        updates.force_logs_upload = false;
                        App.Surveys.last_checked = last_checked_check_time;
                        App.Surveys.last_updated = last_checked_check_time;
                        force_logs_upload = true;
                        S3Utilities.UploadLogs();
                    }

                    // Payout availability is copied from the server on every connected check.
                    if (updates != null) {
                        Settings.PayoutAvailable = updates.payout_available;
                    } else {
                        Settings.PayoutAvailable = false;
                    }
                }

                Log.Write("App.CheckProjectsListAvailable()-> END should update check, result: {0}", App.NewProjectsListAvailable);

                // On beta builds only, a missing update result is reported as a handled warning
                // along with the connection state.
                if (updates == null && App.IS_BETA) {
                    TrackingHelper.TrackHandledException(
                        new ArgumentException("Updates check was null during check projects list"), 
                        new Dictionary<string, string> {
                            { "is_connected", isConnected.ToString() },
                            { "list_available", App.NewProjectsListAvailable.ToString() }
                        },
                        TrackingHelper.ExceptionSeverity.WARNING);
                }
                if (App.Surveys.surveys == null && App.IS_BETA) {
                    TrackingHelper.TrackHandledException(
                        new ArgumentException("Surveys was null during check projects list"),
                        new Dictionary<string, string> {
                            { "is_connected", isConnected.ToString() },
                            { "list_available", App.NewProjectsListAvailable.ToString() }
                        },
                        TrackingHelper.ExceptionSeverity.WARNING);
                }

                // Starts empty so SyncUpdates receives an empty list rather than null when there
                // are no ids to fetch.
                List<SurveyModel> surveysFetched = new List<SurveyModel>();
                if (App.NewProjectsListAvailable && updates != null && App.Surveys.surveys != null) {
                    // Begins with every local survey that CheckUpdates flagged with
                    // update_available.
                    var surveyUpdateIds =  App.Surveys.surveys.Where(survey => survey.update_available).Select(survey => survey._id);
                    // Adds the surveys behind revoked assignments. Union also drops duplicate ids.
                    if (updates.revoked_assignments.HasItems()) {
                        surveyUpdateIds = surveyUpdateIds.AsNotNull().Union(updates.revoked_assignments.Select(x => x.survey_id));
                    }


                    // Adds surveys the server announced but the local list does not have yet.
                    if (PendingNewSurveyIds.HasItems()) {
                        surveyUpdateIds = surveyUpdateIds.AsNotNull().Union(PendingNewSurveyIds);
                    }

                    if (surveyUpdateIds.HasItems()) {
                        // Example: ids {a, b, c} are requested and a and c come back. The ids not
                        // returned, here {b}, are added to revoked_survey_ids below, so
                        // SyncUpdates handles them as revoked.
                        surveysFetched = await App.Api.GetSurveyUpdates(App.Position, surveyUpdateIds.ToList());
                        if (surveysFetched != null && surveyUpdateIds.HasItems()) {
                            var fetchedIds = surveysFetched.Select(x => { return x._id; });
                            var removed = surveyUpdateIds.AsNotNull().Except(fetchedIds).ToList();
                            if (updates != null) {
                                if (updates.revoked_survey_ids == null) {
                                    updates.revoked_survey_ids = new List<string>();
                                }
                                // Concat plus Distinct keeps ids that the server already listed
                                // and avoids adding them twice.
                                updates.revoked_survey_ids = updates.revoked_survey_ids.Concat(removed).Distinct().ToList();
                            }
                        }
                    }

                    // Merges the fetched surveys and the extended update model into App.Surveys,
                    // stamped with this check's time.
                    await App.Surveys.SyncUpdates(surveysFetched, updates, last_checked_check_time);

                    OnNewProjectsListAvailable?.Invoke();
                } else {
                    // No merge happened, so the log-upload timestamps set above are saved
                    // directly.
                    if (force_logs_upload) {
                        await App.Surveys.Save(true, false, null, "check_projects_list_available");
                    }
                }

                // Cleared here so the next call after the 60-second span can run again.
                CheckUpdatesInProgress = false;
            }

            return updates;
        }

        /// <summary>
        /// Returns the survey list, either the cached copy loaded from storage or a fresh one from
        /// the server. App.SurveyRefreshInProgress is true while it runs.
        /// </summary>
        public async Task<SurveyListModel> GetSurveys(Position position, bool force = false, bool countResponseProgress = false) {
            DateTime checkTime = DateTime.UtcNow;
            bool surveysUpdated = false;
            App.SurveyRefreshInProgress = true;
            OnSurveysRefreshedStarted?.Invoke();
            using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "Surveys"); }, "API.GetSurveys")) {
                // Loads the locally stored list first; if no fetch happens or the fetch fails,
                // this cached copy is returned.
                SurveyListModel surveys = await Model.Load<SurveyListModel>(false);
                surveys.updated_during_refresh = false;
                // Refetches when the cache is older than CACHE_TIME, when it was saved by a
                // different AppVersion, when it holds no surveys, or when force is set. Example:
                // after an app update, app_version no longer matches and the list is fetched even
                // if it is fresh.
                if ((surveys.last_checked < DateTime.Now.Add(-SurveyListModel.CACHE_TIME) || AppVersion != surveys.app_version || !surveys.surveys.HasItems()) || force) {
                    using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "Surveys.Http"); }, "API.GetSurveys.Http")) {
                        // Without a known position, the request is sent with latitude and
                        // longitude 0.
                        double latitude = 0;
                        double longitude = 0;

                        if (position != null) {
                            latitude = position.Latitude;
                            longitude = position.Longitude;
                        }

                        string url = string.Format("survey/?latitude={0}&longitude={1}&extra_info=true", latitude, longitude);
                        // Exceptions from the fetch are discarded. Whatever was assigned to
                        // surveys before the throw is kept and returned.
                        try {
                            if (await IsConnected()) {
                                checkTime = DateTime.Now;
                                // nullableResponse is true, so a failed request yields null and
                                // the cached list is kept unchanged.
                                SurveysGetModel m = await Execute<SurveysGetModel>(url, null, "GET", true);

                                if (m != null) {
                                    // These device-side values are not part of the server
                                    // response, so they are copied from the cached list into the
                                    // new one before it replaces the old.
                                    Dictionary<string, DateTime> currentGeofencedEntered = surveys.current_geofences_entered;
                                    List<SurveyCategoryDescriptionModel> category_descriptions = surveys.category_descriptions;
                                    Dictionary<string, DateTime> savedTimestamps = surveys.saved_survey_media_times;
                                    surveys = new SurveyListModel {
                                        current_geofences_entered = currentGeofencedEntered,
                                        category_descriptions = category_descriptions,
                                        saved_survey_media_times = savedTimestamps,
                                        latitude = m.latitude,
                                        longitude = m.longitude,
                                        msa_radius_miles = m.msa_radius_miles,
                                        app_version = AppVersion,
                                        active_offers = m.active_offers,
                                        request_clusters = m.request_clusters,
                                        assignment_bonuses = m.assignment_bonuses
                                    };
                                    surveysUpdated = true;
                                    // A full fetch supersedes any pending "new assignments" or
                                    // "new projects" notices, so both flags are reset.
                                    App.NewAssignmentsAvailable = false;
                                    App.NewProjectsListAvailable = false;

                                    if (m.surveys.HasItems()) {
                                        surveys.surveys = m.surveys;
                                        Dictionary<string, string> dictionary = new Dictionary<string, string>();
                                        Dictionary<string, string> shortened = new Dictionary<string, string>();

                                        surveys.surveys.ForEach(survey => {
                                            if (survey != null) {
                                                dictionary.Add(survey._id, survey.title);
                                                // Only the first 20 non-null surveys go into the
                                                // tracked event. For example, a list of 35 surveys
                                                // sends 20 id-title pairs.
                                                if (shortened.Count < 20) {
                                                    shortened.Add(survey._id, survey.title);
                                                }
                                            }
                                        });

                                        TrackingHelper.TrackEvent("SurveysChanged", shortened);
                                    }

                                    // Server category descriptions replace the carried-over ones
                                    // only when the response contains some.
                                    if (m.category_descriptions.HasItems()) {
                                        surveys.category_descriptions = m.category_descriptions;
                                    }

                                    // Both timestamps use the local time taken just before the
                                    // request. The 60-second gap in CheckProjectsListAvailable is
                                    // measured from last_checked.
                                    surveys.last_checked = checkTime;
                                    surveys.last_updated = checkTime;
                                }
                            } 
                        } catch (Exception) {
                        }
                    }
                }

                // RefreshSurveys returns this flag, so it reflects only whether the server
                // replaced the cache in this call.
                surveys.updated_during_refresh = surveysUpdated;

                if (surveysUpdated) {
                    List<string> assignmentIds = new List<string>();
                    if (surveys != null) {
                        // Gathers the assignment ids of every place whose assignment is marked
                        // should_force_upload, across all surveys, so their responses can be
                        // uploaded right away.
                        assignmentIds = surveys.surveys.AsNotNull()
                                                       .Where(x => x != null && x.places.HasItems())
                                                       .SelectMany(x => x.places)
                                                       .Where(x => x != null && x.assignment_non_null.should_force_upload)
                                                       .Select(x => x.assignment_non_null._id)
                                                       .ToList();
                    }
                    if (assignmentIds.HasItems()) {
                        S3Utilities.ForceUploadResponses(assignmentIds, S3Utilities.UploadMethod.survey_updates_force);
                    }
                    // The fresh list's media is cached whenever the server replaced it.
                    HtmlCacheUtilities.SaveSurveyMedia(surveys);
                }

                App.SurveyRefreshInProgress = false;
                return surveys;
            }
        }

        /// <summary>
        /// Lists surveys for a location without touching App.Surveys. With a survey_id it asks for
        /// that one survey; otherwise it runs a full discover query. Offline or on any exception it
        /// returns an empty SurveyListModel.
        /// </summary>
        public async Task<SurveyListModel> DiscoverSurveys(
            double latitude,
            double longitude,
            string survey_id = ""
        ) {
            try {
                if (await IsConnected()) {

                    if (survey_id.IsValid()) {

                        using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "Surveys.Http.DiscoverOne"); }, "API.GetSurveys.Http.DiscoverOne")) {
                            string url = string.Format($@"survey/?latitude={latitude}&longitude={longitude}&is_discover=true");

                            // The single id is POSTed as a one-item list. nullableResponse is
                            // false, so a failed request gives an empty list rather than null, and
                            // the ObservableCollection below is built from it.
                            var surveyList = await Execute<List<SurveyModel>, List<string>>(url, new List<string> { survey_id }, "POST", false);

                            return new SurveyListModel {
                                surveys = new System.Collections.ObjectModel.ObservableCollection<SurveyModel>(surveyList),

                                latitude = latitude,
                                longitude = longitude,
                            };
                        }

                    } else {

                        using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "Surveys.Http.Discover"); }, "API.GetSurveys.Http.Discover")) {
                            string url = string.Format($@"survey/?latitude={latitude}&longitude={longitude}&extra_info=true&is_discover=true");

                            // The GET discover response is converted through its AsSurveyList
                            // property.
                            SurveysGetModel surveys = await Execute<SurveysGetModel>(url);

                            return surveys.AsSurveyList;
                        }

                    }


                }
            } catch {
            }

            return new SurveyListModel { };

        }

        /// <summary>
        /// POSTs a list of survey ids and returns the current version of each survey the server
        /// sends back, or null when offline or on failure. With sync set, it also merges the
        /// results into App.Surveys.
        /// </summary>
        public async Task<List<SurveyModel>> GetSurveyUpdates(
            Position position, 
            List<string> survey_ids, 
            bool sync = false
        ) {
            Dictionary<string, string> unique_survey_ids = new Dictionary<string, string>();
            if(survey_ids != null) {
                foreach (string id in survey_ids) {
                    // Empty ids are left out of unique_survey_ids and reported on beta builds as a
                    // warning, with the size of the list.
                    if (string.IsNullOrEmpty(id)) {
                        if (App.IS_BETA) {
                            TrackingHelper.TrackHandledException(new ArgumentException("Null survey_id passed into GetSurveyUpdates"), 
                                new Dictionary<string, string> {
                                    {"num_survey_ids",survey_ids.Count.ToString() }
                                }, 
                                TrackingHelper.ExceptionSeverity.WARNING);
                        }
                        continue;
                    }
                    unique_survey_ids[id] = ""; 
                }

            }
            using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "SurveyUpdates"); }, trackedName: null)) {
                List<SurveyModel> surveys = null;
                List<SurveyModel> fetched_surveys = null;
                DateTime checkTime = default(DateTime);
                double latitude = 0;
                double longitude = 0;

                if (position != null) {
                    latitude = position.Latitude;
                    longitude = position.Longitude;
                }
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Get", "SurveUpdates.Http"); }, "API.GetSurveyUpdates.Http")) {
                    string url = string.Format("survey/?latitude={0}&longitude={1}", latitude, longitude);
                    try {
                        if (await IsConnected()) {
                            OnSurveyUpdatesStartedEvent?.Invoke(survey_ids);
                            // Set only after the Started event fires and cleared after the Ended
                            // event, so both events and the field describe the same request.
                            ActiveSurveyUpdatesIds = survey_ids;
                            // forcePost ensures the POST branch in Execute runs. nullableResponse
                            // true means a failure yields null rather than an empty list.
                            fetched_surveys = await Execute<List<SurveyModel>, List<string>>(url, survey_ids, "POST", true, forcePost: true);
                            checkTime = DateTime.Now;

                            if (fetched_surveys != null) {
                                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                                Dictionary<string, string> shortened = new Dictionary<string, string>();

                                fetched_surveys.ForEach(survey => {
                                    if (survey != null) {
                                        if (!string.IsNullOrEmpty(survey._id)) {
                                            dictionary.Add(survey._id, survey.title);
                                            // At most 5 surveys are included in the tracked event,
                                            // unlike the 20 used by GetSurveys.
                                            if (shortened.Count < 5) {
                                                shortened.Add(survey._id, survey.title);
                                            }
                                        } else if (App.IS_BETA) {
                                            TrackingHelper.TrackHandledException(new NullReferenceException("Null survey._id returned from get survey updates"), TrackingHelper.ExceptionSeverity.WARNING);
                                        }
                                    }
                                });

                                TrackingHelper.TrackEvent("SurveysChanged", shortened);

                                surveys = fetched_surveys;
                            }

                            OnSurveyUpdatesEndedEvent?.Invoke(fetched_surveys?.Select(x => x._id).ToList() ?? new List<string>());
                            ActiveSurveyUpdatesIds = null;
                        }
                    } catch {
                    }
                }
                // Example: ids [a, b, c] are requested and [a, c] are fetched. Then [b] is passed
                // to SyncUpdates as unpublished, through the explicit string-to-SurveySummaryModel
                // conversion, so it can be dropped locally.
                if (sync && fetched_surveys != null) {
                    List<string> fetched_ids = fetched_surveys.Select(x => x._id).ToList();
                    List<string> removed = survey_ids.AsNotNull().Except(fetched_ids).ToList();
                    // Loads the stored list if no list is in memory yet, so SyncUpdates has a
                    // target.
                    App.Surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);
                    await App.Surveys.SyncUpdates(fetched_surveys, new CheckUpdatesModel { unpublished_surveys = removed.Select(x => (SurveySummaryModel)x).ToList() }, checkTime);
                }
                return surveys;
            }
        }

        public async Task DeleteSurvey(SurveyModel survey) {
            try {
                // Any exception is swallowed; callers, such as RequestDeleteSurvey, proceed as if
                // the delete went through.
                await Execute<SurveyModel>("survey/?id=" + survey._id, null, "DELETE");
            } catch {
                //Might get timed out... whatever, I don't care if it fails
            }
        }

        /// <summary>
        /// Marks a survey read on the server. A failed request returns new bool?(), which is null,
        /// so only an exception produces false.
        /// </summary>
        public async Task<bool?> MarkAsRead(SurveyModel survey) {
            try {
                return await Execute<bool?>("survey?id=" + survey._id + "&markasread=true", null, "PUT", forcePost: true);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Asks the server what changed since the cached list's last_checked and flags affected
        /// surveys locally. The model it returns is empty when no list exists and may be partly
        /// filled after an exception.
        /// </summary>
        public async Task<CheckUpdatesModel> CheckUpdates() {
            CheckUpdatesModel checkUpdated = new CheckUpdatesModel();
            TimeTrackingHelper trackTime = null;
            try {
                SurveyListModel surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);
                if (surveys == null) {
                    return checkUpdated;
                }

                // The timer is started only after a list is found, so the early return above
                // records no timing.
                trackTime =  new TimeTrackingHelper(
                            time => App.GAHelper?.TrackTiming("API", time, "Check", "Updates"),
                            trackedName: null
                        );

                DateTime checkTime = DateTime.Now;
                string formedUrl = "updates?lastchecked={0}";
                {
                    // last_checked is converted to UTC before its ticks go into the query.
                    // Example: 12:00 local at UTC+2 is sent as the ticks for 10:00 UTC.
                    DateTime t = surveys.last_checked;
                    t = t.ToUniversalTime();
                    checkUpdated = await Execute<CheckUpdatesModel>(String.Format(formedUrl, t.Ticks), null, "GET");
                }

                // The timer is disposed right after the request and then nulled, so the Stop in
                // finally only runs when an exception occurred between creating it and this point.
                trackTime?.Dispose();
                trackTime = null;

                TrackingHelper.TrackEvent("check_updates", new Dictionary<string, string> {
                    { "updated_survey_ids", checkUpdated.updated_survey_ids.AsNotNull().Count().ToString() },
                    { "revoked_assignments", checkUpdated.revoked_assignments.AsNotNull().Count().ToString() },
                    { "new_assignments", checkUpdated.new_assignments.AsNotNull().Count().ToString() },
                    { "removed_surveys", checkUpdated.unpublished_surveys.AsNotNull().Count().ToString() }
                });

                // Offers and request clusters are copied only into the in-memory App.Surveys, not
                // into a list just loaded from storage.
                if (checkUpdated.active_offers != null && App.Surveys != null) {
                    App.Surveys.active_offers = checkUpdated.active_offers;
                }

                if (checkUpdated.request_clusters != null && App.Surveys != null) {
                    App.Surveys.request_clusters = checkUpdated.request_clusters;
                }

                if (checkUpdated.HasSurveyUpdates()) {
                    foreach (var surveyUpdateId in checkUpdated.updated_survey_ids) {
                        // A known survey is flagged update_available with this check's time. An
                        // unknown id is queued in PendingNewSurveyIds so
                        // CheckProjectsListAvailable fetches it as a new survey.
                        SurveyModel survey = surveys.surveys?.FirstOrDefault(x => x._id == surveyUpdateId);
                        if (survey != null) {
                            survey.update_available = true;
                            survey.update_request_time_now = checkTime;
                        } else {
                            PendingNewSurveyIds.Add(surveyUpdateId);
                        }
                    }
                    // Surveys behind revoked assignments are flagged the same way so their data
                    // gets refetched.
                    checkUpdated.revoked_assignments.ForEach(assignment => {
                        SurveyModel survey = surveys.surveys?.FirstOrDefault(x => x._id == assignment.survey_id);
                        if (survey != null) {
                            survey.update_available = true;
                            survey.update_request_time_now = checkTime;
                        }
                    });
                    App.DeviceInfo?.ScheduleBackgroundFetch();
                }
                // The server can ask for certain assignments' responses to be uploaded right away.
                if (checkUpdated.request_upload_assignment_ids.HasItems()) {
                    S3Utilities.ForceUploadResponses(checkUpdated.request_upload_assignment_ids, S3Utilities.UploadMethod.check_updates_force);
                }
            } catch {
            } finally {
                trackTime?.Stop();
            }
            return checkUpdated;
        }

        #region SurveyArchive

        public async Task<List<SurveySummaryModel>> GetArchivedSurveys() {
            try {
                return await Execute<List<SurveySummaryModel>>("surveyarchive", null, "GET", true);
            } catch {
                return null;
            }
        }

        public async Task<bool> UnArchiveSurvey(string id) {
            try {
                // Execute<bool> returns new bool(), which is false, on a failed request; the body
                // is ignored for DELETE.
                return await Execute<bool>($@"surveyarchive?id={id}", false, "DELETE");
            } catch {
                return false;
            }
        }

        #endregion

        #region ProjectPreferences

        public async Task<ProjectPreferenceListModel> GetProjectPreferences() {
            try {
                return await Execute<ProjectPreferenceListModel>("projectpreference", null, "GET", true);
            } catch {
                return null;
            }
        }

        public async Task<ProjectPreferenceListModel> UpdateProjectPreferences(ProjectPreferenceListModel prefs) {
            try {
                // POSTs the edited preferences and returns the server's saved copy, or null on
                // failure.
                return await Execute<ProjectPreferenceListModel>("projectpreference", prefs, "POST", true, forcePost: true);
            } catch {
                return null;
            }
        }

        #endregion

        #region Recommended

        public async Task<SurveysGetModel> GetRecommended(
            double latitude,
            double longitude,
            int recommended_count,
            string user_id
        ) {
            try {
                // user_id is appended only when it is non-empty. For example, a call with count 5
                // and no user_id ends at recommended_count=5.
                var url = $"recommended?latitude={latitude}&longitude={longitude}&recommended_count={recommended_count}"
                    + (String.IsNullOrEmpty(user_id) ? "" : $"&user_id={user_id}");

                return await Execute<SurveysGetModel>(url, null, "GET", true);
            } catch {
                return null;
            }
        }

        public async Task<SurveyPlace> GetSurveyPlaceForPlaceNotification(SurveyPlaceIdModel survey_place) {
            try {
                // Both ids must pass IsValid; otherwise no request is made and null is returned.
                if (survey_place != null && survey_place.place_id.IsValid() && survey_place.survey_id.IsValid()) {
                    var url = $"survey?is_place_notification=true&id={survey_place.survey_id}&place_id={survey_place.place_id}";

                    return await Execute<SurveyPlace>(url, null, "GET", true);
                } else {
                    return null;
                }
            } catch {
                return null;
            }
        }
        #endregion

        #region WorkRequests

        public async Task<WorkRequestResult> WorkTodayRequest() {
            try {
                var url = "WorkRequestEmail";

                // A POST with no body reaches the server only because forcePost is set, and it
                // then sends the JSON text "null". nullableResponse true makes a failure return
                // null.
                return await Execute<WorkRequestResult>(url, null, "POST", true, forcePost: true);
            } catch {
                return null;
            }
        }

        public async Task<WorkRequestResult> OnboardingRequest() {
            try {
                var url = "WorkRequestEmail?onboarding_request=true";

                return await Execute<WorkRequestResult>(url, null, "POST", true, forcePost: true);
            } catch {
                return null;
            }
        }

        public async Task<WorkRequestResult> LocationOverrideRequest(string survey_id, string place_id) {
            try {
                var url = $"WorkRequestEmail?survey_id={survey_id}&place_id={place_id}";

                return await Execute<WorkRequestResult>(url, null, "POST", true, forcePost: true);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Same endpoint as LocationOverrideRequest, with a reason added to the query.
        /// </summary>
        public async Task<WorkRequestResult> LocationOverrideAssignmentStart(string survey_id, string place_id, string reason) {
            try {
                var url = $"WorkRequestEmail?survey_id={survey_id}&place_id={place_id}&reason={reason}";

                return await Execute<WorkRequestResult>(url, null, "POST", true, forcePost: true);
            } catch {
                return null;
            }
        }

        #endregion

        #region FavoritePlaces

        public async Task<bool> AddFavoritePlace(FavoritePlaceModel favorite_place) {
            try {
                // The favorite is POSTed as JSON; a failed request returns false.
                return await Execute<bool, FavoritePlaceModel>("favoriteplace", favorite_place, "POST", true, forcePost: true);
            } catch {
                return false;
            }
        }

        public async Task<bool> RemoveFavoritePlace(string place_id) {
            try {
                // DELETE sends no body, so the place id travels only in the query string.
                return await Execute<bool, FavoritePlaceModel>($"favoriteplace?place_id={place_id}", null, "DELETE", true, forcePost: true);
            } catch {
                return false;
            }
        }

        #endregion
        #endregion

        #region UserMethods
        public static event App.EmptyHandler OnLoginSuccess;
        public static event App.EmptyHandler OnPostLoginSuccess;
        public static event App.EmptyHandlerAsync OnPostLoginSuccessAsync;
        public static event StringHandler OnLoginFailure;

        public static event App.EmptyHandler OnTokenLoginSuccess;
        public static event App.EmptyHandler OnTokenPostLoginSuccess;
        public static event StringHandler OnTokenLoginFailure;

        public static event UserHandler OnSyncUserInfo;
        public static event App.EmptyHandler OnUserInfoChanged;
        public static event App.BoolHandler OnUserUpdateSuccess;
        public static event App.BoolHandler OnUserUpdateFailure;
        public static event App.EmptyHandler OnNewMessageCountChange;

        public delegate void StringHandler(string value);
        public delegate void SurveyIdsHandler(List<string> surveyIds);
        public delegate void UserHandler(UserModel user);
        /// <summary>
        /// Sent as the x-auth-token header on every Execute call. It is set by Login, TokenLogin,
        /// Register and Update.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// True when Token differs from the logged-in user's token. Example: App.User is null and
        /// Token is set gives true; both null gives false.
        /// </summary>
        public bool IsUsingCustomToken { get { return !(Token == App.User?.token); } }

        /// <summary>
        /// Logs in, persists the user, loads the profile picture, registers the push token and
        /// notifies listeners. Events fire only on success; otherwise OnLoginFailure gets the
        /// server's error message. The returned model is whatever Login produced.
        /// </summary>
        public static async Task<UserModel> RequestLogin(UserModel userLogin, bool allow_org_change, CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {

            UserModel user = await App.Api.Login(userLogin,allow_org_change, cancellationToken);
            if (user.IsLoggedIn())
            {
                Settings.EmailLogin = user.email;
                // App.User is replaced before saving, so the save, the analytics identity and
                // later calls all use the new user.
                App.User = user;
                App.User.UpdateAppInfo();
                await App.User.Save(true, false, null, "request_login");
                App.GAHelper?.IdentifyUser();

                // The profile picture is downloaded into local storage under the user id. If that
                // fails, the bundled placeholder name is used instead; GetDefaultBadge later
                // checks for that name.
                if ((await S3Utilities.Download("profilepictures/" + user._id + ".jpg", user._id + ".jpg")).is_ok)
                {
                    App.ProfileImageString = FileSystem.Current.LocalStorage.Path + "/" + user._id + ".jpg";
                }
                else
                {
                    App.ProfileImageString = "userplaceholder.png";
                }

                // The current device token is copied onto the user before it is sent to the
                // server.
                App.User.notification_token = App.DeviceToken;
                await App.Api.UpdateNotificationToken(App.User, App.DeviceInfo?.GetPushNotificationType());
                if (Settings.RememberPassword)
                {
                    App.DeviceInfo?.SetStoredValue(StoredValueType.PASSWORD, userLogin.password, App.User?.email);
                }

                // Sync events fire first, then the async handlers are awaited, then
                // OnUserInfoChanged. Handlers of the async event therefore finish before the
                // info-changed notice goes out.
                OnLoginSuccess?.Invoke();

                OnPostLoginSuccess?.Invoke();

                if (OnPostLoginSuccessAsync != null)
                {
                    await OnPostLoginSuccessAsync.Invoke();
                }
                OnUserInfoChanged?.Invoke();
            }
            else
            {
                OnLoginFailure?.Invoke(user.error_message);
            }
            return user;

        }

        /// <summary>
        /// Token variant of RequestLogin. It skips UpdateAppInfo, push-token registration, the
        /// remembered password and OnPostLoginSuccessAsync, and raises the token-specific events
        /// instead.
        /// </summary>
        public static async Task<UserModel> RequestTokenLogin(string user_id, string token, CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {

            UserModel user = await App.Api.TokenLogin(user_id, token, cancellationToken);
            if (user.IsLoggedIn())
            {
                Settings.EmailLogin = user.email;
                App.User = user;
                await App.User.Save(true, false, null, "request_login");
                App.GAHelper?.IdentifyUser();
                App.GAHelper?.TrackEvent("Login", "TokenLogin", "True", 0);

                if ((await S3Utilities.Download("profilepictures/" + user._id + ".jpg", user._id + ".jpg")).is_ok)
                {
                    App.ProfileImageString = FileSystem.Current.LocalStorage.Path + "/" + user._id + ".jpg";
                }
                else
                {
                    App.ProfileImageString = "userplaceholder.png";
                }

                OnTokenLoginSuccess?.Invoke();
                OnTokenPostLoginSuccess?.Invoke();
                OnUserInfoChanged?.Invoke();
            }
            else
            {
                OnTokenLoginFailure?.Invoke(user.error_message);
            }
            return user;

        }

        /// <summary>
        /// Same success path as RequestLogin, minus the profile picture download. It also stamps
        /// LastClearArchiveTime with the registration time and raises the regular login events.
        /// </summary>
        public static async Task<UserModel> RequestRegister(UserModel userRegister, CancellationToken token = default(System.Threading.CancellationToken))
        {
            UserModel user = await App.Api.Register(userRegister, token);
            if (user.IsLoggedIn())
            {
                Settings.EmailLogin = user.email;
                Settings.LastClearArchiveTime = DateTime.Now;
                App.User = user;
                App.User.UpdateAppInfo();
                await App.User.Save(true, false, null, "request_register");
                App.GAHelper?.IdentifyUser();

                App.User.notification_token = App.DeviceToken;
                await App.Api.UpdateNotificationToken(App.User, App.DeviceInfo?.GetPushNotificationType());
                if (Settings.RememberPassword)
                {
                    App.DeviceInfo?.SetStoredValue(StoredValueType.PASSWORD, userRegister.password, App.User?.email);
                }

                OnLoginSuccess?.Invoke();

                OnPostLoginSuccess?.Invoke();

                if (OnPostLoginSuccessAsync != null)
                {
                    await OnPostLoginSuccessAsync.Invoke();
                }
                OnUserInfoChanged?.Invoke();
            }
            else
            {
                OnLoginFailure?.Invoke(user.error_message);
            }
            return user;

        }

        /// <summary>
        /// Refreshes App.User from the server. A null or logged-out result leaves local state
        /// untouched and is still returned to the caller.
        /// </summary>
        public static async Task<UserModel> RequestUserSync()
        {
            UserModel syncUser = await App.Api.GetUser();
            
            if (syncUser != null && syncUser.IsLoggedIn())
            {
                App.User = syncUser;
                await App.User.Save(true, false, null, "user_sync");
                OnSyncUserInfo?.Invoke(syncUser);
                OnUserInfoChanged?.Invoke();
            }

            return syncUser;
        }

        /// <summary>
        /// Uploads a new profile picture if asked, then sends the user changes. It raises
        /// OnUserUpdateSuccess or OnUserUpdateFailure with profilePicOnly and returns App.User,
        /// which is replaced only when the server reports a newer last_profile_update.
        /// </summary>
        public static async Task<UserModel> RequestUserUpdate(
            UserModel userChange, 
            bool profPicChanged = false, 
            bool profilePicOnly = false
        ) {
            bool picSuccess = false;
            if (profPicChanged)
            {
                picSuccess = await UploadUserProfilePicture();

                if (picSuccess)
                {
                    // The flag travels with the update so the server knows a new picture was
                    // uploaded.
                    userChange.profile_pic_uploaded = true;
                }
            }
            var user = await App.Api.Update(userChange);

            bool successfulChange = false;
            if (user != null && user.IsLoggedIn())
            {

                // A changed last_profile_update is what proves the server applied the update.
                // Example: picture upload succeeds but the timestamp is unchanged, so the result
                // is still a success through picSuccess. Without a picture change, an unchanged
                // timestamp counts as a failure.
                if (App.User.last_profile_update != user.last_profile_update) {
                    successfulChange = profPicChanged ? picSuccess : true;

                    App.User = user;
                    await App.User.Save(true, false, null, "user_update");
                } else {
                    successfulChange = profPicChanged ? picSuccess : false;
                }
            } else {
                successfulChange = profPicChanged ? picSuccess : false;
            }

            if (successfulChange)
            {
                // The stored password is replaced only when the change included a new password and
                // remember-password is on.
                if (!string.IsNullOrEmpty(userChange?.password) && Settings.RememberPassword) {
                    App.DeviceInfo?.SetStoredValue(StoredValueType.PASSWORD, userChange.password, App.User?.email);
                }

                OnUserUpdateSuccess?.Invoke(profilePicOnly);
                OnUserInfoChanged?.Invoke();
            }
            else
            {
                OnUserUpdateFailure?.Invoke(profilePicOnly);
            }

            return App.User;
        }

        /// <summary>
        /// Uploads the local profile image file named after the user id. On any exception or any
        /// status other than UPLOADED it logs and returns false; otherwise it points
        /// ProfileImageString at the local file.
        /// </summary>
        public static async Task<bool> UploadUserProfilePicture()
        {
            API.FileUploadResult fileUploadResult = await S3Utilities.Upload(App.User._id + ".jpg", "profilepictures/" + App.User._id + ".jpg");
            if (fileUploadResult.exception != null || fileUploadResult.status != API.FileUploadStatus.UPLOADED) {
                Log.Write(string.Format("Error uploading profile picture: {0}, status: {1}", fileUploadResult.file, fileUploadResult.status));
                return false;
            }
            App.ProfileImageString = FileSystem.Current.LocalStorage.Path + "/" + App.User._id + ".jpg";
            return true;
        }

        /// <summary>
        /// POSTs the credentials and stores the returned token. On failure Execute returns an empty
        /// UserModel. If an exception escapes, the passed-in model is returned unchanged, and
        /// callers check IsLoggedIn either way.
        /// </summary>
        public async Task<UserModel> Login(
            UserModel user, 
            bool allow_org_change = false, 
            CancellationToken cancellationToken = default(System.Threading.CancellationToken)
        ) {
            using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Login", null); }, "API.Login Time")) {
                try {
                    TrackingHelper.TrackEvent("Login", "Attempt", user.email, false, new Dictionary<string, string> {
                            { "email", user.email },
                            { "last_checked", user.last_checked.ToString() },
                            { "organization_id", user.organization_id }
                        });

                    // nullableResponse false and forcePost true: the credentials are always POSTed
                    // and the result is never null.
                    user = await Execute<UserModel>("/userlogin", user, "POST", false, cancellationToken, true);
                    user.last_checked = DateTime.Now;

                    TrackingHelper.TrackEvent("Login", "Response", user.IsLoggedIn() ? "true" : "false", new Dictionary<string, string> {
                            { "Success", user.IsLoggedIn().ToString() }
                        });

                    // The token is copied even when the login failed, in which case it is whatever
                    // the empty model holds.
                    Token = user.token;
                } catch {
                    // ignored
                }
            }
            return user;
        }

        /// <summary>
        /// Logs in with a user id and token and stores the returned token only when the login
        /// succeeded. It returns a fresh empty UserModel if the call throws before a result
        /// arrives.
        /// </summary>
        public async Task<UserModel> TokenLogin(
            string user_id, 
            string token, 
            CancellationToken cancellationToken = default(System.Threading.CancellationToken)
        ) {
            UserModel user = new UserModel();

            using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "TokenLogin", null); }, "API.TokenLogin Time")) {
                try {
                    TrackingHelper.TrackEvent("Login", "Attempt", user_id, false,
                        new Dictionary<string, string> {
                            { "user_id", user_id },
                            { "token", token.IsValid() ? "provided" : "missing" }
                        }
                    );

                    UserModel userRequest = new UserModel {
                        token = token
                    };

                    user = await Execute<UserModel>($@"userlogin?user_id={user_id}", userRequest, "POST", false, cancellationToken, true);
                    user.last_checked = DateTime.Now;

                    TrackingHelper.TrackEvent("Login", "Response", user.IsLoggedIn() ? "true" : "false", new Dictionary<string, string> {
                            { "Success", user.IsLoggedIn().ToString() }
                        });

                    if (user.IsLoggedIn()) {
                        Token = user.token;
                    }
                } catch (Exception) {
                    // ignored
                }
            }
            return user;
        }

        /// <summary>
        /// Asks the server about an email's registration status. Any exception yields a model whose
        /// email_status is "unknown".
        /// </summary>
        public async Task<UserModel> CheckEmailRegistration(UserModel user, string captcha_response = null)
        {
            try
            {
                UserModel checkedRegistration;

                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "CheckEmailRegistration", null); }, "API.CheckEmailRegistration Time")) {
                    TrackingHelper.TrackEvent("CheckEmailRegistration", "Attempt", user.email, false, new Dictionary<string, string> {
                            { "email", user.email },
                            { "organization_id", user.organization_id }
                        });

                    // Email and captcha are URL-escaped, with null turned into an empty string
                    // first.
                    string url = $@"userlogin?email={Uri.EscapeDataString(user.email ?? "")}&organization_id={user.organization_id}&device_id={App.DeviceId}&captcha_response={Uri.EscapeDataString(captcha_response ?? "")}";
                    checkedRegistration = await Execute<UserModel>(url, null, "GET");

                    TrackingHelper.TrackEvent("CheckEmailRegistration", "Result", checkedRegistration.ToString(), new Dictionary<string, string> {
                            { "Response", checkedRegistration.ToString() }
                        });
                }
                return checkedRegistration;
            }
            catch
            {
                return new UserModel { email_status = "unknown" };
            }
        }

        /// <summary>
        /// POSTs the registration and keeps the returned token. On an exception the passed-in model
        /// is returned unchanged, which callers then see as not logged in.
        /// </summary>
        public async Task<UserModel> Register(
            UserModel user, 
            CancellationToken cancellationToken = default(System.Threading.CancellationToken)
        ) {
            try {
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Register", null); }, "API.Register Time")) {
                    TrackingHelper.TrackEvent("Register", "Attempt", user.email, false, new Dictionary<string, string> {
                            { "code", user.registration_code},
                            { "email", user.email},
                            { "name", user.full_name },
                            { "organization_id", user.organization_id},
                            { "last_checked", user.last_checked.ToString()}
                        });

                    user = await Execute<UserModel>("user", user, "POST", false, cancellationToken, true);
                    user.last_checked = DateTime.Now;

                    TrackingHelper.TrackEvent("Register", "Result", user.IsLoggedIn().ToString(), new Dictionary<string, string> {
                            { "Success", user.IsLoggedIn().ToString() }
                        });
                }
                Token = user.token;
            } catch {
                // ignored
            }
            
            return user;
        }

        /// <summary>
        /// Requests a password reset by email or by text. It is true only when the server returns a
        /// body that deserializes to HttpStatusCode.OK.
        /// </summary>
        public async Task<bool> ResetPassword(UserModel user, bool via_text = false) {
            try {
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "ResetPassword", null); }, "API.ResetPassword Time")) {
                    TrackingHelper.TrackEvent("Pasword", "Reset", user.email, false, new Dictionary<string, string> {
                            { "email", user.email },
                            { "organization_id", user.organization_id }
                        });

                    // The body (HttpStatusCode)0 equals the enum's default, so only forcePost
                    // makes it go out as a PUT. A failed request returns new HttpStatusCode(),
                    // which is 0 and therefore not OK.
                    return await Execute<HttpStatusCode>("userlogin?" + $"email={Uri.EscapeDataString(user.email ?? "")}&organization_id={user.organization_id}&via_text={via_text.ToString()}", (HttpStatusCode)0, "PUT", forcePost: true) == HttpStatusCode.OK;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Asks whether this app version is defunct. Failure of any kind returns false, so the app
        /// carries on as if it were not.
        /// </summary>
        public async Task<bool> CheckDefunct() {
            try {
                bool ret = false;

                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "CheckDefunct", null); }, "API.CheckDefunct Time")) {
                    ret = await Execute<bool>(string.Format("check?version={0}&severity={1}", App.Version, "defunct"));

                    TrackingHelper.TrackEvent("CheckDefunct", "Result", ret.ToString(), new Dictionary<string, string> {
                            { "Success", ret.ToString() }
                        });
                }
                return ret;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Same check as CheckDefunct with severity "deprecated". Its analytics labels use the
        /// spelling CheckDepreciate.
        /// </summary>
        public async Task<bool> CheckDepreciated() {
            try {
                bool ret = false;

                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "CheckDepreciate", null); }, "API.CheckDepreciate Time")) {
                    ret = await Execute<bool>(string.Format("check?version={0}&severity={1}", App.Version, "deprecated"));

                    TrackingHelper.TrackEvent("CheckDepreciate", "Result", ret.ToString(), new Dictionary<string, string> {
                            { "Success", ret.ToString() }
                        });
                }
                return ret;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Tells the server that diagnostics were sent; is_auto separates automatic sends from
        /// manual ones. Errors are swallowed.
        /// </summary>
        public async Task DiagnosticsSent(UserModel user, bool auto = false) {
            try {
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Diagnostics Sent", null); }, "API.Diagnostics Sent")) {
                    TrackingHelper.TrackEvent("Diagnostics", "Sent", null, new Dictionary<string, string> {
                            { "email", user.email },
                            { "organization_id", user.organization_id }
                        });

                    await Execute<Object>($@"diagnostic?is_auto={auto}", null, "POST", forcePost: true);
                }
            } catch {
            }

        }

        /// <summary>
        /// async void, so callers get control back at the first await and cannot await completion;
        /// all exceptions inside are caught here.
        /// </summary>
        public async void LogsSent(UserModel user) {
            try {
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Logs Sent", null); }, "API.Logs Sent")) {
                    TrackingHelper.TrackEvent("Logs", "Sent", null, new Dictionary<string, string> {
                            { "email", user.email },
                            { "organization_id", user.organization_id }
                        });
                    await Execute<Object>("diagnostic", null, "PUT", forcePost: true);
                }
            } catch {
            }
        }

        /// <summary>
        /// async void like LogsSent. The upload summary is PUT to the server and the result is
        /// discarded.
        /// </summary>
        public async void MediaFilesUploaded(UserModel user, UploadedFilesModel uploadModel) {
            try {
                using (new TimeTrackingHelper(time => { App.GAHelper?.TrackTiming("API", time, "Files Uploaded", null); }, "API.Files Uploaded")) {
                    TrackingHelper.TrackEvent("Files", "Uploaded", null, new Dictionary<string, string> {
                            { "email", user.email },
                            { "organization_id", user.organization_id }
                        });
                    await Execute<UploadedFilesModel>("userfiles", uploadModel, "PUT", forcePost: true);
                }
            } catch {
            }
        }

        /// <summary>
        /// The token and push type travel in the query, while the user model is the PUT body.
        /// isRetail is set to true before use, so the query always carries isRetail=True.
        /// </summary>
        public async Task UpdateNotificationToken(UserModel user, string notificationType = "") {
            try {
                bool isRetail = false;

                isRetail = true;

                await Execute<bool, UserModel>($@"user/?notification_token={user.notification_token}&isRetail={isRetail}&notificationType={notificationType}", user, "PUT", forcePost: true);
            } catch {
            }
        }

        /// <summary>
        /// PUTs the changed user and returns the server's copy with last_checked stamped. On an
        /// exception it returns the passed-in model.
        /// </summary>
        public async Task<UserModel> Update(UserModel user) {
            try {
                user = await Execute<UserModel>("user", user, "PUT", forcePost: true);
                user.last_checked = DateTime.Now;
                if (user.IsLoggedIn()) {
                    Token = user.token;
                }
            } catch {
                // ignored
            }
            return user;
        }

        /// <summary>
        /// Returns null only if the request or the timestamp assignment throws. A failed request
        /// gives an empty UserModel, which RequestUserSync then rejects as logged out.
        /// </summary>
        public async Task<UserModel> GetUser() {
            UserModel user = null;
            try {
                user = await Execute<UserModel>("user");
                user.last_checked = DateTime.Now;
            } catch {
                // Ignored
            }
            return user;
        }

        /// <summary>
        /// Fetches the badge HTML from the server with a 15-second cancellation token and falls
        /// back to GetDefaultBadge when offline. A failed request yields an empty BadgeModel rather
        /// than null, and an exception skips the fallback and returns null.
        /// </summary>
        public async Task<BadgeModel> GetBadge(string survey_id = null, string place_id = null, string assignment_id = null) {
            BadgeModel badge = null;

            try {
                if (await IsConnected()) {
                    var cts1 = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                    badge = await Execute<BadgeModel>($@"badge?survey={survey_id}&place={place_id}&assignment={assignment_id}", null, "GET", false, cts1.Token);
                }

                if (badge == null) {
                    badge = GetDefaultBadge(survey_id, place_id, assignment_id);
                }

            } catch {
            }

            return badge;
        }

        /// <summary>
        /// POSTs the items and questions and returns the computed order sheet. It returns null when
        /// offline or on failure, since nullableResponse is true.
        /// </summary>
        public async Task<OrderSheetModel> GetOrderSheet(List<InventoryItemModel> items, List<QuestionModel> questions) {
            OrderSheetModel order = null;

            try {
                OrderSheetRequestModel request = new OrderSheetRequestModel { 
                    items = items,
                    questions = questions
                };
                if (await IsConnected()) {
                    var cts1 = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                    order = await Execute<OrderSheetModel, OrderSheetRequestModel>($@"ordersheet", request, "POST", true, cts1.Token, true);
                }
            } catch {
            }

            return order;
        }

        /// <summary>
        /// POSTs the availability list; a failed request returns false.
        /// </summary>
        public async Task<bool> PostDailyAvailability(List<DailyAvailabilityModel> availabilityList) {
            try {
                return await Execute<bool, List<DailyAvailabilityModel>>("schedule", availabilityList, "POST", forcePost: true);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Builds a local HTML badge from the user's name, the survey's custom text and the profile
        /// image, for use without a server badge.
        /// </summary>
        private BadgeModel GetDefaultBadge(string survey_id = null, string place_id = null, string assignment_id = null) {
            // Shows the first name plus the upper-cased first letter of the last name. Example:
            // first_name "A" and last_name "bc" give "A B".
            string full_name = App.User?.first_name + " " + App.User?.last_name.First().ToString().ToUpper();
            string custom_badge_text = string.Empty;
            if (App.Surveys?.surveys != null) {
                SurveyModel survey = App.Surveys.surveys.FirstOrDefault(x => x._id == survey_id);
                if (survey != null && !string.IsNullOrEmpty(survey.custom_badge_text)) {
                    // Custom text is added as an extra line only when the matching local survey
                    // defines one.
                    custom_badge_text = $"<div><p style=\"display:inline;\">{survey.custom_badge_text}</p></div>";
                }
            }

            string profileImage = "";
            if (App.ProfileImageString.Equals("userplaceholder.png")) {
                profileImage = "file://" + App.DeviceInfo.GetBundlePath() + "/" + App.ProfileImageString;
            } else {
                profileImage = "file://" + App.ProfileImageString;
            }
            // Appending today's ticks changes the image URL once per day, so a web view reloads a
            // replaced picture at least daily.
            profileImage += "?v=" + (DateTime.Today.Ticks);

            string surveycomLogoImage = "file://" + App.DeviceInfo.GetBundlePath() + "/survey_com_logo" + ".png";

            // Two 150px-wide CSS columns hold the picture and the details. At 335px wide or less
            // each block takes half the height and is centered; at 336px or more it fills the
            // column and aligns left.
            string MakeOfflineCopyPosition =
            "<html>" +
                "<head>" +
                    "<style>" +
                        "@media screen and (max-width: 335px) {" +
                        ".resizable {height: 50% !important;text-align:center;}" +
                        "}" +
                        "@media screen and (min-width: 336px) {" +
                        ".resizable {height: 100% !important;text-align:left;}" +
                        "}" +
                    "</style>" +
                "</head>" +
                "<body style=\"width: 100%; height: 100%; margin: 0; padding: 0; background-color: #293941; font-size: 10pt; line-height: 0; font-family: Calibri, AvenirNext-Regular, Roboto, 'Segoe UI', Arial, sans-serif; word-wrap: break-word;\"" +
                        ">" +
                        "<div style=\"width: 100%; box-sizing: border-box; text-align: center; margin: 0px; padding-top: 20px; border: none; height:15%;\">" +
                            "<img style=\"max-width: 90%; max-height:100%;\""
                            + " src=\"" + surveycomLogoImage + "\"" +
                            " />" +
                        "</div>" +
                        "<div style=\"width: auto; box-sizing: border-box; height:85%; margin:0; line-height: 25px; border: solid 10px #293941; background-color: #F4F4F4;\">" +
                        "<div style=\"width:100%; height:100%; background-color:#F4F4F4; -webkit-columns: 2 150px; -moz-columns: 2 150px; columns: 2 150px;\">" +
                        "<div class=\"resizable\" style=\"width:100%; height:auto;  min-height:50%; position: relative;\">" +
                        "<img style=\"max-height: 95%; max-width: 90%; " +
                        "width: auto; " +
                        "height: auto; " +
                        "position: absolute; " +
                        "top: 0; " +
                        "bottom: 0; " +
                        "left: 0; " +
                        "right: 0; " +
                        "margin: auto; " +
                        "border-width:2px; " +
                        "border-color:black; " +
                        "border-style:solid;" +
                        "\"" +
                        " src=\""+ profileImage 
                        + "\"" +
                        " alt=\"Profile Image\" />" +
                        "</div>" +
                        "<div class=\"resizable\" style=\"width:100%; height:auto; min-height:50%; position:relative;\">" +
                                "<div style=\"position:absolute; top:50%; transform: translateY(-50%); width:100%;\">" +
                                    "<div><h4 style=\"display:inline;\">Name: </h4><p style=\"display:inline;\">"+full_name+"</p></div>" +
                                    "<div><h4 style=\"display:inline;\">Position: </h4><p style=\"display:inline;\">Field Rep</p></div>"+
                                    custom_badge_text +
                                    "<div><h4 style=\"display:inline;\">For more information, please contact: </h4><p style=\"display:inline;\">support@app.example</p></div>" +
                                "</div>"+
                        "</div>" +
                        "</div>" +
                        "</div>"+
                    "</body>"+
               "</html>";

            return new BadgeModel {
                html = MakeOfflineCopyPosition
            };
        }

        /// <summary>
        /// Records an in-app action as a user note. It returns at once when no user with a valid id
        /// is logged in.
        /// </summary>
        public void LogAction(
            string action,
            params CustomDimension[] extras
        ) {
            if (App.User == null || !App.User._id.IsValid()) {
                return;
            }

            var extra_strings = new StringBuilder();

            // Each extra is added on its own line after a blank line. Example: action "Opened map"
            // with one extra of type T and value V gives "In-app action:\nOpened map \n\n(T - V)".
            if (extras != null) {
                extra_strings.Append(" \n");
                foreach (var extra in extras) {
                    extra_strings.Append($"\n({extra.type.ToString()} - {extra.value})");
                }
            }

            // The returned task is not awaited, so the note is sent in the background and its
            // result is ignored.
            App.Api.LogLocalNotification(new UserNoteModel {
                text = $"In-app action:\n{action}{extra_strings.ToString()}",
                note_type = "note",
                user_id = App.User._id,
                author = App.GetAppVersionString(App.IsAndroid)
            });
        }

        public async Task LogStateChange(UserStateEnum state) {
            var model = new UserStateModel {
                state = state.ToString()
            };
            // The state travels as its enum name in the JSON body.
            await Execute<Object, UserStateModel>($@"userstate", model, "PUT", forcePost: true);
        }

        public async Task LogCheat(string reason) {
            // The reason is URL-escaped because it goes into the query string.
            reason = Uri.EscapeDataString(reason);
            await Execute<object>($@"cheat?reason={reason}", null, "POST", true, forcePost: true);
        }

        public async Task<UserEmailUpdateModel> GetPendingEmailUpdate() {
            UserEmailUpdateModel u = null;

            try {
                // Returns the pending email change, or null if there is none or the request fails.
                u = await Execute<UserEmailUpdateModel>("useremail", null, "GET", true);
            } catch {
                // ignored
            }

            return u;
        }

        public async Task<UserEmailUpdateModel> UpdateEmail(string new_email) {
            UserEmailUpdateModel u = null;

            try {
                // Starts an email change; a null address is sent as an empty string. The server's
                // pending-update record is returned, or null on failure.
                u = await Execute<UserEmailUpdateModel>($"useremail?new_email={Uri.EscapeDataString(new_email ?? "")}", null, "PUT", true, forcePost: true);
            } catch {
                // ignored
            }

            return u;
        }

        public async Task<UserEmailUpdateModel> ConfirmEmailViaSms(string new_email) {
            UserEmailUpdateModel u = null;

            try {
                // Same request with confirm_via_text=true, asking for confirmation by text
                // message.
                u = await Execute<UserEmailUpdateModel>($"useremail?new_email={Uri.EscapeDataString(new_email ?? "")}&confirm_via_text=true", null, "PUT", true, forcePost: true);
            } catch {
                // ignored
            }

            return u;
        }

        public async Task<bool> DeletePendingEmailUpdate() {
            bool ret = false;

            try {
                // Cancels the pending change; false covers both a refusal and any failure.
                ret = await Execute<bool>("useremail", false, "DELETE", true);
            } catch {
                // ignored
            }

            return ret;
        }

        public async Task<UserModel> GetPreRegistration(string deviceId) {
            UserModel preRegisteredUser = null;

            try {
                preRegisteredUser = await Execute<UserModel>($"preregistration?deviceId={deviceId}", null, "GET", true);
            } catch {
                // ignored
            }

            return preRegisteredUser;
        }

        public async Task<string> ResendPhoneConfirmation() {
            // This default text is returned unless the server answers with a message.
            string ret = "There was an issue attempting to resend a phone confirmation. Please check your connection and try again.";

            try {
                SimpleErrorMessage message = await Execute<SimpleErrorMessage>("phoneconfirmation", null, "PUT", true, forcePost: true);
                if (message != null) {
                    ret = message.message;
                }
            } catch {
                // ignored
            }

            return ret;
        }

        public async Task<UserLoginSettingsModel> GetLoginSettings() {
            UserLoginSettingsModel ret = null;

            try {
                ret = await Execute<UserLoginSettingsModel>("userlogin", null, "GET", true);
            } catch {
                // ignored
            }

            return ret;
        }

        public async Task<AppVersionModel> GetAppVersion() {
            AppVersionModel appVersion = null;

            try {
                appVersion = await Execute<AppVersionModel>("version");
            } catch {
                // ignored
            }

            return appVersion;
        }

        /// <summary>
        /// Reports a location event, prefixed "retail_", to analytics and, when a user is logged in
        /// or a token is present, to the server. Every exception from the server call is discarded.
        /// </summary>
        public async Task SendLocation(
            string identifier,
            Position position,
            PlaceModel place = null,
            SurveyModel survey = null,
            AssignmentModel assignment = null,
            string token = null
        ) {
            identifier = "retail_" + identifier;

            Log.DebugWrite("API.SendLocation()-> identifier: {0}, position: {1}x{2}, survey_id: {3}, place_id: {4}, assignment: {5}", identifier, position?.Latitude, position?.Longitude, survey?._id, place?._id, assignment?._id);

            {
                var locationTrackInfo = new Dictionary<string, string>();
                if (position != null) {
                    locationTrackInfo.Add("latitude", position.Latitude.ToString());
                    locationTrackInfo.Add("longitude", position.Longitude.ToString());
                }
                if (place != null) {
                    locationTrackInfo.Add("place_id", place._id);
                }
                if (survey != null) {
                    locationTrackInfo.Add("survey_id", survey._id);
                }
                if (assignment != null) {
                    locationTrackInfo.Add("assignment_id", assignment._id);
                }
                // Mock and fallback positions are flagged in the tracked event so they can be told
                // apart from real fixes.
                if (position != null && position.IsMock) {
                    locationTrackInfo.Add("is_mock", "true");
                }
                if (position != null && position.FallbackTimestamp != default(DateTimeOffset)) {
                    locationTrackInfo.Add("is_fallback", "true");
                }

                var metaSent = locationTrackInfo;
                // Only the first 20 entries are sent when the metadata grows beyond 20.
                if (metaSent.Count > 20) {
                    metaSent = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> kvp in locationTrackInfo.Take(20)) {
                        metaSent.Add(kvp.Key, kvp.Value);
                    }
                }

                TrackingHelper.TrackEvent(identifier, metaSent);
            }

            try {
                // Skips the upload when nobody is logged in and no valid token is held, since the
                // request would carry no usable auth header.
                if ((App.User != null && App.User.IsLoggedIn()) || Token.IsValid()) {
                    List<LocationModel> locations = new List<LocationModel>();
                    // Timestamps are sent in UTC. fallback_timestamp is null unless the position
                    // has a non-default FallbackTimestamp.
                    locations.Add(
                            new LocationModel {
                                timestamp = position?.Timestamp.UtcDateTime,
                                latitude = position?.Latitude,
                                longitude = position?.Longitude,
                                reason = identifier,
                                survey_id = survey?._id,
                                place_id = place?._id,
                                assignment_id = assignment?._id,
                                accuracy = position?.Accuracy,
                                is_mock = position != null && position.IsMock,
                                fallback_timestamp = position == null || position.FallbackTimestamp == default(DateTimeOffset) ? (DateTime?)null : position.FallbackTimestamp.UtcDateTime
                            }
                        );
                    await Execute<List<LocationModel>>($@"location?reason={identifier}", locations, "POST", forcePost: true);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Starts the upload on a background task and returns at once. The outcome, including a
        /// failure message, is only written to the debug log.
        /// </summary>
        public void SendLocationSummary(FrequentLocationsHelper.LocationSummary summary) {
            _ = Task.Run(async () => {
                try {
                    Log.DebugWrite("API.SendLocationSummary()-> Start upload");

                    await Execute<FrequentLocationsHelper.LocationSummary>($@"/frequentlocations", summary, "POST", forcePost: true);

                    Log.DebugWrite("API.SendLocationSummary()-> End upload");
                } catch (Exception e) {
                    Log.DebugWrite("API.SendLocationSummary()-> End upload, failed: {0}", e.Message);
                }
            });
        }

        /// <summary>
        /// Outcome of one file upload. exception and remote_url carry the JsonIgnore attribute, so
        /// Json.NET leaves them out when the result is serialized.
        /// </summary>
        public class FileUploadResult
        {
            /// <summary>
            /// Starts as NOT_STARTED until an upload sets a real status.
            /// </summary>
            public FileUploadStatus status { get; set; } = FileUploadStatus.NOT_STARTED;

            [JsonIgnore]
            public string exception { get; set; }

            [JsonIgnore]
            public string remote_url { get; set; }

            public string file { get; set; }
        }

        /// <summary>
        /// UploadUserProfilePicture treats every value except UPLOADED as a failure.
        /// </summary>
        public enum FileUploadStatus
        {
            NOT_STARTED = 0,
            NOT_FOUND = 1,
            NOT_UPLOADED = 2,
            UPLOADED = 3
        }

        #endregion

        #region ResponseMethods
        /// <summary>
        /// Reserves several recommended locations in one POST. It sends the current position, or
        /// 0,0, plus the page name, and returns an empty list on an exception.
        /// </summary>
        public async Task<List<AssignmentStatusModel>> BulkRequest(List<RecommendedLocationModel> requests, string page) {
            try {
                double latitude = 0;
                double longitude = 0;
                if (App.Position != null) {
                    latitude = App.Position.Latitude;
                    longitude = App.Position.Longitude;
                }
                var dimensions = CustomDimension.GetModelDimensions(null, null, null, null, page);
                App.GAHelper?.TrackEvent("SurveyPlace", "BulkRequest", page, requests.AsNotNull().Count(), dimensions.ToArray());
                return await Execute<List<AssignmentStatusModel>, List<RecommendedLocationModel>>(@"bulkreserve?latitude=" + latitude + "&longitude=" + longitude + "&page=" + page, requests, "POST", forcePost: true);
            } catch {
                return new List<AssignmentStatusModel>();
            }
        }

        /// <summary>
        /// Releases several assignments with a PATCH to the same endpoint that BulkRequest POSTs
        /// to. It returns null on an exception.
        /// </summary>
        public async Task<List<Nullable<int>>> BulkUnreserve(List<string> assignment_ids, string page) {
            try {
                double latitude = 0;
                double longitude = 0;
                if (App.Position != null) {
                    latitude = App.Position.Latitude;
                    longitude = App.Position.Longitude;
                }
                var dimensions = CustomDimension.GetModelDimensions(null, null, null, null, page);
                App.GAHelper?.TrackEvent("SurveyPlace", "BulkUnreserve", null, assignment_ids.AsNotNull().Count(), dimensions.ToArray());
                return await Execute<List<Nullable<int>>, List<string>>(@"bulkreserve?latitude=" + latitude + "&longitude=" + longitude + "&page=" + page, assignment_ids, "PATCH", forcePost: true);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// The update model is built before the background task starts, so it captures the
        /// response's ids at call time. The PUT then runs fire-and-forget and its outcome is
        /// ignored.
        /// </summary>
        public void UpdateAssignmentStatus(SurveyModel response, string status, string shipmentOverride = "none") {
            var update = new AssignmentUpdateModel {
                survey_id = response._id,
                user_id = response.user_id,
                place_id = response.place?._id,
                status = status,
                _id = response.place?.assignment_non_null._id

            };
            _ = Task.Run(async () => {
                try {
                    await Execute<bool, AssignmentUpdateModel>($"assignment?shipment_override={shipmentOverride}", update, "PUT", forcePost: true);
                } catch {
                    // ignored
                }
            });
        }

        /// <summary>
        /// Releases an assignment known only by its own id, passing null survey and place.
        /// </summary>
        public Task<Nullable<int>> UnReserve(AssignmentModel assignment, string page) {
            return UnReserve(null, null, assignment, page);
        }
        /// <summary>
        /// Missing survey, place or assignment ids are sent as empty strings, and shift_id is
        /// always empty. A failed request or an exception yields null.
        /// </summary>
        public async Task<Nullable<int>> UnReserve(SurveyModel survey, PlaceModel place, AssignmentModel assignment, string page) {
            try {
                var dimensions = CustomDimension.GetModelDimensions(survey, place, assignment, null, page);
                App.GAHelper?.TrackEvent("SurveyPlace", "Unreserve", null, dimensions: dimensions.ToArray());
                var assignment_id = assignment?._id ?? string.Empty;
                var survey_id = survey?._id ?? string.Empty;
                var place_id = place?._id ?? string.Empty;
                var shift_id = string.Empty;
                return await Execute<Nullable<int>>(@"reserve?survey_id=" + survey_id + "&place_id=" + place_id + "&shift_id=" + shift_id + "&assignment_id=" + assignment_id, null, "DELETE", true);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Prefers an explicit slot, otherwise the place's own assignment_slot, then forwards the
        /// ids to the string overload.
        /// </summary>
        public Task<AssignmentStatusModel> Request(SurveyModel survey, PlaceModel place, TimeSpan deadline_span, string page, bool is_claim = false, AssignmentSlotModel assignment_slot = null) {
            if(assignment_slot == null) {
                assignment_slot = place?.assignment_slot;
            }
            return Request(survey?._id, place?._id, deadline_span, page, place?.assignment_non_null._id, is_claim, assignment_slot?._id);
        }
        public async Task<AssignmentStatusModel> Request(string survey_id, string place_id, TimeSpan deadline_span, string page, string assignment_id = null, bool is_claim = false, string assignment_slot_id = null)
        {
            try
            {
                long requested_deadline_ticks = 0;
                // A zero span sends 0. Otherwise the deadline is an absolute UTC instant in ticks;
                // for example, a 2-hour span sends the ticks of UtcNow plus 2 hours.
                if(deadline_span != default(TimeSpan)) {
                    requested_deadline_ticks = DateTime.UtcNow.Add(deadline_span).Ticks;
                }
                
                double latitude = 0;
                double longitude = 0;
                if (App.Position != null)
                {
                    latitude = App.Position.Latitude;
                    longitude = App.Position.Longitude;
                }
                // assignment_id only feeds the analytics dimensions; the reserve URL carries
                // survey, place, position, deadline, page and slot.
                var dimensions = CustomDimension.GetModelIdDimensions(survey_id, place_id, assignment_id, null, page, assignment_slot_id);
                App.GAHelper?.TrackEvent("SurveyPlace", is_claim ? "Claim" : "Request", page, dimensions: dimensions.ToArray());
                return await Execute<AssignmentStatusModel>($@"reserve?survey_id={survey_id}&place_id={place_id}&latitude={latitude}&longitude={longitude}&requested_deadline_ticks={requested_deadline_ticks}&page={page}&assignment_slot_id={assignment_slot_id}", null, "POST", forcePost: true);
            }
            catch
            {
                // An exception yields an empty status model, the same shape a failed request
                // returns.
                return new AssignmentStatusModel();
            }
        }

        /// <summary>
        /// The extension is sent as TimeSpan ticks; for example, 30 minutes is 18,000,000,000
        /// ticks. Missing ids become empty strings, and an exception returns an empty model.
        /// </summary>
        public async Task<AssignmentExtensionModel> RequestExtenstion(SurveyModel survey, PlaceModel place, TimeSpan extension_time, AssignmentModel assignment, string page) {
            try {
                var assignment_id = assignment?._id ?? string.Empty;
                var survey_id = survey?._id ?? string.Empty;
                var place_id = place?._id ?? string.Empty;
                var dimensions = CustomDimension.GetModelDimensions(survey, place, place?.assignment_non_null, null, page);
                App.GAHelper?.TrackEvent("SurveyPlace", "RequestExtension", page, dimensions: dimensions.ToArray());
                return await Execute<AssignmentExtensionModel>($@"reserve?survey_id={survey_id}&place_id={place_id}&extension={extension_time.Ticks}&assignment_id={assignment_id}", null, "PUT", forcePost: true);
            } catch {
                return new AssignmentExtensionModel();
            }
        }

        public Task<AssignmentExtensionModel> RequestExtenstion(TimeSpan extension_time, AssignmentModel assignment, string page) {
            return RequestExtenstion(null, null, extension_time, assignment, page);
        }

        /// <summary>
        /// POSTs the ids with the confirm flag and returns the response body's ToString. That is an
        /// empty string if an exception occurs and null if the response itself is null.
        /// </summary>
        public async Task<String> ConfirmAssignments(List<string> assignment_ids, bool? confirmed) {
            String ret = "";
            try {
                var msg = await Execute<Object, List<string>>($@"assignment?confirm={confirmed}", assignment_ids, "POST", forcePost: true);
                ret = msg?.ToString();
            } catch {
                // ignored
            }
            return ret;
        }

        /// <summary>
        /// Fetches the assignments of a batch for confirmation; the list stays empty on an
        /// exception.
        /// </summary>
        public async Task<List<AssignmentModel>> GetAssignments(string batch_id) {
            var assignments = new List<AssignmentModel>();

            try {
                assignments = await Execute<List<AssignmentModel>>($@"assignment?batch_id={batch_id}&type=confirmation");
            } catch {
            }

            return assignments;
        }

        /// <summary>
        /// Same endpoint with type=new, for newly offered assignments.
        /// </summary>
        public async Task<List<AssignmentModel>> GetNewAssignments(string batch_id) {
            var assignments = new List<AssignmentModel>();

            try {
                assignments = await Execute<List<AssignmentModel>>($@"assignment?batch_id={batch_id}&type=new");
            } catch {
            }

            return assignments;
        }

        /// <summary>
        /// PATCHes the id list and returns the current state of those assignments.
        /// </summary>
        public async Task<List<AssignmentModel>> GetAssignmentUpdates(List<string> assignment_ids) {
            var assignments = new List<AssignmentModel>();

            try {
                assignments = await Execute<List<AssignmentModel>, List<string>>($@"assignment", assignment_ids, "PATCH", forcePost: true);
            } catch {
            }

            return assignments;
        }

        public async Task<AssignmentOfferBatchModel> GetAssignmentOfferBatch(string batch_id) {
            AssignmentOfferBatchModel batch = null;

            try {
                batch = await Execute<AssignmentOfferBatchModel>($@"assignmentoffer?batch_id={batch_id}", null, "GET", true);
            } catch {
            }

            return batch;
        }

        /// <summary>
        /// Wraps a single offer in a one-item batch keyed by its offer_id, then sends it the same
        /// way as a full batch.
        /// </summary>
        public async Task<AssignmentOfferResponseModel> ProcessAssignmentOffer(AssignmentModel offerAssignment) {
            return await ProcessAssignmentOffer(new AssignmentOfferBatchModel {
                _id = offerAssignment.offer_id,
                offers = new List<AssignmentModel> { offerAssignment }
            });
        }

        public async Task<AssignmentOfferResponseModel> ProcessAssignmentOffer(AssignmentOfferBatchModel offerBatch) {
            AssignmentOfferResponseModel response = null;

            try {
                // No forcePost here, so a null batch matches no branch in Execute and nothing is
                // sent.
                response = await Execute<AssignmentOfferResponseModel, AssignmentOfferBatchModel>("assignmentoffer", offerBatch, "POST", true);
            } catch {
            }

            return response;
        }

        public async Task<AssignmentOfferResponseModel> ProcessGeneratedOffer(AssignmentOfferSummaryModel offerSummary, string page) {
            AssignmentOfferResponseModel response = null;
            double latitude = 0;
            double longitude = 0;
            if (App.Position != null) {
                latitude = App.Position.Latitude;
                longitude = App.Position.Longitude;
            }
            try {
                response = await Execute<AssignmentOfferResponseModel, AssignmentOfferSummaryModel>($@"assignmentoffer?is_auto_generated=true&latitude={latitude}&longitude={longitude}&page={page}", offerSummary, "POST", true);
            } catch {
            }

            return response;
        }

        public async Task<AssignmentOfferResponseModel> ProcessRequestClusterOffer(AssignmentOfferBatchModel offerBatch, string page) {
            AssignmentOfferResponseModel response = null;

            try {
                double latitude = 0;
                double longitude = 0;
                if (App.Position != null) {
                    latitude = App.Position.Latitude;
                    longitude = App.Position.Longitude;
                }
                response = await Execute<AssignmentOfferResponseModel, AssignmentOfferBatchModel>($@"requestcluster?latitude={latitude}&longitude={longitude}&page={page}", offerBatch, "POST", true);
            } catch {
            }

            return response;
        }

        /// <summary>
        /// Cancels an offer batch, sending the user's suggested window as ticks. A missing start or
        /// end is sent as 0; for example, a window with only an end sends start=0.
        /// </summary>
        public async Task<bool> CancelOfferBatch(AssignmentOfferBatchModel offerBatch) {
            bool remove_success = false;
            try {
                long startDateTime = 0;
                long endDateTime = 0;

                if (offerBatch.user_suggested_completion_window != null) {
                    if (offerBatch.user_suggested_completion_window.startDateTime.HasValue) {
                        startDateTime = offerBatch.user_suggested_completion_window.startDateTime.Value.Ticks;
                    }

                    if (offerBatch.user_suggested_completion_window.endDateTime.HasValue) {
                        endDateTime = offerBatch.user_suggested_completion_window.endDateTime.Value.Ticks;
                    }
                }



                remove_success = await Execute<bool>($@"assignmentoffer?batch_id={offerBatch._id}&start={startDateTime}&end={endDateTime}", false, "DELETE");
            } catch {
            }
            return remove_success;
        }

        public async Task<List<AssignmentOfferSummaryModel>> GetActiveOffers() {
            List<AssignmentOfferSummaryModel> batch = null;

            try {
                // all_active is formatted from true, so the query reads all_active=True.
                batch = await Execute<List<AssignmentOfferSummaryModel>>($@"assignmentoffer?all_active={true}", null, "GET", true);
            } catch {
            }

            return batch;
        }

        public async Task<List<AssignmentOfferSummaryModel>> GetActiveRequestClusters() {
            List<AssignmentOfferSummaryModel> batch = null;

            try {
                double latitude = 0;
                double longitude = 0;
                if (App.Position != null) {
                    latitude = App.Position.Latitude;
                    longitude = App.Position.Longitude;
                }
                batch = await Execute<List<AssignmentOfferSummaryModel>>($@"requestcluster?all_active={true}&latitude={latitude}&longitude={longitude}", null, "GET", true);
            } catch {
            }

            return batch;
        }

        public async Task<AssignmentOfferBatchModel> GetRequestCluster(string batch_id) {
            AssignmentOfferBatchModel batch = null;

            try {
                batch = await Execute<AssignmentOfferBatchModel>($@"requestcluster?batch_id={batch_id}", null, "GET", true);
            } catch {
            }

            return batch;
        }

        public async Task<bool> RemoveRequestCluster(string batch_id) {
            bool success = false;

            try {
                // Execute<bool> yields false on any failed request, so success is true only on an
                // explicit server true.
                success = await Execute<bool>($@"requestcluster?batch_id={batch_id}", false, "DELETE");
            } catch {
            }

            return success;
        }
        public async Task<AgendaListModel> GetMonthlyAssignments(){
            try{

                // An exception yields an empty agenda instead of null.
                return  await Execute<AgendaListModel>("schedule");
            }catch{
                return new AgendaListModel();
            }
        }

        #endregion

        #region ChatMethods
        /// <summary>
        /// POSTs a note to the user's notes. It is used by LogAction and IsConnected without
        /// awaiting, and returns false on failure.
        /// </summary>
        public async Task<bool> LogLocalNotification(UserNoteModel note) {
            bool response = false;
            try {
                response = await Execute<Boolean, UserNoteModel>($@"usernotes", note, "POST", forcePost: true);
            } catch {
                // ignored
            }
            return response;
        }

        /// <summary>
        /// start_time is in ticks. descending false returns notes in ascending order from
        /// start_time, which CheckUnreadMessages relies on.
        /// </summary>
        public async Task<List<UserNoteModel>> GetUserNotes(long start_time, int count, bool descending = true) {
            List<UserNoteModel> list = null;
            try {
                list = await Execute<List<UserNoteModel>>($@"usernotes?start_time={start_time}&count={count}&descending={descending.ToString()}");
            } catch {
                // ignored
            }
            return list;
        }

        public async Task CheckUnreadMessages() {
            // At 10 or more unread messages no request is made; only the check time is updated.
            if (Settings.NewMessageCount >= 10) {
                Settings.LastMessageCountCheck = DateTime.UtcNow;
                return;
            }
            int? count = null;
            DateTime last_read_time = Settings.LastMessageReadTime;
            try {
                // Fetches up to 100 notes since the last read time. GetUserNotes returns null on
                // failure, which leaves count null so nothing is updated.
                var notes = await GetUserNotes(
                    last_read_time.Ticks,
                    100,
                    false
                );

                // Only notes not written by the user count as unread. Example: 3 notes with 1 from
                // the user gives a count of 2.
                count = notes?.Count(x => !x.is_user_message);
            } catch {

            }

            if (count != null) {
                Settings.NewMessageCount = count.Value;
                Settings.LastMessageCountCheck = DateTime.UtcNow;
                OnNewMessageCountChange?.Invoke();
            }
        }

        /// <summary>
        /// Uses a bodiless PUT on the notes endpoint, with forcePost, to read the settings.
        /// </summary>
        public async Task<UserNoteSettingsModel> GetUserNoteSettings() {
            UserNoteSettingsModel userNoteSettings = null;

            try {
                userNoteSettings = await Execute<UserNoteSettingsModel>($@"usernotes", null, "PUT", true, forcePost: true);
            } catch {
                // ignored
            }
            return userNoteSettings;
        }
        #endregion

        #region PaymentMethods
        /// <summary>
        /// Requests a payout, reporting the current location first when one is known. Offline it
        /// returns a model carrying a connection error message instead of calling the server.
        /// </summary>
        public async Task<EarningsModel.PayoutModel> Cashout(string email = null) {
            if (await App.Api.IsConnected()) {
                var request = new CashoutModel {
                    email = email,
                    account_type = App.User?.IsPaypalCashout() ?? false ? "PayPal" : "Other"
                };

                if (App.Position != null) {
                    request.latitude = App.Position.Latitude;
                    request.longitude = App.Position.Longitude;
                    await SendLocation("payout_request", App.Position);
                }
                return await Execute<EarningsModel.PayoutModel, CashoutModel>("payout", request, "POST", forcePost: true);
            } else {
                return new EarningsModel.PayoutModel {
                    error_messages = new string[] { "Please check your connection and try again." }
                };
            }
        }

        /// <summary>
        /// Creates the GoogleApi helper on first access and reuses it afterwards.
        /// </summary>
        public GoogleApi Google => _google ?? (_google = new GoogleApi());

        public async Task<PayoutHistoryModel> GetPayoutHistory() {
            try {
                return await Execute<PayoutHistoryModel>("payouthistory", null, "GET", true);
            } catch {
                return null;
            }
        }

        public async Task<AssignmentHistoryModel> GetAssignmentHistory() {
            try {
                return await Execute<AssignmentHistoryModel>("assignmenthistory");
            } catch {
                return new AssignmentHistoryModel();
            }
        }

        public async Task<ReferralHistoryListModel> GetReferralHistory() {
            try {
                return await Execute<ReferralHistoryListModel>("referralhistory");
            } catch {
                return new ReferralHistoryListModel();
            }
        }

        public async Task<PayoutEmailUpdateModel> UpdatePayoutEmail(String new_email, String payout_id = null) {
            PayoutEmailUpdateModel u = null;

            try {
                u = await Execute<PayoutEmailUpdateModel>($@"payoutemail?new_email={Uri.EscapeDataString(new_email ?? "")}&payout_id={payout_id}", null, "PUT", true, forcePost: true);
            } catch {
                // ignored
            }

            return u;
        }
        #endregion

        #region ResultMethods
        /// <summary>
        /// Reads the response list from local storage through Model.Load; no network request is
        /// made here.
        /// </summary>
        public async Task<ResponseListModel> GetResponses(bool force = false) {
            return await Model.Load<ResponseListModel>(true);
        }

        /// <summary>
        /// Snapshots the survey as a response and archives it to S3 before posting it. Success
        /// means the server returned a response id that is neither null nor the empty Guid, in
        /// which case the id is stored and the local archive is updated.
        /// </summary>
        public async Task<bool> PostResponse(SurveyModel survey, bool isInBackground = false) {
            ResponseModel response = survey.CreateResponse();

            response.background_upload = isInBackground;
            await response.ArchiveS3(false);
            try {
                ResponseModel r = await Execute<ResponseModel>("result", response, "POST", forcePost: true);
                survey.response_id = r._id;

                if (survey.response_id != null && !survey.response_id.Equals(Guid.Empty.ToString())) {
                    response._id = survey.response_id;
                    survey.last_uploaded_at = DateTime.UtcNow;
                    await response.Archive(true, true);
                }

                return survey.response_id != null && !survey.response_id.Equals(Guid.Empty.ToString());
            } catch {
                return false;
            }
        }

        public async Task<bool> PutResponse(SurveyModel survey, bool isInBackground = false) {
            ResponseModel response = survey.CreateResponse();
            response.background_upload = isInBackground;

            // Only a response that already has a server id, one that is not the empty Guid, can be
            // PUT; otherwise false is returned before any upload.
            if (string.IsNullOrEmpty(response._id) || response._id == Guid.Empty.ToString()) {
                return false;
            }
            await response.ArchiveS3(false);

            try {
                ResponseModel r = await Execute<ResponseModel>("result", response, "PUT", forcePost: true);
                // Success requires the server to echo the same id. Only then is the local archive
                // updated.
                if (r != null && response._id == r._id) {
                    await response.Archive(true, true);
                    return true;
                } else {
                    return false;
                }
            } catch {
                return false;
            }
        }

        public async Task<bool?> NotifyResponseMediaUploaded(SurveyModel survey) {
            // Without a server response id there is nothing to notify, so it returns false with no
            // request.
            if (string.IsNullOrEmpty(survey.response_id)) {
                return false;
            }

            try {
                bool response = await Execute<bool>("result?result_id=" + survey.response_id, false, "POST", forcePost: true);
                return response;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Uploads local files, nesting each under destFolder when one is given. Returns one result
        /// per file from the full-size pass, in input order.
        /// </summary>
        public async Task<List<FileUploadResult>> UploadMedia(List<string> files, string destFolder = null)
        {
            List<FileUploadResult> uploadResults = new List<FileUploadResult>();

            IFolder folder = FileSystem.Current.LocalStorage;

            foreach(string file in files) {
                string destName;
                if (destFolder != null) {
                    destName = destFolder + "/" + file;
                } else {
                    destName = file;
                }
                // A first pass runs only for images, only when not on Wi-Fi, and only if a "min-"
                // copy exists. It sends that smaller copy to the same destination, and its results
                // are not collected.
                if (Utilities.isImage(file) && !await App.Api.IsConnectedWifi() && await folder.CheckExistsAsync("min-" + file) == ExistenceCheckResult.FileExists) {
                    try {
                        
                        await S3Utilities.Upload("min-" + file, destName);
                    } catch {
                    }
                }
            }

            foreach (string file in files)
            {

                string destName = null;
                if (destFolder != null)
                {
                    destName = destFolder + "/" + file;
                }
                else
                {
                    destName = file;
                }
                try
                {
                    // Each file is uploaded separately, so one exception records NOT_UPLOADED with
                    // the exception text and the loop moves on.
                    uploadResults.Add(await S3Utilities.Upload(file, destName));
                }
                catch (Exception e)
                {

                    uploadResults.Add(
                        new FileUploadResult {
                            file = file,
                            status = FileUploadStatus.NOT_UPLOADED,
                            exception = e.ToString()
                        }
                    );
                }

            }
            return uploadResults;

        }

        public async Task<List<ResponseRevisionModel>> GetRevisions(List<string> response_ids) {
            try {
                // An exception yields an empty list rather than null.
                return await Execute<List<ResponseRevisionModel>, List<string>>("revision", response_ids, "POST", forcePost: true);
            } catch {
                return new List<ResponseRevisionModel>();
            }
        }

        /// <summary>
        /// Restores each id that passes IsValid, one after another, and returns how many succeeded.
        /// For example, ids [a, "", b] with b failing return 1.
        /// </summary>
        public async Task<int> RestoreResponses(List<string> response_ids, bool adminRequested = true) {
            int successCount = 0;
            foreach (string x in response_ids.AsNotNull().Where(x => x.IsValid())) {
                if (await RestoreResponse(x, adminRequested)) {
                    successCount++;
                }
            }
            return successCount;
        }

        public async Task<bool> RestoreResponse(
            string response_id, 
            bool adminRequested = true, 
            ContentPage page = null, 
            string place_click_reference = "Restore Response", 
            bool setNotBusyOnPage = false) {

            // Loads the stored response list on first use so RestoreResponse has a target.
            App.Responses = App.Responses ?? await Model.Load<ResponseListModel>(true);
            return await App.Responses.RestoreResponse(response_id, adminRequested, page, place_click_reference, setNotBusyOnPage);
        }



        #endregion

        #region AssignmentHistory
        public async Task SendResponsesProgress(List<SurveyModel> responses) {
            // Null entries are dropped and each survey is converted with the explicit SurveyModel
            // to AssignmentProgressModel conversion before sending.
            List<AssignmentProgressModel> assignment_progresss = responses.AsNotNull().Where(x => x != null).Select(x => (AssignmentProgressModel)x).ToList();
            await SendResponsesProgress(assignment_progresss);
        }

        public async Task SendResponsesProgress(List<AssignmentProgressModel> assignment_progresss) {
            try {
                await Execute<bool, List<AssignmentProgressModel>>("assignmenthistory", assignment_progresss, "POST", forcePost: true);
            } catch {
            }
        }


        #endregion

        #region ConnectionMethods
        /// <summary>
        /// Compared with the cached list's app_version in GetSurveys and stored on every freshly
        /// fetched list.
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// Single-type form for calls whose request body and response share a type or have no body.
        /// </summary>
        private async Task<T> Execute<T>(
                string url,
                T body = default(T),
                string method = "GET",
                bool nullableResponse = false,
                CancellationToken cancellationToken = default(CancellationToken),
                bool forcePost = false
        ) where T : new() {
            return await Execute<T, T>(url, body, method, nullableResponse, cancellationToken, forcePost);
        }

        /// <summary>
        /// Core request path. It runs on a pool thread, sends one request and returns the
        /// deserialized body only for a success status with content other than empty or "null".
        /// Otherwise it returns default(TResponse) when nullableResponse is set, or new
        /// TResponse(). Example: a failed Execute&lt;bool&gt; returns false.
        /// </summary>
        private async Task<TResponse> Execute<TResponse, TRequest>(
                string url,
                TRequest body = default(TRequest),
                string method = "GET",
                bool nullableResponse = false,
                CancellationToken cancellationToken = default(CancellationToken),
                bool forcePost = false
                ) where TResponse : new()
                  where TRequest : new() {
            // The token is passed to Task.Run and checked once at the start. A token cancelled
            // beforehand makes the call throw instead of returning a default value.
            return await Task.Run(async () => {
                if (cancellationToken.IsCancellationRequested) {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                string content = null;
                bool is_success = false;

                DateTime start_time = DateTime.UtcNow;
                DateTime end_time;

                var apiUrl = ROOT_URL;
                try { 
                    // The plain HttpClient is used when the setting asks for it, on iOS, or on
                    // Android below Lollipop; otherwise NativeMessageHandler is used.
                    var useSimpleHttp = Settings.UseSimpleHttp || App.IsIos;
                    if (App.IsAndroid){
                        var deviceVersion = Xamarin.Forms.DependencyService.Get<IDeviceOSVersion>();
                        if (deviceVersion != null && deviceVersion.BelowLollipop()){
                            useSimpleHttp = true;
                        }
                    }
                    // A new client per call with a 150-second timeout, which is 2 minutes 30
                    // seconds, disposed when the call ends.
                    using (HttpClient httpClient = useSimpleHttp ? new HttpClient() { Timeout = new TimeSpan(0, 0, 150) } : new HttpClient(new NativeMessageHandler()) { Timeout = new TimeSpan(0, 0, 150) }) {
                        httpClient.DefaultRequestHeaders.Add("x-auth-token", Token);
                        httpClient.DefaultRequestHeaders.Add("app-version", App.Version);
                        httpClient.DefaultRequestHeaders.Add("app-config", "retail");
                        if (App.IsAndroid) { httpClient.DefaultRequestHeaders.Add("app-type", "android"); }
                        else { httpClient.DefaultRequestHeaders.Add("app-type", "ios"); }
                        String json = "empty";
                        string request_type = "";

                        // The policy is set for one retry after Math.Pow(4, 1) = 4 seconds,
                        // triggered only by an exception that escapes the delegate.
                        AsyncRetryPolicy retryPolicy = Policy.Handle<Exception>()
                            .WaitAndRetryAsync(
                                retryCount: 1,
                                sleepDurationProvider: retryAttempt =>
                                    TimeSpan.FromSeconds(Math.Pow(4, retryAttempt))
                            );

                        HttpResponseMessage response = null;
                        await retryPolicy.ExecuteAsync(
                            async () => {
                                try {
                                    // && binds tighter than ||, so forcePost sends a body even
                                    // when body is null or default; a null body is serialized as
                                    // the text "null".
                                    bool sendsBody = body != null && !body.Equals(default(TRequest)) || forcePost;

                                    // POST, PUT and PATCH run only when there is a body to send.
                                    // GET and DELETE never send one. Any other pairing leaves
                                    // content null, so the default result is returned.
                                    if (sendsBody && method == "POST") {

                                        json = JsonConvert.SerializeObject(body);

                                        StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                                        request_type = "POST";

                                        response = await httpClient.PostAsync(apiUrl + url, stringContent);
                                        is_success = response.IsSuccessStatusCode;

                                        content = await response.Content.ReadAsStringAsync();
                                    } else if (sendsBody && method == "PUT") {

                                        json = JsonConvert.SerializeObject(body);

                                        StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                                        request_type = "PUT";

                                        response = await httpClient.PutAsync(apiUrl + url, stringContent);
                                        is_success = response.IsSuccessStatusCode;

                                        content = await response.Content.ReadAsStringAsync();
                                    } else if (sendsBody && method == "PATCH") {

                                        json = JsonConvert.SerializeObject(body);

                                        StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                                        request_type = "PATCH";

                                        // HttpClient has no PatchAsync helper here, so PATCH is
                                        // built as a raw request message.
                                        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), apiUrl + url);
                                        request.Content = stringContent;

                                        response = await httpClient.SendAsync(request);

                                        is_success = response.IsSuccessStatusCode;
                                        content = await response.Content.ReadAsStringAsync();
                                    } else if (method == "GET") {
                                        request_type = "GET";
                                        response = await httpClient.GetAsync(apiUrl + url);
                                        is_success = response.IsSuccessStatusCode;

                                        content = await response.Content.ReadAsStringAsync();
                                    } else if (method == "DELETE") {
                                        request_type = "DELETE";

                                        response = await httpClient.DeleteAsync(apiUrl + url);
                                        is_success = response.IsSuccessStatusCode;

                                        content = await response.Content.ReadAsStringAsync();
                                    }
                                } catch (Exception) {
                                    // ignored
                                }

                                end_time = DateTime.UtcNow;
                                return;
                            }
                        );
                    }
                } catch (Exception){
                    // ignored
                }
                // The literal text "null" is treated like an empty body, so nullable callers get
                // null and others get a fresh instance.
                if (!string.IsNullOrEmpty(content) && content != "null" && is_success) {
                    return JsonConvert.DeserializeObject<TResponse>(content);
                }
                return nullableResponse ? default(TResponse) : new TResponse();
            }, cancellationToken);
        }

        /// <summary>
        /// Calls a full external url built with BuildUrl, without the app's auth headers, using a
        /// 45-second timeout and the native handler. It returns the deserialized body on success,
        /// otherwise default(TResponse), which is null for class types.
        /// </summary>
        private static async Task<TResponse> ExecuteExternal<TResponse>(
                string url,
                object body = null,
                string method = "GET",
                Dictionary<string, string> urlParams = null
        ) where TResponse : new() => await Task.Run(async () => {
                string content = null;
                bool is_success = false;

                DateTime start_time = DateTime.UtcNow;
                DateTime end_time;

                var apiUrl = url;
                apiUrl = BuildUrl(apiUrl, urlParams);
                try {
                    using (var httpClient = new HttpClient(new NativeMessageHandler()) { Timeout = new TimeSpan(0, 0, 45) }) {
                        AsyncRetryPolicy retryPolicy = Policy.Handle<Exception>()
                            .WaitAndRetryAsync(
                                retryCount: 1,
                                sleepDurationProvider: retryAttempt =>
                                    TimeSpan.FromSeconds(Math.Pow(4, retryAttempt))
                            );

                        HttpResponseMessage response = null;
                        string json = string.Empty;
                        await retryPolicy.ExecuteAsync(
                            async () => {
                                try {

                                    StringContent content_json = null;

                                    if (body != null) {
                                        json = JsonConvert.SerializeObject(body);

                                        content_json = new StringContent(json, Encoding.UTF8, "application/json");
                                    }

                                    // Only GET and POST are handled. Any other method leaves
                                    // response null, the following access throws, the catch
                                    // absorbs it, and the call returns default.
                                    switch (method) {
                                        case "GET":
                                            response = await httpClient.GetAsync(apiUrl);
                                            break;
                                        case "POST":
                                            response = await httpClient.PostAsync(apiUrl, content_json);
                                            break;
                                    }

                                    is_success = response.IsSuccessStatusCode;

                                    string responseMessage = await response.Content.ReadAsStringAsync();
                                    content = responseMessage;
                                } catch (Exception) {
                                    // ignored
                                }

                                end_time = DateTime.UtcNow;
                                return;
                            }
                        );
                    }
                } catch (Exception) {
                    // ignored
                }
                if (!string.IsNullOrEmpty(content) && content != "null" && is_success) {
                    return JsonConvert.DeserializeObject<TResponse>(content);
                }
                return default(TResponse);
            });

        /// <summary>
        /// Appends the pairs as a query string without URL-encoding. Example: url "x" with {a: 1,
        /// b: 2} gives "x?a=1&amp;b=2". A null or empty dictionary returns the url unchanged.
        /// </summary>
        public static string BuildUrl(string url, Dictionary<string, string> urlParams) {
            List<KeyValuePair<string, string>> query = urlParams?.ToList();
            if (query.HasItems()) {
                url += "?";

                for (int i = 0; i < query.Count; i++) {
                    var key = query[i].Key;
                    var value = query[i].Value;

                    url += $"{(i == 0 ? "" : "&")}{key}={value}";
                }
            }
            return url;
        }

        /// <summary>
        /// Reports whether the API host answers on port 80 within 5000 ms, probing only when the
        /// device says it has a network. Any exception returns false and leaves the
        /// connectivity-issue state untouched.
        /// </summary>
        public async Task<bool> IsConnected()
        {
            try
            {
                Uri rootUri = new Uri(ROOT_URL);

                string url = rootUri.Host;
                bool isReachable = false;
                
                if (CrossConnectivity.Current.IsConnected) {
                    isReachable = await CrossConnectivity.Current.IsRemoteReachable(url, 80, 5000);
                }

                // The first unreachable result stamps the start of an outage in UTC. The next
                // reachable result clears it and posts a note with the outage start time, without
                // awaiting it.
                if (!isReachable && App.ConnectivityIssuesStart == DateTime.MinValue) {
                    App.ConnectivityIssuesStart = DateTime.UtcNow;
                } else if (isReachable && App.ConnectivityIssuesStart != DateTime.MinValue) {
                    DateTime oldTime = App.ConnectivityIssuesStart;
                    App.ConnectivityIssuesStart = DateTime.MinValue;
                    App.Api.LogLocalNotification(new UserNoteModel {
                        text = $@"User has regained connectivity after experiencing issues that started at: {oldTime.ToString("g")}",
                        note_type = "note",
                        user_id = App.User?._id,
                        author = App.GetAppVersionString(App.IsAndroid),
                    });
                }

                return isReachable;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// True when Wi-Fi is among the current connection types; a null list counts as no Wi-Fi.
        /// </summary>
        public bool HasWifi() {
            return CrossConnectivity.Current.ConnectionTypes.AsNotNull().Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi);
        }

        /// <summary>
        /// Same host probe as IsConnected but only over Wi-Fi, and without recording outages.
        /// UploadMedia uses it to decide on the smaller image copies.
        /// </summary>
        public async Task<bool> IsConnectedWifi() {
            try {
                Uri rootUri = new Uri(ROOT_URL);

                string url = rootUri.Host;

                if (CrossConnectivity.Current.IsConnected && this.HasWifi()) {
                    return await CrossConnectivity.Current.IsRemoteReachable(url, 80, 5000);
                }
            } catch {
                // ignored
            }
            return false;
        }
        #endregion ConnectionMethods



        #region GoogleApi

        //Google API
        public class GoogleApi
        {
            /// <summary>
            /// Read once when the helper is created, so later changes to the setting need a new
            /// GoogleApi instance.
            /// </summary>
            private String apiBaseUrl = Helpers.Settings.GoogleApiBaseUrl;

            /// <summary>
            /// Builds a directions request with optimize=true and returns the parsed route, or null
            /// if the request fails. It removes the entries it uses as start and end from the
            /// caller's destinations list, so that list is changed.
            /// </summary>
            public async Task<GoogleModels.Waypoints> WaypointsAsync(
                List<PlaceModel> destinations,
                double startLatitude = 0,
                double startLongitude = 0,
                double endLatitude = 0,
                double endLongitude = 0,
                String traffic_model = "pessimistic",
                String avoid = "ferries"
            ) {
                // Validation before the try block throws to the caller. Errors inside the try,
                // including the waypoint checks, return null instead.
                if (!destinations.HasItems()) {
                    throw new ArgumentOutOfRangeException("No destinations provided");
                }

                // A zero start coordinate means the first destination becomes the origin, so at
                // least two destinations are needed. Example: [A, B, C, D] with no start or end
                // gives origin A, destination D and waypoints B|C.
                if (Utilities.IsZero(startLatitude) || Utilities.IsZero(startLongitude)) {
                    PlaceModel start = destinations[0];
                    startLatitude = start.latitude;
                    startLongitude = start.longitude;
                    destinations.RemoveAt(0);

                    if (!destinations.HasItems()) {
                        throw new ArgumentOutOfRangeException("Either a start position or at least two destinations must be provided.");
                    }
                }

                if (Utilities.IsZero(startLatitude) || Utilities.IsZero(startLongitude)) {
                    throw new ArgumentException("Start location must be non-zero.");
                }

                // A zero end coordinate means the last remaining destination becomes the endpoint,
                // and it must itself have non-zero coordinates.
                if (Utilities.IsZero(endLatitude) || Utilities.IsZero(endLongitude)) {
                    PlaceModel end = destinations[destinations.Count - 1];
                    destinations.RemoveAt(destinations.Count - 1);
                    endLatitude = end.latitude;
                    endLongitude = end.longitude;

                    if (Utilities.IsZero(end.latitude) || Utilities.IsZero(end.longitude)) {
                        throw new ArgumentException("Destination location must be non-zero.");
                    }
                }

                try {
                    String url = apiBaseUrl + @"directions/json";

                    // Every request sends optimize, avoid, departure_time and traffic_model with
                    // the fixed values listed here; origin, destination and waypoints are added
                    // below.
                    Dictionary<string, string> query = new Dictionary<string, string>
                        {
                            {"optimize","true"},
                            {"key","YOUR_GOOGLE_MAPS_API_KEY"},
                            {"avoid","ferries"},
                            { "departure_time","now"},
                            {"traffic_model","pessimistic"}
                        };

                    StringBuilder originBuilder = new StringBuilder($@"{startLatitude},{startLongitude}");
                    query.Add("origin", originBuilder.ToString());

                    StringBuilder destinationBuilder = new StringBuilder($@"{endLatitude},{endLongitude}");
                    query.Add("destination", destinationBuilder.ToString());

                    if (destinations.HasItems()) {
                        Double latitude = destinations[0].latitude;
                        Double longitude = destinations[0].longitude;

                        if (Utilities.IsZero(latitude) || Utilities.IsZero(longitude)) {
                            throw new ArgumentException("Destination location must be non-zero.");
                        }

                        StringBuilder waypointBuilder = new StringBuilder($@"{destinations[0].latitude},{destinations[0].longitude}");
                        // Waypoints are joined with "|" in list order. Any zero coordinate raises
                        // an ArgumentException, which the catch below turns into a null result.
                        for (int i = 1; i < destinations.Count; i++) {
                            latitude = destinations[i].latitude;
                            longitude = destinations[i].longitude;

                            if (Utilities.IsZero(latitude) || Utilities.IsZero(longitude)) {
                                throw new ArgumentException("Destination location must be non-zero.");
                            }

                            waypointBuilder.Append($@"|{latitude},{longitude}");
                        }
                        query.Add("waypoints", waypointBuilder.ToString());
                    }

                    var waypoints = await API.ExecuteExternal<GoogleModels.Waypoints>(url, null, "GET", query);

                    // Start and end equal within float.Epsilon marks the route as a round trip.
                    if (waypoints != null && !Utilities.IsZero(startLatitude) && !Utilities.IsZero(startLongitude) && Math.Abs(startLatitude - endLatitude) < float.Epsilon && Math.Abs(startLongitude - endLongitude) < float.Epsilon) {
                        waypoints.is_roundtrip = true;
                    }

                    return waypoints;
                } catch (Exception) {
                    return null;
                }
            }




            /// <summary>
            /// Sums distance and expected_time over consecutive pairs, one request per leg, run one
            /// after another. Example: 4 positions make 3 requests; an empty list or a single
            /// position returns zeros.
            /// </summary>
            public async Task<TravelEstimateModel> CalculateTravelTimeAsync(List<Position> locations) {
                TravelEstimateModel ret = new TravelEstimateModel {
                    distance = 0,
                    expected_time = 0
                };
                if (!locations.HasItems()) return ret;

                for (int i = 0; i < locations.Count - 1; i++) {
                    TravelEstimateModel nextLegEstimate = await CalculateTravelTimeAsync(locations[i], locations[i + 1]);
                    ret.distance += nextLegEstimate.distance;
                    ret.expected_time += nextLegEstimate.expected_time;
                }
                return ret;
            }

            private async Task<TravelEstimateModel> CalculateTravelTimeAsync(Position start, Position end) {
                TravelEstimateModel estimate = new TravelEstimateModel {
                    expected_time = 0,
                    distance = 0
                };

                // A null position, or any coordinate exactly 0, skips the request and contributes
                // zero to the total.
                if (start == null || end == null || start.Latitude == 0 || start.Longitude == 0 || end.Latitude == 0 || end.Longitude == 0) {
                    return estimate;
                }

                try {
                    String url = apiBaseUrl + @"distancematrix/json";

                    Dictionary<string, string> query = new Dictionary<string, string>
                        {
                            {"key","YOUR_GOOGLE_MAPS_API_KEY"},
                            {"avoid","ferries"},
                            {"departure_time","now"},
                            {"traffic_model","pessimistic"},
                        };

                    StringBuilder sb = new StringBuilder($@"{start.Latitude},{start.Longitude}");
                    query.Add("origins", sb.ToString());

                    StringBuilder sb2 = new StringBuilder($@"{end.Latitude},{end.Longitude}");
                    query.Add("destinations", sb2.ToString());

                    GoogleModels.DistanceMatrixResponse distanceMatrix = await API.ExecuteExternal<GoogleModels.DistanceMatrixResponse>(url, null, "GET", query);
                    // Only the first element of the first row is read, matching the single origin
                    // and single destination sent. An empty or malformed reply leaves both values
                    // at 0.
                    if (distanceMatrix != null && distanceMatrix.rows != null && distanceMatrix.rows.Count > 0 && distanceMatrix.rows.First().elements != null && distanceMatrix.rows.First().elements.Count > 0) {
                        GoogleModels.Element el = distanceMatrix.rows.First().elements.First();
                        estimate.expected_time = el.duration.value;
                        estimate.distance = el.distance.value;
                    }

                    return estimate;
                } catch (Exception e) {
                    // Exceptions are reported as handled and the leg contributes zero instead of
                    // failing the whole sum.
                    TrackingHelper.TrackHandledException(e);
                    return estimate;
                }
            }

            public async Task<GoogleModels.PlaceResult> PlaceDetails(
                string google_place_id
            ) {
                // An id that fails IsValid gets an empty result without a request; a failed
                // request or an exception returns null.
                if (!google_place_id.IsValid()) {
                    return new GoogleModels.PlaceResult();
                }
                try {
                    String url = apiBaseUrl + @"place/details/json";

                    Dictionary<string, string> query = new Dictionary<string, string>
                        {
                            {"placeid",google_place_id },
                            {"key","YOUR_GOOGLE_MAPS_API_KEY"}
                        };

                    return await API.ExecuteExternal<GoogleModels.PlaceResult>(url, null, "GET", query);
                } catch (Exception) {
                    return null;
                }
            }
        }
        #endregion


    }
}
