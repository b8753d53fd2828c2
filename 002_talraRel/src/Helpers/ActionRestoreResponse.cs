/*
 * Offers a history-detail action that downloads a past visit's result through
 * App.Api.RestoreResponse. It is offered only when the context allows restore and the visit has a
 * result id.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers
{
    public class ActionRestoreResponse : HistoryDetailAction
    {
        public ActionRestoreResponse()
        {
            action = "Download Assignment";
        }

        public override bool IsActionAvailable(HistoryDetailModel context)
        {
            return context.allowRestore && context.visit != null && !string.IsNullOrEmpty(context.visit?.result_id);
        }

        public override async Task<bool> OnActionSelected(HistoryDetailModel context, ContentPage page)
        {
            var visit = context.visit;

            // This repeats the availability check, so a call made without it returns false instead
            // of passing an empty id.
            if (visit == null || string.IsNullOrEmpty(visit.result_id))
            {
                return false;
            }

            return await App.Api.RestoreResponse(visit.result_id, false, page: page, place_click_reference: "History Page");
        }
    }
}
