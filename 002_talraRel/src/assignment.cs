/*
 * Holds an assignment of a survey at a place, as read from JSON, and derives the app's display
 * text, status flags, deadlines and timers from it through properties marked JsonIgnore, which are
 * left out of serialization. Several derived properties look up global state on every read:
 * App.Responses for the device's active response and App.Surveys for the survey definition and its
 * shipments, so their results change as those stores change. Many also compare against the current
 * clock, DateTime.Now or DateTime.UtcNow, so reading the same property twice can give different
 * answers. Stored times are treated as UTC and shifted with ToLocalTime for display, and
 * default(DateTime) means unset. The smaller classes after it carry project, place, progress,
 * recurrence and schedule data, and Comparer matches assignments by _id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Survey.Helper;

namespace talraRel
{
    public class AssignmentModel
    {
        /// <summary>
        /// DateTime.MaxValue less one year, kept Unspecified and passed to RoundDown with a
        /// 15-minute span, so adding up to a year to it stays below DateTime.MaxValue;
        /// is_valid_start uses it, less two days, as the upper bound for start_time.
        /// </summary>
        public static DateTime MAX_DATE = DateTime.SpecifyKind(DateTime.MaxValue.AddYears(-1), DateTimeKind.Unspecified).RoundDown(TimeSpan.FromMinutes(15));

        #region Properties

        /// <summary>
        /// Identity of the assignment, used by Comparer, by the response lookup in active_response
        /// and as the gate in should_force_upload.
        /// </summary>
        public string _id { get; set; }

        /// <summary>
        /// Key matched against survey _id values in App.Surveys by assignment_survey and
        /// bound_shipments.
        /// </summary>
        public string survey_id { get; set; }

        public string place_id { get; set; }

        public string offer_id { get; set; }

        /// <summary>
        /// A non-empty value switches the confirmation strings to their slot forms.
        /// </summary>
        public string assignment_slot_id { get; set; }

        public AssignmentSlotModel assignment_slot { get; set; }

        public string result_id { get; set; }

        /// <summary>
        /// Compared against AssignmentStatus member names through ToString; null or empty means the
        /// assignment is available.
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// UTC deadline; is_expired uses it when there is no revision or soft deadline, and
        /// in_progress_time_limit adds twice the survey time to it.
        /// </summary>
        public DateTime end_time { get; set; }

        public DateTime start_time { get; set; }

        /// <summary>
        /// When set on a non-revision it replaces end_time as the expiry target in is_expired and
        /// expiration_string.
        /// </summary>
        public DateTime soft_end_time { get; set; }

        /// <summary>
        /// Once this UTC time is reached, should_force_upload becomes true.
        /// </summary>
        public DateTime force_upload_time { get; set; }

        /// <summary>
        /// Before this UTC time is_valid_shipping_start is false; MinValue means no bound.
        /// </summary>
        public DateTime shipping_bound_start_time { get; set; }

        public DateTime shipping_bound_end_time { get; set; }

        /// <summary>
        /// UTC start of the countdown in in_progress_time_remaining; default means the timer has
        /// not begun.
        /// </summary>
        public DateTime in_progress_time { get; set; }

        public DateTime complete_time { get; set; }

        /// <summary>
        /// Start of the completion window; while it is still ahead, complete_time_string shows a
        /// range instead of a single deadline.
        /// </summary>
        public DateTime complete_time_start { get; set; }

        public string recurring_message { get; set; }

        public bool is_bulk_offer { get; set; }

        public bool is_hourly { get; set; }

        public bool is_accepted { get; set; }

        public bool is_requesting { get; set; }

        public double amount { get; set; }

        public double hourly_amount { get; set; }

        public int reward_range_min_cents { get; set; }

        public int reward_range_max_cents { get; set; }

        /// <summary>
        /// Requires min at least 0, max above 0 and max above min: 250 and 1000 make a range, 500
        /// and 500 do not, and two zero defaults do not.
        /// </summary>
        [JsonIgnore]
        public bool has_reward_range => reward_range_min_cents >= 0 && reward_range_max_cents > 0 && reward_range_max_cents > reward_range_min_cents;

        /// <summary>
        /// The <see cref="SurveyModel"/> result status
        /// </summary>
        public string result_status { get; set; }

        /// <summary>
        /// The <see cref="SurveyModel"/> result time
        /// </summary>
        public DateTime result_time { get; set; }

        /// <summary>
        /// Reward for the uploaded result in cents; zero makes result_reward_string empty.
        /// </summary>
        public int result_reward_cents { get; set; }

        public AssignmentProject project { get; set; }

        public AssignmentPlace place { get; set; }

        public bool is_waitlisted { get; set; }

        public string shift_note { get; set; }

        public bool is_passive_visit_times { get; set; }

        /// <summary>
        /// Any positive count makes has_line true.
        /// </summary>
        public int line_count { get; set; }

        /// <summary>
        /// Sent to device by server when shipment responses have been uploaded before a shipment is delivered.
        /// </summary>
        public bool upload_requested { get; set; }

        /// <summary>
        /// The assignment is waiting for a shipment such as a random sticker or product to be delivered before the visit can start.
        /// </summary>
        public bool waiting_for_shipment { get; set; }

        /// <summary>
        /// Ids matched against the survey's shipments to build bound_shipments.
        /// </summary>
        public List<string> shipping_ids { get; set; }

        public bool blocked_for_shipping { get; set; } //Alternative to "waiting_for_shipment"

        public int visit_number { get; set; }

        public int? visit_cap { get; set; }

        /// <summary>
        /// Indicates a response has been uploaded.
        /// </summary>
        public bool confirmed { get; set; }

        /// <summary>
        /// Together with confirmed false and is_assigned this makes is_awaiting_confirmation true.
        /// </summary>
        public bool confirmation_reqeusted { get; set; }

        public bool at_risk_confirmed { get; set; }

        public List<TimeSpan> extension_times { get; set; }

        public bool extension_requested { get; set; }

        public List<AttachmentModel> attachments { get; set; }

        public string offer_batch_id { get; set; }

        public bool is_revision { get; set; }

        /// <summary>
        /// The Site Admin Requested a Revision from this Panelist
        /// </summary>
        public bool is_admin_requested { get; set; }

        /// <summary>
        /// The site admin has uploaded a revised survey
        /// </summary>
        public bool is_previously_uploaded { get; set; }

        /// <summary>
        /// For Revisions
        /// </summary>
        public DateTime revision_end_time { get; set; }

        // Helpers

        [JsonIgnore]
        public bool has_reward => amount > 0 || hourly_amount > 0 || has_reward_range;

        /// <summary>
        /// Checks run in a fixed order, so an hourly rate wins even over a range: hourly_amount
        /// 12.5 gives "$12.50/HR" under a US culture, since {0:C} follows the current culture.
        /// Otherwise there is no text without a reward, then a cent range divided by 100 (250 and
        /// 1000 give "$2.50 - $10.00"), then amount as it is.
        /// </summary>
        [JsonIgnore]
        public string reward_string
        {
            get
            {
                if (hourly_amount > 0)
                {
                    return string.Format("{0:C}/HR", hourly_amount);
                }
                if (!has_reward)
                {
                    return string.Empty;
                }

                if (has_reward_range)
                {
                    return string.Format("{0:C} - {1:C}", reward_range_min_cents / 100.0, reward_range_max_cents / 100.0);
                }

                return string.Format("{0:C}", amount);
            }
        }

        /// <summary>
        /// Once result_status is set, shows the earned reward in cents, or nothing when it is zero;
        /// before that it falls back to the offered reward_string.
        /// </summary>
        [JsonIgnore]
        public string result_reward_string
        {
            get
            {
                if (has_response)
                {
                    if (result_reward_cents == 0)
                    {
                        return string.Empty;
                    }

                    return string.Format("{0:C}", result_reward_cents / 100.0);
                }
                else
                {
                    return reward_string;
                }
            }
        }

        /// <summary>
        /// Used to determine actions in UI.
        /// </summary>
        [JsonIgnore]
        public ResponseProgress progress
        {
            // Repeats the active_response lookup each time it is read: no response means
            // not_started, one that should not upload yet means started, otherwise
            // ready_for_upload.
            get
            {
                if (active_response == null)
                {
                    return ResponseProgress.not_started;
                }
                else if (!active_response.should_upload)
                {
                    return ResponseProgress.started;
                }
                else
                {
                    return ResponseProgress.ready_for_upload;
                }
            }
        }

        [JsonIgnore]
        public string debug_string
        {
            get
            {
                return string.Format("Assignment Id: {0}", string.IsNullOrEmpty(_id) ? "(Empty)" : _id);
            }
        }

        /// <summary>
        /// Queries App.Responses on every read by survey, place and assignment id; null when
        /// App.Responses is null.
        /// </summary>
        [JsonIgnore]
        public SurveyModel active_response => App.Responses?.GetResponse(survey_id, place_id, _id);

        /// <summary>
        /// First survey in App.Surveys whose _id equals survey_id; null when either collection is
        /// null or nothing matches.
        /// </summary>
        [JsonIgnore]
        public SurveyModel assignment_survey => App.Surveys?.surveys?.FirstOrDefault(x => x._id == survey_id);

        /// <summary>
        /// True only when the survey is known and does not require a request, so an unknown survey
        /// counts as not claiming.
        /// </summary>
        [JsonIgnore]
        public bool is_claiming => assignment_survey != null ? !assignment_survey.is_request_required : false;

        [JsonIgnore]
        public bool has_active_response => active_response != null;

        /// <summary>
        /// Availability for normal survey.
        /// </summary>
        [JsonIgnore]
        public string place_availability
        {
            get
            {
                // Only the exact assigned status reads "Mine"; any other status that
                // Utilities.IsValid accepts, in_progress included, reads "Requested".
                if (Utilities.IsValid(status))
                {
                    if (status == AssignmentStatus.assigned.ToString())
                    {
                        return "Mine";
                    }
                    else
                    {
                        return "Requested";
                    }
                }
                else
                {
                    if (has_line)
                    {
                        return "Unavailable (Join Wait List?)";
                    }
                    else
                    {
                        return "Available";
                    }
                }
            }
        }

        [JsonIgnore]
        public string place_status
        {
            get
            {
                // Branches are tried in priority order (revision, shipment wait, assigned,
                // requested, wait line, not claiming, claim) and the first match sets the text
                // before any shipment status is appended.
                StringBuilder sb = new StringBuilder();

                if (is_revision)
                {
                    sb.Append("Changes Required");
                }
                else if (waiting_for_shipment || blocked_for_shipping)
                {
                    sb.Append("Awaiting Shipment");
                }
                else if (is_assigned)
                {
                    if (is_active)
                    {
                        sb.Append("Mine");
                    }
                    else
                    {
                        // Assigned but not yet started: shows the local start in "MMM dd, h:mm tt"
                        // form.
                        sb.Append(string.Format("Upcoming ({0})", start_time_local.ToString("MMM dd, h:mm tt")));
                    }
                }
                else if (is_requested)
                {
                    if (is_waitlisted)
                    {
                        sb.Append("Requested (Wait Listed)");
                    }
                    else
                    {
                        sb.Append("Requested");
                    }
                }
                else if (has_line)
                {
                    sb.Append("Reserved - Join the wait list?");
                }
                else if (is_claiming == false)
                {
                    sb.Append("Available");
                }
                else
                {
                    sb.Append("Claim");
                }

                // Any shipment status that Utilities.IsValid accepts is appended in title case
                // after the main label.
                if (Utilities.IsValid(shipping_status))
                {
                    sb.Append(string.Format(" (Shipment Status: {0})", shipping_status.ToTitleCase()));
                }

                return sb.ToString();
            }
        }

        [JsonIgnore]
        public bool has_line => is_waitlisted || line_count > 0;

        /// <summary>
        /// The <see cref="SurveyModel"/> start time in local time
        /// </summary>
        [JsonIgnore]
        public DateTime start_time_local => start_time == default(DateTime) ? default(DateTime) : start_time.ToLocalTime();

        [JsonIgnore]
        public string start_time_string
        {
            get
            {
                // Empty when the start is unset or already passed; the later ToLocalTime leaves a
                // value that is already Local unchanged.
                if (start_time_local == DateTime.MinValue || start_time_local < DateTime.Now)
                {
                    return "";
                }

                return string.Format("Start Date: {0}", start_time_local.ToLocalTime().ToString("g"));
            }
        }

        [JsonIgnore]
        public string confirmation_start_time_string
        {
            get
            {
                if (start_time_local == DateTime.MinValue || start_time_local < DateTime.Now)
                {
                    return "";
                }

                // Slot assignments show only the weekday and date from slot_confirmation_date.
                if (!string.IsNullOrEmpty(assignment_slot_id)) //Slots have their own timing logic.
                {
                    return slot_confirmation_date;
                }

                return string.Format("Start Date: {0}", start_time_local.ToLocalTime().ToString("g"));
            }
        }

        /// <summary>
        /// The <see cref="SurveyModel"/> complete time in local time
        /// </summary>
        [JsonIgnore]
        public DateTime complete_time_local => complete_time == default(DateTime) ? default(DateTime) : complete_time.ToLocalTime();

        /// <summary>
        /// The <see cref="SurveyModel"/> complete time start period in local time
        /// </summary>
        [JsonIgnore]
        public DateTime complete_time_start_local => complete_time_start == default(DateTime) ? default(DateTime) : complete_time_start.ToLocalTime();

        [JsonIgnore]
        public string complete_time_string
        {
            get
            {
                if (complete_time_local == DateTime.MinValue || complete_time_local < DateTime.Now)
                {
                    return "";
                }

                // The range is shown only while the window start is still in the future; after
                // that only the deadline remains.
                if (complete_time_start_local != DateTime.MinValue && complete_time_start_local > DateTime.Now)
                {
                    return string.Format("Complete between: {0} - {1}", complete_time_start_local.ToLocalTime().ToString("g"), complete_time_local.ToLocalTime().ToString("g"));
                }

                return string.Format("Complete by: {0}", complete_time_local.ToLocalTime().ToString("g"));
            }
        }

        /// <summary>
        /// The <see cref="SurveyModel"/> end time in local time
        /// </summary>
        [JsonIgnore]
        public DateTime end_time_local => has_revision_expiration ? revision_end_time.ToLocalTime() : end_time == default(DateTime) ? default(DateTime) : end_time.ToLocalTime();


        [JsonIgnore]
        public bool has_expiration => (end_time != DateTime.MinValue && is_revision == false) || has_revision_expiration;

        [JsonIgnore]
        public bool is_expired
        {
            get
            {
                if (has_expiration == false)
                {
                    return false;
                }

                // Target priority is revision deadline, then soft deadline, then end_time,
                // compared with UtcNow, so stored times are read as UTC.
                DateTime target = default(DateTime);

                if (has_revision_expiration)
                {
                    target = revision_end_time;
                }
                else
                {
                    target = has_soft_expiration ? soft_end_time : end_time;
                }

                return DateTime.Compare(target, DateTime.UtcNow) < 0;
            }
        }

        [JsonIgnore]
        public bool has_revision_expiration
        {
            get
            {
                if (is_revision)
                {
                    return revision_end_time != default(DateTime);
                }

                return false;
            }
        }

        [JsonIgnore]
        public string expiration_string
        {
            get
            {
                if (has_revision_expiration)
                {
                    return revision_end_time.ToLocalTime().ToString("f");
                }
                else
                {
                    // Same priority as is_expired, in the "f" pattern of full date and short time.
                    return has_soft_expiration ? soft_end_time.ToLocalTime().ToString("f") : end_time.ToLocalTime().ToString("f");
                }
            }
        }

        [JsonIgnore]
        public bool has_soft_expiration => soft_end_time != default(DateTime) && is_revision == false;

        /// <summary>
        /// The <see cref="SurveyModel"/> result time in local time
        /// </summary>
        [JsonIgnore]
        public DateTime result_time_local => result_time == default(DateTime) ? default(DateTime) : result_time.ToLocalTime();

        /// <summary>
        /// Needs end_time set and start_time below MaxValue and more than two days before MAX_DATE.
        /// </summary>
        [JsonIgnore]
        public bool is_valid_start => (end_time != DateTime.MinValue && start_time != DateTime.MaxValue && start_time < MAX_DATE.AddDays(-2));

        /// <summary>
        /// True when no shipping bound is set or the current UTC time is past it.
        /// </summary>
        [JsonIgnore]
        public bool is_valid_shipping_start => shipping_bound_start_time == DateTime.MinValue || DateTime.UtcNow > shipping_bound_start_time;

        // Display

        [JsonIgnore]
        public string title => project?.title;

        [JsonIgnore]
        public string subtitle => place?.name;

        [JsonIgnore]
        public string current_reward_string
        {
            get
            {
                // hourly_amount is ignored here; only a flat amount or a range counts.
                if (amount == 0 && !has_reward_range)
                {
                    return string.Empty;
                }

                // The range minimum is held in cents and divided by 100, while amount is used as
                // it is.
                var current_amount = has_reward_range ? reward_range_min_cents / 100.0 : amount;
                return string.Format("{0:C}", current_amount);
            }
        }

        [JsonIgnore]
        public string reward_range_string
        {
            get
            {
                if (has_reward_range)
                {
                    return string.Format("{0:C} - {1:C}", reward_range_min_cents / 100.0, reward_range_max_cents / 100.0);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns null rather than an empty string when there is no revision deadline and end_time
        /// is unset.
        /// </summary>
        [JsonIgnore]
        public string deadline_text
        {
            get
            {
                if (has_revision_expiration)
                {
                    return string.Format("Revise By: {0}", revision_end_time.ToLocalTime().ToString("f"));
                }
                else
                {
                    if (end_time == default(DateTime))
                    {
                        return null;
                    }
                    else
                    {
                        return string.Format("Due By: {0}", end_time.ToLocalTime().ToString("f"));
                    }
                }
            }
        }

        [JsonIgnore]
        public string bonus_text
        {
            get
            {
                // Empty until result_status is set, which is the same test as has_response.
                if (has_response && !string.IsNullOrEmpty(result_status))
                {
                    return string.Format("Review Status: {0}", result_status.ToTitleCase());
                }

                return "";
            }
        }

        [JsonIgnore]
        public Xamarin.Forms.Color bonus_text_color
        {
            get
            {
                if (has_response && !string.IsNullOrEmpty(result_status))
                {
                    // Case-insensitive substring test, so any status containing "invalidated" or
                    // "disqualified" turns red; every other reviewed status is green, and grey
                    // means no result.
                    if (result_status.ToLower().Contains("invalidated") || result_status.ToLower().Contains("disqualified"))
                    {
                        return UI.Red;
                    }
                    else
                    {
                        return UI.Green;
                    }
                }

                return UI.Grey;
            }
        }

        /// <summary>
        /// Based only on result_status from the server, not on a local active_response.
        /// </summary>
        [JsonIgnore]
        public bool has_response => !string.IsNullOrEmpty(result_status);

        [JsonIgnore]
        public bool is_active
        {
            get
            {
                // Without a result, the assignment is active when the start is unset or the local
                // start time has been reached.
                if (has_response == false)
                {
                    return start_time_local == default(DateTime) || (start_time_local.CompareTo(DateTime.Now) <= 0);
                }
                else
                {
                    return false;
                }
            }
        }

        [JsonIgnore]
        public bool is_recurring
        {
            get
            {
                if (project == null)
                {
                    return false;
                }
                else
                {
                    return project.is_recurring;
                }
            }
        }

        /// <summary>
        /// A revision counts as assigned whatever its status.
        /// </summary>
        [JsonIgnore]
        public bool is_assigned => status == AssignmentStatus.assigned.ToString() || status == AssignmentStatus.in_progress.ToString() || status == AssignmentStatus.visit_finished.ToString() || status == AssignmentStatus.approved.ToString() || is_revision;
                    
        [JsonIgnore]
        public bool is_requested => status == AssignmentStatus.requested.ToString();

        [JsonIgnore]
        public bool is_available => string.IsNullOrEmpty(status);

        [JsonIgnore]
        public bool shipment_required
        {
            get
            {
                return assignment_survey != null ? assignment_survey.shipment_required : false;
            }
        }

        /// <summary>
        /// Timing never applies to revisions or when the survey is unknown.
        /// </summary>
        [JsonIgnore]
        public bool is_assignment_timed => assignment_survey != null ? assignment_survey.is_assignment_timed && is_revision == false : false;

        /// <summary>
        /// The amount of time remaining to complete this survey.
        /// </summary>
        [JsonIgnore]
        public TimeSpan in_progress_time_limit
        {
            get
            {
                if (assignment_survey != null)
                {
                    // Uses end_time plus twice survey_time minutes as a cutoff when that cutoff
                    // comes before now plus timed_assignment_time, or when no timed length is set;
                    // then the limit runs from in_progress_time to the cutoff. Example: end 12:00,
                    // survey_time 15 gives a 12:30 cutoff; started and read at 11:50 with 60
                    // minutes allowed, 12:50 is later than 12:30, so the limit is 40 minutes.
                    if (in_progress_time != default(DateTime) && end_time != default(DateTime) && (end_time.AddMinutes(2 * assignment_survey.survey_time) < (DateTime.UtcNow.Add(assignment_survey.timed_assignment_time)) || assignment_survey.timed_assignment_time == default(TimeSpan))) //Allow timeadvantage after "in-progress" clicked but total time per person should not exceed the allowed individual time.
                    {
                        return end_time.AddMinutes(2 * assignment_survey.survey_time) - in_progress_time;
                    }
                }
                
                // With no survey the limit is zero; otherwise the survey's own timed length is
                // used.
                if (assignment_survey == null)
                {
                    return default(TimeSpan);
                }

                return assignment_survey.timed_assignment_time;
            }
        }

        [JsonIgnore]
        public TimeSpan? in_progress_time_remaining
        {
            get
            {
                // Null unless the assignment is timed, the limit is non-zero and the countdown has
                // started; the result is clamped between zero and the full limit.
                if (is_assignment_timed)
                {
                    if (in_progress_time_limit != default(TimeSpan))
                    {
                        if(in_progress_time != default(DateTime))
                        {
                            // Example: started 11:50 with a 40 minute limit and read at 12:10
                            // gives 20 minutes; after 12:30 it gives zero.
                            if(DateTime.UtcNow > in_progress_time + in_progress_time_limit)
                            {
                                return TimeSpan.FromSeconds(0);
                            }

                            // A start still in the future returns the whole limit instead of a
                            // value larger than the limit.
                            if (DateTime.UtcNow < in_progress_time)
                            {
                                return in_progress_time_limit;
                            }

                            return (in_progress_time + in_progress_time_limit) - DateTime.UtcNow;
                        }
                    }
                }

                return default(TimeSpan?);
            }
        }

        [JsonIgnore]
        public bool assignment_time_limit_started => in_progress_time_remaining != null;

        /// <summary>
        /// True once the clamped remainder has reached zero.
        /// </summary>
        [JsonIgnore]
        public bool assignment_time_limit_expired => in_progress_time_remaining != null && in_progress_time_remaining <= TimeSpan.FromSeconds(0);

        [JsonIgnore]
        public string shipping_status_display_string
        {
            get
            {
                if (!string.IsNullOrEmpty(shipping_status))
                {
                    return string.Format("(Shipment Status: {0})", shipping_status.ToTitleCase());
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Rebuilds bound_shipments on each read.
        /// </summary>
        [JsonIgnore]
        public bool has_bound_shipments => bound_shipments.HasItems();

        [JsonIgnore]
        public List<ShippingModel> bound_shipments
        {
            get
            {
                // Needs shipping ids, a loaded App.Surveys that contains survey_id, and a survey
                // with shipments; otherwise an empty list is returned, never null.
                if (shipping_ids.HasItems() && App.Surveys != null && App.Surveys.Contains(survey_id))
                {
                    SurveyModel survey = App.Surveys.surveys.FirstOrDefault(x => x._id == survey_id);
                    if (survey != null && survey.shipments.HasItems())
                    {
                        // Null shipment entries are skipped before their ids are matched.
                        return survey.shipments.Where(x => x != null && shipping_ids.Contains(x._id)).ToList();
                    }
                }

                return new List<ShippingModel>();
            }
        }

        [JsonIgnore]
        public string shipping_status
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (has_bound_shipments)
                {
                    // Shows the status of the shipment with the highest progress; First cannot
                    // fail because has_bound_shipments was checked, though the list is built
                    // again.
                    sb.Append(bound_shipments.OrderByDescending(x => x.progress).First().status);
                }

                return sb.ToString();
            }
        }

        // Syncing:

        [JsonIgnore]
        public bool should_force_upload
        {
            get
            {
                // An id that IsValid rejects never forces an upload; otherwise a server request
                // wins, then a force time that has passed.
                if (_id.IsValid())
                {
                    if (upload_requested == true)
                    {
                        return true;
                    }
                    else
                    {
                        return force_upload_time != default(DateTime) && force_upload_time <= DateTime.UtcNow;
                    }
                }

                return false;
            }
        }

        [JsonIgnore]
        public bool is_awaiting_confirmation => confirmation_reqeusted && confirmed == false && is_assigned;

        /// <summary>
        /// Only a start still in the future counts, and never for revisions.
        /// </summary>
        [JsonIgnore]
        public bool has_start_time => start_time != DateTime.MinValue && start_time > DateTime.UtcNow && is_revision == false;

        [JsonIgnore]
        public bool should_sync_calendar
        {
            get
            {
                // Any set start time syncs; without one, only a result with a result time does.
                if (start_time != DateTime.MinValue)
                {
                    return true;
                }

                if (has_response && result_time != DateTime.MinValue)
                {
                    return true;
                }

                return false;
            }
        }

        [JsonIgnore]
        public string slot_confirmation_message
        {
            get
            {
                if (string.IsNullOrEmpty(assignment_slot_id))
                {
                    return string.Empty;
                }

                return "\nIMPORTANT: Scheduled shift -- Must arrive on time. If you do not show up you may be eliminated from future work opportunities.\n";
            }
        }

        [JsonIgnore]
        public string slot_confirmation_date
        {
            get
            {
                // Has no slot check of its own; confirmation_start_time_string calls it only for
                // slot assignments.
                return string.Format("DATE: {0}", start_time_local.ToString("dddd, MMMM dd"));
            }
        }

        [JsonIgnore]
        public string slot_confirmation_arrival_message
        {
            get
            {
                if (string.IsNullOrEmpty(assignment_slot_id))
                {
                    return string.Empty;
                }

                // The slot's start_time is formatted without local conversion, while the fallback
                // uses start_time_local.
                return string.Format("ARRIVE NO LATER THAN: {0}", assignment_slot != null ? assignment_slot.start_time.ToString("t") : start_time_local.ToString("t"));
            }
        }
        #endregion

        /// <summary>
        /// The returned PlaceModel points back to this assignment; without place data only the id
        /// and that link are set.
        /// </summary>
        public PlaceModel ToPlaceModel()
        {
            if (place == null)
            {
                return new PlaceModel
                {
                    _id = place_id,
                    active_assignment = this
                };
            }

            return new PlaceModel
            {
                _id = place_id,
                location_name = place.name,
                latitude = place.latitude,
                longitude = place.longitude,
                address = place.address,
                store_number = place.store_number,
                active_assignment = this
            };
        }

        /// <summary>
        /// Matches assignments by _id alone for use in collections and LINQ set operations.
        /// </summary>
        public class Comparer : EqualityComparer<AssignmentModel>
        {
            public override bool Equals(AssignmentModel x, AssignmentModel y)
            {
                // Two nulls are not equal, but two assignments whose _id is null are.
                return x != null && y != null && x._id == y._id;
            }

            public override int GetHashCode(AssignmentModel obj)
            {
                // Built only from _id, so equal assignments always share a hash.
                return (obj._id.OnNull("") + obj._id.OnNull("")).GetHashCode();
            }
        }
    }

    /// <summary>
    /// Pairs an assignment id with its list of progress records.
    /// </summary>
    public class AssignmentProgressModel : Model
    {
        public string assignment_id { get; set; }
        public List<AssignmentProgress> progress { get; set; }
    }

    /// <summary>
    /// One progress snapshot with question and inventory counts answered against those available.
    /// </summary>
    public class AssignmentProgress
    {
        public string status { get; set; }
        public DateTime last_answered_at { get; set; }
        public DateTime timestamp { get; set; }
        public int questions_available { get; set; }
        public int questions_answered { get; set; }
        public int inventory_available { get; set; }
        public int inventory_answered { get; set; }

        public enum AssignmentProgressStatus
        {
            unspecified, result_missing
        }
    }

    /// <summary>
    /// Recurrence settings; visit_cap is nullable, as on AssignmentModel.
    /// </summary>
    public class RecurrenceModel
    {
        public int recurrence_interval { get; set; }
        public int recurrence_interval_min { get; set; }
        public int recurrence_interval_max { get; set; }
        public int? visit_cap { get; set; }
        public bool ship_first_visit_only { get; set; }
    }

    /// <summary>
    /// Start and end are times of day measured from midnight.
    /// </summary>
    public class AssignmentScheduleConstraint_Time
    {
        public TimeSpan startTime { get; set; }
        public TimeSpan endTime { get; set; }

        [JsonIgnore]
        public string time_window_string => string.Format("{0} - {1}", (System.DateTime.Today + startTime).ToString("hh:mm tt"), (System.DateTime.Today + endTime).ToString("hh:mm tt"));
    }

    /// <summary>
    /// All three times are nullable, so a missing value stays null instead of becoming MinValue.
    /// </summary>
    public class CompletionWindow
    {
        public DateTime? startDateTime { get; set; }
        public DateTime? endDateTime { get; set; }
        public DateTime? enabledTime { get; set; }
    }

    /// <summary>
    /// Project data nested in an assignment; title feeds AssignmentModel.title and is_recurring
    /// feeds is_recurring.
    /// </summary>
    public class AssignmentProject
    {
        public string title { get; set; }
        public bool is_recurring { get; set; }
        /// <summary>
        /// Nullable so that an absent value can be told apart from false.
        /// </summary>
        public bool? is_claim_required { get; set; }
        public bool? is_request_required { get; set; }
        public List<TimeSpan> request_deadlines { get; set; }
        public string description { get; set; }

        /// <summary>
        /// For display/list purposes.
        /// </summary>
        [JsonIgnore]
        public string truncated_short_description
        {
            get
            {
                // Description is returned unchanged when IsValid rejects it.
                string truncated_value = description;
                if (truncated_value.IsValid()) //In-case we receive HTML...
                {
                    // The lazy pattern removes each tag on its own; because "." does not match a
                    // newline, a tag that spans lines is left in place.
                    truncated_value = Regex.Replace(truncated_value, "<.*?>", string.Empty);
                }
                // Capped after tag removal: a 300-character text becomes its first 240 characters
                // plus "...", 243 in all.
                if (truncated_value.IsValid() && truncated_value.Length > 240)
                {
                    truncated_value = string.Format("{0}...", truncated_value.Substring(0, 240));
                }

                return truncated_value;
            }
        }
    }

    /// <summary>
    /// Place data nested in an assignment; ToPlaceModel copies name, coordinates, address and store
    /// number, but not location.
    /// </summary>
    public class AssignmentPlace
    {
        public string name { get; set; }

        public int store_number { get; set; }

        public string address { get; set; }

        public string location { get; set; }

        public double latitude { get; set; }

        public double longitude { get; set; }
    }

    /// <summary>
    /// Display flags and text for a visit summary; show_in_history and show_in_visit choose where
    /// it appears.
    /// </summary>
    public class VisitSummary
    {
        public string _id { get; set; }

        public string title { get; set; }

        public string description { get; set; }

        public bool show_in_history { get; set; }

        public bool show_in_visit { get; set; }

        public bool shareable { get; set; }

        public string logic { get; set; }
    }
}
