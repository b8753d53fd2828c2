/*
 * Callback through which a registration step receives a UserModel.
 */
using Survey.Helper;
using Survey.TransitionLogic;
using Xamarin.Forms;
using talraRel.Controls;

namespace talraRel.Standard.Pages.User{
    public interface IRegisterStepCallback{
        void SetModel(UserModel model);
    }
}
