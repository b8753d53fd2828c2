/*
 * Asynchronous contract for device calendars and their events. Every event operation takes the
 * Calendar it belongs to, so a caller first creates a calendar or looks one up by external id,
 * then works with event ids inside it.
 */
using talraRel.Controls;
using System.Threading.Tasks;
using talraRel;
using System.Collections.Generic;
using talraRel.Standard;

namespace talraRel {
    public interface ICalendarHelper {
        Task<string> CreateCalendar (Calendar cal);
        Task<string> CreateCalendarEvent (Calendar cal, CalendarEvent calEvent);
        Task<Calendar> GetCalendar (string external_id);
        Task<CalendarEvent> GetEvent (Calendar cal, string event_id);
        Task<bool> UpdateEvent (Calendar cal, CalendarEvent calEvent);
        Task<List<CalendarEvent>> GetEvents (Calendar cal);
        Task<List<Calendar>> GetCalendars ();
        Task<bool> RemoveEvent (Calendar cal, string event_id);
        Task<bool> RemoveCalendar (Calendar cal);
        Task<bool> RemoveEvents (Calendar cal, List<string> event_ids);
        Task<bool> ShowEvent (Calendar cal, string event_id);
    }
}
