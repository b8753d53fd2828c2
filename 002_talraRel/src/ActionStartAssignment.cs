/*
 * Decides, for each assignment, whether a working "Start" action or one of several disabled
 * "Unable to Start" variants applies, and supplies the info text and colors shown with it.
 * ActionStartAssignment checks availability against the shared App.Responses, App.Surveys and
 * App.Position state. When the user selects it, it gathers warnings, asks the user to confirm,
 * creates or continues a survey response, may record an hourly timer event, and then pushes a
 * response page. Each disabled subclass tests one reason a start is not possible: an upcoming
 * start or shipment, not being assigned, an existing response, or distance from the store.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using PCLStorage;

using Plugin.Settings;
using Plugin.Settings.Abstractions;

using System.Net.Http;

namespace talraRel
{
    /// <summary>
    /// Working start action. It is offered only when no response exists yet and the survey and
    /// place both resolve.
    /// </summary>
    public class ActionStartAssignment : AssignmentAction
    {
        /// <summary>
        /// When non-empty, this suppresses the distance warning and the location_blocked path in
        /// OnActionSelected. It is copied onto the response either way, even when null.
        /// </summary>
        public string location_override_reason { get; set; }
        /// <summary>
        /// Passed unchanged to StartOrContinue when a new response is created.
        /// </summary>
        protected string shipmentOverride { get; set; } = "none";

        public ActionStartAssignment()
        {
            action = "Start";
        }

        /// <summary>
        /// Red is used only when an expiration exists and has passed; otherwise the base color
        /// applies.
        /// </summary>
        public override Color InfoTextColor (AssignmentModel assignment)
        {
            if (assignment.has_expiration && assignment.is_expired)
            {
                return UI.Red;
            }
            return base.InfoTextColor (assignment);
        }

        public override string InfoText(AssignmentModel assignment)
        {
			// Shows the expiration string whenever one exists, whether or not it has passed.
			if (assignment.has_expiration)
			{
				return assignment.expiration_string;
			}
			return base.InfoText(assignment);
        }

        public override Color InfoAccentTextColor (AssignmentModel assignment)
        {
            // Unlike InfoTextColor, the accent turns red for any expiration, including one still
            // in the future.
            if (assignment.has_expiration)
            {
                return UI.Red;
            }
            return base.InfoAccentTextColor (assignment);
        }

        public override string InfoAccentText (AssignmentModel assignment)
        {
            if (assignment.has_expiration)
            {
                if (!assignment.is_expired)
                {
                    return "Due by...";
                }
                else
                {
                    return "Expired on...";
                }
            }
            return base.InfoAccentText (assignment);
        }

        /// <summary>
        /// Requires no existing response, a survey from App.Surveys and a resolvable place. Because
        /// surveyResponse must be null here, the fallback to it never supplies the survey. The
        /// assignment must also be either assigned and not approved, or belong to a project without
        /// a claim requirement and have no slot id. Only then are times compared: with start_time
        /// equal to the current UTC time, Compare returns 0, so the action is unavailable unless
        /// is_revision.
        /// </summary>
        public override bool IsActionAvailable (AssignmentModel context)
        {
            SurveyModel surveyResponse = App.Responses?.GetResponse(assignment: context);

            var surveyModel = App.Surveys?.surveys?.FirstOrDefault(x => x._id == context.survey_id) ?? surveyResponse;

            PlaceModel place = surveyResponse?.place ?? surveyModel?.places?.FirstOrDefault(x => x._id == context.place_id);

            if (surveyResponse == null && surveyModel != null && place != null && ((context.is_assigned && context.status != AssignmentStatus.approved.ToString()) || (context.project.is_claim_required == false && string.IsNullOrEmpty(context.assignment_slot_id))))
            {
                // Compare > 0 means the current UTC time is strictly after start_time.
                return DateTime.Compare(DateTime.UtcNow, context.start_time) > 0 || context.is_revision;
            }
            return false;
        }

		/// <summary>
		/// Resolves survey and place the same way as IsActionAvailable and dereferences both
		/// without checks, so it expects the conditions that method tests. It returns true only
		/// after a response exists and, when a page is given, a response page has been pushed.
		/// </summary>
		public override async Task<bool> OnActionSelected (AssignmentModel context, ContentPage page)
		{
            SurveyModel surveyResponse = App.Responses?.GetResponse(assignment: context);

			var surveyModel = App.Surveys?.surveys?.FirstOrDefault(x => x._id == context.survey_id) ?? surveyResponse;

            PlaceModel place = surveyResponse?.place ?? surveyModel?.places?.FirstOrDefault(x => x._id == context.place_id);
            AssignmentModel assignment = context;

            bool isNew = false;
            // A new place has its timestamp reset, and isNew ensures the place is saved later,
            // even if the user cancels at the warning dialog.
            if (place.is_new)
            {
				place.new_timestamp = DateTime.MinValue;
                isNew = true;
            }

            List<WarningNotice> warnings = new List<WarningNotice>();
            if (!surveyModel.is_min_version_met)
			{
                warnings.Add(new WarningNotice()
				{
					message = $"This project requires a minimum app version of v{surveyModel.minimum_supported_version?.ToString()} to be completed properly. Please consider updating your app to the latest version before starting.",
					is_blocking = false
				});
			}

            if (surveyModel.is_assignment_timed)
            {
                if (assignment.assignment_time_limit_expired)
                {
                    warnings.Add(new WarningNotice()
                    {
                        message = $"This project has an assignment timer that has expired, so you are no longer able to start it again.",
                        is_blocking = true
                    });
                }
            }

            // On Android only, a missing position, or one at least STALE_TIME_SPAN old, is
            // refreshed before the distance check. The busy indicator is shown only when there is
            // a page.
            if (App.IsAndroid && App.Geo != null && (App.Position == null || DateTime.UtcNow - App.Position.Timestamp.UtcDateTime >= STALE_TIME_SPAN))
            {
                if (page != null) UI.Busy(page);
                await App.Geo.GetPositionAsync(AssignmentAction.RESOLVE_POSITION_TIMEOUT_MS);
                if (page != null) UI.NotBusy(page);
            }

            bool closeToStore = false;

            // Distance is checked only when a position is known. closeToStore becomes true only
            // when the place is more than 2000 away, nearby is required, both coordinates are
            // non-zero, and no override reason is set.
            if (App.Position != null && PlaceModel.FlatEarth(App.Position, place) > 2000)
            {
                closeToStore = surveyModel.is_nearby_required && place.latitude != 0d && place.longitude != 0d && string.IsNullOrEmpty(location_override_reason);
                if (closeToStore)
                {
                    // A location_blocked report is sent with the position, place, survey and
                    // assignment before any dialog is shown.
                    App.Api.SendLocation("location_blocked", App.Position, place, surveyModel, assignment);
                }
                // Without an override reason, a non-blocking distance warning is added in either
                // case. Only its wording depends on closeToStore.
                if (string.IsNullOrEmpty(location_override_reason))
                {
                    warnings.Add(new WarningNotice()
                    {
                        message = closeToStore ? "It appears that you are not close to this store." : "It appears that you are not close to this store. If your location does not match the store location, your visit may be invalidated."
                    });
                }
            }

            

            if (place.is_assignment_expired)
            {
                // Clearing drops every earlier warning, so the blocking expiry notice replaces
                // them. The update notice can still be added after it, but the time-window notice
                // cannot, because a blocking warning now exists.
                warnings.Clear(); //Assignment is expired, there will not be points for it. The user should not be able to start at all or send it again
                warnings.Add(new WarningNotice()
                {
                    message = "You are unable to start this assignment since it has expired. Please visit the projects list to see if this store is still available.",
                    is_blocking = true
                });
            }

            if (surveyModel.update_available)
            {
                warnings.Add(new WarningNotice()
                {
                    message = $"This project has updates available. Please refresh your projects list.",
                    is_blocking = false
                });

            }

            // The time-window notice is added only when nothing blocking is present. It blocks
            // only if the survey enforces visit times; otherwise it warns about possible
            // invalidation.
            if (!surveyModel.is_in_time_window)
            {
                if (!warnings.Any(x => x.is_blocking))
                {
                    String blocker = $"You are attempting to start this visit outside it's specified time window.";
                    if (!surveyModel.is_blocking_visit_times)
                    {
                        blocker += $" This may lead to a response invalidation.";
                    }
                    warnings.Add(new WarningNotice()
                    {
                        message = blocker,
                        is_blocking = surveyModel.is_blocking_visit_times
                    });
                }
            }

			if (warnings.HasItems())
			{
                bool hasBlockingWarnings = warnings.Any(x => x.is_blocking);
                string title = "Warning";
                // The "unable to start" prompt is used only when something blocks and the
                // closeToStore path is not taken.
                string message = hasBlockingWarnings && !closeToStore ? "You are unable to start this assignment at this time." : "Do you want to start this assignment anyway?";

                // This branch ignores the collected warnings and shows a single location notice
                // instead. Whatever the alert returns, the method returns false; the help page is
                // pushed only when the alert returns true.
                if (closeToStore && string.IsNullOrEmpty(location_override_reason))
                {
                    List<WarningNotice> locationOptions = new List<WarningNotice>();
                    locationOptions.Add(new WarningNotice()
                    {
                        message = "It appears that you are not close to this store. If your location does not match the store location, your visit may be invalidated."
                    });
                    if (await Utilities.AlertFromWarnings(page, title, locationOptions, message, "Continue", string.Empty))
                    {
                        await page.Navigation.PushAsync(new LocationBlockedHelpPage(context));
                    }
                    return false;
                }

                // With a null page, no alert is shown and execution continues as if the user
                // accepted. An expired place gets an empty prompt message.
                if (page != null && !await Utilities.AlertFromWarnings(page, title, warnings, place.is_expired ? string.Empty : message))
				{
					// Status is 'No'
                    if (isNew)
                    {
                        // Save the visit as new even though it was canceled
					    await App.Surveys.Save(runAsync: true, task_identifier: "placeclick_visit_warning");
                    }
					// Declining returns false, but a new place is still saved first.
					return false;
				}
				// Status is 'Yes' and continue
				if (place.is_assignment_expired)
				{
					Dictionary<string, string> data = new Dictionary<string, string>
					{
						{ "assignment_id", assignment._id},
						{ "survey_id", surveyModel._id},
						{ "place_id",place._id}
					};
					TrackingHelper.TrackHandledException(new Exception("User started a project after the assignment was expired"), data, TrackingHelper.ExceptionSeverity.WARNING);
				}
			}

            // The format indices are out of order: {2} is action, {0} the survey, {1} the place
            // and {3} the assignment.
            Log.Write("PlaceClickUtilities.ShowActionSheet()-> Survey Response ({2}), survey: {0}, place :{1}, assignment: {3}", surveyModel._id, place._id, action, context._id);
            TrackingHelper.TrackEvent("Survey", "Response", action, new Dictionary<string, string>()
            {
                { "survey_id", surveyModel._id },
                { "place_id", place._id },
                { "assignment_id", context._id },
                { "action", action }
            });

            // Initialize response
            if (page != null) UI.Busy(page);

            // Responses are loaded on demand so StartOrContinue below always has a list to work
            // on.
            if (App.Responses == null)
            {
				App.Responses = await Model.Load<ResponseListModel>();
            }

			// An existing response is reused; only a missing one is created through
			// StartOrContinue with the current position, user and shipmentOverride.
			if (surveyResponse == null)
            {
				surveyResponse = await App.Responses.StartOrContinue(surveyModel, place, assignment, App.Position, App.User, shipmentOverride);
			}
            surveyResponse.location_override_reason = location_override_reason;

            var addHourlyTimer = false;
            // The hourly timer prompt needs a page and a hourly survey with the timer enabled.
            // Within 1000 of the place, the timer will start; farther away, the user is told it
            // will not. Answering No returns false after the response has already been obtained
            // above.
            if (surveyModel != null && surveyModel.is_hourly && surveyModel.hourly_timer_enabled && place != null && page != null) {
                var message = string.Empty;
                if(PlaceModel.FlatEarth(App.Position, place) <= 1000) {
                    addHourlyTimer = true;
                    message = "You are about to start the timer for your visit. Would you like to continue?";
                } else {
                    message = "Looks like you're not near to store, Timer for your visit won't start. Would you like to continue?";
                }
                if(!await page.DisplayAlert("Timer", message, "Yes", "No")) {
                    UI.NotBusy(page);
                    return false;
                }
            }
            // The timer event is recorded only when addHourlyTimer was set, which in turn requires
            // a page and the 1000 distance check to have passed.
            if (surveyModel.is_hourly && surveyModel.hourly_timer_enabled && addHourlyTimer) {
                await surveyResponse.AddTimerEvent(TimerValidationEventReason.response_started, true);
            }
            if (App.Surveys != null)
            {
                // Geofencing is refreshed from the current list of nearby places.
                App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
            }
			if (page != null) UI.NotBusy(page);

			if (page != null)
			{
                // The response chooses its own page type: linear responses get
                // ResponsePage_Linear, all others get ResponsePage.
                if (surveyResponse.is_linear)
                {
                    await page.Navigation.PushAsync(new ResponsePage_Linear(surveyResponse), App.ShouldAnimate);
                }
                else
                {
                    await page.Navigation.PushAsync(new ResponsePage(surveyResponse), App.ShouldAnimate);
                }
			}

            // A new place is saved after navigation, under a different task identifier than the
            // save on the cancel path.
            if (isNew)
            {
                // Save the place as new
				await App.Surveys.Save(runAsync: true, task_identifier: "action_start_assignment");
            }

			return true;
        }
    }

    /// <summary>
    /// Shared display rules for every disabled start variant. Each override checks assignment for
    /// null before reading it and falls back to the base class otherwise.
    /// </summary>
    public abstract class ActionStartAssignmentDisabled : DisabledAssignmentAction
    {
        public override Color InfoTextColor (AssignmentModel assignment)
        {
            if (assignment != null && assignment.has_expiration && assignment.is_expired)
            {
                return UI.Red;
            }
            return base.InfoTextColor (assignment);
        }

        public override string InfoText (AssignmentModel assignment)
        {
            // Unlike the working action, the expiration is shown only while the assignment has no
            // response.
            if (assignment != null && assignment.has_expiration && !assignment.has_response)
            {
                return assignment.expiration_string;
            }
            return base.InfoText (assignment);
        }

        public override Color InfoAccentTextColor (AssignmentModel assignment)
        {
            if (assignment != null && assignment.has_expiration)
            {
                return UI.Red;
            }
            return base.InfoAccentTextColor (assignment);
        }

        public override string InfoAccentText (AssignmentModel assignment)
        {
            if (assignment != null && assignment.has_expiration)
            {
                if (!assignment.is_expired)
                {
                    return "Due by...";
                }
                else
                {
                    return "Expired on...";
                }
            }
            return base.InfoAccentText (assignment);
        }
    }
    
    /// <summary>
    /// Disabled variant shown before the assignment's start time, or while a shipment gates the
    /// start.
    /// </summary>
    public class ActionStartAssignmentDisabledUpcoming : ActionStartAssignmentDisabled
    {
        public override string alert_prefix { get { return "Upcoming: "; } }

        public ActionStartAssignmentDisabledUpcoming()
        {
            action = "Unable to Start (This assignment is upcoming)";
            action_subtitle = "(Upcoming Assignment)";
        }

		public override string InfoText(AssignmentModel assignment)
		{
            // A shipment-bound start time, when set, takes precedence over the ordinary start
            // time. It is shown in local time with the "f" pattern, which gives a full date and
            // short time.
            if (assignment != null && assignment.waiting_for_shipment && assignment.shipping_bound_start_time != DateTime.MinValue)
            {
                return assignment.shipping_bound_start_time.ToLocalTime().ToString("f");
            }
			if (assignment != null && assignment.has_start_time)
			{
				return assignment.start_time_string;
			}
			return base.InfoText(assignment);
		}

		public override Color InfoAccentTextColor(AssignmentModel assignment)
        {
			if (assignment != null && assignment.has_start_time)
			{
				return UI.Green;
			}
			return base.InfoAccentTextColor(assignment);
        }

		public override string InfoAccentText(AssignmentModel assignment)
		{
			if (assignment != null && assignment.has_start_time)
			{
				return "Starts on...";
			}
			return base.InfoAccentText(assignment);
		}

		/// <summary>
		/// Applies only when there is no response and the survey resolves, and the assignment is
		/// either assigned or its survey needs no claim. Then the current time must be at or before
		/// start_time.
		/// </summary>
		public override bool IsActionAvailable(AssignmentModel assignment)
		{
			SurveyModel surveyResponse = App.Responses?.GetResponse(assignment: assignment);

			var surveyModel = App.Surveys?.surveys?.FirstOrDefault(x => x._id == assignment.survey_id) ?? surveyResponse;

			if (surveyResponse == null && surveyModel != null)
			{
				if (assignment.is_assigned || !surveyModel.is_claim_required)
				{
					// The assignment has not started yet
					if (DateTime.Compare(DateTime.UtcNow, assignment.start_time) <= 0)
					{
						// Returns true when no shipment gate applies, or when one applies and
						// is_valid_start is false. For example, waiting_for_shipment true with
						// is_valid_start true gives false.
						return (!assignment.waiting_for_shipment && !assignment.blocked_for_shipping) || ((assignment.waiting_for_shipment || assignment.blocked_for_shipping) && !assignment.is_valid_start);
					}
				}
			}
			return false;
		}
    }
    
    /// <summary>
    /// Disabled variant for assignments the user neither holds nor has requested.
    /// </summary>
    public class ActionStartAssignmentDisabledNotAssigned : ActionStartAssignmentDisabled
    {
        public ActionStartAssignmentDisabledNotAssigned()
        {
            action = "Unable to Start (Not assigned)";
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
			SurveyModel surveyResponse = App.Responses?.GetResponse(assignment: assignment);

            // True only with no response, not assigned and not requested. Unlike other variants,
            // assignment is not checked for null.
            return surveyResponse == null && !assignment.is_assigned && !assignment.is_requested;
        }
    }
    
    /// <summary>
    /// Disabled variant chosen whenever the assignment already has a response, regardless of survey
    /// or place.
    /// </summary>
    public class ActionStartAssignmentDisabledPreviousResponse : ActionStartAssignmentDisabled
    {
        public ActionStartAssignmentDisabledPreviousResponse()
        {
            action = "Unable to Start (Previous response)";
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            return assignment != null && assignment.has_response;
        }
    }
    
    /// <summary>
    /// Disabled variant for starts attempted too far from a store that requires nearby presence.
    /// </summary>
    public class ActionStartAssignmentDisabledNotInRadius : ActionStartAssignmentDisabled
    {
        public ActionStartAssignmentDisabledNotInRadius()
        {
            action = "Unable to Start (Not close to store)";
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
			SurveyModel surveyResponse = App.Responses?.GetResponse(assignment: assignment);

			var surveyModel = App.Surveys?.surveys?.FirstOrDefault(x => x._id == assignment.survey_id) ?? surveyResponse;
			PlaceModel place = surveyResponse?.place ?? surveyModel?.places?.FirstOrDefault(x => x._id == assignment.place_id);

			if (surveyResponse == null && surveyModel != null && place != null)
			{
				if (assignment.is_assigned || !surveyModel.is_claim_required)
				{
					// The radius test runs only for an enabled place with non-zero coordinates, a
					// known position and a survey that requires nearby presence.
					if (place.is_enabled && App.Position != null && surveyModel.is_nearby_required && place.latitude != 0d && place.longitude != 0d)
					{
                        // Uses the same 2000 figure as the distance check in OnActionSelected; the
                        // action is offered when the place is not within that radius.
                        return !place.IsInRadius(2000d);
					}
				}
			}
			return false;
        }
    }

}
