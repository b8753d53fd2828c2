using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Opens driving directions to the assignment's store in the maps app.
    /// </summary>
    public class ActionAssignmentDrivingDirections : AssignmentAction
    {
        public ActionAssignmentDrivingDirections()
        {
            action = "Get Directions";
        }

        /// <summary>
        /// Directions are offered when there is no response yet, or when the assignment is a
        /// revision.
        /// </summary>
        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            return assignment.active_response == null || assignment.is_revision;
        }

        public async override Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            TrackingHelper.TrackEvent("AssignmentAction", "Map", "DrivingDirections");
            await Utilities.OpenMap(assignment.ToPlaceModel().ToMapsPosition(), true, page);
            return false;
        }
    }
}
