using System;
using System.Linq;

namespace talraRel
{
    /// <summary>
    /// Data model used to setup a device Calendar Event
    /// </summary>
    public class CalendarEvent
    {
        public string external_id { get; set; }
        public string assignment_id { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public bool is_all_day { get; set; }
        public string title { get; set; }
        public string location { get; set; }
        public string description { get; set; }
        public string AppUri => $"surveymerchandiser://view_assignment/{assignment_id}";


        /// <summary>
        /// Returns null for a null assignment. Android and iOS build the dates differently; on both
        /// a responded assignment with a result time starts at that result time.
        /// </summary>
        public static CalendarEvent FromAssignment(AssignmentModel assignment)
        {
            if (assignment != null)
            {
                bool is_all_day = false;
                var event_start_date = assignment.start_time;
                var event_end_date = assignment.end_time;

                // Android collapses the end onto the start and marks the event all day whenever
                // the end is missing, earlier than the start, or the assignment has a response.
                if (App.IsAndroid)
                {
                    if (assignment.has_response && assignment.result_time != DateTime.MinValue)
                        event_start_date = assignment.result_time;

                    //Android calendar provider cannot handle text reminders without an end date so set end date == start date
                    //Android also needs is all day to be true if there is no end date set
                    //Android also needs is all day to be true if the start date of response has been set to result_time and there is no end date set
                    if (assignment.end_time == DateTime.MinValue || assignment.end_time < assignment.start_time || assignment.has_response)
                    {
                        event_end_date = event_start_date;
                        is_all_day = true;
                    }
                }
                else
                {
                    if (assignment.has_response && assignment.result_time != DateTime.MinValue)
                    {
                        event_start_date = assignment.result_time;
                        event_end_date = event_start_date;
                    }
                    else if (assignment.end_time < assignment.start_time || assignment.end_time == DateTime.MinValue)
                        event_end_date = event_start_date; //set end date == start date if its invalid
                    else if (string.IsNullOrEmpty(assignment.assignment_slot_id)) //if its a quota assignment reverse the event start and end so the event is easily findable
                        event_start_date = event_end_date;
                }

                var address = App.Surveys?.GetPlace(assignment.place_id)?.address_and_location;
                // Falls back to the place's location, then its name, when the survey place has no
                // usable address.
                if (!address.IsValid()) address = assignment.place?.location ?? assignment.place?.name;

                var url_to_app = $"\n\nView Assignments in App - surveymerchandiser://view_assignment/{assignment._id}";
                // Android events carry no app link in the description.
                if (App.IsAndroid) url_to_app = "";
                var description = assignment.subtitle + (assignment.has_response ? $"\n\nResult Status: {assignment.result_status}" + $"\n\nResult Payment: {assignment.result_reward_string}" : url_to_app);

                var ev = new CalendarEvent
                {
                    assignment_id = assignment._id,
                    title = assignment.has_response ? $"Completed Assignment ({assignment.result_reward_string}) - " + assignment.title : App.IsIos ? "Assignment Due - " + assignment.title :  assignment.title,
                    location = address,
                    description = description,
                    start_date = event_start_date,
                    end_date = event_end_date,
                    is_all_day = is_all_day
                };

                return ev;
            }

            return null;
        }

        public static string AssignmentIdFromUri(string uriScheme)
        {
            if (!uriScheme.IsValid() || uriScheme.Split('/').Length != 4)
                return null;

            return uriScheme.Split('/')[3];
        }

        /// <summary>
        /// Completion is detected from the title text set in FromAssignment, so changing that title
        /// prefix breaks the check.
        /// </summary>
        public bool IsCompletedAssignment()
        {
            return !String.IsNullOrEmpty(title) && title.Contains("Completed Assignment");
        }
    }

}
