/*
 * Decides when a survey place should offer adding its assignment to the device calendar or showing
 * an event already added, and what info text and colours those actions show. Both classes read the
 * shared App.CalendarLookup mapping from assignments to calendar events. Adding is hidden once a
 * mapping exists for the assignment, and showing is offered only when one does, so a place gets at
 * most one of the two actions. The info text and accent colour overrides are paired so that a
 * label and its colour come from the same place state.
 */
using Xamarin.Forms;
using System.Threading.Tasks;
using Plugin.Toasts;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionAddCalendar : SurveyPlaceAction
    {
        /// <summary>
        /// When true, the action is also offered for enabled places, as long as the assignment has
        /// a start time other than DateTime.MinValue.
        /// </summary>
        bool show_when_enabled { get; set; }

        public ActionAddCalendar(bool showWhenEnabled = false)
        {
            action = "Add to Calendar";
            show_when_enabled = showWhenEnabled;
        }

        /// <summary>
        /// The order of the checks matters. Parents never qualify, an existing calendar mapping
        /// wins over everything else, and only then are the start-time rules tried.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.is_parent) { return false; }

            if (App.CalendarLookup != null && App.CalendarLookup.assigment_event_mappings.HasItems() && App.CalendarLookup.GetEventMapping(surveyPlace.assignment) != null)
            {
                return false;
            }

            // Offered for a disabled place whose assignment starts less than 60 days from now, or
            // has already started. For example, a start in 30 days gives start minus 60 days equal
            // to 30 days ago, which is before now, so the action is offered. A start in 90 days
            // gives a point 30 days ahead, so it is not offered.
            if (!surveyPlace.place.is_enabled &&
            surveyPlace.assignment != null && surveyPlace.assignment.start_time.AddDays(-60) < System.DateTime.UtcNow)
            {
                return true;
            }

            if (show_when_enabled && surveyPlace.assignment != null)
            {
                return surveyPlace.assignment.start_time != System.DateTime.MinValue;
            }
            return false;
        }

        /// <summary>
        /// Adds an event built from the assignment start time, the survey title and the place
        /// location name, then reports the outcome in a three-second toast. It assumes the
        /// assignment, survey and place are all non-null. It returns false, so the caller never
        /// refreshes after this action.
        /// </summary>
        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            TrackingHelper.TrackEvent("SurveyPlaceAction", "Calendar", "AddEvent");
            IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

            // Waits 100 ms only on iOS before the native calendar call; other platforms call it at
            // once.
            if (Device.RuntimePlatform == "iOS")
            {
                await System.Threading.Tasks.Task.Delay(100);
            }

            if (await App.DeviceInfo.AddToNativeCalendar(surveyPlace.assignment.start_time, surveyPlace.survey.title, surveyPlace.place.location_name))
            {
                await notificator.Notify(ToastNotificationType.Success, "Event Created", "The event has been added to your calendar successfully.", System.TimeSpan.FromSeconds(3));
            }
            else
            {
                await notificator.Notify(ToastNotificationType.Error, "Error Creating Event", "There was an error when trying to add the event to your calendar, please try again.", System.TimeSpan.FromSeconds(3));
            }

            return false;
        }

        public override Color InfoTextColor(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired)
                return UI.Red;

            return base.InfoTextColor(surveyPlace);
        }

        /// <summary>
        /// An assignment blocked for shipping gets empty text. Otherwise an enabled place with an
        /// expiration shows its expiration, and a disabled place with a start time that is not
        /// awaiting shipment shows its start time. Parent places fall through to the base text.
        /// </summary>
        public override string InfoText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace != null && surveyPlace.assignment != null && surveyPlace.assignment.blocked_for_shipping)
                return string.Empty;

            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return surveyPlace.place.expiration_string;

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return surveyPlace.place.start_time_string;

            return base.InfoText(surveyPlace);
        }

        /// <summary>
        /// Red marks the due or expired label and green marks the start label, under the same
        /// conditions InfoAccentText uses for those labels.
        /// </summary>
        public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return UI.Red;

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return UI.Green;

            return base.InfoAccentTextColor(surveyPlace);
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace != null && surveyPlace.assignment != null && surveyPlace.assignment.blocked_for_shipping)
                return string.Empty;

            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return surveyPlace.place.is_expired ? "Expired on..." : "Due by...";

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return "Starts on...";

            return base.InfoAccentText(surveyPlace);
        }
    }

    public class ActionShowCalendarEvent : SurveyPlaceAction
    {
        public ActionShowCalendarEvent()
        {
            action = "Show Calendar event";
        }

        /// <summary>
        /// Offered only when the calendar lookup has a mapping for this non-parent place's
        /// assignment, which is exactly the case ActionAddCalendar excludes.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.is_parent) { return false; }

            if (App.CalendarLookup != null && App.CalendarLookup.assigment_event_mappings.HasItems() && surveyPlace.assignment != null)
            {
                return App.CalendarLookup?.GetEventMapping(surveyPlace.assignment) != null;
            }

            return false;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            TrackingHelper.TrackEvent("SurveyPlaceAction", "Calendar", "ShowEvent");

            if (App.IsIos)
            {
                // On iOS the stored event is fetched by the mapped event id from the mapped
                // calendar. If no event is found, nothing opens.
                var cal_event = await App.CalendarHelper?.GetEvent(new Calendar() { external_id = App.CalendarLookup.calendar_id }, App.CalendarLookup.GetEventMapping(surveyPlace.assignment)?.event_id);
                if (cal_event != null)
                {
                    // The calshow URI takes the event start as seconds from the reference instant
                    // built here. For example, an event one day after that instant gives
                    // calshow:86400. TotalSeconds is a double, so a start with a fractional second
                    // gives a fractional value in the URI.
                    Device.OpenUri(new System.Uri($"calshow:{(cal_event.start_date - new System.DateTime(2001, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds}"));
                }
            }
            else
            {
                // Other platforms pass the same calendar and event id to CalendarHelper.ShowEvent
                // instead of building a URI.
                await App.CalendarHelper.ShowEvent(new Calendar() { external_id = App.CalendarLookup.calendar_id }, App.CalendarLookup.GetEventMapping(surveyPlace.assignment)?.event_id);
            }


            return false;
        }

        public override Color InfoTextColor(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired)
                return UI.Red;

            return base.InfoTextColor(surveyPlace);
        }

        /// <summary>
        /// The same text rules as ActionAddCalendar, except that there is no blocked-for-shipping
        /// check, so the expiration or start time still shows in that case.
        /// </summary>
        public override string InfoText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return surveyPlace.place.expiration_string;

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return surveyPlace.place.start_time_string;

            return base.InfoText(surveyPlace);
        }

        public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return UI.Red;

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return UI.Green;

            return base.InfoAccentTextColor(surveyPlace);
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_enabled && !surveyPlace.is_parent)
                return surveyPlace.place.is_expired ? "Expired on..." : "Due by...";

            if (surveyPlace?.place != null && surveyPlace.place.has_start_time && !surveyPlace.place.is_enabled && !surveyPlace.place.is_awaiting_shipment && !surveyPlace.is_parent)
                return "Starts on...";

            return base.InfoAccentText(surveyPlace);
        }
    }
}
