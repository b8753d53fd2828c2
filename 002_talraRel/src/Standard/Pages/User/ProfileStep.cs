/*
 * Provides the base types for steps in a multi-step user flow. SeriesStep holds a step's display
 * text, its view and a completion event that subclasses raise through StepFinished. ProfileStep
 * adds the hosting page, a callback, the mode flags and the pair of original and edited user
 * models. Its RegisterUser sends the edited model for registration and, on a logged-in result,
 * stores credentials and passes the result to the callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using talraRel.Helpers;
using CarouselView.FormsPlugin.Abstractions;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public abstract class ProfileStep : SeriesStep<UserModel>
    {
        public IRegisterStepCallback callback { get; set; }
        public CustomPage page { get; set; }
        public bool isProfile { get; set; }
        public UserModel changeModel { get; set; }
        public UserModel originalModel { get; set; }
        public bool shouldRegister { get; set; }
        public bool disableScrollView { get; set; }

        public ProfileStep(bool isProfile, bool shouldRegister)
        {
            this.isProfile = isProfile;
            this.shouldRegister = shouldRegister;
        }

        /// <summary>
        /// Returns true only when the response reports a logged-in user; otherwise it shows the
        /// server's error message, or a connection hint when there is none.
        /// </summary>
        protected async Task<bool> RegisterUser()
        {
            TrackingHelper.TrackEvent("Registration", "RegisterUser", "Requested");
            changeModel?.UpdateAppInfo();
            var result = await API.RequestRegister(changeModel);
            if (result?.IsLoggedIn() == true)
            {
                try
                {
                    // The stored credentials come from App.User, not from result. Any exception
                    // while storing them is tracked as a warning and does not fail the
                    // registration.
                    App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
                    Dictionary<
                        string,
                        string> loginDetails = new Dictionary<
                        string,
                        string>()
                    {
                        { "user_id", App.User._id },
                        { "token", App.User.token }
                    };
                    App.DeviceInfo.StoreCredentials(loginDetails);
                    // Written only while empty, so the version of the first successful
                    // registration is kept.
                    if (string.IsNullOrEmpty(Settings.FirstLoggedInVersion))
                        Settings.FirstLoggedInVersion = App.Version;
                }
                catch (Exception e)
                {
                    TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                }

                this.callback?.SetModel(result);
                return true;
            }
            else
            {
                TrackingHelper.TrackEvent("Registration", "RegisterUser", "InternetFailed");
                await this.page.DisplayAlert("Registration Failed", !string.IsNullOrEmpty(result?.error_message) ? result?.error_message : "Please check your internet connection and then try again.", "Okay");
                return false;
            }
        }
    }

    public abstract class SeriesStep<T>
    {
        public delegate void StepFinishedDelegate(bool shouldContinue);
        public event StepFinishedDelegate OnStepFinished;

        public string accent { get; protected set; }
        public string title { get; protected set; }
        public string message { get; protected set; }
        public View view { get; protected set; }

        /// <summary>
        /// Raises the event only when a handler is attached; true asks the listener to continue to
        /// the next step.
        /// </summary>
        protected void StepFinished(bool shouldContinue)
        {
            if (OnStepFinished != null)
            {
                OnStepFinished(shouldContinue);
            }
        }

        /// <summary>
        /// Each concrete step receives the user model here and prepares its own state from it.
        /// </summary>
        public abstract Task Set(T model);
    }
}
