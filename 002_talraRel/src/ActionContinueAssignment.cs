/*
 * Offers the Continue action on an assignment that already has a local response that is not
 * uploading, and reopens that response. The four Info overrides replace the card's secondary text
 * and colors with the expiration details when the assignment has an expiration. OnActionSelected
 * resolves the survey and place, collects version, timer and update warnings and lets the user
 * back out, then refreshes a stale Android position. It starts a response only if none exists,
 * refreshes geofencing and pushes the linear or standard response page. Finally it saves the
 * survey store when the place or response flags were changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Plugin.Connectivity;
using Plugin.Toasts;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using System;
using PCLStorage;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;

namespace talraRel
{
    public class ActionContinueAssignment : AssignmentAction
	{
        public ActionContinueAssignment() {
            action = "Continue";
        }

		public override Color InfoTextColor(AssignmentModel assignment) {
			// Only the main info text turns red, and only once expired; the accent text below is
			// red for any assignment with an expiration.
			if (assignment.has_expiration && assignment.is_expired) {
				return UI.Red;
			}
			return base.InfoTextColor(assignment);
		}

		public override string InfoText(AssignmentModel assignment) {
			if (assignment.has_expiration) {
				return assignment.expiration_string;
			}
			return base.InfoText(assignment);
		}

		public override Color InfoAccentTextColor(AssignmentModel assignment) {
			if (assignment.has_expiration) {
				return UI.Red;
			}
			return base.InfoAccentTextColor(assignment);
		}

		public override string InfoAccentText(AssignmentModel assignment) {
			if (assignment.has_expiration) {
				// Pairs with InfoText, so an expiring assignment shows "Due by..." or "Expired
				// on..." as its accent and expiration_string as its info text.
				return assignment.is_expired ? "Expired on..." : "Due by...";
			}
			return base.InfoAccentText(assignment);
		}

		public override bool IsActionAvailable(AssignmentModel context) {
			var existing_response = App.Responses?.GetResponse(null, null, context, null);
            // && binds tighter than ||, so either branch of the first group suffices. For example,
            // an approved assignment still qualifies when its project has is_claim_required false.
            // A response must always exist and not be uploading.
            return (context.is_assigned && context.status != AssignmentStatus.approved.ToString() || context.project != null && context.project.is_claim_required == false) && existing_response != null && existing_response.is_uploading == false;
		}
        
		/*
		 * Handles the user selecting the Continue action. 
		 */
		public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
		{
            var existing_response = App.Responses?.GetResponse(null, null, context, null);
            // Falls back to the existing response when no survey in the loaded list matches the
            // assignment's survey id.
            var survey = App.Surveys?.surveys?.FirstOrDefault(x => x._id == context.survey_id) ?? existing_response;
            // The response's own place wins over a lookup by place id in the survey.
            var place = existing_response?.place ?? survey?.places?.FirstOrDefault(x => x._id == context.place_id);
            var assignment = context;
            var should_continue = false;
            
            // A new place has its timestamp reset, and should_continue forces a save even if the
            // user cancels at the warnings below.
            if (place.is_new) {
                place.new_timestamp = DateTime.MinValue;
                should_continue = true;
            }
            var warnings = new List<WarningNotice>();
            if(!survey.is_min_version_met) {
                warnings.Add(new WarningNotice { message = String.Format("This project requires a minimum app version of v{0} to be completed properly. Please consider updating your app to the latest version before starting.", survey.minimum_supported_version?.ToString()), is_blocking = false });
            }
            if (survey.is_assignment_timed && assignment.assignment_time_limit_expired)
            {
                // A null response counts as not a revision, so an expired timer blocks everything
                // except revision responses.
                if(existing_response?.is_revision != true)
                {
                    warnings.Add(new WarningNotice { message = "This project has an assignment timer that has expired, so you are no longer able to continue working on it. You may upload the assignment from the Upload Assignments page, or it will be automatically uploaded for you.", is_blocking = true });
                }
            }
            if (survey.update_available)
            {
                warnings.Add(new WarningNotice { message = "This project has updates available. Please refresh your projects list.", is_blocking = false });
            }
            if (warnings.HasItems())
            {
                var is_blocking = warnings.Any(x => x.is_blocking);
                var question_title = "Warning";
                var question_msg = is_blocking ? "You are unable to start this assignment at this time." : "Do you want to start this assignment anyway?";
                // The dialog runs only when a page is given; with no page, the code carries on
                // even if a warning is blocking. A false answer returns early, saving first if the
                // new place was modified.
                if (page != null && !await Utilities.AlertFromWarnings(page, question_title, warnings, question_msg))
                {
                    if (should_continue)
                    {
                        await App.Surveys.Save(true, false, null, "placeclick_visit_warning");
                    }
                    return false;
                }
            }
            Log.Write("PlaceClickUtilities.ShowActionSheet()-> Survey Response ({2}), survey: {0}, place :{1}, assignment: {3}", survey._id, place._id, action, assignment._id);
            TrackingHelper.TrackEvent("Survey", "Response", action, new Dictionary<string, string>{
                {"survey_id", survey._id},
                {"place_id", place._id},
                {"assignment_id", assignment._id},
                {"action", action}
            });
            // Refreshes only on Android and only when there is no position or it is at least
            // STALE_TIME_SPAN old. The wait is bounded by RESOLVE_POSITION_TIMEOUT_MS, and
            // App.Position is what the response is then started with.
            if (App.IsAndroid && App.Geo != null && (App.Position == null || DateTime.UtcNow - App.Position.Timestamp >= STALE_TIME_SPAN))
            {
                page?.Busy();
                await App.Geo.GetPositionAsync(RESOLVE_POSITION_TIMEOUT_MS);
                page?.NotBusy();
            };
            page?.Busy();
            // Reuses the existing response; StartOrContinue runs only when none was found.
            var resp = existing_response ?? await App.Responses.StartOrContinue(survey, place, assignment, App.Position, App.User);
            var should_save = should_continue;
            // Clearing should_upload changes stored state, so it also turns on the save.
            if (resp.should_upload)
            {
                resp.should_upload = false;
                should_save = true;
            }

            if(App.Surveys != null)
            {
                App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
            }
            page?.NotBusy();

            if (page != null)
            {
                // is_linear decides which of the two response pages is used.
                if (resp.is_linear)
                {
                    await page.Navigation.PushAsync(new ResponsePage_Linear(resp), App.ShouldAnimate);
                }
                else
                {
                    await page.Navigation.PushAsync(new ResponsePage(resp), App.ShouldAnimate);
                }
            }
            // The save runs after the page push has completed.
            if (should_save)
            {
                await App.Surveys.Save(true, false, null, "action_continue_assignment");
            }
            return true;
		}
	}
}
