/*
 * Shows recommended places as groups, passing a null flat list and giving the base page
 * App.Surveys' recommended place groups instead.
 */
using NControl.Abstractions;
using Xamarin.Forms;

namespace talraRel
{
	public class RecommendedSurveysPage : SurveyPlacePage
	{
		public RecommendedSurveysPage () : base("Recommended Jobs", "Recommended", "These places have been recommended based on your current location and past assignments.", null, null, App.Surveys.recommended_survey_place_groups)
		{
		}
	}
}
