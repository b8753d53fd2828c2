/*
 * Sends error and event reports to App Center Crashes and Analytics, and mirrors events to
 * App.GAHelper. The exception overloads all end in the one that takes an extras dictionary and
 * attaches the current user's id. The event overloads build an Analytics event name from category,
 * action and an optional label. The GAHelper call receives either caller-supplied metrics or
 * custom dimensions converted from the extras dictionary by key name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public static class TrackingHelper
    {

        /// <summary>
        /// Only three underlying values exist; the mixed-case names are aliases, so High equals
        /// ERROR, and Moderate and Medium both equal WARNING.
        /// </summary>
        public enum ExceptionSeverity { WARNING, ERROR, CRITICAL, Warning = WARNING, Moderate = WARNING, Medium = WARNING, High = ERROR, Error = ERROR, Critical = CRITICAL };

        /// <summary>
        /// Tracks a handled exception with severity.
        /// </summary>
        /// <param name="e">Exception.</param>
        /// <param name="s">Severity.</param>
        public static void TrackHandledException(this Exception e, ExceptionSeverity s = ExceptionSeverity.WARNING)
        {
            // The user id is null when App.User is null; because this dictionary already holds
            // user_id, the extras overload's check leaves it as is.
            TrackHandledException(e, new System.Collections.Generic.Dictionary<string, string>{
{ "user_id",App.User?._id},
            }, s);
        }

        /// <summary>
        /// Tracks a handled exception with severity.
        /// </summary>
        /// <param name="e">Exception.</param>
        /// <param name="s">Severity.</param>
        public static void TrackHandledException(
            this Exception e,
            Dictionary<string, string> extras,
            ExceptionSeverity s = ExceptionSeverity.WARNING)
        {
            // The caller's dictionary is changed in place. The key is added only when HasItems
            // reports entries, there are fewer than 20 and user_id is absent; the ContainsKey test
            // avoids the exception Dictionary.Add throws on a duplicate key.
            if (extras.HasItems() && extras.Count < 20 && !extras.ContainsKey("user_id"))
            {
                extras.Add("user_id", App.User?._id);
            }
            Crashes.TrackError(e, extras);
        }


        /// <summary>
        /// Tracks a handled exception with severity.
        /// </summary>
        /// <param name="errorMessage">Error message.</param>
        /// <param name="s">Severity.</param>
        public static void TrackHandledException(string errorMessage, ExceptionSeverity s = ExceptionSeverity.WARNING)
        {
            TrackHandledException(
                new Exception(errorMessage),
                new Dictionary<string, string>
                { {
                        "user_id",App.User?._id
                    }
                },
                s);
        }

        public static void TrackEvent(string name, Dictionary<string, string> extras = null)
        {
            Analytics.TrackEvent(
                name,
                extras
            );
        }

        public static void TrackEvent(string category, string action, string label,
                                      Dictionary<string, string> extras = null,
                                      int number = 0,
                                      CustomMetric[] met = null)
        {

            // The label goes into the Analytics event title only when IsValid accepts it.
            TrackEvent(category,
                       action,
                       label,
                       label.IsValid(),
                       extras, number, met);
        }

        public static void TrackEvent(string category, string action,
                                      string label,
                                      bool use_label_in_title,
                                      Dictionary<string, string> extras = null,
                                      int number = 0, CustomMetric[] met = null)
        {
            // Supplied metrics replace the extras-based dimensions in the GA call; the extras
            // still go to Analytics in both cases.
            if (met != null)
            {
                App.GAHelper?.TrackEvent(category, action, label, number, met);
            }
            else
            {
                App.GAHelper?.TrackEvent(category, action, label, number, extras.ToCustomDimensions());
            }

            // Example: category "Survey", action "Open", label "Start" gives the title "Survey
            // Open Start", or "Survey Open" when use_label_in_title is false.
            Analytics.TrackEvent(
                use_label_in_title ? $"{category} {action} {label}" : $"{category} {action}",
                extras
            );
        }

        /// <summary>
        /// Returns an empty array when the dictionary has no items; pairs whose key is not
        /// recognised map to null and are filtered out.
        /// </summary>
        static CustomDimension[] ToCustomDimensions(this Dictionary<string, string> dict)
        {
            return
                dict.HasItems() ?
                dict
                .Select(x => x.ToCustomDimension())
                .Where(x => x != null)
                .ToArray() : new CustomDimension[0];
        }

        static CustomDimension ToCustomDimension(this KeyValuePair<string, string> pair)
        {
            // Keys are lower-cased before matching, so {"Survey_ID":"42","note":"x"} yields one
            // survey_id dimension with value "42" and drops "note"; a null key falls to default
            // and returns null.
            switch (pair.Key?.ToLower())
            {

                case "survey_id":
                    return new CustomDimension(CustomDimensionType.survey_id, pair.Value);
                case "assignment_id":
                    return new CustomDimension(CustomDimensionType.assignment_id, pair.Value);
                case "place_id":
                    return new CustomDimension(CustomDimensionType.place_id, pair.Value);
                case "response_id":
                    return new CustomDimension(CustomDimensionType.response_id, pair.Value);

                case "page_or_method":
                    return new CustomDimension(CustomDimensionType.page_or_method, pair.Value);
                case "type":
                    return new CustomDimension(CustomDimensionType.type, pair.Value);
                default:
                    return null;
            }
        }
    }
}
