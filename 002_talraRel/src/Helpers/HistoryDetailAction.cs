/*
 * Shared base that binds ContextAction to HistoryDetailModel for the history-detail actions.
 */
using Xamarin.Forms;

namespace talraRel.Helpers
{
    public abstract class HistoryDetailAction : ContextAction<HistoryDetailModel>
    {
        protected HistoryDetailAction()
        {
        }
    }
}
