/*
 * Collects the stored models, using App's in-memory copies where present and loading the user,
 * survey list and response list otherwise, then awaits a summary for each in turn. Archived
 * responses and the calendar lookup come only from App and are dropped when null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
    /// <summary>
    /// The stored models and a summary of their files: one per model, one per response with its
    /// media, and optionally one for the remaining cached files.
    /// </summary>
    public class DiagnosticsSummaryList
    {
        public IEnumerable<Model> models { get; set; }

        public List<ModelSummary> summary_list { get; set; }

        public static async Task<DiagnosticsSummaryList> Generate(bool includeCache)
        {
            var user = App.User ?? await Model.Load<UserModel>();
            var surveys = App.Surveys ?? await Model.Load<SurveyListModel>();
            var responses = App.Responses ?? await Model.Load<ResponseListModel>(true);

            var result = new DiagnosticsSummaryList
            {
                models = new List<Model> { user, surveys, responses, App.ArchiveResponses, App.CalendarLookup }.Where(x => x != null).ToList(),
                summary_list = new List<ModelSummary>()
            };

            foreach (var model in result.models)
            {
                result.summary_list.Add(await model.GetModelSummary());
            }

            // Each non-null response adds its own summary after the model summaries; a null
            // response list adds none.
            foreach (var response in responses?.responses.AsNotNull().Where(x => x != null) ?? Enumerable.Empty<SurveyModel>())
            {
                result.summary_list.Add(await response.GetModelSummary());
            }

            if (includeCache)
            {
                // Runs last because it is handed every summary built so far.
                result.summary_list.Add(await ModelSummary.GenerateCacheSummary(result.summary_list));
            }

            return result;
        }
    }
}
