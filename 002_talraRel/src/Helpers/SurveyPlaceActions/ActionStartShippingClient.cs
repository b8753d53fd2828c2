/*
 * Start action for client-shipped surveys: available when survey.shipment_client is set and the
 * place awaits shipment, without checking work_attributes. Selecting it asks about materials,
 * mentioning pickup from a holding location, records the answer in shipmentOverride and runs the
 * ActionStart flow.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionStartShippingClient : ActionStart
    {
        public ActionStartShippingClient()
        {
            action_subtitle = "(Awaiting Shipment to the Store)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if ((surveyPlace.response == null) && (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required))
            {
                if (surveyPlace.place.is_awaiting_shipment)
                {
                    // Same start rule as the other shipping actions: the shipping start is valid
                    // while the regular start is not, or the place is already enabled.
                    if ((!surveyPlace.assignment.is_valid_start && surveyPlace.assignment.is_valid_shipping_start) || surveyPlace.place.is_enabled)
                    {
                        if (!surveyPlace.is_parent)
                        {
                            // The result is the shipment_client flag itself, which is the exact
                            // case ActionStartShipping turns away.
                            return surveyPlace.survey.shipment_client;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike ActionStartShipping, both info lines stay empty even when an assignment slot
        /// exists.
        /// </summary>
        public override string InfoText(ISurveyPlace surveyPlace)
        {
            // We don't want to show anything on a store list if it doesn't have an assignment to show
            return string.Empty;
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            // We don't want to show anything on a store list if it doesn't have an assignment to show
            return string.Empty;
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            var continueChoices = new List<Tuple<string, string>>() { Tuple.Create("unbind", "Yes, I have extra materials from another assignment.") };
            if (surveyPlace.assignment.waiting_for_shipment && !surveyPlace.assignment.blocked_for_shipping)
                continueChoices.Add(Tuple.Create("delivered", "Yes, my shipment was delivered."));

            var selection = await ShowActionSheet(page, "Do you have the materials required for this assignment? This project requires shipment of materials to a holding location where they will need to be picked up.", "No (Don't start)", (from x in continueChoices select x.Item2).ToArray());
            // Matching by button text means cancel or dismissal yields null, and nothing starts.
            var choice = continueChoices.FirstOrDefault(x => x.Item2 == selection);
            if (choice != null)
            {
                // ActionStart forwards this code to App.Responses.StartOrContinue when it creates
                // the response.
                shipmentOverride = choice.Item1;
                return await base.OnActionSelected(surveyPlace, page);
            }

            return false;
        }

        /// <summary>
        /// Same helper as in ActionStartShipping: Android uses the IActionSheet service, other
        /// platforms use the page's sheet, and the result is the tapped button text.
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
