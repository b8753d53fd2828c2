/*
 * Offers a history-detail action that reopens an unfinished response. It is available only while
 * the context's response is still held in App.Responses. Selecting it pushes the linear or
 * non-linear response page.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers
{
    public class ActionContinueResponse : HistoryDetailAction
    {
        public ActionContinueResponse()
        {
            action = "Continue Assignment";
        }

        public override bool IsActionAvailable(HistoryDetailModel context)
        {
            // This is null-safe on context and App.Responses, so a missing list or response gives
            // false instead of throwing.
            return context?.response != null && App.Responses != null && App.Responses.Contains(context.response);
        }

        public override async Task<bool> OnActionSelected(HistoryDetailModel context, ContentPage page)
        {
            var survey = context.response;

            // With no page, nothing is pushed, but true is still returned.
            if (page != null)
            {
                if (survey.is_linear)
                {
                    await page.Navigation.PushAsync(new ResponsePage_Linear(survey), App.ShouldAnimate);
                }
                else
                {
                    await page.Navigation.PushAsync(new ResponsePage(survey), App.ShouldAnimate);
                }
            }

            return true;
        }
    }
}
