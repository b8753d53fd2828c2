/*
 * Gives a popup view an awaitable Task that completes with IsPopupSuccess once OnPopupCompleted is
 * called. Derived classes set the success flag before completing.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public class PopupTaskView : StackLayout
    {
        protected TaskCompletionSource<bool> popupTaskSource = new TaskCompletionSource<bool>();
        private bool _isPopupSuccess;

        public Task<bool> Task => popupTaskSource?.Task;

        public bool IsPopupSuccess
        {
            get { return (_isPopupSuccess); }
            protected set { _isPopupSuccess = value; }
        }

        public void OnPopupCompleted()
        {
            // Only a still-pending task is completed, so repeated calls keep the first result.
            if (popupTaskSource?.Task != null &&
                !popupTaskSource.Task.IsCompleted &&
                !popupTaskSource.Task.IsCanceled &&
                !popupTaskSource.Task.IsFaulted)
            {
                popupTaskSource.TrySetResult(IsPopupSuccess);
            }
        }
    }
}
