/*
 * A password login screen for an email that is already fixed, optionally paired with a code, that
 * sends a login request and reacts to the API's login result events. The constructor builds the
 * controls around the base page's email, code, logo and notifier, and wires the login and reset
 * buttons so each disables the shared controls while its task runs. Appearing subscribes to the
 * API's success and failure events, and Disappearing removes them and cancels the request that
 * DoLogin last started through the shared token source. On success, credentials are stored and the
 * modal page is popped; on failure, the password is cleared and a toast is shown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;

namespace talraRel
{
    public class PasswordPage : LoginBasePage
    {
        /// <summary>
        /// Replaced by each DoLogin call, so Disappearing cancels only the most recent request; it
        /// stays null until the first attempt, which is why it is null-checked.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        CustomEntry txtPassword;

        /// <summary>
        /// The email and code are shown but cannot be edited; an empty code hides the code field
        /// and later makes DoLogin send a request that is not single sign-on.
        /// </summary>
        public PasswordPage(string email, string code = "")
        {
            Title = "Password Login";

            txtEmail.IsEnabled = false;
            txtEmail.Text = email;
            txtCode.IsEnabled = false;
            txtCode.Text = code;
            txtCode.IsVisible = !string.IsNullOrEmpty(code);

            txtPassword = new CustomEntry(Styles.EntryLogin)
            {
                StyleId = "PasswordPage.PasswordText",
                Placeholder = "ENTER YOUR PASSWORD",
                IsPassword = true
            };

            // The field is prefilled only while the remember setting is on; if DeviceInfo is null,
            // pass is null and the field stays empty.
            if (Helpers.Settings.RememberPassword)
            {
                var pass = App.DeviceInfo?.GetStoredValue(StoredValueType.PASSWORD, email);
                if (!string.IsNullOrEmpty(pass))
                {
                    txtPassword.Text = pass;
                }
            }

            var btnLogin = new CustomButton
            {
                StyleId = "PasswordPage.LoginButton",
                Text = "LOGIN",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };

            var btnReset = new CustomButton
            {
                Style = Styles.ButtonInverted,
                Text = "Forgot Your Password?",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };

            // The password, login and reset controls are disabled while DoLogin runs, so a second
            // tap cannot start a parallel request; they are re-enabled once the awaited call
            // returns.
            btnLogin.Command = new Command(async () =>
            {
                btnLogin.IsEnabled = false;
                txtPassword.IsEnabled = false;
                btnReset.IsEnabled = false;

                await DoLogin(txtEmail.Text, txtPassword.Text, txtCode.Text);

                btnLogin.IsEnabled = true;
                txtPassword.IsEnabled = true;
                btnReset.IsEnabled = true;
            });

            var chkRememberPass = new CustomCheckbox
            {
                WidthRequest = 30,
                HeightRequest = 20,
                Checked = Helpers.Settings.RememberPassword
            };
            // The setting is written as soon as the box is toggled, and the constructor reads it
            // the next time this page is built.
            chkRememberPass.CheckedChanged += (sender, e) =>
            {
                Helpers.Settings.RememberPassword = e.Value;
            };

            var lblRememberPass = new CustomLabel(NamedSize.Medium)
            {
                Text = "Remember Password?",
                FontSize = 14,
                TextColor = UI.DarkGrey,
                VerticalTextAlignment = TextAlignment.Center
            };

            var sRemember = new StackLayout
            {
                Padding = new Thickness(0, 5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    chkRememberPass ,
                    lblRememberPass
                }
            };

            // Follows the same disable, await, re-enable pattern as login, so login and reset
            // cannot overlap.
            btnReset.Command = new Command(async () =>
            {
                btnReset.IsEnabled = false;
                btnLogin.IsEnabled = false;
                txtPassword.IsEnabled = false;

                await DoReset(txtEmail.Text);

                btnReset.IsEnabled = true;
                btnLogin.IsEnabled = true;
                txtPassword.IsEnabled = true;
            });

            // Pressing return in the password field runs the same command as the login button,
            // including its disabling of controls.
            txtPassword.Completed += (sender, e) =>
            {
                btnLogin.Command.Execute(null);
            };

            var sMain = new StackLayout
            {
                Children = {
                    logo,
                    btnReset,
                    txtEmail,
                    txtCode,
                    txtPassword,
                    sRemember,
                    btnLogin
                }
            };

            var svMain = new ScrollView
            {
                Padding = new Thickness(10, 0),
                StyleId = "PasswordPage.Content",
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = sMain
            };

            Content = svMain;

            // The handlers are attached on each appearance and detached on each disappearance, so
            // the page reacts to login results only while shown and is not subscribed twice.
            Appearing += (sender, e) =>
            {
                API.OnLoginSuccess += OnLoginSuccess;
                API.OnLoginFailure += OnLoginFailure;

                // Focus goes to the password field only when nothing was prefilled.
                if (txtPassword != null && string.IsNullOrEmpty(txtPassword.Text))
                {
                    txtPassword.Focus();
                }
            };

            Disappearing += (sender, e) =>
            {
                API.OnLoginSuccess -= OnLoginSuccess;
                API.OnLoginFailure -= OnLoginFailure;

                //Cancel login request
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
            };
        }

        /// <summary>
        /// An empty email or password produces a warning and no request. Otherwise the page shows
        /// busy, checks connectivity, builds a UserModel and starts the request. The login outcome
        /// arrives later through OnLoginSuccess or OnLoginFailure, not through this method's
        /// return.
        /// </summary>
        async Task DoLogin(string email, string password, string code)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                txtEmail.Focus();
                notificator.Notify(Plugin.Toasts.ToastNotificationType.Warning, "Invalid Password", "Please enter a valid password and try again.", TimeSpan.FromSeconds(3));
                return;
            }

            UI.Busy(this);

            if (!await UI.ConnectedMsg(this))
            {
                UI.NotBusy(this);
                return;
            }

            // Each optional device field below is set only when its App value is non-empty, so
            // empty values are never sent.
            var user = new UserModel { email = email, password = password };
            user.registration_code = code;

            if (!string.IsNullOrEmpty(App.DeviceToken))
            {
                user.notification_token = App.DeviceToken;
            }

            // The check is on App.Version, but the value sent is the string that
            // GetAppVersionString builds for the current platform.
            if (!string.IsNullOrEmpty(App.Version))
            {
                user.app_version = App.GetAppVersionString(App.IsAndroid);
            }

            if (!string.IsNullOrEmpty(App.DeviceId))
            {
                user.device_id = App.DeviceId;
            }

            if (!string.IsNullOrEmpty(App.DeviceOsVersion))
            {
                user.device_os_version = App.DeviceOsVersion;
            }

            if (!string.IsNullOrEmpty(App.DeviceModel))
            {
                user.device_model = App.DeviceModel;
            }

            // Any non-empty code, for example "A1", marks the request as single sign-on; an empty
            // code marks it as a plain password login.
            var isSingleSignon = !string.IsNullOrEmpty(code);

            cancellationTokenSource = new CancellationTokenSource();
            await API.RequestLogin(user, isSingleSignon, cancellationTokenSource.Token);

            // Busy is cleared after the awaited request returns, whether or not it succeeded;
            // OnLoginSuccess also clears it.
            UI.NotBusy(this);
        }

        /// <summary>
        /// Runs as an event handler, so it is async void and catches and tracks every exception
        /// itself.
        /// </summary>
        public async void OnLoginSuccess()
        {
            try
            {
                if (App.User != null
                    && App.User.IsLoggedIn())
                {
                    // If no device helper has been set yet, one is resolved from the
                    // DependencyService before the user id and token are stored.
                    App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
                    var storedCredentials = new Dictionary<string, string>()
                    {
                        {"user_id", App.User._id},
                        {"token", App.User.token}
                    };
                    App.DeviceInfo.StoreCredentials(storedCredentials);
                }

                UI.NotBusy(this);

                //Track first logged in version
                if (string.IsNullOrEmpty(Helpers.Settings.FirstLoggedInVersion))
                {
                    Helpers.Settings.FirstLoggedInVersion = App.Version;
                }

                // The modal page is popped only while the page is still attached to a parent.
                if (Parent != null)
                {
                    await Navigation.PopModalAsync(App.ShouldAnimate);
                }
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }

        /// <summary>
        /// Does nothing once the page is detached; otherwise it clears the password and shows the
        /// server's message, or a generic one when the message is empty.
        /// </summary>
        public async void OnLoginFailure(string message)
        {
            if (Parent != null)
            {
                txtPassword.Text = "";
                txtPassword.Focus();

                await notificator.Notify(Plugin.Toasts.ToastNotificationType.Error, "Login Failed", string.IsNullOrEmpty(message) ? "Please check your email, enter your password, and then try again." : message, TimeSpan.FromSeconds(6));
            }
        }

        /// <summary>
        /// Needs a non-empty email. The user then picks email or text and confirms before
        /// ResetPassword runs; its second argument, true, requests the text channel.
        /// </summary>
        async Task DoReset(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                await notificator.Notify(Plugin.Toasts.ToastNotificationType.Warning, "Invalid Email", "Please enter a valid email and try again.", TimeSpan.FromSeconds(3));
                return;
            }

            var viaEmail = "Via Email";
            var viaText = "Via Text";
            var cancel = "Cancel";
            var action = await DisplayActionSheet("Do you want to get temporary password via email or text?", cancel, null, viaEmail, viaText);

            // A null result or Cancel ends the flow without any request or message.
            if (!string.IsNullOrEmpty(action) && action != cancel)
            {
                if (await Compare.DisplayAlert(this, "Reset Password", "Are you sure you want to reset your password?", "Yes", "No"))
                {
                    var model = new UserModel { email = email };
                    var hasSent = false;

                    if (action == viaEmail)
                    {
                        hasSent = await App.Api.ResetPassword(model);
                    }
                    else if (action == viaText)
                    {
                        hasSent = await App.Api.ResetPassword(model, true);
                    }

                    UI.NotBusy(this);

                    // A successful text reset shows the text notice, a successful email reset
                    // shows the email notice, and a failure on either channel shows the error
                    // toast.
                    if (hasSent && action == viaText)
                    {
                        await Compare.DisplayAlert(this, "Password Reset", "A password reset message was sent to your number. Please follow the instructions to reset your password. This may take up to a few minutes.", "OK");
                    }
                    else
                    {
                        if (hasSent)
                        {
                            await Compare.DisplayAlert(this, "Password Reset", "A password reset message was sent to your email. Please follow the instructions to reset your password. \n\nIf you do not receive an email within a few minutes, please check your spam folder.", "OK");
                        }
                        else
                        {
                            await notificator.Notify(Plugin.Toasts.ToastNotificationType.Error, "Password Reset Failed", "We couldn't confirm your account. Please try again.", TimeSpan.FromSeconds(6));
                        }
                    }

                }
            }


        }
    }
}
