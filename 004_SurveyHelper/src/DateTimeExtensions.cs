/*
 * Maps a postal code to a time zone id through three prefix tables and uses that id to shift UTC
 * times into local time. GetTimeZoneId normalizes the code, then looks up its first three, then
 * two, then one characters, and the first hit wins. TimeZone turns the id into a TimeZoneInfo, and
 * ToLocalTime converts with it, falling back to an admin zone when the place resolves to UTC.
 * Anything unmatched resolves to "UTC".
 */
using System;
using System.Collections.Generic;

namespace Survey.Helper
{
    /// <summary>
    /// Supplies a zone id that ToLocalTime passes straight to TimeZoneInfo.FindSystemTimeZoneById.
    /// </summary>
    public interface ITimeZone
    {
        string time_zone { get; }
    }
    public interface ITimeZoneZip
    {
        string zip { get; }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// Public names for the same ids the lookup tables use; the tables spell the strings out
        /// rather than referring to these constants.
        /// </summary>
        public const string
            NST = "Newfoundland Standard Time",
            AST = "Atlantic Standard Time",
            EST = "Eastern Standard Time",
            CST = "Central Standard Time",
            MST = "Mountain Standard Time",
            PST = "Pacific Standard Time",
            AZ = "US Mountain Standard Time",
            AK = "Alaskan Standard Time",
            HI = "Hawaiian Standard Time";

        /// <summary>
        /// Three-character prefixes are checked first, so they override the shorter tables. For
        /// example, "96701" resolves to Hawaiian here even though its two-character prefix "96"
        /// maps to Pacific in TWO.
        /// </summary>
        private static Dictionary<string, string> THREE = new Dictionary<string, string>()
        {
            // Eastern
            {"398", "Eastern Standard Time"}, {"399", "Eastern Standard Time"},
            {"569", "Eastern Standard Time"},

            // Central
            {"325", "Central Standard Time"}, {"570", "Central Standard Time"},
            {"571", "Central Standard Time"}, {"572", "Central Standard Time"},
            {"573", "Central Standard Time"}, {"574", "Central Standard Time"},
            {"575", "Central Standard Time"}, {"576", "Central Standard Time"},

            // Mountain
            {"577", "Mountain Standard Time"},   {"798", "Mountain Standard Time"},
            {"799", "Mountain Standard Time"},   {"831", "Mountain Standard Time"},

            // Pacific
            {"835", "Pacific Standard Time"}, {"838", "Pacific Standard Time"},
            {"839", "Pacific Standard Time"}, {"980", "Pacific Standard Time"},
            {"981", "Pacific Standard Time"}, {"982", "Pacific Standard Time"},
            {"983", "Pacific Standard Time"}, {"984", "Pacific Standard Time"},
            {"985", "Pacific Standard Time"}, {"986", "Pacific Standard Time"},
            {"987", "Pacific Standard Time"}, {"988", "Pacific Standard Time"},
            {"989", "Pacific Standard Time"}, {"990", "Pacific Standard Time"},
            {"991", "Pacific Standard Time"}, {"992", "Pacific Standard Time"},
            {"993", "Pacific Standard Time"}, {"994", "Pacific Standard Time"},

            // Alaska
            {"995", "Alaskan Standard Time"}, {"996", "Alaskan Standard Time"},
            {"997", "Alaskan Standard Time"}, {"998", "Alaskan Standard Time"},
            {"999", "Alaskan Standard Time"},

            // Hawaii
            {"967", "Hawaiian Standard Time"}, {"968", "Hawaiian Standard Time"},

            // Canada
            {"X0A", "Eastern Standard Time"},
            {"X0C", "Central Standard Time"},
            {"X0B", "Mountain Standard Time"},
        };

        /// <summary>
        /// Two-character prefixes are tried only when no three-character entry matched. For
        /// example, "85004" finds no "850" above and resolves through "85" to US Mountain Standard
        /// Time.
        /// </summary>
        private static Dictionary<string, string> TWO = new Dictionary<string, string>()
        {
            // Eastern
            {"30", "Eastern Standard Time"}, {"31", "Eastern Standard Time"},
            {"32", "Eastern Standard Time"}, {"33", "Eastern Standard Time"},
            {"34", "Eastern Standard Time"}, {"40", "Eastern Standard Time"},
            {"41", "Eastern Standard Time"}, {"42", "Eastern Standard Time"},
            {"43", "Eastern Standard Time"}, {"44", "Eastern Standard Time"},
            {"45", "Eastern Standard Time"}, {"46", "Eastern Standard Time"},
            {"47", "Eastern Standard Time"}, {"48", "Eastern Standard Time"},
            {"49", "Eastern Standard Time"},

            // Central
            {"35", "Central Standard Time"}, {"36", "Central Standard Time"},
            {"37", "Central Standard Time"}, {"38", "Central Standard Time"},
            {"39", "Central Standard Time"}, {"50", "Central Standard Time"},
            {"51", "Central Standard Time"}, {"52", "Central Standard Time"},
            {"53", "Central Standard Time"}, {"54", "Central Standard Time"},
            {"55", "Central Standard Time"}, {"56", "Central Standard Time"},
            {"58", "Central Standard Time"}, {"60", "Central Standard Time"},
            {"61", "Central Standard Time"}, {"62", "Central Standard Time"},
            {"63", "Central Standard Time"}, {"64", "Central Standard Time"},
            {"65", "Central Standard Time"}, {"66", "Central Standard Time"},
            {"67", "Central Standard Time"}, {"68", "Central Standard Time"},
            {"69", "Central Standard Time"},

            // Mountain
            {"59", "Mountain Standard Time"}, {"80", "Mountain Standard Time"},
            {"81", "Mountain Standard Time"}, {"82", "Mountain Standard Time"},
            {"83", "Mountain Standard Time"}, {"84", "Mountain Standard Time"},
            {"87", "Mountain Standard Time"}, {"88", "Mountain Standard Time"},

            // Pacific
            {"89", "Pacific Standard Time"}, {"90", "Pacific Standard Time"},
            {"91", "Pacific Standard Time"}, {"92", "Pacific Standard Time"},
            {"93", "Pacific Standard Time"}, {"94", "Pacific Standard Time"},
            {"95", "Pacific Standard Time"}, {"96", "Pacific Standard Time"},
            {"97", "Pacific Standard Time"},

            // Arizona
            {"85", "US Mountain Standard Time"}, {"86", "US Mountain Standard Time"},
        };

        /// <summary>
        /// One-character prefixes are the last resort. For example, "K1A 0B1" misses "K1A" and "K1"
        /// and lands on "K", which is Eastern.
        /// </summary>
        private static Dictionary<string, string> ONE = new Dictionary<string, string>()
        {
            // Eastern
            {"0", "Eastern Standard Time"},
            {"1", "Eastern Standard Time"},
            {"2", "Eastern Standard Time"},

            // Central
            {"7", "Central Standard Time"},

            // Newfoundland
            {"A", "Newfoundland Standard Time"},

            // Canadian provinces
            {"B", "Atlantic Standard Time"}, {"C", "Atlantic Standard Time"},
            {"E", "Atlantic Standard Time"}, {"J", "Eastern Standard Time"},
            {"G", "Eastern Standard Time"}, {"H", "Eastern Standard Time"},
            {"L", "Eastern Standard Time"}, {"K", "Eastern Standard Time"},
            {"M", "Eastern Standard Time"}, {"N", "Eastern Standard Time"},
            {"S", "Central Standard Time"}, {"R", "Central Standard Time"},

            // Mountain
            {"T", "Mountain Standard Time"},

            // Pacific
            {"V", "Pacific Standard Time"}, {"Y", "Pacific Standard Time"}
        };

        /// <summary>
        /// A null object or zip, fewer than five characters after removing spaces and dashes, or no
        /// prefix hit all yield "UTC".
        /// </summary>
        public static string GetTimeZoneId(this ITimeZoneZip @object)
        {
            if (@object == null || @object.zip == null)
            {
                return "UTC";
            }

            var timeZoneId = "UTC";
            // Spaces and dashes are dropped and letters are upper-cased, so "k1a 0b1" and
            // "K1A-0B1" both become "K1A0B1" before matching.
            string substring = @object.zip.Replace(" ", "").Replace("-", "").ToUpper().Trim();

            // The length test is applied after normalization, so "1234" returns "UTC" even though
            // "1" is in ONE.
            if (!string.IsNullOrWhiteSpace(substring) && substring.Length >= 5)
            {
                for (int length = 3; length > 0; length--)
                {
                    // Each pass cuts the already shortened string, so the loop tries three, two
                    // and then one leading characters. The Length checks keep each table to its
                    // own prefix size.
                    substring = substring.Substring(0, length);

                    if (substring.Length == 3 && THREE.ContainsKey(substring))
                    {
                        timeZoneId = THREE[substring];
                        break;
                    }

                    if (substring.Length == 2 && TWO.ContainsKey(substring))
                    {
                        timeZoneId = TWO[substring];
                        break;
                    }

                    if (substring.Length == 1 && ONE.ContainsKey(substring))
                    {
                        timeZoneId = ONE[substring];
                        break;
                    }
                }
            }

            return timeZoneId;
        }

        public static TimeZoneInfo TimeZone(this ITimeZoneZip place)
        {
            // A null place still works, since an extension call on null reaches GetTimeZoneId,
            // which returns "UTC".
            return TimeZoneInfo.FindSystemTimeZoneById(GetTimeZoneId(place));
        }
        /// <summary>
        /// The input is treated as UTC whatever its Kind. The place zone wins, and the admin zone
        /// is used only when the place zone is TimeZoneInfo.Utc; with neither, the date comes back
        /// unchanged.
        /// </summary>
        public static DateTime ToLocalTime(this DateTime date, ITimeZoneZip place, ITimeZone admin = null)
        {
            TimeZoneInfo timeZoneInfo = place.TimeZone();

            // The zones are compared by reference, so the admin fallback depends on the lookup for
            // "UTC" returning the same instance as TimeZoneInfo.Utc.
            if (timeZoneInfo != TimeZoneInfo.Utc)
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), timeZoneInfo);
            }

            if (admin != null && !string.IsNullOrEmpty(admin.time_zone))
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(admin.time_zone));
            }

            return date;
        }
        /// <summary>
        /// Passes a null place, which resolves to UTC, so the conversion uses the admin zone when
        /// that zone is set.
        /// </summary>
        public static DateTime ToLocalTime(this DateTime date, ITimeZone admin)
        {
            return date.ToLocalTime(null, admin);
        }

        /// <summary>
        /// Subtracts the remainder of the tick count modulo the timespan. For example, 10:47:30
        /// with 15 minutes gives 10:45:00. A zero timespan throws DivideByZeroException.
        /// </summary>
        public static DateTime RoundDown(this DateTime datetime, TimeSpan timespan)
        {
            return datetime.AddTicks(-(datetime.Ticks % timespan.Ticks));
        }
    }
}
