/*
 * Runs the request flow for a survey place and decides when that flow is offered.
 * IsActionAvailable gates the action on the place's response, availability, claim and request
 * flags, line and slot state. OnActionSelected works through a fixed sequence: offer a matching
 * request cluster, ask for a completion deadline, ask for a shift when none is attached, handle
 * the shipping prompts, send the request unless the shipping alert already produced a status, then
 * process the returned status or its recommendations and save App.Surveys. The page is marked busy
 * from the shipping step on, and each later return with a non-null page is preceded by UI.NotBusy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;
using Timer = System.Timers.Timer;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionRequest : SurveyPlaceAction
    {
        public override Type tab_type { get { return null; } }

        public ActionRequest()
        {
            action = "Request";
        }

        /// <summary>
        /// Returns true only when every nested condition holds: no response yet, place available,
        /// survey needing both claim and request, not a parent, and a slot that is absent or not
        /// excluded by the survey limit.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.response == null)
            {
                if (surveyPlace.is_available)
                {
                    if (surveyPlace.survey.is_claim_required && surveyPlace.survey.is_request_required)
                    {
                        // Passes when the place has no line, or the place has shift slots, or a
                        // slot is already attached; this is the exact negation of the
                        // line-and-slot test in ActionRequestWaitList, so a place with a line and
                        // no slots anywhere fails here and gets the wait-list action instead.
                        if (!surveyPlace.has_line || surveyPlace.place.assignment_slots.HasItems() || surveyPlace.assignment_slot != null)
                        {
                            if (!surveyPlace.is_parent)
                            {
                                // A slot excluded by the survey limit blocks requesting;
                                // ActionRequestDisabledTooEarly reports that case when the slot is
                                // also requestable.
                                if (surveyPlace.assignment_slot == null || !surveyPlace.assignment_slot.request_excluded_by_survey_limit)
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            var deadline_span = new TimeSpan();

            // Check if survey is eligible for request cluster
            if (App.Surveys != null && App.Surveys.request_clusters.HasItems() && page != null && page.GetType() != typeof(RequestClusterPage) &&
                App.Surveys.request_clusters.Any(x => x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == surveyPlace.survey._id && y.place_id == surveyPlace.place._id && y.assignment_slot_id == surveyPlace.assignment_slot?._id)))
            {
                // The guard above skips the cluster offer when the user is already on
                // RequestClusterPage; matching compares survey, place and slot ids, the compared
                // slot id is null when no slot is attached, and the first matching cluster is
                // used.
                var cluster = App.Surveys.request_clusters.First(x => x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == surveyPlace.survey._id && y.place_id == surveyPlace.place._id && y.assignment_slot_id == surveyPlace.assignment_slot?._id));

                var response = await page.DisplayAlert("Special Request Offer",
                    "This assignment is a part of a specially created request offer that is available to you. Would you like to view that offer?", "Yes, take me there",
                    "No, continue requesting");
                // Accepting opens the cluster and returns false because no request was sent;
                // declining falls through to the normal request.
                if (response)
                {
                    await page.Navigation.PushAsync(new RequestClusterPage(cluster._id, false), App.ShouldAnimate);

                    return false;
                }
                // else ... Continue with Requesting the survey
            }

            // Fetched here but used only for the toasts shown after recommendations are processed.
            IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
            var requestOptionsTitle = "When will you be able to complete this assignment? (Keep in mind that earlier availability may increase the chance that the request is approved)";
            // Android gets the shorter prompt without the hint about earlier availability.
            if (App.IsAndroid)
                requestOptionsTitle = "When will you be able to complete this assignment?";

            // Each configured deadline becomes an option label; when the survey has no deadlines
            // the prompt is skipped and deadline_span stays the zero TimeSpan created above.
            var timeStrings = surveyPlace.survey.request_deadlines?.Select(t => "Within " + Compare.ToDHMString(t)).ToArray();
            if (timeStrings != null && timeStrings.Count() > 0)
            {
                string deadline = await page.DisplayActionSheet(requestOptionsTitle, "Cancel", null, timeStrings);

                // The labels were built in the same order as request_deadlines, so the chosen
                // label's index maps back to its TimeSpan; Cancel or any string not in the list
                // gives -1, and if two labels are equal the first one's index is used.
                var deadline_idx = Array.IndexOf(timeStrings, deadline);
                if (deadline_idx != -1)
                {
                    deadline_span = surveyPlace.survey.request_deadlines[deadline_idx];
                }
                else
                {
                    //user has cancelled
                    return false;
                }
            }

            var slot = surveyPlace?.assignment_slot;

            // The user picks a slot only when none is attached and the survey uses slots; with a
            // null page no prompt is shown and the flow ends below because slot stays null.
            if (slot == null &&
                surveyPlace.survey.has_assignment_slots &&
                surveyPlace.place != null && surveyPlace.place.assignment_slots.HasItems())
            {
                // Prompt user to ask for a specific slot

                if (page != null)
                {
                    // Only slots neither assigned nor already requested are offered; each
                    // context_option pairs a slot id (Item1) with its display label (Item2).
                    var slotOptions = surveyPlace.place.assignment_slots.Where(x => x != null && !x.is_assigned && !x.is_requested).Select(x => x.context_option).ToList();

                    if (slotOptions.HasItems())
                    {
                        var locationName = surveyPlace.place.location_name.OnNullOrWhiteSpace("this location");
                        var slotChoice = await page.DisplayActionSheet($"{locationName} - Which shift would you like to request?", "Cancel", null, slotOptions.Select(x => x.Item2).ToArray());

                        // Cancel or an unmatched label leaves chosenSlot null, so slot stays null.
                        var chosenSlot = slotOptions.FirstOrDefault(x => x.Item2 == slotChoice);

                        if (chosenSlot != null)
                        {
                            slot = surveyPlace.place.assignment_slots.FirstOrDefault(x => x._id == chosenSlot.Item1);
                        }
                    }
                    else
                    {
                        await page.DisplayAlert("All shifts filled.", "It looks like you've already requested all available shifts for this place.", "Okay");
                    }
                }

                // No UI.NotBusy is needed on this return because the page has not been marked busy
                // yet.
                if (slot == null) return false;
            }

            UI.Busy(page);

            AssignmentStatusModel status = null;

            IDeviceAlertHandler dat;
            // The device alert handles the request for non-client shipments on a qualifying visit
            // when ShippingAlertShown is false for the survey; with ship_first_visit_only on,
            // visit_number 0 or 1 qualifies and 2 does not, and a null result stops the flow.
            if (surveyPlace.survey.shipment_required && !surveyPlace.survey.shipment_client && (!surveyPlace.survey.ship_first_visit_only || (surveyPlace.place.visit_number <= 1)) && !App.Surveys.ShippingAlertShown(surveyPlace.survey._id))
            {
                dat = DependencyService.Get<IDeviceAlertHandler>();
                ShippingRequestPayload shipping_request = new ShippingRequestPayload
                {
                    survey = surveyPlace.survey,
                    place = surveyPlace.place,
                    deadline_span = deadline_span,
                    user = App.User
                };
                await dat.PresentAlert(shipping_request);
                status = shipping_request.result;
                if (status == null)
                {
                    UI.NotBusy(page);
                    return false;
                }
            }
            else
            {
                // For client shipments set to be held for this place, the user must confirm the
                // pickup location; declining ends the flow, and a matching shipment without a
                // hold-location place skips the prompt.
                if (surveyPlace.survey.shipment_required && surveyPlace.survey.shipment_client && (!surveyPlace.survey.ship_first_visit_only || (surveyPlace.place.visit_number <= 1)) && surveyPlace.survey.shipments.AsNotNull().Any(x => x.place_id == surveyPlace.place._id && x.should_hold_at_location))
                {
                    var fedexHalPlace = surveyPlace.survey.shipments.AsNotNull().FirstOrDefault(x => x.place_id == surveyPlace.place._id && x.should_hold_at_location)?.fedex_hal_place;
                    if (fedexHalPlace != null)
                    {
                        var x = await page.DisplayAlert("Shipping to Hold Location", $"This assignment requires picking up shipped materials from a holding location prior to completing:\n\n {fedexHalPlace.location_name}\n{fedexHalPlace.address_and_location}\n\n Would you like to continue?", "Yes", "No, Thanks");
                        if (!x)
                        {
                            UI.NotBusy(page);
                            return false;
                        }
                    }
                }
            }

            // Falls back to action_request as the origin when there is no page.
            var origin = string.IsNullOrEmpty(page?.GetType().Name) ? "action_request" : page?.GetType().Name;

            // Status is already set when the shipping alert ran, so the API request is sent only
            // on the other paths, carrying the slot chosen above.
            if (status == null)
            {
                status = await App.Api.Request(surveyPlace.survey, surveyPlace.place, deadline_span, origin, assignment_slot: slot);
            }
            if (status != null)
            {
                // Any non-null status adds the survey id to surveys_shipping_alert_shown,
                // whichever branch produced it, creating the list on first use.
                if (App.Surveys != null)
                {
                    if (App.Surveys.surveys_shipping_alert_shown == null)
                    {
                        App.Surveys.surveys_shipping_alert_shown = new List<string>();
                    }
                    App.Surveys.surveys_shipping_alert_shown.Add(surveyPlace.survey._id);
                }
            }

            // A null status from the request call clears the busy state and ends the flow.
            if (status == null)
            {
                if (page != null)
                {
                    UI.NotBusy(page);
                }
                return false;
            }

            if (status.recommendations != null)
            {
                // Records the survey and place the recommendations came from.
                status.recommendations.initial_survey_place = new SurveyPlace { survey = surveyPlace.survey, place = surveyPlace.place };
            }

            // With recommendations, the original status is processed with a null page, then the
            // user picks further assignments in the device alert and each returned status is
            // processed in turn.
            if (status.recommendations != null && status.recommendations.has_recommendations)
            {
                await PlaceClickUtilities.ProcessAssignmentStatus(null, status, surveyPlace.survey, surveyPlace.place, surveyPlace.assignment, slot);

                dat = DependencyService.Get<IDeviceAlertHandler>();

                RecommendationPayload recommendationPayload = new RecommendationPayload
                {
                    recommendations = status.recommendations,
                    title = status.response_title,
                    subtitle = status.response_subtitle
                };

                await dat.PresentAlert(recommendationPayload);

                foreach (var result in recommendationPayload.result.AsNotNull())
                {
                    await PlaceClickUtilities.ProcessAssignmentStatus(result);
                }

                if (page != null)
                {
                    UI.NotBusy(page);
                }

                // Non-Android only: if any result succeeded a success toast gives the count, so 2
                // successes out of 3 results shows 2; the error toast appears only when results
                // exist and none succeeded, and an empty result list shows nothing.
                if (!App.IsAndroid)
                {
                    if (recommendationPayload.result.AsNotNull().Any(x => x.is_success))
                    {
                        notificator.Notify(ToastNotificationType.Success, "Assignments Requested", $"{recommendationPayload.result.AsNotNull().Count(x => x.is_success)} of your selected assignments were requested. If assigned, you will be notified via email or the application.", TimeSpan.FromSeconds(20), null, true);
                    }
                    else if (recommendationPayload.result.HasItems())
                    {
                        notificator.Notify(ToastNotificationType.Error, "Request Unsuccesful", "There was an issue requesting your selected assignments. Please try again.", TimeSpan.FromSeconds(20), null, true);
                    }
                }
            }
            else
            {
                // Without recommendations the status is processed against the current page.
                await PlaceClickUtilities.ProcessAssignmentStatus(page, status, surveyPlace.survey, surveyPlace.place, surveyPlace.assignment, slot);
            }

            if (page != null)
            {
                UI.NotBusy(page);
            }

            // Persists App.Surveys once the flow has completed.
            await App.Surveys?.Save(task_identifier: "action_request");

            return true;
        }
    }
}
