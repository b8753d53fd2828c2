/*
 * Extends a minimal place record with everything the app shows about one store: its assignments
 * and slots, expiration times, reward text, status labels, colours, map markers and info sections.
 * Most display properties read through assignment_non_null. That property picks the place's
 * current assignment, caches it in active_assignment, and builds one from the place's flat
 * assignment fields when none exists. Because the lookup caches, and assignments_non_null may fill
 * the assignments list, reading some properties changes what later reads return. Static helpers
 * give approximate distances and a map span around a set of places, and two places are equal when
 * their _id values hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Survey.TransitionLogic;
using System.ComponentModel;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Survey.Helper;

namespace talraRel
{
    public class PlaceModel : PlaceModel_Minimal, IInventoryFilterItem, INotifyPropertyChanged
    {

        /// <summary>
        /// FlatEarth works out a distance in miles, and this factor turns it into meters.
        /// </summary>
        public const double MilesToMeters = 1609.344;        

        public event PropertyChangedEventHandler PropertyChanged;

        public List<AssignmentModel> assignments { get; set; }
        public List<AssignmentSlotModel> assignment_slots { get; set; }

        public DateTime last_response_time { get; set; }

        public string phone_number { get; set; }
        /// <summary>
        /// Valid only when IsValid passes and the number has at least 10 characters, so a
        /// 7-character local number gives false and no phone section is shown.
        /// </summary>
        [JsonIgnore]
        public bool phone_number_valid => phone_number.IsValid() && phone_number.Length > 9;

        public string notes { get; set; }
        public List<BusinessHour> business_hours { get; set; }

        public string store_image_url { get; set; }

        public bool is_recommended { get; set; }
        public string recommended_category { get; set; }

        /// <summary>
        /// Turns the server category code into an upper-case section heading. A null or unknown
        /// code falls through to the default, because a C# string switch on null matches no case.
        /// </summary>
        [JsonIgnore]
        public string recommended_category_pretty
        {
            get
            {
                switch (recommended_category)
                {
                    case "nearby":
                        return "NEARBY STORES";

                    case "assignment_at_store":
                        return "OTHER PROJECT ASSIGNMENT AT STORE";

                    case "previously_visited":
                        return "PREVIOUSLY VISITED";

                    default:
                        return "RECOMMENDED";
                }
            }
        }

        public List<ProjectPlaceAttributesModel> project_place_attributes { get; set; }
        public string google_place_id { get; set; }

        public string google_photo_reference { get; set; }
        public bool is_user_favorite { get; set; }
        public AssignmentModel active_assignment { get; set; }

        public bool notified_of_expiration { get; set; }

        public DateTime new_timestamp { get; set; }

        /// <summary>
        /// The slot that came with the server response. It is used only when no slot has been set
        /// on this instance through assignment_slot.
        /// </summary>
        public AssignmentSlotModel response_assignment_slot { get; set; }
        AssignmentSlotModel _assignment_slot { get; set; }

        /// <summary>
        /// A slot set locally takes priority over the response slot. Setting this to null makes the
        /// getter fall back to response_assignment_slot again. assignment_non_null uses this slot's
        /// assignment_id to choose the active assignment.
        /// </summary>
        [JsonIgnore]
        public AssignmentSlotModel assignment_slot
        {
            get
            {
                if (_assignment_slot != null)
                {
                    return _assignment_slot;
                }
                else if (response_assignment_slot != null)
                {
                    return response_assignment_slot;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                _assignment_slot = value;
            }
        }

        /// <summary>
        /// Holds UI expansion state only; JsonIgnore keeps it out of serialized data.
        /// </summary>
        [JsonIgnore]
        public bool is_slots_expanded { get; set; } = false;


        /// <summary>
        /// Wraps is_user_favorite so bound views are told of changes. The event fires only when the
        /// value really changes, and writing is_user_favorite directly, as deserialization does,
        /// raises nothing.
        /// </summary>
        [JsonIgnore]
        public bool IsUserFavorite
        {
            get { return is_user_favorite; }
            set
            {
                if (is_user_favorite != value)
                {
                    is_user_favorite = value;
                    // With no subscribers the event is null, and invoking it would throw.
                    if (PropertyChanged != null)
                    {
                        this.PropertyChanged(this, new PropertyChangedEventArgs("IsUserFavorite"));
                    }
                }
            }
        }

        public DateTime assigned_time { get; set; }
        public DateTime assigned_expiration { get; set; }
        public DateTime assigned_soft_expiration { get; set; }
        
        public string assignment { get; set; }
        public string assignment_id { get; set; }
        public string assignment_status { get; set; }

        public int line_count { get; set; }

        public List<AssignmentScheduleConstraint_Time> allowed_visit_times { get; set; }
        public bool is_passive_visit_times { get; set; }
        public string recurring_message { get; set; }
        public bool is_waitlisted { get; set; }

        /// <summary>
        /// Display labels for a place's state; the last one also prompts the user to join the wait
        /// list.
        /// </summary>
        public class PlaceStatus
        {
            public const string mine = "Mine";
            public const string requested = "Requested";
            public const string available = "Available";
            public const string unavailable = "Unavailable (Join Wait List?)";
        }

        /// <summary>
        /// Taken from the resolved assignment, which may be one synthesized from the flat fields.
        /// </summary>
        [JsonIgnore]
        public ResponseProgress progress => assignment_non_null.progress;

        /// <summary>
        /// When assignments has no items, the list is replaced by a one-element list holding
        /// assignment_non_null. A synthesized assignment is then stored, and the next
        /// assignment_non_null call finds it as the first item and caches it in active_assignment.
        /// </summary>
        [JsonIgnore]
        public List<AssignmentModel> assignments_non_null { 
            get { 
                if (!assignments.HasItems())
                {
                    assignments = new List<AssignmentModel>() { assignment_non_null };
                }

                return assignments;
            } }

        /// <summary>
        /// Appends the last upload text when there is one, for example the assignment status
        /// followed by ", Last Uploaded: ...".
        /// </summary>
        [JsonIgnore]
        public string place_status
        {
            get
            {
                if (last_response_status_string == null)
                {
                    return assignment_non_null.place_status;

                } else
                {
                    return assignment_non_null.place_status + ", " + last_response_status_string;
                }
            }
        }

        /// <summary>
        /// Resolves the assignment in this order. If nothing is cached and a slot exists, look for
        /// the assignment whose _id matches the slot's assignment_id. If there is no slot, take the
        /// first assignment. A slot with no match leaves active_assignment null rather than falling
        /// back to the first assignment. Once active_assignment is set, it is never recomputed,
        /// even when assignments or the slot change later.
        /// </summary>
        [JsonIgnore]
        public AssignmentModel assignment_non_null
        {
            get
            {
                if (active_assignment == null && assignment_slot != null)
                {
                    if (assignment_slot.assignment_id.IsValid())
                    {
                        active_assignment = assignments.AsNotNull().FirstOrDefault(x => x._id == assignment_slot.assignment_id);
                    }
                    
                }
                else if (active_assignment == null)
                {
                    active_assignment = assignments?.FirstOrDefault();
                }

                var assignment = active_assignment;
                // When nothing resolved, a new model is built from the place's own fields on every
                // call and is not cached, so changes made to the returned object are lost on the
                // next read.
                if (assignment == null)
                {
                    assignment = new AssignmentModel();
                    assignment._id = assignment_id;
                    assignment.place_id = _id;
                    assignment.survey_id = survey_id;
                    assignment.status = assignment_status;
                    assignment.line_count = line_count;
                    assignment.end_time = assigned_expiration;
                    assignment.start_time = assigned_time;
                    assignment.soft_end_time = assigned_soft_expiration;
                    assignment.recurring_message = recurring_message;
                    // reward_cents holds cents; for example 1250 becomes an amount of 12.5.
                    assignment.amount = this.reward_cents / 100.0;
                    assignment.is_passive_visit_times = is_passive_visit_times;
                    assignment.is_waitlisted = is_waitlisted;
                    assignment.place = new AssignmentPlace()
                    {
                        name = location_name,
                        store_number = store_number
                    };
                }

                return assignment;
            }
        }

        /// <summary>
        /// True only for a start time that is set, still in the future and not on a revision. An
        /// unset start time stays at DateTime.MinValue and counts as none.
        /// </summary>
        [JsonIgnore]
        public bool has_start_time => assignment_non_null.start_time != DateTime.MinValue
            && assignment_non_null.start_time > DateTime.UtcNow && !assignment_non_null.is_revision;

        /// <summary>
        /// The "f" format gives the full date with short time in the current culture.
        /// </summary>
        [JsonIgnore]
        public string start_time_string => assignment_non_null.start_time.ToLocalTime().ToString("f");

        [JsonIgnore]
        public string shipping_start_time_string => assignment_non_null.shipping_bound_start_time.ToLocalTime().ToString("f");

        [JsonIgnore]
        public string start_time_date_string
        {
            get
            {
                // Returns an empty string when there is no future start, so a bound label shows
                // nothing.
                if (!has_start_time)
                {
                    return string.Empty;
                }
                else
                {
                    string msg = "Start Date: {0}";
                    return string.Format(msg, assignment_non_null.start_time.ToLocalTime().ToString("g"));
                }
            }
        }

        /// <summary>
        /// Enabled once the current UTC time is past the start. An unset start time is
        /// DateTime.MinValue, so such an assignment is always enabled, and revisions are enabled at
        /// any time.
        /// </summary>
        [JsonIgnore]
        public bool is_enabled => DateTime.Compare(DateTime.UtcNow, assignment_non_null.start_time) > 0 || is_revision;

        /// <summary>
        /// Any new_timestamp other than default(DateTime) marks the place as new.
        /// </summary>
        [JsonIgnore]
        public bool is_new => new_timestamp != default;

        /// <summary>
        /// Picks the deadline that matters: the revision end if there is one, else the soft end
        /// when a soft expiration exists, else the hard end. It then checks whether less than
        /// SurveyModel.EXPIRING_SOON_SPAN remains.
        /// </summary>
        [JsonIgnore]
        public bool is_expiring_soon
        {
            get
            {
                if (!has_expiration)
                {
                    return false;
                }
                DateTime endTime = new DateTime();
                if (assignment_non_null.has_revision_expiration)
                {
                    endTime = assignment_non_null.revision_end_time;
                }
                else
                {
                    endTime = has_soft_expiration ? assignment_non_null.soft_end_time : assignment_non_null.end_time;
                }
                
                // A deadline already passed gives a negative span, which is also below the
                // threshold, so expired assignments count as expiring soon.
                return endTime - DateTime.UtcNow < SurveyModel.EXPIRING_SOON_SPAN;
            }
        }

        [JsonIgnore]
        public bool is_expired => assignment_non_null.is_expired;

        [JsonIgnore]
        public bool is_awaiting_shipment => assignment_non_null.waiting_for_shipment || assignment_non_null.blocked_for_shipping;

        [JsonIgnore]
        public string shipping_status => assignment_non_null.shipping_status;

        [JsonIgnore]
        public string shipping_status_display_string
        {
            get
            {
                // For a non-empty status, shows it title-cased in parentheses; otherwise shows an
                // empty string.
                if (!String.IsNullOrEmpty(shipping_status))
                {
                    return String.Format("(Shipping Status: {0})", shipping_status.ToTitleCase());
                } 
                else
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Builds the reward text in this order: hourly pay, a cents range, a flat amount, then
        /// Min_Reward and Max_Reward place attributes. {0:C} uses the current culture's currency
        /// format. In en-US, hourly_amount 15 gives "$15.00/HR", and a range of 500 to 1500 cents
        /// gives "$5.00 - $15.00".
        /// </summary>
        [JsonIgnore]
        public string reward_string
        {
            get
            {
                if (assignment_non_null.is_hourly && (assignment_non_null.amount > 0 || assignment_non_null.hourly_amount > 0))
                {
                    // For hourly work, hourly_amount wins; amount is shown per hour only when
                    // hourly_amount is not positive.
                    if (assignment_non_null.hourly_amount > 0)
                    {
                        return string.Format("{0:C}/HR", assignment_non_null.hourly_amount);
                    }

                    return string.Format("{0:C}/HR", assignment_non_null.amount);
                }

                if (assignment_non_null.has_reward_range)
                {
                    return string.Format("{0:C} - {1:C}",
                        assignment_non_null.reward_range_min_cents / 100.0,
                        assignment_non_null.reward_range_max_cents / 100.0);
                }

                if (assignment_non_null.amount > 0)
                {
                    return string.Format("{0:C}", assignment_non_null.amount);
                }

                if (this.project_place_attributes.HasItems())
                {
                    if (this.project_place_attributes.Any(x => x.Key == "Max_Reward" || x.Key == "Min_Reward"))
                    {
                        var max = this.project_place_attributes.FirstOrDefault(x => x.Key == "Max_Reward")?.Value;
                        var min = this.project_place_attributes.FirstOrDefault(x => x.Key == "Min_Reward")?.Value;

                        // TryParse leaves 0 on failure, so a missing or unreadable value acts as
                        // zero below.
                        double rt_max = 0;
                        double rt_min = 0;
                        if (!String.IsNullOrEmpty(min))
                            double.TryParse(min, out rt_min);
                        if (!String.IsNullOrEmpty(max))
                            double.TryParse(max, out rt_max);

                        // A range needs min below max. Min "5" and max "20" give "$5.00 - $20.00".
                        // Only max "8" gives "$0.00 - $8.00", because the missing min parses as 0.
                        // Min and max both "10" fail the test and show "$10.00".
                        if (rt_min >= 0 && rt_max >= 0 && (rt_min < rt_max))
                        {
                            return string.Format("{0:C} - {1:C}", rt_min, rt_max);
                        }
                        else
                        {
                            if (rt_min > 0)
                            {
                                return string.Format("{0:C}", rt_min);
                            }
                            else if (rt_max > 0)
                            {
                                return string.Format("{0:C}", rt_max);
                            }
                        }
                    }
                }

                // An empty string when no reward source has a positive value.
                return "";
            }
        }

        [JsonIgnore]
        public double survey_reward { get; set; }

        [JsonIgnore]
        public double survey_reward_min { get; set; }

        [JsonIgnore]
        public bool has_expiration => assignment_non_null.has_expiration;

        [JsonIgnore]
        public string expiration_string => assignment_non_null.expiration_string;

        /// <summary>
        /// assigned_time_remaining is clamped at zero, so this is true exactly when an expiring
        /// assignment has reached its revision or hard end.
        /// </summary>
        [JsonIgnore]
        public bool is_assignment_expired => has_expiration && assigned_time_remaining <= TimeSpan.FromSeconds(0);

        [JsonIgnore]
        public bool is_assigned => assignment_non_null.is_assigned;

        /// <summary>
        /// Needs slots on the place and at least one assigned assignment. Reading
        /// assignments_non_null may fill assignments as a side effect.
        /// </summary>
        [JsonIgnore]
        public bool is_slot_assigned => assignment_slots.HasItems() && assignments_non_null?.Any(x => x != null && x.is_assigned) == true;

        /// <summary>
        /// Unlike is_slot_assigned, this checks the slot objects' own flags and not the
        /// assignments.
        /// </summary>
        [JsonIgnore]
        public bool is_assigned_child_slot => assignment_slots.HasItems() && assignment_slots.Any(x => x.is_assigned);

        [JsonIgnore]
        public bool is_requested => assignment_non_null.is_requested;

        [JsonIgnore]
        public bool is_requested_child_slot => assignment_slots.HasItems() && assignment_slots.Any(x => x.is_requested);

        [JsonIgnore]
        public bool has_response => assignment_non_null.has_active_response;

        [JsonIgnore]
        public bool is_revision => assignment_non_null.is_revision;
        
        /// <summary>
        /// Rounds whole days up when 12 or more hours are left over. Two days 13 hours shows
        /// "Remaining: 3 Days", one day 5 hours shows "~1 Day", and three days 2 hours shows "~3
        /// Days". Under a day, the text shows hh:mm:ss, and the soft deadline changes which span is
        /// shown.
        /// </summary>
        [JsonIgnore]
        public string assigned_time_remaining_string
        {
            get
            {
                var span = assigned_time_remaining;

                // A clamped zero means the revision or hard end has passed, so the local end time
                // is shown instead.
                if (span <= TimeSpan.FromSeconds(0))
                {
                    return String.Format("Expired - {0}", assignment_non_null.end_time_local.ToAbbreviatedMonthTimeString());
                }

                if (span.Days > 0)
                {
                    if (span.Hours >= 12)
                    {
                        return "Remaining: " + (span.Days + 1) + " Days";
                    }
                    else if (span.Days == 1)
                    {
                        return "Remaining: ~1 Day";
                    }
                    else
                    {
                        return "Remaining: ~" + span.Days + " Days";
                    }
                }
                else
                {
                    string result = null;
                    if (has_soft_expiration)
                    {
                        if (is_soft_expired)
                        {
                            // After the soft deadline, the time left until the hard or revision
                            // end is shown as a countdown to expiry.
                            result = "Past due, expires: " + span.ToString(@"hh\:mm\:ss");
                        }
                        else
                        {
                            result = "Remaining: " + assigned_soft_time_remaining.ToString(@"hh\:mm\:ss");
                        }
                    } else
                    {
                        result = "Remaining: " + span.ToString(@"hh\:mm\:ss");
                    }
                    return result;
                }
            }
        }

        [JsonIgnore]
        public string assignment_in_progress_time_remaining_string
        {
            get
            {
                if (!assignment_non_null.is_assignment_timed || !assignment_non_null.in_progress_time_remaining.HasValue)
                    return null;
                // Hours come from TotalHours floored, so long timers do not wrap at 24. 1 day 2 h
                // 5 m 9 s gives "Time Remaining: 26:05:09"; mm and ss are TimeSpan custom formats
                // on the same value.
                return "Time Remaining: " + string.Format("{0:00}:{1:mm}:{1:ss}", Math.Floor(assignment_non_null.in_progress_time_remaining.Value.TotalHours), assignment_non_null.in_progress_time_remaining.Value);
            }
        }

        /// <summary>
        /// Red when less than one hour remains on a timed assignment; black otherwise, and also
        /// when no timer applies.
        /// </summary>
        [JsonIgnore]
        public Color assignment_in_progress_time_remaining_color
        {
            get
            {
                if (!assignment_non_null.is_assignment_timed || !assignment_non_null.in_progress_time_remaining.HasValue)
                    return UI.Black;
                if (assignment_non_null.in_progress_time_remaining.Value < TimeSpan.FromHours(1))
                    return UI.Red;
                return UI.Black;
            }
        }

        [JsonIgnore]
        public bool has_soft_expiration => assignment_non_null.has_soft_expiration;

        /// <summary>
        /// Compares against UTC, as soft_end_time is checked everywhere else in this class.
        /// </summary>
        [JsonIgnore]
        public bool is_soft_expired => has_soft_expiration && DateTime.UtcNow >= assignment_non_null.soft_end_time;

        /// <summary>
        /// A revision deadline replaces the hard end time. The result is never negative, so callers
        /// test for zero to detect expiry.
        /// </summary>
        [JsonIgnore]
        public TimeSpan assigned_time_remaining
        {
            get
            {
                TimeSpan span = new TimeSpan();
                if (assignment_non_null.has_revision_expiration)
                {
                    span = assignment_non_null.revision_end_time - DateTime.UtcNow;

                } else
                {
                    span = assignment_non_null.end_time - DateTime.UtcNow;

                }

                if (span < TimeSpan.FromSeconds(0))
                {
                    return TimeSpan.FromSeconds(0);
                }

                return span;
            }
        }

        /// <summary>
        /// Does not check has_soft_expiration itself; callers guard it. The result is clamped at
        /// zero.
        /// </summary>
        [JsonIgnore]
        public TimeSpan assigned_soft_time_remaining
        {
            get
            {
                var span = assignment_non_null.soft_end_time - DateTime.UtcNow;
                if (span < TimeSpan.FromSeconds(0))
                {
                    return TimeSpan.FromSeconds(0);
                }

                return span;
            }
        }

        /// <summary>
        /// Red once soft-expired or past the hard or revision end. Orange when under 30 minutes
        /// remain, but that is counted against the hard or revision end, not the soft one.
        /// </summary>
        [JsonIgnore]
        public Color assigned_time_color
        {
            get
            {
                if ((has_soft_expiration && is_soft_expired) || (assigned_time_remaining <= TimeSpan.FromSeconds(0)))
                {
                    return UI.Red;
                }
                else if (assigned_time_remaining < TimeSpan.FromMinutes(30))
                {
                    return UI.Orange;
                }
                else
                {
                    return UI.Black;
                }
            }
        }

        [JsonIgnore]
        public string assignment_status_waiting
        {
            get
            {
                // A requested assignment with a line is shown as wait-listed. Otherwise the raw
                // assignment string field of this place is returned, not the status of the
                // resolved model.
                if (assignment_non_null.status == AssignmentStatus.requested.ToString() && assignment_non_null.has_line)
                {
                    return "Requested (Wait Listed)";
                }
                else
                {
                    return assignment;
                }
            }
        }

        [JsonIgnore]
        public string last_response_status_string
        {
            get
            {
                // DateTime.MinValue marks "never uploaded" and gives null, which place_status
                // checks for.
                if (this.last_response_time == DateTime.MinValue)
                {
                    return null;
                } 
                else
                {
                    string msg = "Last Uploaded: {0}";
                    // Shows the local upload day as an abbreviated month and a two-digit day.
                    return string.Format(msg, last_response_time.ToLocalTime().ToString("MMM dd"));
                }
            }
        }

        [JsonIgnore]
        public string combined_status
        {
            get
            {
                // Upload-ready beats started, and started beats the general place status.
                // Revisions never show as "Started".
                if (progress == ResponseProgress.ready_for_upload)
                {
                    return "Ready For Upload";
                }
                else if (progress == ResponseProgress.started && !assignment_non_null.is_revision)
                {
                    var survey = assignment_non_null.active_response;
                    if (survey != null)
                    {
                        return string.Format("Started - {0}", survey.started_at.ToLocalTime().ToAbbreviatedMonthTimeString());
                    }
                    else
                    {
                        return "Started";
                    }

                }
                else
                {
                    return this.place_status;
                }
            }
        }

        /// <summary>
        /// Highlight marks work the user can act on now: an active response, an active assignment
        /// not held for shipping, or claiming not held for shipping. Dark green marks pending
        /// states such as requested, assigned but inactive, or waiting on shipping. Because of that
        /// order, an assigned, active assignment that is blocked for shipping ends up dark green.
        /// </summary>
        [JsonIgnore]
        public Color color
        {
            get
            {
                if (assignment_non_null.has_active_response || (assignment_non_null.is_assigned && assignment_non_null.is_active && !assignment_non_null.waiting_for_shipment && !assignment_non_null.blocked_for_shipping) || (assignment_non_null.is_claiming && !assignment_non_null.waiting_for_shipment && !assignment_non_null.blocked_for_shipping))
                {
                    return UI.Highlight;
                }
                else if (assignment_non_null.is_requested || (assignment_non_null.is_assigned && !(assignment_non_null.is_active) || (assignment_non_null.waiting_for_shipment || assignment_non_null.blocked_for_shipping)))
                {
                    return UI.DarkGreen;
                }
                else
                {
                    return UI.Black;
                }
            }
        }

        [JsonIgnore]
        public CustomDimension[] ga_dimensions => CustomDimension.GetModelDimensions(null, this).ToArray();

        /// <summary>
        /// Returns null for an invalid id, a null slot list or no match, and skips null entries in
        /// the list.
        /// </summary>
        public AssignmentSlotModel GetAssignmentSlot(string assignment_id)
        {
            if (!assignment_id.IsValid())
            {
                return null;
            }

            return assignment_slots?.FirstOrDefault(x => x != null && x.assignment_id == assignment_id);
        }

        [JsonIgnore]
        public bool has_requestable_assignment_slot => assignment_slots.HasItems() && assignment_slots.Any(x => x != null && x.is_requestable);

        /// <summary>
        /// Returns true only when this assignment's progress equals 0. With a null responses list,
        /// the null-conditional call yields null, which is not equal to 0, so the result is false.
        /// A survey that requires a claim also returns false unless the assignment is assigned.
        /// </summary>
        public bool IsAvailableAndNotStarted(SurveyModel survey, ResponseListModel responses)
        {
            var progress = responses?.GetProgress(survey, this, assignment_non_null);

            if (!assignment_non_null.is_assigned && survey.is_claim_required)
            {
                return false;
            }

            if (progress == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds new Xamarin.Forms views on every read, so each binding gets its own instances.
        /// Sections appear in this order: phone, notes, hours, attributes, and each is added only
        /// when it has content.
        /// </summary>
        [JsonIgnore]
        public List<InfoSectionModel> info_sections
        {
            get
            {
                List<InfoSectionModel> sections = new List<InfoSectionModel>();
                // Phone Number
                if (this.phone_number_valid)
                {
                    CustomLabel phoneLabel = new CustomLabel() { Text = this.phone_number, TextColor = UI.Highlight, FontSize = 16 };
                    ContentView PhoneNumberInfoSectionView = new ContentView()
                    {
                        Padding = new Thickness(0, 0, 0, 10),
                        Content = phoneLabel
                    };

                    PhoneNumberInfoSectionView.GestureRecognizers.Add(new TapGestureRecognizer()

                    {
                        Command = new Xamarin.Forms.Command(obj =>
                        {
                            // Wraps the number in a tel: URI. Android opens it through
                            // Device.OpenUri, other platforms through App.DeviceInfo. If
                            // DeviceInfo is null, the tap does nothing.
                            if (Uri.TryCreate("tel:" + this.phone_number, UriKind.RelativeOrAbsolute, out Uri result))
                            {
                                if (App.IsAndroid)
                                {
                                    Device.OpenUri(result);
                                }
                                else
                                {
                                    App.DeviceInfo?.OpenUri(result);
                                }
                            }
                        }),
                        CommandParameter = this.phone_number
                    });
                    sections.Add(new InfoSectionModel
                    {
                        title = "Phone Number",
                        content = PhoneNumberInfoSectionView
                    });
                }

                // Notes
                if (this.notes.IsValid())
                {
                    sections.Add(new InfoSectionModel
                    {
                        title = "Notes",
                        description = this.notes
                    });
                }

                // Business Hours
                if (this.business_hours.HasItems())
                {
                    var hoursStackLayout = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Spacing = 0
                    };

                    if (this.business_hours != null)
                    {
                        foreach (var hour in this.business_hours)
                        {
                            hoursStackLayout.Children.Add(new PlaceHour(hour));
                        }
                    }

                    sections.Add(new InfoSectionModel
                    {
                        title = "Business Hours",
                        content = hoursStackLayout
                    });
                }

                if (this.project_place_attributes.HasItems())
                {
                    var projectPlaceAttributesLayout = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Spacing = 0
                    };

                    if (this.project_place_attributes != null)
                    {
                        foreach (var ppa in this.project_place_attributes)
                        {
                            // A first visit is not worth listing, so a visit_number of "1" is left
                            // out of the rows.
                            if (ppa.key == "visit_number" && ppa.value == "1")
                            {
                                continue;
                            }
                            projectPlaceAttributesLayout.Children.Add(new StackLayout()
                            {
                                Orientation = StackOrientation.Horizontal,
                                Padding = 0,
                                Children =
                                {
                                    new CustomLabel()
                                    {
                                        Text = ppa.key + " - " + ppa.value
                                    }
                                }
                            });
                        }
                    }
                    // The section is added only if a row survived. A place whose only attribute is
                    // visit_number "1" gets no Place Attributes section.
                    if (projectPlaceAttributesLayout.Children.HasItems())
                    {
                        sections.Add(new InfoSectionModel
                        {
                            title = "Place Attributes",
                            content = projectPlaceAttributesLayout
                        });
                    }
                }

                return sections;
            }
        }

        /// <summary>
        /// The first entry describes the resolved assignment. It comes from a priority chain that
        /// adds exactly one status: finished, expiring, started, assigned hourly, assigned,
        /// requested, offered, claiming, available hourly, then available. One more entry is added
        /// for each other assignment that is assigned, requested or claimable.
        /// </summary>
        [JsonIgnore]
        public List<MapPage.MapPlaceStatus> MapStatuses
        {
            get
            {
                var responses = talraRel.App.Responses?.active_responses;
                var statuses = new List<MapPage.MapPlaceStatus>();

                // Finished means an active response for this place and survey is flagged
                // should_upload. The responses are matched on place _id and on their own _id equal
                // to the assignment's survey_id.
                if (assignment_non_null.survey_id.IsValid() && responses?.FirstOrDefault(x => x.should_upload && x.place?._id == this._id && x._id == assignment_non_null.survey_id) != null)
                {
                    statuses.Add(MapPage.MapPlaceStatus.FINISHED);
                }
                else if (assignment_non_null.is_assigned && is_expiring_soon)
                {
                    statuses.Add(MapPage.MapPlaceStatus.EXPIRING);
                }
                else if (assignment_non_null.survey_id.IsValid() && responses?.FirstOrDefault(x => x.place?._id == this._id && x._id == assignment_non_null.survey_id) != null)
                {
                    statuses.Add(MapPage.MapPlaceStatus.STARTED);
                }
                else if (assignment_non_null.is_assigned && assignment_non_null.is_hourly)
                {
                    statuses.Add(MapPage.MapPlaceStatus.ASSIGNED_HOURLY);
                }
                else if (assignment_non_null.is_assigned)
                {
                    statuses.Add(MapPage.MapPlaceStatus.ASSIGNED);
                }
                else if (assignment_non_null.is_requested)
                {
                    statuses.Add(MapPage.MapPlaceStatus.REQUESTED);
                }
                else if (assignment_non_null.offer_id.IsValid())
                {
                    statuses.Add(MapPage.MapPlaceStatus.OFFERED);
                }
                else if ((assignment_non_null.is_claiming && !assignment_non_null.is_waitlisted) && !assignment_non_null.has_line)
                {
                    statuses.Add(MapPage.MapPlaceStatus.CLAIMING);
                }
                else if (assignment_non_null.assignment_survey != null && assignment_non_null.assignment_survey.is_hourly)
                {
                    statuses.Add(MapPage.MapPlaceStatus.AVAILABLE_HOURLY);
                }
                else
                {
                    statuses.Add(MapPage.MapPlaceStatus.AVAILABLE);
                }

                // Other assignments add only three kinds of status. Their claiming test uses the
                // wait-list and line flags of the resolved assignment, not their own.
                foreach (var assignment in assignments.AsNotNull().Where(x => x._id != assignment_non_null._id))
                {
                    if (assignment.is_assigned)
                    {
                        statuses.Add(MapPage.MapPlaceStatus.ASSIGNED);
                    }
                    else if (assignment.is_requested)
                    {
                        statuses.Add(MapPage.MapPlaceStatus.REQUESTED);
                    }
                    else if (assignment.is_available && assignment.is_claiming && !assignment_non_null.is_waitlisted && !assignment_non_null.has_line)
                    {
                        statuses.Add(MapPage.MapPlaceStatus.CLAIMING);
                    }
                }

                return statuses;
            }
        }

        /// <summary>
        /// True when any marker status is assigned, expiring or started.
        /// </summary>
        [JsonIgnore]
        public bool HasActiveAssignedMapStatus
        {
            get
            {
                var mapStatuses = MapStatuses;
                return MapStatuses.Any(x => x == MapPage.MapPlaceStatus.ASSIGNED || x == MapPage.MapPlaceStatus.EXPIRING || x == MapPage.MapPlaceStatus.STARTED);
            }
        }

        /// <summary>
        /// Zero is treated as "no coordinate", so a point exactly on the equator or prime meridian
        /// also counts as having no location.
        /// </summary>
        [JsonIgnore]
        public bool HasLocation => !latitude.IsZero() && !longitude.IsZero();

        /// <summary>
        /// A positive visit_number on the assignment wins. Otherwise the first "visit_number" place
        /// attribute is parsed as an int, and non-numeric text gives null.
        /// </summary>
        [JsonIgnore]
        public int? visit_number
        {
            get
            {
                if (assignment_non_null?.visit_number > 0)
                {
                    return assignment_non_null.visit_number;
                }
                if (this != null && this.project_place_attributes.HasItems())
                {
                    if (this.project_place_attributes.Any(x => x.key == "visit_number"))
                    {
                        var vn = this.project_place_attributes.First(x => x.key == "visit_number").value;

                        int vnValue;
                        if (int.TryParse(vn, out vnValue))
                        {
                            return vnValue;
                        }
                    }  
                }

                return null;
            }
        }

        /// <summary>
        /// Carries over only the two client-side flags from another copy of the place; all other
        /// state stays as it is on this instance.
        /// </summary>
        public void MigrateFrom(PlaceModel other)
        {
            this.new_timestamp = other.new_timestamp;
            this.notified_of_expiration = other.notified_of_expiration;
        }

        /// <summary>
        /// No network call is made here. The method completes at once, returning null unless both a
        /// place id and a photo reference are present. Otherwise it wraps the stored reference in a
        /// PhotoDetail.
        /// </summary>
        public async Task<GoogleModels.PlaceResult.PhotoDetail> GetGooglePlacePhoto()
        {
            if (string.IsNullOrEmpty(google_place_id))
            {
                return null;
            }

            if (google_photo_reference.IsValid())
            {
                var googlePhoto = new GoogleModels.PlaceResult.PhotoDetail()
                {
                    photo_reference = google_photo_reference
                };
                return googlePhoto;
            } else
            {
                return null;
            }
        }

        /// <summary>
        /// Copies only identity, address, location and descriptive fields. Assignments, slots,
        /// timing and favourite state are left out. business_hours and project_place_attributes are
        /// the same list objects as on this place, not copies.
        /// </summary>
        public PlaceModel InfoClone()
        {
            return new PlaceModel()
            {
                _id = _id,
                location_name = location_name,
                brand = brand,
                store_number = store_number,
                store_identifier = store_identifier,
                address = address,
                city = city,
                state = state,
                zip = zip,
                latitude = latitude,
                longitude = longitude,
                radius = radius,
                phone_number = phone_number,
                notes = notes,
                business_hours = business_hours,
                store_image_url = store_image_url,
                is_recommended = is_recommended,
                recommended_category = recommended_category,
                survey_id = survey_id,
                project_place_attributes = project_place_attributes,
                google_place_id = google_place_id,
                google_photo_reference = google_photo_reference
            };
        }

        /// <summary>
        /// Flat-earth approximation. Degree differences above 180 are wrapped so the short way
        /// round is used. Latitude is scaled by 69.1 and longitude by 53.0 miles per degree, and
        /// the result is converted to meters. For example, (0,0) to (1,0) gives 69.1 miles, about
        /// 111,206 m.
        /// </summary>
        public static double FlatEarth(double lat1, double lon1, double lat2, double lon2)
        {
            double dtx = Math.Abs(lat1 - lat2);
            if (dtx > 180)
            {
                dtx = 360 - dtx;
            }

            double dty = Math.Abs(lon1 - lon2);
            if (dty > 180)
            {
                dty = 360 - dty;
            }

            dtx = 69.1 * dtx;
            dty = 53.0 * dty;

            return Math.Sqrt((dtx * dtx) + (dty * dty)) * MilesToMeters;
        }

        public static double FlatEarth(Position position, PlaceModel_Minimal place)
        {
            // A missing position yields 0, so an unknown user location reads as zero distance.
            if (position == null)
            {
                return 0;
            }
            return FlatEarth(position.Latitude, position.Longitude, place.latitude, place.longitude);
        }

        /// <summary>
        /// Filters out places without coordinates and fits a span around the rest. With no places
        /// left, it returns a fixed default center and a radius of 1000 miles.
        /// </summary>
        public static MapSpan SpanForPlaces(List<PlaceModel> places, double padding = 1.2)
        {
            places = places.AsNotNull().Where(x => x.HasLocation).ToList();

            if (!places.HasItems())
            {
                return MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(39.8282, -98.5795), Distance.FromMiles(1000));
            }

            var min_lat = places.Min(x => x.latitude);
            var max_lat = places.Max(x => x.latitude);
            var min_lon = places.Min(x => x.longitude);
            var max_lon = places.Max(x => x.longitude);

            // Each side gets at least 0.015 degrees. A single place at latitude 40 gives a delta
            // of 0.015, so the center's latitude is 40.0075.
            var latitudeDelta = Math.Max((max_lat - min_lat), 0.015);
            var longitudeDelta = Math.Max((max_lon - min_lon), 0.015);

            // Both deltas are multiplied by padding; the default 1.2 makes the span 20% larger
            // than the box.
            return new MapSpan(new Xamarin.Forms.Maps.Position(min_lat + latitudeDelta * 0.5, min_lon + longitudeDelta * 0.5), latitudeDelta * padding, longitudeDelta * padding);
        }

        public Position ToXLabsPosition()
        {
            return new Position
            {
                Latitude = this.latitude,
                Longitude = this.longitude
            };
        }

        public bool ShouldRecommend(SurveyModel survey)
        {
            // Recommend only when the place is not assigned, wait-listed, requested or a revision,
            // a survey is given, and the app holds no response for this survey, place and
            // assignment. A null App.Responses counts as holding none.
            return !is_assigned && !is_waitlisted && !is_requested && !is_revision && survey != null && (App.Responses == null || !App.Responses.Contains(survey, this, assignment_non_null));
        }

        public bool IsInRadius(double radius)
        {
            // Compares the inherited distance with radius, so both must be in the same unit.
            return distance <= radius;
        }

        // override object.Equals
        public override bool Equals(object obj)
        {
            // Exact type match is required, so an object of another type never equals a
            // PlaceModel. Equality then reduces to equal _id hash codes, the same key used by
            // GetHashCode.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (PlaceModel)obj;
            return other.GetHashCode() == this.GetHashCode();
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }
    }
}
