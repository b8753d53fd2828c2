/*
 * Offers joining the wait list for available, non-parent places that have a line and no slots on
 * either the place or the survey place. Selecting it runs the inherited ActionRequest flow
 * unchanged, with only a different label.
 */
using Survey.Helper;
using System.Collections.Generic;
using Xamarin.Forms;
using Utilities = talraRel.Utilities;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionRequestWaitList : ActionRequest
    {
        public ActionRequestWaitList()
        {
            action = "Join the Wait List";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.response == null)
            {
                if (surveyPlace.is_available)
                {
                    if (surveyPlace.has_line && !surveyPlace.is_parent)
                    {
                        if (!surveyPlace.place.assignment_slots.HasItems() && surveyPlace.assignment_slot == null)
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
