/*
 * Offers a bonus-details view for assignments that belong to an offer batch with bonuses.
 * GetOfferAssignment resolves the stored assignment from App.Surveys.assignments by id and returns
 * it only when its offer_batch_id has a non-empty entry in assignment_bonuses; both the
 * availability check and the selection handler start from it. Selecting opens BonusDetailsPage
 * modally inside its own NavigationPage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;
using Utilities = talraRel.Utilities;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionShowBonusDetails : SurveyPlaceAction
    {
        public ActionShowBonusDetails()
        {
            action = "Show Bonus Details";
        }

        public override bool IsActionAvailable(ISurveyPlace context)
        {
            AssignmentModel offerAssignment = GetOfferAssignment(context);

            return offerAssignment != null && Utilities.IsValid(offerAssignment.offer_batch_id);
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace context, ContentPage page)
        {
            AssignmentModel offerAssignment = GetOfferAssignment(context);

            if (offerAssignment != null && !String.IsNullOrEmpty(offerAssignment.offer_batch_id))
            {
                // Direct indexing holds because GetOfferAssignment already confirmed the key is
                // present with items.
                var bonusModels = App.Surveys.assignment_bonuses[offerAssignment.offer_batch_id];

                if (bonusModels.HasItems() && page != null)
                {
                    await page.Navigation.PushModalAsync(new
                        NavigationPage(new BonusDetailsPage(offerAssignment, bonusModels)));

                    // Returns true only when the page was opened; a null page gives false.
                    return true;
                }
            }

            return false;
        }

        public AssignmentModel GetOfferAssignment(ISurveyPlace context)
        {
            if (context != null && context.assignment != null && Utilities.IsValid(context.assignment._id) &&
                App.Surveys != null && App.Surveys.assignment_bonuses.HasItems() && App.Surveys.assignments.HasItems())
            {
                // Uses the assignment held in App.Surveys with the same id rather than
                // context.assignment itself, so offer_batch_id comes from the stored list.
                var assignment =
                    App.Surveys.assignments.FirstOrDefault(x => x._id == context.assignment._id);

                if (assignment != null && Utilities.IsValid(assignment.offer_batch_id) &&
                    App.Surveys.assignment_bonuses.ContainsKey(assignment.offer_batch_id) &&
                    App.Surveys.assignment_bonuses[assignment.offer_batch_id].HasItems())
                {
                    return assignment;
                }
            }

            return null;
        }
    }
}
