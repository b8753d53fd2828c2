/*
 * Always offered. It opens the survey page with both flags false and uses the project popup tab as
 * its tab type.
 */
using Xamarin.Forms;
using System.Threading.Tasks;
using System;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionProjectInfo : SurveyPlaceAction
    {
        public override Type tab_type => typeof(ProjectPopupTab);

        public ActionProjectInfo()
        {
            action = "Project Info";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return true;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            await page.Navigation.PushAsync(new SurveyPage(surveyPlace.survey, false, false), App.ShouldAnimate);

            return false;
        }
    }
}
