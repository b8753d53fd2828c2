/*
 * Sorts assignments, availability and pay-period days into one AgendaModel per calendar date. The
 * work runs once, on the first read of daily_agendas. BuildDailyAgendas clears the lookup and the
 * list, then files each assignment under its deadline, start and upload days. It then attaches
 * availability records, flags pay-period days, and puts the deduplicated active assignments on
 * today's agenda. GetDailyAgenda keeps agenda_lookup and _daily_agendas in step, so each date gets
 * exactly one entry.
 */
using Newtonsoft.Json;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace talraRel
{
    public class AgendaListModel
    {
        Dictionary<DateTime, AgendaModel> agenda_lookup;
        List<AgendaModel> _daily_agendas { get; set; }
        public List<AgendaModel> daily_agendas
        {
            get
            {
                // The result is cached, and nothing here clears it, so inputs set after the first
                // read are not reflected.
                if (_daily_agendas == null)
                {
                    BuildDailyAgendas();
                }
                return _daily_agendas;
            }
        }
        public List<AssignmentModel> assignments { get; set; }
        public List<DailyAvailabilityModel> daily_availability { get; set; }
        public List<DateTime> next_pay_period_days { get; set; }

        public AgendaListModel() { }
        public AgendaListModel(List<AssignmentModel> assignments = null)
        {
            this.assignments = assignments;
        }

        void BuildDailyAgendas()
        {
            agenda_lookup = new Dictionary<DateTime, AgendaModel>();
            _daily_agendas = new List<AgendaModel>();

            foreach (var assignment in assignments.AsNotNull())
            {
                // A deadline entry needs an end time, no upload result yet, and no shipping block.
                if (assignment.end_time_local != default(DateTime) && assignment.result_time_local == default(DateTime) && !assignment.blocked_for_shipping)
                {
                    GetDailyAgenda(assignment.end_time_local).deadline_assignments.Add(assignment);
                }
                if (assignment.start_time_local != default(DateTime))
                {
                    // Same-day assignments are skipped here, so they show only under their
                    // deadline, if they qualified for one.
                    if (assignment.end_time_local == default(DateTime) || assignment.end_time_local.Date != assignment.start_time_local.Date)
                    {
                        GetDailyAgenda(assignment.start_time_local).new_assignments.Add(assignment);
                    }
                }
                if (assignment.result_time_local != default(DateTime))
                {
                    GetDailyAgenda(assignment.result_time_local).uploaded_assignments.Add(assignment);
                }
            }

            foreach (var daily_availability in daily_availability.AsNotNull())
            {
                if (daily_availability != null)
                {
                    var localavailable = daily_availability.date;
                    // ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind
                    // unchanged, so the chosen day depends on the incoming Kind.
                    localavailable = localavailable.ToLocalTime();
                    GetDailyAgenda(localavailable.Date).daily_availability = daily_availability;
                }
            }

            var unique_assignments = assignments.AsNotNull().Where(x => x.is_active).ToList();
            var dictionary = new Dictionary<string, AssignmentModel>();
            foreach (var assignment in unique_assignments)
            {
                // Assignments with the same survey_id and place_id collapse into one entry.
                var key = assignment.survey_id + assignment.place_id.OnNull();
                if (dictionary.ContainsKey(key))
                {
                    var existing = dictionary[key];
                    // The newer item replaces the stored one only when both have start times and
                    // it starts at or before the stored one. For example, a stored 10:00 start is
                    // replaced by a 09:00 start. If either start time is unset, the first one seen
                    // stays.
                    if (existing.start_time != default(DateTime) && assignment.start_time != default(DateTime) && assignment.start_time.CompareTo(existing.start_time) <= 0)
                    {
                        dictionary[key] = assignment;
                    }
                }
                else
                {
                    dictionary.Add(key, assignment);
                }
            }

            if (next_pay_period_days.HasItems())
            {
                foreach (var item in next_pay_period_days)
                {
                    // DateTime equality compares ticks only, so the Kind does not change the
                    // lookup; it only sets the Kind on a newly created agenda's day.
                    GetDailyAgenda(DateTime.SpecifyKind(item.Date, DateTimeKind.Local)).in_pay_period = true;
                }
            }

            // Active assignments that start or end today are left out of this list.
            GetDailyAgenda(DateTime.Now.Date).active_assignments = dictionary.Values.Where(x => x.end_time_local.Date != DateTime.Now.Date && x.start_time_local.Date != DateTime.Now.Date).ToList();
        }

        AgendaModel GetDailyAgenda(DateTime date)
        {
            // Keying by date.Date maps any time of day to the same agenda. New agendas are
            // appended in the order they are first touched, so the list is not sorted by date.
            if (agenda_lookup.ContainsKey(date.Date))
            {
                return agenda_lookup[date.Date];
            }
            var result = new AgendaModel { day = date.Date };
            agenda_lookup[date.Date] = result;
            _daily_agendas.Add(result);
            return result;
        }
    }
}
