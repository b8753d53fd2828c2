/*
 * Holds the server's update-check reply, read by Newtonsoft.Json, along with fields marked
 * JsonIgnore that stay null after deserialization until something assigns them. The Has*
 * predicates let callers decide whether to refresh or to notify. ShowNotice merges this reply's
 * revoked assignments with those stored on App.Surveys and filters them. It then builds one alert,
 * records each survey/place pair in the static SurveyListModel.expired_survey_places, and clears
 * and saves the stored list. IsAlreadyNotified reads that same shared list, so pairs recorded by
 * one ShowNotice call are skipped by later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class CheckUpdatesModel
    {
        public List<string> updated_survey_ids { get; set; }
        public List<string> same_store_notices;
        public List<string> revision_request_ids { get; set; }
        public List<string> request_upload_assignment_ids { get; set; }

        public List<AssignmentSummaryModel> revoked_assignments { get; set; }

        public List<AssignmentSummaryModel> new_assignments { get; set; }

        public List<AssignmentOfferSummaryModel> active_offers { get; set; }
        public List<AssignmentOfferSummaryModel> request_clusters { get; set; }

        public List<SurveySummaryModel> unpublished_surveys { get; set; }
        public bool allow_work_today_request { get; set; }

        public TimeSpan work_today_recurrence_time { get; set; }
        public bool show_install_merch_message { get; set; }

        /// <summary>
        /// Because of JsonIgnore and the empty constructor, this stays null unless assigned after
        /// deserialization; HasNotice, HasUpdates and ShowNotice all read it.
        /// </summary>
        [JsonIgnore]
        public List<SurveySummaryModel> unpublished_surveys_deleted { get; set; }

        [JsonIgnore]
        public static List<Tuple<string, string>> expired_survey_places { get; set; }
        public List<string> revoked_survey_ids { get; set; }

        /// <summary>
        /// Only the ids arrive in JSON; these summaries are not deserialized, and they are what
        /// HasNotice and ShowNotice read.
        /// </summary>
        [JsonIgnore]
        public List<SurveySummaryModel> revoked_surveys { get; set; }
        public bool force_logs_upload { get; set; }
        public DefaultAppSettings default_app_settings { get; set; }

        public bool payout_available { get; set; }

        public CheckUpdatesModel()
        {
        }

        /// <summary>
        /// Narrower than HasUpdates: new assignments and deleted unpublished surveys don't count
        /// here.
        /// </summary>
        public bool HasSurveyUpdates()
        {
            return updated_survey_ids.HasItems() || revoked_assignments.HasItems();
        }

        /// <summary>
        /// Also counts revoked assignments kept on App.Surveys from an earlier check, so this can
        /// be true when the reply itself has none. ShowNotice filters further, so a true result
        /// doesn't guarantee an alert.
        /// </summary>
        public bool HasNotice()
        {
            return (revoked_assignments.HasItems() ||
                    unpublished_surveys_deleted.HasItems() ||
                    revoked_surveys.HasItems() || 
                    (App.Surveys != null && App.Surveys.revoked_assignments.HasItems())
            );
        }
        
        public bool HasUpdates()
        {
            return (
                   updated_survey_ids.HasItems() ||
                   revoked_assignments.HasItems() ||
                   new_assignments.HasItems() ||
                   unpublished_surveys_deleted.HasItems()
            );
        }
        
        /// <summary>
        /// False when App.Responses isn't loaded. Otherwise it is true if any requested revision id
        /// has no local response. For example, ids [a, b] with only a stored gives true.
        /// </summary>
        public bool HasNewRevisions()
        {
            if (App.Responses == null || !revision_request_ids.HasItems()) return false;
            return revision_request_ids.Any(x => !App.Responses.ContainsResponseById(x));
        }

        public async Task ShowNotice(Page page)
        {

                // Starts from the stored revoked list, or an empty one, and unions in this
                // reply's. Union drops duplicates under the model's default equality.
                var revokedAssignments = App.Surveys?.revoked_assignments ?? new List<AssignmentSummaryModel>();
                if (revoked_assignments.HasItems())
                {
                    revokedAssignments = revokedAssignments.AsNotNull().Union(revoked_assignments).ToList();
                }

                if (App.Surveys != null && App.Surveys.manually_revoked_assignments.HasItems())
                {
                    // Manually revoked assignments are removed by SimpleComparer's matching, so
                    // they don't appear in this alert.
                    revokedAssignments = revokedAssignments.AsNotNull().Except(App.Surveys.manually_revoked_assignments, new AssignmentSummaryModel.SimpleComparer()).ToList();
                }

                var expiredSurveys = new List<SurveySummaryModel>();
                if (unpublished_surveys_deleted.HasItems())
                {
                    // Deleted unpublished surveys and revoked surveys are merged, and Comparer
                    // keeps one entry per survey_id.
                    expiredSurveys = expiredSurveys.AsNotNull().Union(unpublished_surveys_deleted,
                        new SurveySummaryModel.Comparer()).ToList();
                }

                if (revoked_surveys.HasItems())
                {
                    expiredSurveys = expiredSurveys.AsNotNull().Union(revoked_surveys,
                        new SurveySummaryModel.Comparer()).ToList();
                }

                expiredSurveys.RemoveAll(x => string.IsNullOrEmpty(x.title));

                //remove any revoked assignment that doesn't have a title because the survey may or may not be revoked
                revokedAssignments.RemoveAll(x => string.IsNullOrEmpty(x.title) || IsAlreadyNotified(x.survey_id, x.place_id));

                // Both filters need the local survey list and are skipped when it isn't loaded. In
                // the second filter, a revocation is dropped when new_assignments has the same
                // survey and place with a time equal or later. Because of >=, a tie also counts as
                // superseded.
                if (App.Surveys != null && App.Surveys.surveys != null)
                {
                    //remove from expired surveys
                    //because the survey still exists which is confusing
                    expiredSurveys.RemoveAll(x => App.Surveys.surveys.Any(s => s._id == x.survey_id));

                    //remove from revoked assignments if we have a more recent offer
                    revokedAssignments.RemoveAll(x =>
                        new_assignments.AsNotNull().Any(a =>
                            a.place_id == x.place_id && a.survey_id == x.survey_id && a.time.CompareTo(x.time) >= 0));
                }

                //nothing new to notify about
                if (!revokedAssignments.HasItems())
                {
                    // No alert is shown. The stored list is cleared so it won't be rebuilt next
                    // time, but unlike the end of the method Save isn't called.
                    App.Surveys?.revoked_assignments?.Clear();
                    return;
                }

                // Requested assignments get no alert line, but they are still recorded in
                // expired_survey_places below.
                var requested_assignments = revokedAssignments.AsNotNull().Where(x => x.is_requested).ToList();
                revokedAssignments = revokedAssignments.AsNotNull().Except(requested_assignments).ToList();

                var notifications = new List<Tuple<string, List<string>>>();
                // The heading's plural follows the assignment count, while the message's "is/are"
                // follows the distinct title count. Two assignments with one shared title give
                // "Assignments" with "is".
                if (revokedAssignments.HasItems())
                {
                    notifications.Add(new Tuple<string, List<string>>(
                        $"Assignment{(revokedAssignments.Count > 1 ? "s" : "")}",
                        revokedAssignments.Select(x => x.title).Distinct().ToList()));
                }

                var title = new StringBuilder();
                var message = new StringBuilder();
                // Joins headings as "A, B and C Removed": a comma before every join but the last,
                // " and " before the last, and " Removed" after the final heading. Message blocks
                // are separated by a blank line. With one entry of two titles, the title is
                // "Assignments Removed" and the message is "The following assignments are no
                // longer available:" followed by both titles.
                for (int i = 0; i < notifications.Count; i++)
                {
                    var n = notifications[i];
                    title.Append(n.Item1);
                    if (i + 1 < notifications.Count)
                    {
                        if (i + 2 < notifications.Count)
                        {
                            title.Append(", ");
                        } else
                        {
                            title.Append(" and ");
                        }
                    } else
                    {
                        title.Append(" Removed");
                    }
                    message.Append($"The following {n.Item1.ToLower()} {(n.Item2.Count > 1 ? "are" : "is")} no longer available:\n\n");
                    for (int j = 0; j < n.Item2.Count; j++)
                    {
                        message.Append(n.Item2[j] + "\n");
                    }
                    if (i + 1 < notifications.Count)
                    {
                        message.Append("\n");
                    }
                }

                // Created on first use. Shown and requested assignments whose ids both pass
                // IsValid are appended, so IsAlreadyNotified skips them on later calls.
                SurveyListModel.expired_survey_places = SurveyListModel.expired_survey_places ??
                                                        new List<Tuple<string, string>>();
                SurveyListModel.expired_survey_places.AddRange(revokedAssignments.AsNotNull().Concat(requested_assignments.AsNotNull())
                    .Where(x => x.survey_id.IsValid() && x.place_id.IsValid())
                    .Select(x => new Tuple<string, string>(x.survey_id, x.place_id)));
                // If every remaining assignment was requested, there are no notifications and no
                // alert is shown. The pairs are still recorded and the stored list still cleared.
                if (!string.IsNullOrEmpty(title.ToString()) && !string.IsNullOrEmpty(message.ToString()))
                {
                    await page.DisplayAlert(title.ToString(), message.ToString(), "Okay", true);
                }
                if (App.Surveys != null)
                {
                    // Clearing and then saving keeps HasNotice and the next ShowNotice from
                    // rebuilding this same notice from App.Surveys.
                    App.Surveys.revoked_assignments?.Clear();
                    await App.Surveys.Save(true, false, null, "show_notice");
                }
        }

        bool IsAlreadyNotified(string survey_id, string place_id)
        {
            // A pair with either id failing IsValid never counts as notified, so such assignments
            // are never filtered out here.
            return survey_id.IsValid() && place_id.IsValid() && SurveyListModel.expired_survey_places.AsNotNull().Any(x => x.Item1 == survey_id && x.Item2 == place_id);
        }
    }
}
