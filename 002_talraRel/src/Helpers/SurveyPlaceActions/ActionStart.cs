using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Linq;

using Survey.Helper;

namespace talraRel.Helpers.SurveyPlaceActions
{
    /// <summary>
    /// Base action for starting or continuing a response on a store visit; the shipping variants
    /// derive from it and only change availability, info text and the shipment override passed on
    /// start.
    /// </summary>
    public class ActionStart : SurveyPlaceAction
    {
        // The intention here is when we override a shipment state when choosing to start a survey assignment
        protected string shipmentOverride { get; set; } = "none";
        /// <summary>
        /// When empty, a distance over 2000 m adds a "not close" warning and can block the start;
        /// any non-empty reason suppresses both.
        /// </summary>
        public string location_override_reason { get; set; }

        public override Type tab_type => null;

        public ActionStart()
        {
            action = "Start";
        }

        public override Color InfoTextColor(ISurveyPlace surveyPlace)
        {
            // Only unslotted expired places turn red; an assignment slot falls through to the base
            // colour.
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired && surveyPlace.assignment_slot == null)
            {
                return UI.Red;
            }

            return base.InfoTextColor(surveyPlace);
        }

        public override string InfoText(ISurveyPlace surveyPlace)
        {
            // Applies to any place with an expiration and no slot, expired or not, so the date
            // text shows for both due and expired states.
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
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
            {
                if (!surveyPlace.place.is_expired)
                    return "Due by...";

                return "Expired on...";
            }

            return base.InfoAccentText(surveyPlace);
        }

        /// <summary>
        /// Available only with no response yet, an enabled place, no shipment requirement still
        /// pending, no blocking time window and a non-parent entry. Unclaimed surveys that need no
        /// claim must also have no assignment slot.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if ((surveyPlace.response == null) && (surveyPlace.assignment.is_assigned || (!surveyPlace.survey.is_claim_required && surveyPlace.assignment_slot == null)))
            {
                if (surveyPlace.place.is_enabled)
                {
                    // A place awaiting shipment still qualifies when the survey lists neither
                    // shipment attribute; otherwise the shipping actions take over.
                    if (!surveyPlace.place.is_awaiting_shipment || (!surveyPlace.survey.work_attributes.AsNotNull().Contains("shipment_required") && !surveyPlace.survey.work_attributes.AsNotNull().Contains("shipment_clientdirect")))
                    {
                        // Surveys can be marked as blocking, and only time when the visit is enabled
                        if (!surveyPlace.survey.is_blocking_visit_times || surveyPlace.survey.is_in_time_window)
                        {
                            // Parent entries never offer a start of their own.
                            return !surveyPlace.is_parent;
                        }
                    }
                }
            }
            return false;
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            // Get the variables we need
            SurveyModel survey = surveyPlace.survey;
            PlaceModel place = surveyPlace.place;
            AssignmentModel assignment = surveyPlace.assignment;
            SurveyModel response = surveyPlace.response;

            // Save if the new place needs to be saved
            bool saveRequired = false;

            // Clear the new_timestamp if the store is a new store and it was new at app startup before setting
            if (place.is_new)
            {
                // Clearing the timestamp changes the place, so the save flag makes sure it is
                // saved on every exit path that saves.
                place.new_timestamp = default;
                saveRequired = true; // We need to save
            }

            // Create a notice list
            List<WarningNotice> warnings = new List<WarningNotice>();

            // Make sure we have the minimum app version before continuing
            if (!survey.is_min_version_met)
            {
                warnings.Add(new WarningNotice
                {
                    message = $"This project requires a minimum app version of v{survey.minimum_supported_version?.ToString()} to be completed properly. Please consider updating your app to the latest version before starting."
                });
            }

            // Look at the time limit notice before doing anything
            if (survey.is_assignment_timed && assignment.assignment_time_limit_expired)
            {
                warnings.Add(new WarningNotice
                {
                    message = "This project has an assignment timer that has expired, so you are no longer able to start it again.",
                    is_blocking = true
                });
            }

            // Update the current position before checking distance from the store only if App.Position (from Timing.cs) is old and platform is Android
            if (App.IsAndroid && (App.Geo != null))
            {
                // Only a missing fix or one at least STALE_TIME_SPAN old triggers a fresh lookup;
                // the busy indicator covers the wait.
                if ((App.Position == null) || (DateTime.UtcNow - App.Position.Timestamp >= STALE_TIME_SPAN))
                {
                    page?.Busy();
                    await App.Geo.GetPositionAsync(RESOLVE_POSITION_TIMEOUT_MS);
                    page?.NotBusy();
                }
            }

            // Check to see if we're near the store and if location services are on.
            bool locationBlocked = false;
            if (App.Position != null)
            {
                // Distance is compared in metres: 2000 m here, against 1000 m for the hourly timer
                // below. A place at 0,0 latitude or longitude is treated as having no coordinates
                // and never blocks.
                if (PlaceModel.FlatEarth(App.Position, place) > 2000d)
                {
                        locationBlocked = survey.is_nearby_required && place.latitude != 0 && place.longitude != 0 && string.IsNullOrEmpty(location_override_reason) ;
                        if (locationBlocked)
                        {
                            // Reports the blocked attempt to the server before any dialog is
                            // shown.
                            App.Api.SendLocation("location_blocked", App.Position, place, survey, assignment);
                        }

                    if (string.IsNullOrEmpty(location_override_reason))
                    {
                        warnings.Add(new WarningNotice
                        {
                            message = locationBlocked ? "It appears that you are not close to this store."
                                                        : "It appears that you are not close to this store. If your location does not match the store location, your visit may be invalidated."
                        });
                    }
                }
            }

            // Check to see if the assignment has expired
            if (place.is_assignment_expired)
            {
                // An expired assignment discards all earlier warnings so only this blocking notice
                // is shown.
                warnings.Clear();
                warnings.Add(new WarningNotice
                {
                    message = $"You are unable to start this assignment since it has expired. Please visit the projects list to see if this store is still available.",
                    is_blocking = true
                });
            }

            // Show a warning if the store/survey is in the updatable queue
            if (survey.update_available)
            {
                warnings.Add(new WarningNotice
                {
                    message = "This project has updates available. Please refresh your projects list.",
                    is_blocking = false
                });
            }

            // Show a warning if the survey is being started outside its time window
            if (!survey.is_in_time_window)
            {
                // Checked after the blocking notices are added, so it must stay below them to be
                // suppressed.
                if (!warnings.Any(x => x.is_blocking)) // Don't show this message if there is already something blocking, to avoid overkill messages
                {
                    var message = "You are attempting to start this visit outside it's specified time window.";
                    if (!survey.is_blocking_visit_times)
                        message += " This may lead to a response invalidation.";
                    warnings.Add(new WarningNotice { message = message, is_blocking = survey.is_blocking_visit_times });
                }
            }


            // Display warnings and return if there are warnings
            if (warnings.HasItems())
            {
                // A warning is a blocking warning if this is a time limited assignment
                bool isBlockingWarning = warnings.Any(x => x.is_blocking);

                // Variables for presenting the warning to the user
                string title = "Warning";
                // When location blocks, the "start anyway" wording is kept because the flow below
                // offers the override help page instead of a refusal.
                string message = isBlockingWarning && !locationBlocked ? "You are unable to start this assignment at this time." : "Do you want to start this assignment anyway?";

                // Special case for location override:
                if (locationBlocked && String.IsNullOrEmpty(location_override_reason))
                {
                    // Shows a single softer notice rather than the collected list. Continuing
                    // opens the help page where a reason can be given, and the start always stops
                    // here.
                    var displayWarning = new List<WarningNotice>();
                    displayWarning.Add(new WarningNotice { message = "It appears that you are not close to this store. If your location does not match the store location, your visit may be invalidated."});
                    if (await Utilities.AlertFromWarnings(page, title, displayWarning, message, "Continue", ""))
                    {
                        await page.Navigation.PushAsync(new LocationBlockedHelpPage(surveyPlace?.place?.assignment_non_null, surveyPlace));
                    }
                    return false;
                }
                // Show the warning message for most cases, exit onAction if user does not want to continue
                if (page == null ? isBlockingWarning : !await Utilities.AlertFromWarnings(page, title, warnings, place.is_expired ? string.Empty : message)) // The message ("Do you want to start this assignment anyway?") doesn't make sense if the assignment has expired, just don't show it
                {
                    // Declining still saves a cleared new-store timestamp.
                    if (saveRequired)
                    {
                        await App.Surveys.Save(true, false, null, "placeclick_visit_warning");
                    }
                    return false;
                }
                // Make record of this user starting a survey after the assignment had expired
                else if(place.is_assignment_expired)
                {
                    var tempData = new Dictionary<string, string>();
                    tempData.Add(key: "assignment_id", assignment._id);
                    tempData.Add(key: "survey_id", survey._id);
                    tempData.Add(key: "place_id", place._id);

                    // Reached only when the user went past the blocking expired notice; recorded
                    // as a warning-level handled exception with the ids.
                    TrackingHelper.TrackHandledException(new Exception(message: "User started a project after the assignment was expired"), tempData,
                        s: TrackingHelper.ExceptionSeverity.WARNING);
                }
            }

            // Let app center know we're starting a response
            Log.Write("PlaceClickUtilities.ShowActionSheet()-> Survey Response ({2}), survey: {0}, place :{1}, assignment: {3}", survey._id, place._id, action, assignment._id);
            // Action is included so shipping and plain starts can be told apart in tracking.
            TrackingHelper.TrackEvent("Survey", "Response", action, new Dictionary<string, string> { { "survey_id", survey._id }, { "place_id", place._id }, { "assignment_id", assignment._id }, { "action", action } });

            // Show the busy timer
            page?.Busy();

            // Start/continue the survey, keep our info public
            response = response ?? await App.Responses.StartOrContinue(survey, place, assignment, App.Position, App.User, shipmentOverride);
            // An existing response is reused, but the override reason is always overwritten with
            // the current value, even when empty.
            response.location_override_reason = location_override_reason;

            //Timer view alert window for hourly survey start
            bool nearToStore = false;
            if (survey != null && survey.is_hourly && survey.hourly_timer_enabled && place != null)
            {
                if (page != null)
                {
                    page?.NotBusy();
                    string timerMessage = string.Empty;
                    // App.Position may be null here when no fix was obtained.
                    if (PlaceModel.FlatEarth(App.Position, place) <= 1000d)
                    {
                        // Only within 1000 m does the timer start; farther away the user may still
                        // continue without it.
                        nearToStore = true;
                        timerMessage = "You are about to start the timer for your visit. Would you like to continue?";
                    }
                    else
                    {
                        timerMessage = "Looks like you're not near to store, Timer for your visit won't start. Would you like to continue?";
                    }
                    var alertResult = await page.DisplayAlert("Timer", message: timerMessage, "Yes", "No");
                    if (alertResult == false)
                    {
                        // Returning here leaves the busy state off, and the response has already
                        // been started or continued.
                        return false;
                    }
                }
            }

            //Adding timer started event in survey response file
            if((survey.is_hourly && survey.hourly_timer_enabled) && nearToStore)
            {
                // Records the timer start only when the user was close enough above.
                await response.AddTimerEvent(TimerValidationEventReason.response_started, true, "");
            }


            // Update notification radius for surveys
            if (App.Surveys != null)
            {
                // Geofences are refreshed after every start so nearby notifications use the
                // current place list.
                App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
            }

            // Hide the busy timer
            page?.NotBusy();

            // Navigate to response page
            if (page != null)
            {
                if (Settings.ShowSameStoreNoticeAtStartResponse) // Check config first, this is something we can turn off
                {
                    if( SurveyListModel.NearbyJobsAvailable(response.place)) // check if there are other place details available for this place and is assigned
                    {
                        // Ask whether the user wants to see other place details
                        var userWish = await page.DisplayAlert(action, "There are a few other visits you can do in the area.", "Show", "No Thanks");

                        // Logging event
                        TrackingHelper.TrackEvent("Same Store Available Message Shown", new Dictionary<string, string> { { "shown_at", "start_response" }, { "viewed_projects", userWish.ToString() } });
                        TrackingHelper.TrackEvent("NearbyMessage", "StartResponse", userWish.ToString());
                        if (userWish)
                        {
                            // loading place details page
                            await page.Navigation.PushAsync(new PlaceDetailPage(response.place, include_nearby_stores: true));
                            // Opening nearby visits skips the response page and the pending save.
                            return true;
                        }
                    }
                }

                if (response.is_linear)
                    await page.Navigation.PushAsync(new ResponsePage_Linear(response), App.ShouldAnimate);
                else
                    await page.Navigation.PushAsync(new ResponsePage(response), App.ShouldAnimate);
            }

            // Save the survey if we need to
            if (saveRequired)
            {
                // The save comes after navigation so the new page opens without waiting for it.
                await App.Surveys.Save(true, false, null, "action_start");
            }

            // Return that an action WAS selected
            return true;
        }
    }
}
