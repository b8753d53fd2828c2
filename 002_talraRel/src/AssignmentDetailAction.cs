/*
 * Defines four assignment actions, each pairing an availability test with a handler that runs when
 * the user picks it and returns whether the action went through. Claim shows an optional probation
 * warning, then either lets the user pick a deadline from the project's request deadlines or asks
 * for confirmation. It then sends the request, processes the returned status, saves surveys and
 * may offer nearby visits. Confirm and Contact Me share one availability condition and call
 * ConfirmAssignments with true or false. Confirm sets the confirmed flag, so the display-only
 * Confirmed action replaces both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using NGraphics;
using Color = Xamarin.Forms.Color;

using Xamarin.Forms;

using Survey;

using Plugin.Toasts;

namespace talraRel
{
    /// <summary>
    /// Claim an assignment from a project for yourself to do
    /// </summary>
    public class ActionClaimAssignment : AssignmentAction
    {
        public ActionClaimAssignment()
        {
            // The subtitle is filled only for a user on probation; everyone else gets an empty
            // string.
            action = "Claim";

            action_subtitle = App.User != null && App.User.is_on_probation
                ? "(Restricted, on probation)"
                : "";
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            // A null project hides the action. So do bulk offers and projects that need a request
            // instead of a claim.
            return assignment.is_available
                && !assignment.is_bulk_offer
                && assignment.project != null
                && (assignment.project.is_claim_required == true) && (assignment.project.is_request_required == false);
        }

        /// <summary>
        /// Returns false when the user backs out at any prompt. Once the request is sent it returns
        /// true whatever the result; is_success only gates the nearby-visits prompt.
        /// </summary>
        public override async Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            var c = DependencyService.Get<IToastNotificator>();

            // Stays TimeSpan.Zero and is sent as such unless the user picks a deadline from the
            // list.
            TimeSpan selected_deadline = TimeSpan.Zero;
            string[] time_options = null;

            // Runs only when a page is available to show the alert. Declining ends the action
            // before any server call.
            if (App.User != null && App.User.is_on_probation && page != null)
            {
                var proceed = await page.DisplayAlert(
                    "Claiming Restricted",
                    "You are currently on probation, and are restricted from claiming projects. " +
                        "You may request assignment for this project instead. " +
                        "Would you like to continue to request?",
                    "Yes", "No Thanks");

                if (!proceed)
                    return false;
            }

            string message = "When will you be able to complete this assignment? " +
                        "(Keep in mind that earlier availability may increase the chance that the request is approved)";

            // On Android the hint about earlier availability is dropped, leaving only the
            // question.
            if (App.IsAndroid)
            {
                message = "When will you be able to complete this assignment?";
            }

            // Select keeps the order of request_deadlines, so the label at index i describes the
            // deadline at index i. A project with no deadlines yields an empty array and falls
            // through to the branches below.
            time_options = assignment.project?.request_deadlines?.Select((TimeSpan t) => "Within " + t.ToDHMString()).ToArray();

            if (time_options != null && time_options.Count() > 0)
            {
                string ans = await page.DisplayActionSheet(
                    message,
                    "Cancel", null, time_options);

                int idx;

                // Picking the second label gives idx 1, so the second TimeSpan in
                // request_deadlines is used. Cancel or dismissing the sheet returns a string not
                // in the array, IndexOf gives -1, and the action ends.
                if ((idx = Array.IndexOf(time_options, ans)) != -1)
                {
                    selected_deadline = assignment.project.request_deadlines[idx];
                }
                else
                {
                    //  Canceled
                    return false;
                }
            }
            else if(App.User == null || !App.User.is_on_probation)
            {

                string message2 = "Once you claim this store you will need to complete this assignment by the assigned deadline.";

                // A non-empty pre_assignment_notice from the survey replaces the default text. The
                // printing note is appended to whichever text is used.
                if (!String.IsNullOrEmpty(assignment.assignment_survey?.pre_assignment_notice))
                    message2 = assignment.assignment_survey.pre_assignment_notice;

                if (assignment.assignment_survey != null && assignment.assignment_survey.attachments != null)
                {
                    if (assignment.assignment_survey.attachments.Any(x => x.printing_required))
                        message2 += "\n\nIn addition, this project requires printing of one or more attachments before going to the store.";
                }

                // Without a page the claim proceeds unasked. With a page, "No Thanks" returns
                // false before anything is sent.
                if (page == null || await page.DisplayAlert(this.action + "?", message2, this.action, "No Thanks"))
                {
                }
                else
                {
                    return false;
                }
            }

            // Busy and NotBusy wrap both the request and the status processing, so the indicator
            // stays up until the status has been handled.
            page?.Busy();

            // The last argument is the calling page's type name, or "action_claim" when there is
            // no page.
            var result = await App.Api.Request(assignment.survey_id, assignment.place_id, selected_deadline, page?.GetType().Name ?? "action_claim");

            await PlaceClickUtilities.ProcessAssignmentStatus(
                result,
                assignment,
                page);


            page?.NotBusy();

            // Surveys are saved after every sent request, successful or not.
            await App.Surveys.Save(task_identifier: "action_claim");
            // The nearby prompt needs all three: a successful request, the user setting turned on,
            // and nearby jobs reported for this assignment's place.
            if (result.is_success && Helpers.Settings.ShowSameStoreNoticeAtClaimTime && SurveyListModel.NearbyJobsAvailable(assignment.ToPlaceModel()) == true)
            {
                bool showProjects = await page.DisplayAlert(this.action, "There are a few other visits you can do in the area.", "Show", "No Thanks");

                // The same answer is recorded twice, once with a property dictionary and once as a
                // category, label and value event.
                TrackingHelper.TrackEvent("Same Store Available Message Shown", new Dictionary<string, string>{
                    { "shown_at", "claim_time" },
                    { "viewed_projects", showProjects.ToString() }
                });

                TrackingHelper.TrackEvent("NearbyMessage", "ClaimTime", showProjects.ToString());

                if (showProjects)
                {
                    // Opens the place page with nearby stores included, so the user can see the
                    // other visits in the area.
                    await page.Navigation.PushAsync(new PlaceDetailPage(assignment.ToPlaceModel(), include_nearby_stores: true));
                }
            }
            return true;
        }
    }

    public class ActionConfirmAssignment : AssignmentAction
    {
        public ActionConfirmAssignment()
            : base()
        {
            action = "Confirm Assignment";
            action_title = "Confirm";
        }
        public override bool IsActionAvailable(AssignmentModel context)
        {
            // This is the same condition as ActionContactMeAssignment, so both appear together
            // until the assignment is confirmed.
            return (context.confirmation_reqeusted || context.is_awaiting_confirmation) && !context.confirmed;
        }
        public override string InfoText(AssignmentModel assignment)
        {
            // For a slot assignment the info line shows the slot start as "MM/dd" plus the short
            // time pattern. Assignments without a slot fall back to the base text.
            if (!string.IsNullOrEmpty(assignment.assignment_slot_id))
            {
                return string.Format("{0} at {1}", assignment.start_time_local.ToString("MM/dd"), assignment.start_time_local.ToString("t"));
            }
            return base.InfoText(assignment);
        }
        public override Color InfoTextColor(AssignmentModel assignment)
        {
            if (!string.IsNullOrEmpty(assignment.assignment_slot_id))
            {
                return UI.Black;
            }
            return base.InfoTextColor(assignment);
        }
        public override string InfoAccentText(AssignmentModel assignment)
        {
            if (!string.IsNullOrEmpty(assignment.assignment_slot_id))
            {
                return "Yes, I am still able to work on:";
            }
            return base.InfoAccentText(assignment);
        }
        public override Color InfoAccentTextColor(AssignmentModel assignment)
        {
            if (!string.IsNullOrEmpty(assignment.assignment_slot_id))
            {
                return UI.PlaceholderGrey;
            }
            return base.InfoAccentTextColor(assignment);
        }
        public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
        {
            // Passing true records a confirmation. Contact Me sends the same call with false.
            string res = await App.Api.ConfirmAssignments(new List<string>() { context._id }, true);

            var toaster = DependencyService.Get<IToastNotificator>();
            // On a valid reply the server's text is shown as the toast. Setting confirmed hides
            // Confirm and Contact Me and makes ActionConfirmedAssignment available.
            if (Utilities.IsValid(res))
            {
                toaster.Notify(ToastNotificationType.Info, "Assignment Confirmation", res, TimeSpan.FromSeconds(8));
                context.confirmed = true;
                return true;
            }
            else
            {
                toaster.Notify(ToastNotificationType.Error, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds(8));
                return false;
            }
        }
    }

    /// <summary>
    /// Display-only status shown once an assignment with a confirmation step is confirmed.
    /// </summary>
    public class ActionConfirmedAssignment : AssignmentAction
    {
        /// <summary>
        /// Not selectable, so OnActionSelected does nothing and returns false.
        /// </summary>
        public override bool is_action_selectable { get { return false; } }

        public ActionConfirmedAssignment()
            : base()
        {
            action = "Confirmed!";
        }
        public override bool IsActionAvailable(AssignmentModel context)
        {
            return (context.confirmation_reqeusted || context.is_awaiting_confirmation) && context.confirmed;
        }
        public override Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
        {
            return Task.FromResult(false);
        }
    }

    public class ActionContactMeAssignment : AssignmentAction
    {
        public ActionContactMeAssignment()
            : base()
        {
            action = "Contact Me";
        }
        public override bool IsActionAvailable(AssignmentModel context)
        {
            return (context.confirmation_reqeusted || context.is_awaiting_confirmation) && !context.confirmed;
        }
        public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
        {
            // Passing false sends the request-contact answer. Unlike Confirm, it leaves
            // context.confirmed unchanged, so both buttons stay available.
            var res = await App.Api.ConfirmAssignments(new List<string>() { context._id }, false);
            var toaster = DependencyService.Get<IToastNotificator>();
            if (Utilities.IsValid(res))
            {
                toaster.Notify(ToastNotificationType.Info, "Assignment Confirmation", res, TimeSpan.FromSeconds(8));

                return true;
            }
            else
            {
                toaster.Notify(ToastNotificationType.Error, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds(8));
                return false;
            }
        }
    }
}
