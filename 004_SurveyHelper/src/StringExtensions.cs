/*
 * String predicates, null fallbacks and formatting helpers, including a check for 24-character hex
 * object ids.
 */
using System.Text.RegularExpressions;
using System.Threading;

namespace Survey.Helper
{
    public static class StringExtensions
    {
        public static bool IsEmptyObjectId(this string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "000000000000000000000000";
        }

        public static bool IsValidObjectId(this string value)
        {
            // Requires exactly 24 hex digits in either letter case; shorter, longer or non-hex
            // strings fail.
            return !string.IsNullOrWhiteSpace(value) && new Regex("^[0-9a-fA-F]{24}$").IsMatch(value);
        }

        public static bool IsValid(this string value)
        {
            return value.NotNullOrEmpty();
        }

        public static bool NotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool NotNullOrWhitespace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string OnNull(this string value, string replacement)
        {
            return value == null ? replacement : value;
        }

        public static string OnNullOrEmpty(this string value, string replacement)
        {
            return string.IsNullOrEmpty(value) ? replacement : value;
        }

        public static string OnNullOrWhiteSpace(this string value, string replacement)
        {
            return string.IsNullOrWhiteSpace(value) ? replacement : value;
        }

        public static string CleanHtml(this string value)
        {
            // Strips tags and &nbsp; entities, trims, then collapses each run of two or more
            // whitespace characters to one space. For example, "<p>a</p>  <b>c</b>" gives "a c". A
            // null value throws.
            return Regex.Replace(Regex.Replace(value, @"<[^>]+>|&nbsp;", "").Trim(), @"\s{2,}", " ");
        }

        public static string ToProper(this string value)
        {
            // Underscores become spaces and the text is lower-cased before title-casing with the
            // current thread's culture, so "ORDER_STATUS" gives "Order Status". Blank input is
            // returned unchanged.
            return (string.IsNullOrWhiteSpace(value)) ? value : Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(value.Replace("_", " ").ToLower());
        }

        public static string ToPretty(this string value)
        {
            return value.ToProper();
        }

        public static string[] Split(this string value, char separator)
        {
            return value.Split(new char[] { separator }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public static string[] Split(this string value, string separator)
        {
            // Splits on each character of separator, not on the whole string, and removes empty
            // pieces: "a, b" with ", " gives ["a", "b"]. A null separator becomes an empty array,
            // which splits on whitespace.
            return value.Split(separator.OnNull("").ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
