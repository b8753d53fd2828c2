/*
 * Implements the "Accept" action for a single assignment offer. It is offered only for available,
 * non-bulk assignments, and when the assignment has a slot its info area shows the slot's date,
 * time, duration and optional reward instead of the base text. Selecting it marks the assignment
 * accepted, sends it to the API, records an analytics event and applies the first returned status.
 * It then shows a toast or alert matching the resulting status and saves surveys.
 */
using Plugin.Toasts;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class ActionAcceptOffer : AssignmentAction
    {
        public ActionAcceptOffer()
        {
            // Sets the inherited action field to this action's label.
            action = "Accept";
        }
        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            // Bulk offers are excluded even when available, so this action applies only to single
            // offers.
            return assignment.is_available && !assignment.is_bulk_offer;
        }

        /// <summary>
        /// With a slot attached, the plain info text is blanked and the accent text carries the
        /// slot details; without one, each info member falls back to the base behaviour.
        /// </summary>
        public override Color InfoTextColor(AssignmentModel assignment)
        {
            if(assignment?.assignment_slot != null)
            {
                return UI.PlaceholderGrey;
            }
            return base.InfoTextColor(assignment);
        }

        public override string InfoText(AssignmentModel assignment)
        {
            if (assignment?.assignment_slot != null)
            {
                return string.Empty;
            }
            return base.InfoText(assignment);
        }

        public override Color InfoAccentTextColor(AssignmentModel assignment)
        {
            if (assignment?.assignment_slot != null)
            {
                return UI.LightBlack;
            }
            return base.InfoAccentTextColor(assignment);
        }

        public override string InfoAccentText(AssignmentModel assignment)
        {
            if (assignment?.assignment_slot != null)
            {
                // Builds up to four lines: start date, start time, duration, then the reward only
                // when reward_string is non-empty; with an empty reward the result has three lines
                // and no trailing newline.
                return $"{assignment.assignment_slot.start_date_string}\n{assignment.assignment_slot.start_time_string}\n{assignment.assignment_slot.duration_string}{(string.IsNullOrEmpty(assignment.assignment_slot.reward_string) ? "" : "\n" + assignment.assignment_slot.reward_string)}";
            }
            return base.InfoAccentText(assignment);
        }

        public override async Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            // Busy state covers the API call and is cleared before any toast or alert appears.
            page?.Busy();

            if (assignment != null)
            {
                // The flag is set on the model before it is passed to ProcessAssignmentOffer.
                assignment.is_accepted = true;
                AssignmentOfferResponseModel assignmentResponse = await App.Api.ProcessAssignmentOffer(assignment);

                //analytics
                var dimensions = CustomDimension.GetModelIdDimensions(assignment.survey_id, assignment.place_id, assignment._id, null, page?.GetType().Name, assignment.assignment_slot_id);
                // The event is tracked whatever the response turns out to be.
                App.GAHelper?.TrackEvent("SurveyPlace", "AcceptOfferSingle", page?.GetType().Name, 0, dimensions.ToArray());
                //end analytics

                if (assignmentResponse != null && assignmentResponse.results.HasItems() && assignmentResponse.results.First() != null)
                {
                    // Only the first result is applied, and only when the response has one; the
                    // status checks below read assignment.status after this call.
                    await PlaceClickUtilities.ProcessAssignmentStatus(assignmentResponse.results.First(), assignment, null);
                }

                page?.NotBusy();


                var notifier = DependencyService.Get<IToastNotificator>();
                // Status is compared against enum names: assigned gives a success toast, requested
                // a waitlist warning, and any other status, including one left unchanged when
                // there was no result, falls to the alert.
                if (assignment.status == AssignmentStatus.assigned.ToString())
                {
                    string message = "You have successfully accepted the assignment";
                    // With project "X" and place "Y" the message ends " for: X at Y"; either part
                    // is dropped when its object is null or its text empty.
                    if (assignment.project != null && !string.IsNullOrEmpty(assignment.project.title))
                    {
                        message += string.Format(" for: {0}", assignment.project.title);
                    }
                    if (assignment.place != null && !string.IsNullOrEmpty(assignment.place.name))
                    {
                        message += string.Format(" at {0}", assignment.place.name);
                    }
                    notifier?.Notify(ToastNotificationType.Success, "Assignment Accepted", message, System.TimeSpan.FromSeconds(8));
                }
                else if (assignment.status == AssignmentStatus.requested.ToString())
                {
                    notifier?.Notify(ToastNotificationType.Warning, "Assignment Requested", "Someone else has already been assigned to this project/store, but you have been added to the waitlist.", System.TimeSpan.FromSeconds(8));
                }
                else
                {
                    // The alert appears only when a page exists; choosing the first button opens
                    // the home page on its projects tab.
                    if (page != null && await page.DisplayAlert("Assignment Response", "\nHey, this visit isn't available any more however we have a lot more work available for you.", "See Available Assignments", "Cancel"))
                    {
                        App.RootPage?.NavigateToPage(new HomePage() { queueTab = HomePage.HomeTab.PROJECTS });
                    }
                }


                // Surveys are saved after every selection with a non-null assignment, whatever the
                // outcome.
                await App.Surveys?.Save(true, false, null, "action_accept");
            }
            // Returns true whenever it completes, even for a null assignment.
            return true;
        }
    }
}
