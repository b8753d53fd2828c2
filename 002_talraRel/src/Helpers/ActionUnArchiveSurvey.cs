/*
 * Unarchive action for survey summaries: it is available whenever a survey_id is present, and its
 * result is whatever App.Api.UnArchiveSurvey returns.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionUnArchiveSurvey : SurveySummaryAction
	{
		public ActionUnArchiveSurvey()
		{
			action = "UnArchive";
		}

		public override bool IsActionAvailable(SurveySummaryModel context) => !string.IsNullOrEmpty(context?.survey_id);

		public override async Task<bool> OnActionSelected(SurveySummaryModel context, ContentPage page) => await App.Api.UnArchiveSurvey(context.survey_id);
	}
}
