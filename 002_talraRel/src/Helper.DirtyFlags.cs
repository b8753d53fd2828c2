/*
 * Small extension helpers: distinct-by-key filtering, a null-tolerant integer sum, day/hour/minute
 * text, filter and position checks, and a UTC age string. The DisplayAlert overloads wrap
 * Xamarin.Forms page alerts. When asked, they record the shown message or the chosen button as a
 * UserNoteModel sent through App.Api.LogLocalNotification. The user id comes from App.User, or
 * from a loaded UserModel when that is null.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using PCLStorage;
using Newtonsoft.Json;

namespace talraRel
{
    public static class Compare
    {
        public static IEnumerable<T> DistinctBy<T, TIdentity>(this IEnumerable<T> source, Func<T, TIdentity> identitySelector)
        {
            // Enumerable.Distinct yields the first element of each group that shares a key.
            return source.Distinct(By(identitySelector));
        }

        public static IEqualityComparer<TSource> By<TSource, TIdentity>(Func<TSource, TIdentity> identitySelector)
        {
            return new DelegateComparer<TSource, TIdentity>(identitySelector);
        }

        class DelegateComparer<T, TIdentity> : IEqualityComparer<T>
        {
            private readonly Func<T, TIdentity> identitySelector;

            public DelegateComparer(Func<T, TIdentity> identitySelector)
            {
                this.identitySelector = identitySelector;
            }

            public bool Equals(T x, T y)
            {
                // This resolves to static object.Equals, so two null keys compare equal and a null
                // key never equals a non-null one.
                return Equals(identitySelector(x), identitySelector(y));
            }

            public int GetHashCode(T obj)
            {
                return identitySelector(obj).GetHashCode();
            }
        }

        public static int Sum(this int[] intArray)
        {
            // A null array sums to 0.
            intArray = intArray ?? new int[0];
            int result = 0;
            foreach (int i in intArray)
            {
                result += i;
            }
            return result;
        }

        public static string ToDHMString(this TimeSpan span)
        {
            string result = "";
            // Example: 1 day, 2 hours, 0 minutes gives "1 day 2 hours". Seconds are dropped, so a
            // span under one minute, or a negative span, gives an empty string.
            if (span.Days > 0)
            {
                result = string.Concat(result, " ", span.Days, " day");
                if (span.Days != 1)
                {
                    result += "s";
                }
            }
            if (span.Hours > 0)
            {
                result = string.Concat(result, " ", span.Hours, " hour");
                if (span.Hours != 1)
                {
                    result += "s";
                }
            }
            if (span.Minutes > 0)
            {
                result = string.Concat(result, " ", span.Minutes, " minute");
                if (span.Minutes != 1)
                {
                    result += "s";
                }
            }
            return result.Trim();
        }

        public static bool IsFiltered(this List<ShiftModel> filters, string categoryTitle)
        {
            // Only the first entry with a matching title counts, and null entries are skipped. An
            // unknown title reads as not filtered.
            var item = filters.FirstOrDefault(x => x != null && x.title == categoryTitle);
            return item != null && item.collapsed;
        }

        public static bool IsValid(this Position position)
        {
            // A zero latitude or longitude counts as invalid, which also rejects points on the
            // equator or the prime meridian.
            return position != null && position.Latitude != 0 && position.Longitude != 0;
        }

        public static async System.Threading.Tasks.Task<bool> DisplayAlert(
            this Xamarin.Forms.Page page,
            string title,
            string message,
            string accept,
            string cancel,
            bool logOnAccept = false,
            bool logOnCancel = false,
            string override_text = null)
        {
            // override_text changes only the logged text; the dialog still shows message.
            var log_message = string.IsNullOrEmpty(override_text) ? message : override_text;
            // With no accept label, a single-button alert is shown, nothing is logged, and the
            // result is always false.
            if (accept == null)
            {
                await page.DisplayAlert(title, message, cancel);
                return false;
            }
            bool res = await page.DisplayAlert(title, message, accept, cancel);
            // res is true when the accept button was pressed; only the flag for the chosen button
            // triggers a note.
            if (res && logOnAccept)
            {
                var api = App.Api;
                var note = new UserNoteModel
                {
                    text = $"In-app alert action:\n{title} - {log_message}, Action: {accept}",
                    note_type = "note",
                    user_id = (App.User ?? await Model.Load<UserModel>())?._id,
                    author = App.GetAppVersionString(App.IsAndroid)
                };
                api.LogLocalNotification(note);
            }
            else if (!res && logOnCancel)
            {
                var api = App.Api;
                var note = new UserNoteModel
                {
                    text = $"In-app alert action:\n{title} - {log_message}, Action: {cancel}",
                    note_type = "note",
                    user_id = (App.User ?? await Model.Load<UserModel>())?._id,
                    author = App.GetAppVersionString(App.IsAndroid)
                };
                api.LogLocalNotification(note);
            }
            return res;
        }

        public static async System.Threading.Tasks.Task DisplayAlert(
            this Xamarin.Forms.Page page,
            string title,
            string message,
            string cancel,
            bool logToUserNotes = false)
        {
            // The note is sent before the dialog is shown, not after it is dismissed.
            if (logToUserNotes)
            {
                var api = App.Api;
                var note = new UserNoteModel
                {
                    text = $"In-app alert message shown:\n{title} - {message}",
                    note_type = "note",
                    user_id = (App.User ?? await Model.Load<UserModel>())?._id,
                    author = App.GetAppVersionString(App.IsAndroid)
                };
                api.LogLocalNotification(note);
            }
            await page.DisplayAlert(title, message, cancel);
        }

        public static string DifferenceUtcString(this DateTime dateTime)
        {
            // Past times give positive values, and TotalSeconds may include a fraction, for
            // example "90.5 Seconds". The Kind of dateTime is not converted before subtracting.
            return $"{(DateTime.UtcNow - dateTime).TotalSeconds} Seconds";
        }
    }
}
