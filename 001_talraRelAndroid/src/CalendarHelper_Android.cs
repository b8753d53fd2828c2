/*
 * Exposes the Android calendar provider to shared code through ICalendarHelper, registered with
 * the Xamarin.Forms dependency service. A calendar is found first by display name and then by a
 * numeric external_id, and that row id ties events to their calendar in event queries and inserts.
 * CreateCalendar and GetEvents request read and write calendar permission and complete their task
 * from the permission callback, while the other members query, insert, update or delete through
 * the ContentResolver of the context from GetContext. Ids pass between shared code and the
 * provider as decimal strings, with -1 or an empty string meaning not found or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Provider;
using Java.Util;
using Survey.Helper;
using Calendar = talraRel.Calendar;
using Context = Android.Content.Context;
using CalendarContract = Android.Provider.CalendarContract;
using Uri = Android.Net.Uri;
using AccountManager = Android.Accounts.AccountManager;
using Account = Android.Accounts.Account;
using Manifest = Android.Manifest;
using Android.Database;
using TimeZone = Java.Util.TimeZone;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.CalendarHelper_Android))]
namespace talraRel.Android
{
	public class CalendarHelper_Android : ICalendarHelper
	{
		/// <summary>
		/// 	Create taskSource for storing the CreateCalendar() task
		/// </summary>
		private TaskCompletionSource<string> createTaskSource;
		/// <summary>
		/// 	Create taskSource for storing the GetEvents() task
		/// </summary>
		private TaskCompletionSource<List<CalendarEvent>> eventsTaskSource;

		/// <summary>
		/// Optional context; when null, GetContext falls back to MainActivity.CONTEXT.
		/// </summary>
		public global::Android.Content.Context context { get; set; }
		/// <summary>
		/// Evaluated on each use, so it follows whichever context GetContext returns at that
		/// moment.
		/// </summary>
		private ContentResolver ContentResolver => GetContext()?.ContentResolver;

		/// <summary>
		/// EventFromCursor finds each of these columns by name, so their order here carries no
		/// meaning.
		/// </summary>
		private string[] EventProjection => new string[]
		{
			CalendarContract.Events.InterfaceConsts.Id,
			CalendarContract.Events.InterfaceConsts.Title,
			CalendarContract.Events.InterfaceConsts.Description,
			CalendarContract.Events.InterfaceConsts.CalendarId,
			CalendarContract.Events.InterfaceConsts.EventLocation,
			CalendarContract.Events.InterfaceConsts.EventTimezone,
			CalendarContract.Events.InterfaceConsts.AllDay,
			CalendarContract.Events.InterfaceConsts.Dtstart,
			CalendarContract.Events.InterfaceConsts.Dtend,
			CalendarContract.Events.InterfaceConsts.CustomAppPackage,
			CalendarContract.Events.InterfaceConsts.CustomAppUri
		};
		/// <summary>
		/// Index 0 is the row id and index 1 the display name; GetCalendarIdByName and
		/// CalendarFromCursor address the columns by these positions.
		/// </summary>
		private string[] CalendarProjection => new string[]
		{
			CalendarContract.Calendars.InterfaceConsts.Id,
			CalendarContract.Calendars.InterfaceConsts.CalendarDisplayName,
		};
		/// <summary>
		/// True only with a context and both read and write calendar permission already granted; it
		/// checks and never prompts.
		/// </summary>
		private bool HasPermissions => GetContext() != null && PermissionUtils.HasPermissionAll(GetContext(),
			Manifest.Permission.ReadCalendar, Manifest.Permission.WriteCalendar);

		/// <summary>
		/// Resolves to the id of a calendar matching cal, whether it already existed or was just
		/// inserted, or to an empty string when permission is refused, the title is not valid or
		/// the insert fails.
		/// </summary>
		public Task<string> CreateCalendar(Calendar cal)
		{
			//create TaskCompletionSource which will take care of our task
			createTaskSource = new TaskCompletionSource<string>();

			var localTaskSource = createTaskSource;

			//call method to handle permission
			PermissionUtils.RequestPermissions((isGranted) =>
			{
				if (isGranted)
				{
					// An existing calendar found by title or external_id is returned as is, so
					// repeating the call with the same title does not add a second calendar.
					long calId = GetCalendarId(cal);

					if (calId != -1)
					{
						//return success - calendar already exists
						localTaskSource.TrySetResult(calId.ToString());
					}
					else
					{
						if (!cal.title.IsValid())
						{
							//return failure - no calendar title
							localTaskSource.TrySetResult(string.Empty);
							return;
						}
						//create calendar
						calId = CreateCalendar(cal.title.ToString());
						//return success, or failure when the calendar could not be created
						localTaskSource.TrySetResult(calId == -1 ? string.Empty : calId.ToString());
					}
				}
				else
				{
					//return failure - permission not granted
					localTaskSource.TrySetResult(string.Empty);
				}
			},
			Manifest.Permission.ReadCalendar, Manifest.Permission.WriteCalendar);

			//return the task of our TaskCompletionSource
			return localTaskSource.Task;
		}

		/// <summary>
		/// Returns the first device account whose lower-cased type is com.google, or null when
		/// there is none or no account manager; GetSyncUri uses it to pick the owning account.
		/// </summary>
		public Account GetAccount()
		{
			var accountManager = GetContext()?.GetSystemService(Context.AccountService) as AccountManager;
			

			if (accountManager is null)
			{
				return null;
			}

			var accounts = accountManager.GetAccounts();
			foreach (var account in accounts.AsNotNull())
			{
				if (!(account?.Type is null)
				    && account.Type.ToLower().Equals("com.google"))
				{
					return account;
				}
			}

			return null;
		}

		/// <summary>
		/// Runs synchronously; the task is already complete with the new event id, or an empty
		/// string on failure.
		/// </summary>
		public Task<string> CreateCalendarEvent(Calendar cal, CalendarEvent calEvent)
		{
			return Task.FromResult(Insert(cal, calEvent));
		}

		/// <summary>
		/// Title lookup comes first, and only if it finds nothing is external_id parsed as the row
		/// id; Convert.ToInt64 throws for a non-numeric external_id. Example: title not found and
		/// external_id "7" gives 7; neither valid gives -1.
		/// </summary>
		private long GetCalendarId(Calendar calendar)
		{
			long id = -1;

			if (calendar.title.IsValid())
			{
				id = GetCalendarIdByName(calendar.title);
			}

			if (id == -1
			    && calendar.external_id.IsValid())
			{
				id = Convert.ToInt64(calendar.external_id);
			}

			return id;
		}

		/// <summary>
		/// Returns the _id of the first calendar whose display name equals displayName, or -1 when
		/// the query yields no rows.
		/// </summary>
		private long GetCalendarIdByName(string displayName)
		{
			long id = -1;

			var uri = Uri.Parse("content://com.android.calendar/calendars");
			var projection = CalendarProjection;

			// The selection is the display-name column followed by =?, with displayName bound as
			// the argument rather than spliced into the SQL.
			var cursor = ContentResolver.Query(uri, projection,
				$"{projection[1]}=?", new[] { displayName }, null);

			if (!(cursor is null)
			    && cursor.Count > 0)
			{
				if (cursor.MoveToFirst())
				{
					id = cursor.GetLong(cursor.GetColumnIndex(projection[0]));
				}

				cursor.Close();
			}

			return id;
		}
		/// <summary>
		/// Inserts a calendar row owned by the account chosen in GetSyncUri and returns its new id,
		/// or -1 when the insert returns null or throws.
		/// </summary>
		private long CreateCalendar(string displayName)
		{
			try
			{
				var URI = CalendarContract.Calendars.ContentUri ?? Uri.Parse("content://com.android.calendar/calendars");

				ContentValues cv = new ContentValues();

				cv.Put("calendar_displayName", displayName);
				cv.Put("name", displayName);
				cv.Put("visible", 1);

				// GetSyncUri also writes the account columns into cv, so it has to run before the
				// insert.
				var syncUri = GetSyncUri(URI, cv);

				var uri = ContentResolver.Insert(syncUri, cv);

				if (!(uri is null))
				{
					// Example: a returned URI ending in /calendars/12 gives 12.
					return long.Parse(uri.LastPathSegment);
				}

				return -1;
			}
			catch (Exception ex)
			{
				ex.TrackHandledException(TrackingHelper.ExceptionSeverity.Warning);
				return -1;
			}
		}

		/// <summary>
		/// Loads the calendar with this _id into a Calendar, or null when no row matches.
		/// </summary>
		private Calendar GetCalendar(long id)
		{
			Calendar cal = null;

			var uri = Uri.Parse("content://com.android.calendar/calendars");
			var calUri = ContentUris.WithAppendedId(uri, id);

			var cursor = ContentResolver.Query(uri, CalendarProjection, "_id=?", new[] { id.ToString() }, null);

			if (!(cursor is null)
			    && cursor.Count > 0)
			{
				if (cursor.MoveToFirst())
				{
					cal = CalendarFromCursor(cursor);
				}

				cursor.Close();
			}

			return cal;
		}

		private Calendar CalendarFromCursor(ICursor cursor)
		{
			// external_id holds the row id as a decimal string, which GetCalendarId can parse
			// back.
			return new Calendar
			{
				external_id = cursor.GetInt(cursor.GetColumnIndex(CalendarProjection[0])).ToString(),
				title = cursor.GetString(cursor.GetColumnIndex(CalendarProjection[1])),
			};
		}

		/// <summary>
		/// Adds account columns to values and returns contentUri with caller_is_syncadapter=true
		/// and the same account name and type, because the Android calendar provider accepts
		/// calendar inserts only from callers acting as a sync adapter for a named account. Without
		/// a Google account the pair is DEFAULT and LOCAL.
		/// </summary>
		private Uri GetSyncUri(Uri contentUri, ContentValues values)
		{
			var account = GetAccount();

			string account_name = account is null ? "DEFAULT" : account.Name;
			string account_type = account_name.Equals("DEFAULT") ? "LOCAL" : "com.google";
			
			if (!(values is null))
			{
				values.Put("account_name", account_name);
				values.Put("account_type", account_type);
				values.Put("ownerAccount", true);
				values.Put("sync_events", 1);
			}

			return contentUri.BuildUpon().AppendQueryParameter("caller_is_syncadapter", "true").AppendQueryParameter("account_name", account_name).AppendQueryParameter("account_type", account_type).Build();
		}
		
		/// <summary>
		/// Writes the event into the calendar matched by cal and returns the new event id; an
		/// exception or a null URI yields an empty string.
		/// </summary>
		private String Insert(Calendar cal, CalendarEvent calEvent)
		{
			try
			{
				var cv = ContentValuesFromEvent(cal, calEvent);

				var uri = ContentResolver.Insert(CalendarContract.Events.ContentUri, cv);

				if (!(uri is null))
				{
					var id = long.Parse(uri.LastPathSegment);
					return id.ToString();
				}
			}
			catch (Exception)
			{
			}

			return string.Empty;
		}

		/// <summary>
		/// Rewrites the columns from ContentValuesFromEvent on the row whose id is
		/// calEvent.external_id; returns the number of rows changed, or -1 when none changed or an
		/// exception occurred.
		/// </summary>
		private int Update(Calendar cal, CalendarEvent calEvent)
		{
			try
			{
				var cv = ContentValuesFromEvent(cal, calEvent);

				var uri = ContentUris.WithAppendedId(CalendarContract.Events.ContentUri, Convert.ToInt64(calEvent.external_id));

				var count = ContentResolver.Update(uri, cv, null, null);

				if (count != 0)
				{
					return count;
				}
			}
			catch (Exception)
			{
			}

			return -1;
		}

		/// <summary>
		/// Completes with null for an invalid id or when permission is not already granted; this
		/// method does not prompt.
		/// </summary>
		public Task<Calendar> GetCalendar(string external_id)
		{
			if (!external_id.IsValid()
			    || !HasPermissions)
			{
				return Task.FromResult((Calendar)null);
			}
			return Task.FromResult(GetCalendar(Convert.ToInt64(external_id)));
		}

		/// <summary>
		/// Returns at most one calendar, the one titled
		/// CalendarEventLookupModel.DefaultCalendarTitle, or an empty list when it does not exist.
		/// </summary>
		public Task<List<Calendar>> GetCalendars()
		{
			long id = GetCalendarIdByName(CalendarEventLookupModel.DefaultCalendarTitle);

			var cal = id >= 0 ? GetCalendar(id) : null;

			return Task.FromResult(cal is null ? new List<Calendar>() : new List<Calendar> { cal });
		}

		/// <summary>
		/// The cal argument is not used; the event is read by its id alone, and the result is null
		/// when no row exists.
		/// </summary>
		public Task<CalendarEvent> GetEvent(Calendar cal, string event_id)
		{
			var eventID = Convert.ToInt64(event_id);
			var uri = ContentUris.WithAppendedId(CalendarContract.Events.ContentUri, eventID);

			var cursor = ContentResolver.Query(uri, EventProjection, null, null, null);

			if (!(cursor is null)
			    && cursor.MoveToFirst())
			{
				return Task.FromResult(EventFromCursor(cursor));
			}

			return Task.FromResult((CalendarEvent)null);
		}

		/// <summary>
		/// Maps the current cursor row; optional columns fall back to default(DateTime),
		/// string.Empty or false when absent from the cursor, while the id column is read without
		/// that check.
		/// </summary>
		private CalendarEvent EventFromCursor(ICursor cursor)
		{
			if (cursor is null
			    || cursor.Count <= 0)
			{
				return null;
			}

			DateTime startDate = default(DateTime);
			if (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.Dtstart))
			{
				// Dtstart is epoch milliseconds; a Java Calendar turns it into a Date that
				// ToDateTimeUtc converts.
				var date = Java.Util.Calendar.Instance;
				date.TimeInMillis = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Dtstart));
				startDate = date.Time.ToDateTimeUtc();
			}

			DateTime endDate = default(DateTime);
			if (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.Dtend))
			{
				var date = Java.Util.Calendar.Instance;
				date.TimeInMillis = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Dtend));
				endDate = date.Time.ToDateTimeUtc();
			}

			string assignment_id = null;
			if (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.CustomAppUri))
			{
				// The custom app URI written at insert time from calEvent.AppUri is parsed back by
				// CalendarEvent.AssignmentIdFromUri.
				assignment_id = CalendarEvent.AssignmentIdFromUri(cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.CustomAppUri)));
			}
			
			return new CalendarEvent
			{
				assignment_id = assignment_id,

				title = AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.Title) ? cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Title)) : string.Empty,
				location = (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.EventLocation)) ? cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.EventLocation)) : string.Empty,
				description = (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.Description)) ? cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Description)) : string.Empty,
				external_id = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Id)).ToString(),
				is_all_day = (AndroidUtilities.Contains(cursor, CalendarContract.Events.InterfaceConsts.AllDay)) ? (cursor.GetInt(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.AllDay)) > 0) : false,
				start_date = startDate,
				end_date = endDate,
			};
		}

		/// <summary>
		/// Builds the columns shared by Insert and Update; the calendar id comes from
		/// GetCalendarId, so an unmatched cal writes -1 as the calendar id.
		/// </summary>
		ContentValues ContentValuesFromEvent(Calendar cal, CalendarEvent calEvent)
		{
			long calendarId = GetCalendarId(cal);

			ContentValues eventValues = new ContentValues();

			eventValues.Put(CalendarContract.Events.InterfaceConsts.Title, calEvent.title);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.Description, calEvent.description);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.CalendarId, calendarId);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.EventLocation, calEvent.location ?? "");
			eventValues.Put(CalendarContract.Events.InterfaceConsts.CustomAppPackage, GetContext().PackageName);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.CustomAppUri, calEvent.AppUri);
			
			var start_date = calEvent.start_date;
			var end_date = calEvent.end_date;
			// All-day events collapse to midnight of the start day with the end equal to the
			// start; a start at 14:30 becomes 00:00 of that day and the given end is discarded.
			if (calEvent.is_all_day)
			{
				start_date = start_date.Date;
				end_date = start_date;
			}

			// Times are converted as local time, and the device's default time zone id is stored
			// with them.
			var startDateMillis = start_date.ToJavaDateLocal().Time;
			var endDateMillis = end_date.ToJavaDateLocal().Time;

			eventValues.Put(CalendarContract.Events.InterfaceConsts.Dtstart, startDateMillis);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.Dtend, endDateMillis);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.EventTimezone, Java.Util.TimeZone.Default.ID);
			eventValues.Put(CalendarContract.Events.InterfaceConsts.AllDay, calEvent.is_all_day ? 1 : 0);

			return eventValues;
		}

		/// <summary>
		/// Completes with every event of the calendar matched by cal, or an empty list when
		/// permission is refused or no calendar matches; the result is a list in every branch.
		/// </summary>
		public Task<List<CalendarEvent>> GetEvents(Calendar cal)
		{
			//create TaskCompletionSource which will take care of our task
			eventsTaskSource = new TaskCompletionSource<List<CalendarEvent>>();

			var localTaskSource = eventsTaskSource;

			//call method to handle permission
			PermissionUtils.RequestPermissions((isGranted) =>
			{
				var events = new List<CalendarEvent>();

				if (isGranted)
				{
					long calId = GetCalendarId(cal);
					if (calId == -1)
					{
						localTaskSource.TrySetResult(events);
						return;
					}

					var cursor = ContentResolver.Query(CalendarContract.Events.ContentUri, EventProjection, $"{CalendarContract.Events.InterfaceConsts.CalendarId}=?", new[] { calId.ToString() }, null);

					if (!(cursor is null)
					    && cursor.Count > 0
					    && cursor.MoveToFirst())
					{
						do
						{
							events.Add(EventFromCursor(cursor));
						} while (cursor.MoveToNext());
					}
				}

				localTaskSource.TrySetResult(events);
			},
			Manifest.Permission.ReadCalendar, Manifest.Permission.WriteCalendar);

			//return the task of our TaskCompletionSource
			return localTaskSource.Task;
		}

		/// <summary>
		/// Requires permission already granted and a matching calendar; deletes the calendar's
		/// events first and deletes the calendar row only when every event delete reported success.
		/// </summary>
		public async Task<bool> RemoveCalendar(Calendar cal)
		{
			if (!PermissionUtils.HasPermissionAll(GetContext(),
				Manifest.Permission.ReadCalendar, Manifest.Permission.WriteCalendar))
			{
				return false;
			}

			long calendarId = GetCalendarId(cal);

			if (calendarId == -1)
			{
				return false;
			}

			var external_ids = (await GetEvents(cal)).AsNotNull().Select(x => x.external_id).ToList();

			var remove = await RemoveEvents(cal, external_ids);

			if (remove)
			{
				var uri = Uri.Parse("content://com.android.calendar/calendars");
				ContentResolver.Delete(uri, "_id=?", new string[] { calendarId.ToString() });

				remove = true;
			}

			return remove;
		}

		/// <summary>
		/// Deletes the event row by _id and reports true without checking how many rows went;
		/// event_id must be numeric or Convert.ToInt64 throws, and cal is not used.
		/// </summary>
		public Task<bool> RemoveEvent(Calendar cal, string event_id)
		{
			long eventID = Convert.ToInt64(event_id);
			if (ContentUris.WithAppendedId(CalendarContract.Events.ContentUri, eventID) != null)
			{				
				ContentResolver.Delete(CalendarContract.Events.ContentUri, "_id=?", new string[] { eventID.ToString() });
				return Task.FromResult(true);
			}
			return Task.FromResult(false);
		}

		/// <summary>
		/// Skips invalid ids and ANDs each result, so one false makes the result false while the
		/// remaining deletes still run; an empty list gives true.
		/// </summary>
		public async Task<bool> RemoveEvents(Calendar cal, List<string> event_ids)
		{
			var successCount = true;
			foreach (var eventID in event_ids.AsNotNull())
			{
				if (eventID.IsValid())
				{
					successCount &= await RemoveEvent(cal, eventID);
				}
			}

			return successCount;
		}

		/// <summary>
		/// True when Update changed at least one row; false when nothing matched or an exception
		/// occurred.
		/// </summary>
		public Task<bool> UpdateEvent(Calendar cal, CalendarEvent calEvent)
		{
			return Task.FromResult(Update(cal, calEvent) >= 0);
		}

		/// <summary>
		/// Opens the event in the device calendar app with a view intent on its events URI, after
		/// checking the inputs and confirming through GetEvent that the event exists.
		/// </summary>
		public async Task<bool> ShowEvent(Calendar cal, string event_id)
		{
			if (GetContext() is null
				|| cal is null
			    || !cal.external_id.IsValid()
			    || !event_id.IsValid())
			{
				return false;
			}

			var evt = await GetEvent(cal, event_id);

			if (evt is null)
			{
				return false;
			}

			var calID = Convert.ToInt64(event_id);
			Uri uri = ContentUris.WithAppendedId(CalendarContract.Events.ContentUri, calID);
			Intent intent = new Intent(Intent.ActionView);
			intent.SetData(uri);
			GetContext().StartActivity(intent);

			return true;
		}

		/// <summary>
		/// Accepts any valid string containing the authority of the events content URI.
		/// </summary>
		public bool IsEventScheme(string scheme)
		{
			return scheme.IsValid()
			       && scheme.Contains(global::Android.Provider.CalendarContract.Events.ContentUri.Authority);
		}

		/// <summary>
		/// Turns a calendar-provider URI back into a CalendarEvent, blocking on GetCalendars and
		/// GetEvent; the default calendar must exist, and any exception is tracked and yields null.
		/// </summary>
		public CalendarEvent GetEventScheme(string scheme)
		{
			try
			{
				if(!IsEventScheme(scheme))
				{
					return null;
				}

				var calendars = GetCalendars().Result;
				var cal = calendars.HasItems() ? calendars.First() : null;
				if (cal is null)
				{
					return null;
				}

				// ParseId reads the last path segment as a number; a URI ending in /events/42
				// gives 42.
				var event_id = global::Android.Content.ContentUris.ParseId(global::Android.Net.Uri.Parse(scheme));
				if (event_id < 0)
				{
					return null;
				}

				var calendarEvent = GetEvent(cal, event_id.ToString()).Result;
				return calendarEvent;
			}
			catch (Exception ex)
			{
				ex.TrackHandledException();
			}

			return null;
		}

		#region Helpers

		private global::Android.Content.Context GetContext()
		{
			return context ?? MainActivity.CONTEXT;
		}

		#endregion
	}
}
