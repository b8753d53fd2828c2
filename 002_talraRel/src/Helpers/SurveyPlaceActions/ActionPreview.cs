/*
 * Opens read-only views of a survey before work starts: a preview of its questions, or example
 * responses from other submissions. A null tab type is returned for both.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionPreview : SurveyPlaceAction
    {
        public override Type tab_type => null;

        public ActionPreview()
        {
            action = "Preview";
        }

        /// <summary>
        /// Preview is not offered for linear surveys or once a response exists.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return !surveyPlace.survey.disable_preview && !surveyPlace.survey.is_linear && surveyPlace.response == null;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            await page.Navigation.PushAsync(new SurveyPreviewPage(surveyPlace.survey, surveyPlace.place), App.ShouldAnimate);
            return false;
        }
    }

    public class ActionViewExampleResponses : SurveyPlaceAction
    {
        public ActionViewExampleResponses()
        {
            action = "View Example Responses";
        }

        public override Type tab_type => null;

        /// <summary>
        /// Offered when at least one example result has a valid URL.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.survey.example_results.HasItems() && surveyPlace.survey.example_results.Any(x => x.url.IsValid());
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            // More than one example goes to a summary page with every result. A single example
            // opens directly in a web page, and its URL is valid because availability requires a
            // valid one.
            if (surveyPlace.survey.example_results.AsNotNull().Count() > 1)
            {
                await page.Navigation.PushAsync(new ExampleResponseSummaryPage(surveyPlace.survey.example_results), App.ShouldAnimate);
            }
            else if (surveyPlace.survey.example_results?.FirstOrDefault() is ExampleResultModel result)
            {
                TrackingHelper.TrackEvent("ExampleResponse", "View", "ActionPreview", new System.Collections.Generic.Dictionary<string, string>{
                        { "survey_id", result.survey_id },
                        { "response_id", result.result_id }
                });

                await page.Navigation.PushAsync(new WebPage(result.url, result.title, false, result.description) { BackgroundColor = UI.White }, App.ShouldAnimate);
            }

            return false;
        }
    }
}
