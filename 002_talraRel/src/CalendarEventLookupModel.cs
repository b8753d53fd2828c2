/*
 * Keeps a saved link between assignments and the events of one device calendar, and brings the two
 * in line. SyncCalendarEvents makes sure the calendar exists, then deletes calendar events with no
 * mapping or whose assignment is gone (except recent completed ones), updates mapped events from
 * their assignments, recreates mapped events that vanished and creates events for unmapped
 * assignments. calendar_id and the mapping list are changed along the way and saved once at the
 * end of the run. RemoveCalendarAndEvents drops the calendar and, on success, the mappings.
 */
using Plugin.Settings.Abstractions;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace talraRel
{
    /// <summary>
    /// Model for tracking assignment events on device memory to prevent duplicates and data loss
    /// </summary>
    public class CalendarEventLookupModel : Model
    {
        /// <summary>
        /// Title given to the calendar object handed to the helper whenever a calendar is created
        /// or looked up during sync.
        /// </summary>
        public static string DefaultCalendarTitle => "Survey Retail Assignments";
        public bool calendar_sync_enabled { get; set; }
        public bool prompted_for_sync { get; set; }
        public string calendar_id { get; set; }
        public DateTime last_sync_date { get; set; }
        /// <summary>
        /// Each entry pairs one assignment id with one calendar event id; lookups in either
        /// direction return the first match.
        /// </summary>
        public List<AssignmentEventMapping> assigment_event_mappings { get; set; }

        /// <summary>
        /// Lookup by assignment id; returns null for a null assignment, an empty id or an empty
        /// mapping list.
        /// </summary>
        public AssignmentEventMapping GetEventMapping(AssignmentModel assignment)
        {
            if (assignment != null && !string.IsNullOrEmpty(assignment._id) && assigment_event_mappings.HasItems())
            {
                return assigment_event_mappings.FirstOrDefault(x => x.assignment_id == assignment._id);
            }

            return null;
        }

        /// <summary>
        /// Reverse lookup by the calendar event's external_id, used during sync to decide whether
        /// an event belongs to a known assignment.
        /// </summary>
        public AssignmentEventMapping GetAssignmentMapping(CalendarEvent calEvent)
        {
            if(calEvent != null && !string.IsNullOrEmpty(calEvent.external_id) && assigment_event_mappings.HasItems())
            {
                return assigment_event_mappings.FirstOrDefault(x => x.event_id == calEvent.external_id);
            }

            return null;
        }

        public async Task<bool> SyncCalendarEvents(List<AssignmentModel> assignments)
        {
            Log.DebugWrite("CalendarEventLookupModel->SyncCalendarEvents() Started");
            TrackingHelper.TrackEvent("Calendar", "Sync", "Start");

            // Every helper call below addresses the calendar through this object's external_id, so
            // it must be updated whenever a calendar is recreated.
            Calendar cal = new Calendar { title = DefaultCalendarTitle, external_id = calendar_id };
            bool success = true;

            // With no stored id a calendar is created first and its id stored, so the existence
            // check below has something to look up.
            if (String.IsNullOrEmpty(calendar_id))
            {
                cal.external_id = await App.CalendarHelper.CreateCalendar(cal);
                calendar_id = cal.external_id;
            }

            if (assigment_event_mappings == null) assigment_event_mappings = new List<AssignmentEventMapping>();

            // When the stored id no longer resolves to a calendar, a new one is made and all
            // mappings are discarded, because their event ids pointed into the missing calendar;
            // the last loop then creates a fresh event for every assignment.
            if(await App.CalendarHelper.GetCalendar(cal.external_id) == null)
            {
                cal.external_id = await App.CalendarHelper.CreateCalendar(cal);
                calendar_id = cal.external_id;
                assigment_event_mappings = new List<AssignmentEventMapping>();
            }

            // If no calendar id could be obtained, nothing is synced and the result is false, but
            // state is still saved below.
            if (!String.IsNullOrEmpty(cal.external_id))
            {
                // This snapshot is taken once; the recreate loop compares mapping ids against it,
                // so it sees no events added later in this run.
                var current_events = await App.CalendarHelper.GetEvents(cal);

                if (current_events.HasItems())
                {
                    //Check for events without mapping and remove events on both without mapping
                    foreach (var ev in current_events)
                    {
                        var assignment_mapping = GetAssignmentMapping(ev);

                        if (!string.IsNullOrEmpty(assignment_mapping?.assignment_id))
                        {
                            if (!assignments.AsNotNull().Any(a => a._id == assignment_mapping.assignment_id))
                            {
                                // A completed event (judged by the title text FromAssignment
                                // writes) is kept if it starts within the last three months: one
                                // starting two months ago stays with its mapping, one from four
                                // months ago is removed.
                                if (ev.IsCompletedAssignment() && ev.start_date.ToUniversalTime() >= DateTime.UtcNow.AddMonths(-3))
                                {
                                    //this is a completed assignment no longer downloaded on the device, keep it around for 3 months for records
                                }
                                else
                                {
                                    //The assignment mapping no longer applies to an existing assignment. Remove from calendar (and mapping if present)
                                    success &= await App.CalendarHelper.RemoveEvent(cal, ev.external_id);

                                    // Dropping the mapping keeps the list from holding ids of
                                    // deleted events.
                                    if (assigment_event_mappings.HasItems()) { assigment_event_mappings.Remove(assignment_mapping); }

                                    //continue to the next calendar event
                                    continue;
                                }
                            }

                            // For a kept completed event whose assignment is no longer in the
                            // list, assign is null and the event is left untouched.
                            var assign = assignments.AsNotNull().FirstOrDefault(x => x._id == assignment_mapping.assignment_id);
                            if (assign != null)
                            {
                                // Rebuilding from the current assignment but reusing the existing
                                // event id makes the helper overwrite the event in place instead
                                // of adding a duplicate.
                                var tempEvent = CalendarEvent.FromAssignment(assign);
                                tempEvent.external_id = ev.external_id; //sets calendar event id that is being updated
                                success &= await App.CalendarHelper.UpdateEvent(cal, tempEvent);
                            }
                        }
                        else
                        {
                            //No mapping, delete the calendar event
                            success &= await App.CalendarHelper.RemoveEvent(cal, ev.external_id);
                        }
                    }
                }

                //Recreate events whose mapped calendar event is missing and update the mapping
                foreach (var assignment in assignments.AsNotNull().Where(x => GetEventMapping(x) != null))
                {
                    var mapping = GetEventMapping(assignment);

                    // A mapped event missing from the snapshot is recreated and the mapping
                    // repointed to the new id, so the assignment keeps exactly one mapping.
                    if (!current_events.AsNotNull().Any(x => x.external_id == mapping.event_id))
                    {
                        var new_event_id = await App.CalendarHelper.CreateCalendarEvent(cal, CalendarEvent.FromAssignment(assignment));

                        if (!string.IsNullOrEmpty(new_event_id))
                            mapping.event_id = new_event_id;
                        else
                            success = false;
                    }
                }

                //Create new events and mapping if needed
                foreach (var assignment in assignments.AsNotNull().Where(x => GetEventMapping(x) == null))
                {
                    var new_event_id = await App.CalendarHelper.CreateCalendarEvent(cal, CalendarEvent.FromAssignment(assignment));

                    // A failed create leaves the assignment unmapped, so the next sync tries to
                    // create it again.
                    if (!string.IsNullOrEmpty(new_event_id))
                        assigment_event_mappings.Add(new AssignmentEventMapping { assignment_id = assignment._id, event_id = new_event_id });
                    else
                        success = false;
                }
            }
            else
            {
                success = false;
            }

            // Save runs on every path, so a newly created calendar id and the changed mappings
            // persist even when success is false.
            await Save();
            Log.DebugWrite("CalendarEventLookupModel->SyncCalendarEvents() Ended, success:{0}", success);
            TrackingHelper.TrackEvent("CalendarEventLookupModel->SyncCalendarEvents() Ended", new Dictionary<string, string>() {
                {"Success", success.ToString()}
            });
            
            return success;
        }

        /// <summary>
        /// Only turns the flag off and saves; the calendar and its events are left in place.
        /// </summary>
        public Task CancelSyncCalendarEvents()
        {
            calendar_sync_enabled = false;
            return Save(true, false, null, nameof(CancelSyncCalendarEvents));
        }

        public async Task<bool> RemoveCalendarAndEvents()
        {
            if (!string.IsNullOrEmpty(calendar_id))
            {
                // The id is cleared before removal is attempted; mappings are reset and saved only
                // when the helper reports success.
                var current_calendar_id = calendar_id;
                calendar_id = null;

                var success = await App.CalendarHelper.RemoveCalendar(new Calendar { external_id = current_calendar_id });

                if(success)
                {
                    assigment_event_mappings = new List<AssignmentEventMapping>();
                    await Save();
                }

                Log.DebugWrite("CalendarEventLookupModel->RemoveCalendarAndEvents() Ended, success:{0}", success);
                App.GAHelper?.TrackEvent("Calendar", "Remove", null, 0);

                return success;
            }

            // With no stored calendar id there is nothing to remove and the result is false.
            return false;
            
        }
    }

    /// <summary>
    /// Serialized pairing of one assignment id with the id of its device calendar event.
    /// </summary>
    public class AssignmentEventMapping
    {
        public string assignment_id { get; set; }
        public string event_id { get; set; }
    }
}
