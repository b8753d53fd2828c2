/*
 * Lists the user's requested places, with a description explaining the wait-listed status, and
 * passes App.Surveys' requested list directly to the shared survey-place layout.
 */
using NControl.Abstractions;
using Xamarin.Forms;

namespace talraRel
{
	public class RequestedSurveyPlacesPage : SurveyPlacePage
	{
		public RequestedSurveyPlacesPage () : base("Requested Jobs", "Requested", "These places have been requested by you. If the status shows as \"Requested (Wait Listed)\", this means that someone else is already assigned and you are a part of the wait list for that project/store.", "Choose a store", App.Surveys.requested_survey_places)
		{
		}
	}
}
