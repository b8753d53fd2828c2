/*
 * Shows the places whose extensions were denied in the shared survey-place layout, passing a null
 * list when App.Surveys is null.
 */
using NControl.Abstractions;
using Xamarin.Forms;

namespace talraRel
{
	public class ExtensionsDeniedPage : SurveyPlacePage
	{
		public ExtensionsDeniedPage () : base("Extensions", "Extensions Denied", "The following places have extensions that have been denied. If you are no longer able to complete these assignments before the deadline, please remove the assignments.", "Tap A Place to Show the Menu", App.Surveys?.extension_denied_survey_places)
		{
		}
	}
}
