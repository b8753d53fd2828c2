using Survey.Helper;
using Survey.TransitionLogic;
using Xamarin.Forms;
using talraRel.Controls;
using Text = talraRel.Controls.Text;
using DatePicker = talraRel.Controls.DatePicker;
using talraRel.Standard.Components;

namespace talraRel.Standard.Pages.User{
    /// <summary>
    /// Receives the UserModel a registration step works on.
    /// </summary>
    public interface IRegisterStepCallback{
        void SetModel(UserModel model);
    }
}
