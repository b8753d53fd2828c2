/*
 * Starts or resumes the response for an assigned survey place and shows the place's due or expired
 * date in the action's info area. Selecting it clears the place's new marker, gathers warnings
 * about app version, an expired assignment timer and pending updates, and lets the user back out
 * through Utilities.AlertFromWarnings. It then logs and tracks the action, refreshes the location
 * on Android when it is stale, and gets the response. Finally it updates geofencing, opens the
 * linear or standard response page, and saves surveys when anything changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Survey.Helper;

namespace talraRel.Helpers.SurveyPlaceActions
{
	public class ActionContinue : SurveyPlaceAction
	{
		public override Type tab_type => null;

		public ActionContinue()
		{
			action = "Continue";
		}

		public override Color InfoTextColor(ISurveyPlace surveyPlace)
		{
			// The info colour turns red only once an expiring place is past its date; when an
			// assignment slot exists, the slot display from SurveyPlaceAction is used instead.
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired && surveyPlace.assignment_slot == null)
			{
				return UI.Red;
			}

			return base.InfoTextColor(surveyPlace);
		}

		public override string InfoText(ISurveyPlace surveyPlace)
		{
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				return surveyPlace.place.expiration_string;
			}

			return base.InfoText(surveyPlace);
		}

		public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
		{
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				return UI.Red;
			}

			return base.InfoAccentTextColor(surveyPlace);
		}

		public override string InfoAccentText(ISurveyPlace surveyPlace)
		{
			// For an expiring place without a slot, the accent label reads "Due by..." before
			// expiry and "Expired on..." after it, paired with expiration_string as the info text.
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				if (!surveyPlace.place.is_expired)
				{
					return "Due by...";
				}

				return "Expired on...";
			}

			return base.InfoAccentText(surveyPlace);
		}

		/// <summary>
		/// Available for an assigned or claim-free survey place that has a response not currently
		/// uploading; ActionContinueDisabledUpload covers the same case while the response is
		/// uploading.
		/// </summary>
		public override bool IsActionAvailable(ISurveyPlace surveyPlace) => 
			(surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required) && 
			surveyPlace.response != null && !surveyPlace.response.is_uploading && !surveyPlace.is_parent;

		public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
		{
			var survey = surveyPlace.survey;
			var place = surveyPlace.place;
			var assignment = surveyPlace.assignment;
			var response = surveyPlace.response;

			bool saveRequired = false;

			if (place.is_new)
			{
				place.new_timestamp = default(DateTime);
				saveRequired = true;
			}

			var notices = new System.Collections.Generic.List<WarningNotice>();

			if (!survey.is_min_version_met)
			{
				notices.Add(new WarningNotice { message = $"This project requires a minimum app version of v{survey.minimum_supported_version?.ToString()} to be completed properly. Please consider updating your app to the latest version before starting.", is_blocking = false });
			}

			if (survey.is_assignment_timed && assignment.assignment_time_limit_expired)
			{
				// An expired timer blocks only non-revision responses; revisions get no timer
				// warning.
				if (response?.is_revision != true)
				{
					notices.Add(new WarningNotice { message = $"This project has an assignment timer that has expired, so you are no longer able to continue working on it. You may upload the assignment from the Upload Assignments page, or it will be automatically uploaded for you.", is_blocking = true });
				}
			}

			if (survey.update_available)
			{
				notices.Add(new WarningNotice { message = $"This project has updates available. Please refresh your projects list.", is_blocking = false });
			}

			if (notices.HasItems())
			{
				bool blocking = notices.Any(x => x.is_blocking);
				string title = "Warning";
				string message = blocking ? "You are unable to start this assignment at this time." : "Do you want to start this assignment anyway?";

				// With no page the warnings are skipped and the response opens as usual; a
				// declined alert still saves the cleared new marker.
				if (page != null && !await Utilities.AlertFromWarnings(page, title, notices, message))
				{
					if (saveRequired)
					{
						await App.Surveys.Save(task_identifier: "placeclick_visit_warning");
					}

					return false;
				}
			}

			Log.Write($"PlaceClickUtilities.ShowActionSheet()-> Survey Response ({action}), survey: {survey._id}, place :{place._id}, assignment: {assignment._id}");
			TrackingHelper.TrackEvent("Survey", "Response", action, new System.Collections.Generic.Dictionary<string, string>
			{
				{ "survey_id", survey._id },
				{ "place_id", place._id },
				{ "assignment_id", assignment._id },
				{ "action", action },
			});

			if (App.IsAndroid && App.Geo != null)
			{
				// The position counts as stale when it is missing or at least five minutes old;
				// the refresh waits up to 5000 ms while the page is busy.
				if (App.Position == null || (DateTimeOffset.UtcNow - App.Position.Timestamp) >= STALE_TIME_SPAN)
				{
					page?.Busy();
					await App.Geo.GetPositionAsync(RESOLVE_POSITION_TIMEOUT_MS);
					page?.NotBusy();
				}
			}

			page?.Busy();

			// A response is started only when none came with the surveyPlace; an existing one is
			// reused.
			response = response ?? await App.Responses.StartOrContinue(survey, place, assignment, App.Position, App.User, "none");

			// Opening a response clears its pending upload flag, which then needs a save.
			if (response.should_upload)
			{
				response.should_upload = false;
				saveRequired = true;
			}

			if (App.Surveys != null)
			{
				App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
			}

			page?.NotBusy();

			if (page != null)
			{
				if (response.is_linear)
				{
					await page.Navigation.PushAsync(new ResponsePage_Linear(response), App.ShouldAnimate);
				}
				else
				{
					await page.Navigation.PushAsync(new ResponsePage(response), App.ShouldAnimate);
				}
			}

			if (saveRequired && App.Surveys != null)
			{
				await App.Surveys.Save(task_identifier: "action_continue");
			}

			return true;
		}
	}
}
