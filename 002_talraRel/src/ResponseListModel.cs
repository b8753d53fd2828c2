/*
 * Tracks the user's in-progress responses, each a SurveyModel tied to a place and possibly an
 * assignment, and persists the list through the inherited Save. GetResponse is the central lookup:
 * Contains, GetProgress, StartOrContinue and RestoreResponse all go through it, so its precedence
 * decides which response they see. StartOrContinue creates and saves a response when none matches.
 * RestoreResponse downloads a revision from the API and adds it through AddResponse. Static events
 * announce a started place, list changes, and the start and end of a restore.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Newtonsoft.Json;
using Survey.TransitionLogic;
using Survey.Helper;
using System.Threading.Tasks;

namespace talraRel
{
	public class ResponseListModel : Model
	{
		/// <summary>
		/// The events are static, so subscribers hear from any instance. ResponseListUpdated lets
		/// outside code raise the list-changed event.
		/// </summary>
		public static event App.EmptyHandler OnPlaceStarted;
		public static event App.EmptyHandler OnResponseListUpdated;
        public static event App.IdHandler OnResponseRestoreStarted;
        public static event SurveyModel.SurveyHandler OnResponseRestoreEnded;

		public static void ResponseListUpdated()
		{
            OnResponseListUpdated?.Invoke();
		}

		public DateTime last_checked { get; set;}

		public static TimeSpan CACHE_TIME = TimeSpan.FromDays(7); //1 week

        public static TimeSpan DEFAULT_RECENT_UPLOAD_SPAN = TimeSpan.FromDays(1);
        public static readonly int MAX_RECENT_UPLOAD_COUNT = 5;

        public List<SurveyModel> responses { get; set;}

        /// <summary>
        /// Responses without an assignment id are dropped and duplicates are collapsed, so two
        /// responses for one assignment yield one id.
        /// </summary>
        [JsonIgnore]
        public List<string> response_assignment_ids { get { return responses.AsNotNull().Where(x => !string.IsNullOrEmpty(x.place?.assignment_non_null?._id)).Select(x => x.place.assignment_non_null._id).Distinct().ToList(); } }

        /// <summary>
        /// All up to date responses that haven't been completed
        /// </summary>
        [JsonIgnore]
        public List<SurveyModel> active_responses { get { return responses.AsNotNull().ToList(); } }

        /// <summary>
        /// All geo-validated places where the project wasn't available from the API, but has active responses<para/>
        /// OR does not match revision number is a previous revision
        /// </summary>
        [JsonIgnore]
        public List<SurveyPlace> survey_places { get {
                // First set: responses that are not geo-hidden and whose survey id is absent from
                // App.Surveys entirely.
                List<SurveyPlace> geo_hidden_survey_places_not_in_api = active_responses.AsNotNull().Where(x => !x.is_geo_hidden && !App.Surveys.surveys.AsNotNull().Any(y => y._id == x._id)).SelectMany(x => x.survey_places).ToList();
                // Second set: non-hidden revision responses whose survey is not listed in
                // App.Surveys together with this response's place id.
                List<SurveyPlace> wrong_surveyrevision_places_in_api = active_responses.AsNotNull().Where(x => !x.is_geo_hidden && x.is_revision && !App.Surveys.surveys.AsNotNull().Any(y => y._id == x._id && y.places.Any(p => p._id == x.place?._id))).SelectMany(x => x.survey_places).ToList();

                // Places from both sets are merged, and Distinct removes entries that compare
                // equal.
                return geo_hidden_survey_places_not_in_api.Concat(wrong_surveyrevision_places_in_api).Distinct().ToList();
            } }

        /// <summary>
        /// All Surveys that should be forced uploaded on a set interval
        /// </summary>
        /// <returns>The force upload responses.</returns>
        [JsonIgnore]
        public List<SurveyModel> should_force_upload_responses { get { return responses.AsNotNull().Where(x => x != null && x.should_force_upload).ToList(); } }

        /// <summary>
        /// All expired responses for whom are timed out and should be force capped
        /// </summary>
        [JsonIgnore]
        public List<SurveyModel> expired_responses { get { return responses.AsNotNull().Where(x => x != null && x.place != null && x.place.is_expired).ToList(); } }

        /// <summary>
        /// All unfinished responses that user has been reminded of their unfinished state
        /// </summary>
        [JsonIgnore]
        public List<SurveyModel> remind_upload_responses { get { return responses.AsNotNull().Where(x => x != null && x.should_remind_upload).ToList(); } }

		public ResponseListModel ()
		{
			last_checked = DateTime.MinValue;
			responses = new List<SurveyModel> ();
		}

		/// <summary>
		/// Pulls ids from the models and passes response_id as null, so the lookup starts at the
		/// assignment-slot branch. A null model contributes a null id.
		/// </summary>
		public SurveyModel GetResponse(SurveyModel survey = null, PlaceModel place = null, AssignmentModel assignment = null, AssignmentSlotModel assignmentSlot = null)
		{
            return GetResponse(survey?._id, place?._id, assignment?._id, null, assignmentSlot?._id);
		}

        public List<SurveyModel> GetActiveResponses(SurveyModel survey, PlaceModel place)
        { 
            // Unlike GetResponse, returns every response for the survey and place and ignores
            // assignments. A null survey or place matches responses whose id or place id is null.
            return active_responses.Where(x => x._id == survey?._id && x.place?._id == place?._id).ToList();
        }

        /// <summary>
        /// Precedence: a non-empty response_id decides alone. Otherwise a slot id needs an
        /// assignment id too. Otherwise the assignment id alone is used. Otherwise the survey id is
        /// used, narrowed by place id when one is given. Each branch returns the first match or
        /// null.
        /// </summary>
        public SurveyModel GetResponse(string survey_id, string place_id, string assignment_id, string response_id = null, string assignment_slot_id = null)
		{
            if (!String.IsNullOrEmpty(response_id))
            {
                return this.active_responses.FirstOrDefault(x => x.response_id == response_id);
            }
            else if(!String.IsNullOrEmpty(assignment_slot_id))
            {
                if (!String.IsNullOrEmpty(assignment_id))
                {
                    // Takes a response for the assignment whose place has no slot or whose slot id
                    // matches. For example, with slot "B" requested, a response holding slot "A"
                    // is skipped, while one with no slot is taken.
                    SurveyModel response = active_responses.FirstOrDefault(x => x.place?.assignment_non_null._id == assignment_id && (x.place.response_assignment_slot == null || x.place.response_assignment_slot._id == assignment_slot_id));
                    if (response == null)
                    {
                        return null;
                    }
                    else
                    {
                        if (response.place?.response_assignment_slot == null) return response; // Place is not using new Assignment Slot model yet. Compatibility mode, place should match
                        return response.place.response_assignment_slot._id == assignment_slot_id ? response : null;
                    }
                }
                else
                {
                    // A slot id without an assignment id finds nothing, even if survey and place
                    // would match.
                    return null;
                }
            }
			else if(!String.IsNullOrEmpty(assignment_id))
            {
                return active_responses.FirstOrDefault(x => x.place?.assignment_non_null._id == assignment_id);
            }
			else if(String.IsNullOrEmpty(place_id))
			{
				// With no place id, the first response for the survey is returned, whichever place
				// it belongs to.
				return this.active_responses.FirstOrDefault(x => x._id == survey_id);
			}
			else
			{
				return this.active_responses.FirstOrDefault (x => x._id == survey_id && x.place?._id == place_id);
			}

		}

		public bool Contains(SurveyModel survey, PlaceModel place = null, AssignmentModel assignment = null)
		{
            // Passes no slot and no response id, so any response for the assignment counts,
            // regardless of slot.
            return Contains(survey?._id, place?._id, assignment?._id);
		}

        public bool Contains(string survey_id, string place_id, string assignment_id, string response_id = null)
		{
			return this.GetResponse(survey_id, place_id, assignment_id, response_id) != null;
		}

        /// <summary>
        /// Returns 0 with no response, 1 once the response reports should_upload, and 0.99
        /// otherwise, so a started response never reads as complete before it is ready to upload.
        /// </summary>
        public double GetProgress(SurveyModel survey, PlaceModel place, AssignmentModel assignment)
		{
			double prog = 0;
			// Passes the place's slot, so slot matching applies here, unlike in Contains.
			SurveyModel response = this.GetResponse(survey, place, assignment, place?.assignment_slot);

			if (response != null) {
                if (response.should_upload)
                {
                    prog = 1;
                }
                else
                {
                    prog = 0.99;
                }
			}
            
			return prog;
		}

		/// <summary>
		/// Runs on a thread-pool task and returns the existing response for the survey, place,
		/// assignment and the place's slot, or creates one. Creation order: build through
		/// survey.CreateResponseSurvey, add, save with archive, report location and in-progress
		/// status to the API, stamp the first in-progress time, then raise events.
		/// </summary>
		public async Task<SurveyModel> StartOrContinue (SurveyModel survey, PlaceModel place, 
            AssignmentModel assignment, Position position, UserModel user, string shipmentOverride = "none")
		{
            return await Task.Run(async () =>
            {
                //New "Demo" Responses w/ Excess data can be created by passing place as null
                if (place == null)
                {
                    // Replaced by a new PlaceModel so the lookup and CreateResponseSurvey receive
                    // a place object.
                    place = new PlaceModel() { _id = Guid.Empty.ToString() };
                }

                var response = GetResponse(survey, place, assignment, place?.assignment_slot);

                if (response == null)
                {
                    response = survey.CreateResponseSurvey(place, assignment, user, position);
                    responses.Add(response);
                    Log.Write("ResponseListModel.StartOrContinue()-> Responses modified, remaining responses: {0}", responses.Count);

                    // Saved right after the add and before the API calls and events.
                    await Save(runAsync: true, archive: true, sourceFile: null, task_identifier: "start_response");

                    App.Api.SendLocation("start_response", position, place, survey, assignment);
                    App.Api.UpdateAssignmentStatus(response, "in_progress", shipmentOverride);

                    if (response?.place?.assignment_non_null != null)
                    {
                        // Only set while still default(DateTime), so continuing later keeps the
                        // first in-progress time, recorded in UTC.
                        if (response.place.assignment_non_null.in_progress_time == default(DateTime))
                        {
                            response.place.assignment_non_null.in_progress_time = DateTime.UtcNow;
                        }
                    }

                    // Marshalled to the main thread because this block runs inside Task.Run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        OnPlaceStarted?.Invoke();
                        OnResponseListUpdated?.Invoke();
                    });
                }
                else //attachment's local path needs to be retireved, etc.
                {
                    // An existing response takes the survey's current attachments and is not
                    // recreated; nothing is saved on this path.
                    response.attachments = survey.attachments;
                }
                
               return response;
            });
		}

        /// <summary>
        /// This is a passthrough method to check if the passed in response is still un-finished
        /// </summary>
        /// <returns><c>true</c>, if response by identifier was containsed, <c>false</c> otherwise.</returns>
        /// <param name="response_id">Response identifier.</param>
        public bool ContainsResponseById(string response_id)
        {
            // False for an empty id or when there are no responses; otherwise true when any
            // response has that response_id.
            return !String.IsNullOrEmpty(response_id) && active_responses.HasItems() && active_responses.Any(x => x.response_id == response_id);
        }

		public void ResponseFinished(SurveyModel finished_response)
		{
            if(this.responses.HasItems())
            {
                // The change is neither saved nor announced here.
                responses.Remove(finished_response);
			}
		}

		/// <summary>
		/// Appends, saves with archive, then raises OnResponseListUpdated on the caller's thread.
		/// RestoreResponse checks for an existing response before calling it.
		/// </summary>
		public async Task AddResponse(SurveyModel response){
			responses.Add (response);
			await Save(runAsync: true, archive: true, sourceFile: null);
			if (OnResponseListUpdated != null) {
				OnResponseListUpdated ();
			}
		}

        /// <returns><c>true</c> if there was a problem or you modified your responses, <c>false</c> otherwise.</returns>
        /// <param name="response_id">Response identifier.</param>
        public async Task<bool> RestoreResponse(string response_id, bool adminRequested = false, ContentPage page = null, string place_click_reference = "Restore Response", bool setNotBusyOnPage = false)
		{
            // If the response is already held locally, its action sheet is shown (when a page is
            // given) and true is returned without any download.
            SurveyModel existing_response = GetResponse(null, null, null, response_id); //check if we have it first ignore the rest (someone may finish, et);
            if (existing_response != null)
            {
                if (page != null)
                {
                    if (setNotBusyOnPage) UI.NotBusy(page);
                    await PlaceClickUtilities.ShowActionSheet(page, existing_response, existing_response.place, place_click_reference);
                }
                return true;
            }

            //if it's a crash from a user killing the app during confirmation dialog, we're just going to auto-accept
			string message = "Would you like to download the assignment mentioned so you may modify its answers?\n\nNote: After you've changed your answers, you must upload again from the \"Upload Assignments\" page.";
            // With a page the user must confirm. Declining returns false before either restore
            // event fires.
            if(page != null && !await Compare.DisplayAlert(page, "Download Previous Assignment?", message, "Yes", "No Thanks", false, false, "Previous Assignment Downloaded. Response id: " + response_id))
            {
                return false;
            }

            OnResponseRestoreStarted?.Invoke(response_id);
            // App.Api is created on demand if it is not set.
            App.Api = App.Api ?? new API();
            List<ResponseRevisionModel> revisions = await App.Api.GetRevisions(new List<string> { response_id });

            // Only the first returned revision is used; a null or empty result goes to the error
            // branch below.
            var revision = revisions.HasItems() ? revisions.FirstOrDefault() : null;
            if(revision != null)
            {
                //ok, now we're in serious restricted responses mode
                //they must be logged in, and logged in as the same person as the one you did the assignment for
                if(App.User != null && App.User._id.IsValid() && revision.result_answers != null && revision.result_answers.user_id.IsValid() && App.User._id != revision.result_answers.user_id)
                {
                    // Refused when a logged-in user with a valid id differs from the revision's
                    // valid user id. If either id is missing, this check is skipped.
                    TrackingHelper.TrackHandledException(new InvalidOperationException("Logged in user does not match revision user"), new Dictionary<string, string>{{"response_id", response_id}, {"response_user_id", revision.result_answers.user_id}, {"user_id", App.User._id}}, TrackingHelper.ExceptionSeverity.WARNING);
                    OnResponseRestoreEnded?.Invoke(null);
                    return false;
                }

                // Restoring also requires the server to allow it and the revision's response id to
                // equal the requested one.
                if(revision.restore_allowed && revision.result_answers?.response_id == response_id)
                {
                    SurveyModel restored = await revision.RestoreResponse(adminRequested);

                    // Re-checked after the await. If restored is null or the response is already
                    // present, control falls through to the failure ending and returns false.
                    if (restored != null && !ContainsResponseById(response_id))
                    {
                        await this.AddResponse(restored);
                        OnResponseRestoreEnded?.Invoke(restored);

                        if (page != null)
                        {
                            if (setNotBusyOnPage) UI.NotBusy(page);
                            await PlaceClickUtilities.ShowActionSheet(page, restored, restored.place, place_click_reference);
                        }
						// A local notification is shown only when there is no page and neither
						// restore event has a subscriber. adminRequested picks the title.
						if(page == null && OnResponseRestoreStarted == null && OnResponseRestoreEnded == null) {
							App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();

							var data = new Dictionary<string, string>(); data.Add("response_id", response_id);

							string title = adminRequested ? "A recent assignment requires changes." : "A recent assignment has been re-downloaded.";
							string body = "Tap here to view it now.";
							// Android gets the title and body separately; other platforms get one
							// combined string and no title.
							if(App.IsAndroid) {
								App.DeviceInfo?.ShowNotification(body, data, title);
							}
							else {
								App.DeviceInfo?.ShowNotification(title+" "+body, data);
							}
						}
						return true;
                    }
                }
				else if (page != null && revision.restore_error_message.IsValid())
				{
					// When restoring is not allowed, the server's message is shown only if there
					// is a page and the message is valid; otherwise the failure is silent.
					await page.DisplayAlert("Re-visit Disabled", revision.restore_error_message, "Close");
				}
			}
			else if (page != null)
			{
				await page.DisplayAlert("Error Downloading Assignment", "This assignment couldn't be downloaded right now.\n\nPlease check your connection and try again.", "Close");
			}
            
            // Failures that reach here end the restore with null. The declined prompt returns
            // earlier without this event.
            OnResponseRestoreEnded?.Invoke(null);

			return false;
		}

    }
}
