/*
 * Stores timestamped log messages in the logs table of the SQLite database and reads them back
 * grouped by UTC day. Each public method resolves a context (its own or MainActivity.CONTEXT) and
 * gets the database helper from MainActivity. It returns quietly if any step yields null or the
 * database is not open. Write stores UTC ticks and ClearLogs deletes by ticks. GetLogs rebuilds
 * UTC DateTimes from the stored ticks before grouping them by date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Android.Provider;
using Android.Runtime;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.LogHelper_Android))]
namespace talraRel.Android
{
    public class LogHelper_Android : ILogHelper
    {
        /// <summary>
        /// Optional. GetContext falls back to MainActivity.CONTEXT when this is null.
        /// </summary>
        public Context context { get; set; }

        public void ClearLogs(DateTime beforeDate)
        {
            Context localContext = this.GetContext();
            if (localContext == null)
            {
                return;
            }

            SurveyDbHelper dbHelper = this.GetDbHelper();
            if (dbHelper == null)
            {
                return;
            }

            SQLiteDatabase db = dbHelper.WritableDatabase;
            if (db == null)
            {
                return;
            }

            // Define 'where' part of query.
            var ticks = beforeDate.Ticks;

            // Compared against the UTC ticks that Write stores, with beforeDate's ticks used as
            // they are. The comparison is inclusive, so an entry at exactly beforeDate is deleted
            // too.
            string selection = "log_ticks <= ?";
            // Specify arguments in placeholder order.
            string[] selectionArgs = {
                ticks.ToString()
            };

            // Issue SQL statement.
            if (db.IsOpen)
            {
                // Nothing is deleted when the database is not open.
                db.Delete("logs", selection, selectionArgs);
            }
        }

        public List<DailyLog> GetLogs()
        {
            // Create the result
            List<DailyLog> results = new List<DailyLog>();

            Context localContext = this.GetContext();
            if (localContext == null)
            {
                return results;
            }

            SurveyDbHelper dbHelper = this.GetDbHelper();
            if (dbHelper == null)
            {
                return results;
            }

            SQLiteDatabase db = dbHelper.ReadableDatabase;
            if (db == null)
            {
                return results;
            }

            // Do it
            ICursor cursor = null;
            if (db.IsOpen)
            {
                // The query has no ordering, so days and entries keep whatever row order the table
                // returns.
                cursor = db.RawQuery("select * from logs", null);
            }
            // MoveToFirst returns false on an empty table, which leaves the results list empty.
            if (cursor != null && cursor.MoveToFirst())
            {
                Dictionary<DateTime, List<LogEntry>> dayDictionary = new Dictionary<DateTime, List<LogEntry>>();

                int ticksColumn = cursor.GetColumnIndexOrThrow("log_ticks");
                int contentColumn = cursor.GetColumnIndexOrThrow("log_content");

                // The first row is read before the loop because MoveToFirst has already placed the
                // cursor on it.
                AddEntry(dayDictionary, cursor.GetLong(ticksColumn), cursor.GetString(contentColumn));
                while (cursor.MoveToNext())
                {
                    AddEntry(dayDictionary, cursor.GetLong(ticksColumn), cursor.GetString(contentColumn));
                }

                // Produces one DailyLog per distinct UTC date. For example, entries at 23:30 and
                // 00:10 UTC fall on two different days.
                results = dayDictionary.Select(x => new DailyLog() { day = x.Key, entries = x.Value }).ToList();
            }
            if (cursor != null && !cursor.IsClosed)
            {
                cursor.Close();
            }

            return results;
        }

        public void Write(DateTime time, string message)
        {
            Context localContext = this.GetContext();
            if (localContext == null)
            {
                return;
            }

            SurveyDbHelper dbHelper = this.GetDbHelper();
            if (dbHelper == null)
            {
                return;
            }

            SQLiteDatabase db = dbHelper.WritableDatabase;
            if (db == null)
            {
                return;
            }

            // Create DB entry
            ContentValues values = new ContentValues();
            // Stored as UTC ticks so that ClearLogs compares against them and AddEntry reads them
            // back as UTC. A time of unspecified kind is treated as local by ToUniversalTime.
            values.Put("log_ticks", time.ToUniversalTime().Ticks);
            values.Put("log_content", message);
            if (db.IsOpen)
            {
                try
                {
                    // InsertOrThrow makes a failed insert raise an exception that reaches the
                    // catch block.
                    db.InsertOrThrow("logs", null, values);
                }
                catch (System.Exception)
                {
                    // Bytes are divided by 1000 twice to give megabytes; for example,
                    // 2,500,000,000 bytes becomes 2500. A null DeviceInfo leaves the string empty.
                    string availableSpace = $"{App.DeviceInfo?.GetAvailableStorageBytes() / 1000d / 1000d}";
                    string totalSpace = $"{App.DeviceInfo?.GetTotalStorageBytes() / 1000d / 1000d}";
                    string appSpace = $"{App.DeviceInfo?.GetAppStorageBytes() / 1000d / 1000d}";
                    string dbPath = this.GetContext()?.GetDatabasePath(dbHelper.DatabaseName).ToString();

                    var info = new Dictionary<string, string>()
                    {
                        { "AvailableStorageMB", availableSpace },
                        { "TotalStorageMB", totalSpace },
                        { "AppStorageMB", appSpace },
                        { "DatabasePath", dbPath },
                        { "DatabaseVersion", SurveyDbHelper.DatabaseVersion.ToString() },
                        { "HasExternalStoragePermission", PermissionUtils.HasExternalStoragePermission(this.GetContext()).ToString() }
                    };

                    // The failure is reported with storage and database details as extras and is
                    // not rethrown, so the insert error does not reach the caller.
                    TrackingHelper.TrackHandledException(new System.Exception(), extras: info);
                }
            }
        }

        private Context GetContext()
        {
            Context context = this.context != null ? this.context : MainActivity.CONTEXT;
            return context;
        }

        private SurveyDbHelper GetDbHelper()
        {
            Context localContext = this.GetContext();
            if (localContext == null)
            {
                return null;
            }

            SurveyDbHelper dbHelper = MainActivity.RequestDbHelper(localContext);

            return dbHelper;
        }

        //Helper
        private void AddEntry(Dictionary<DateTime, List<LogEntry>> dayDictionary, long timeTicks, string content)
        {
            // Ticks are read back as UTC, matching Write's conversion, so .Date below gives the
            // UTC calendar day.
            DateTime convertedTime = new DateTime(timeTicks, DateTimeKind.Utc);
            DateTime date = convertedTime.Date;
            if (!dayDictionary.ContainsKey(date))
            {
                dayDictionary[date] = new List<LogEntry>();
            }
            dayDictionary[date].Add(new LogEntry() { timestamp = convertedTime, message = content });
        }
    }
}
