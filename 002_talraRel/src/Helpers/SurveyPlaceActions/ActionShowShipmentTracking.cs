using Xamarin.Forms;
using System.Threading.Tasks;
using System.Linq;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionShowShipmentTracking : SurveyPlaceAction
    {
        public ActionShowShipmentTracking()
        {
            action = "Show Shipment Details";
        }

        /// <summary>
        /// Needs the survey to require shipments and to have some. Then either the assigned job has
        /// bound shipments, or the job is unassigned and a shipment for this place is held at the
        /// location.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.survey.shipment_required && surveyPlace.survey.shipments.HasItems() &&
                   //If the assignment has been made, and we have shipments get those
                   ((surveyPlace.assignment != null && surveyPlace.assignment.is_assigned && surveyPlace.assignment.has_bound_shipments)
                   || 
                   //If not, we should just show potential hold locations
                   (surveyPlace.assignment?.is_assigned != true && surveyPlace.survey.shipments.Any(x => x.place_id == surveyPlace.place?._id && x.should_hold_at_location)));
        }

        /// <summary>
        /// Bound shipments win when present, without checking is_assigned again. Otherwise only the
        /// held shipments whose place_id matches this place are shown. If neither applies, no page
        /// opens.
        /// </summary>
        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            if (surveyPlace.assignment != null && surveyPlace.assignment.has_bound_shipments)
            {
                await page.Navigation.PushAsync(new ShippingPage(surveyPlace.assignment.bound_shipments), App.ShouldAnimate);
            }
            else if (surveyPlace.survey.shipments.Any(x => x.place_id == surveyPlace.place?._id && x.should_hold_at_location))
            {
                await page.Navigation.PushAsync(new ShippingPage(surveyPlace.survey.shipments.Where(x => x.place_id == surveyPlace.place?._id && x.should_hold_at_location).ToList()), App.ShouldAnimate);
            }

            return false;
        }
    }
}
