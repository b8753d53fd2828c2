/*
 * Starts a survey whose work_attributes include shipment_required or shipment_clientdirect while
 * its place awaits shipment. Selecting it asks whether the materials are at hand, stores the
 * matching code in shipmentOverride, then runs the ActionStart flow, which passes that code to
 * App.Responses.StartOrContinue. Client-shipped surveys and held shipments are left to
 * ActionStartShippingClient and ActionStartShippingHold.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionStartShipping : ActionStart
    {
        public override Type tab_type => null;

        public ActionStartShipping()
        {
            action_subtitle = "(Awaiting Shipment)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if ((surveyPlace.response == null) && (surveyPlace.survey.work_attributes.AsNotNull().Contains("shipment_required") || surveyPlace.survey.work_attributes.AsNotNull().Contains("shipment_clientdirect")) &&(surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required))
            {
                if (surveyPlace.place.is_awaiting_shipment)
                {
                    // Startable when the regular start is not yet valid but the shipping start is,
                    // or when the place is already enabled.
                    if ((!surveyPlace.assignment.is_valid_start && surveyPlace.assignment.is_valid_shipping_start) || surveyPlace.place.is_enabled)
                    {
                        if (!surveyPlace.is_parent && !surveyPlace.survey.shipment_client)
                        {
                                if (surveyPlace.assignment.has_bound_shipments)
                                {
                                    // Any bound shipment held at a location excludes this action;
                                    // that is the case ActionStartShippingHold accepts.
                                    return !surveyPlace.assignment.bound_shipments.Any(x => x.should_hold_at_location);
                                }
                                return true;
                         }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// ActionStart shows expiration text only when assignment_slot is null, so forwarding here,
        /// where it is set, skips that branch and yields the SurveyPlaceAction text.
        /// </summary>
        public override string InfoText(ISurveyPlace surveyPlace)
        {
            // We don't want to show anything on a store list if it doesn't have an assignment to show
            if (surveyPlace.assignment_slot != null)
            {
                return base.InfoText(surveyPlace);
            }

            return string.Empty;
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            // We don't want to show anything on a store list if it doesn't have an assignment to show
            if (surveyPlace.assignment_slot != null)
            {
                return base.InfoAccentText(surveyPlace);
            }

            return string.Empty;
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            // "unbind" is always offered; "delivered" is offered only while the assignment waits
            // for its shipment and is not blocked for shipping.
            var continueChoices = new List<Tuple<string, string>>() { Tuple.Create("unbind", "Yes, I have extra materials from another assignment.") };
            if (surveyPlace.assignment.waiting_for_shipment && !surveyPlace.assignment.blocked_for_shipping)
                continueChoices.Add(Tuple.Create("delivered", "Yes, my shipment was delivered."));

            var selection = await ShowActionSheet(page, "Do you have the materials required for this assignment?", "No (Don't start)", (from x in continueChoices select x.Item2).ToArray());
            // The choice is matched by its button text, so the cancel button or a dismissed sheet
            // finds no tuple and the action returns false without starting.
            var choice = continueChoices.FirstOrDefault(x => x.Item2 == selection);
            if (choice != null)
            {
                // Set before calling base because ActionStart reads it when starting the response;
                // the value stays on this instance afterwards.
                shipmentOverride = choice.Item1;
                return await base.OnActionSelected(surveyPlace, page);
            }

            return false;
        }

        /// <summary>
        /// Android goes through the IActionSheet dependency service; other platforms use the page's
        /// sheet with no destruction button. Returns the tapped button's text.
        /// </summary>
        public static async Task<string> ShowActionSheet(ContentPage page, string title, string cancel, string[] buttons)
        {
            var result = string.Empty;

            if (App.IsAndroid)
                result = await DependencyService.Get<IActionSheet>().DisplayActionSheet(page, title, cancel, buttons);
            else
                result = await page.DisplayActionSheet(title, cancel, null, buttons);

            return result;
        }
    }
}
