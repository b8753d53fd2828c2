/*
 * Base for actions on a SurveySummaryModel, such as ActionUnArchiveSurvey.
 */
using Xamarin.Forms;

namespace talraRel.Helpers
{
	public abstract class SurveySummaryAction : ContextAction<SurveySummaryModel>
	{
	}
}
