/*
 * Runs the login screen: it pre-fills an email, validates it, gets a CAPTCHA answer when the
 * server's login settings ask for one, and then routes the user by the server's email_status.
 * Depending on that status the user goes to the password page, a registration flow built from
 * profile steps, or an alert. Each time the page appears it may push update notes once, checks for
 * the other app, and tries to restore stored credentials for a token login. A hidden override
 * entry appears after five taps on the logo. When it holds text, that text is sent as the CAPTCHA
 * value in place of the device CAPTCHA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Connectivity;
using Plugin.Settings;
using Xamarin.Forms;
using UI = talraRel.UI;
using System.Net.Http;
using Plugin.Toasts;
using CarouselView.FormsPlugin.Abstractions;
using Microsoft.AppCenter.Crashes;
using talraRel.Standard.Pages.User;
using System.Threading.Tasks;
using talraRel.Standard.Pages;
using System.Text.RegularExpressions;

namespace talraRel
{
	public class LoginPage : LoginBasePage
	{
		/// <summary>
		/// Stays hidden until the logo tap gesture reveals it. A non-empty value skips GetCaptcha
		/// and is passed straight to CheckEmailRegistration.
		/// </summary>
		CustomEntry txtCaptchaOverride;

		public LoginPage()
		{
			Title = "Login";

			// The email saved in settings wins; the device-stored value is used only when the
			// settings value is null or empty.
			string loginEmail = talraRel.Helpers.Settings.EmailLogin;
            if (!string.IsNullOrEmpty(loginEmail))
            {
                txtEmail.Text = loginEmail;
            }
            else
            {
                string deviceStoredEmail = App.DeviceInfo?.GetStoredValue(StoredValueType.EMAIL);
                if (!string.IsNullOrEmpty(deviceStoredEmail))
                {
                    txtEmail.Text = deviceStoredEmail;
                }
            }

			var btnCheckEmail = new CustomButton
			{
				Text = "BEGIN",
				StyleId = "LoginPage.CheckEmailButton",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true
			};

			// Disabling the entry and button while the check awaits stops a second tap or keyboard
			// Completed from starting an overlapping check. Both are re-enabled once DoCheckEmail
			// returns, whatever the outcome.
			btnCheckEmail.Command = new Command(async () =>
			{
				txtEmail.IsEnabled = false;
				btnCheckEmail.IsEnabled = false;

				await DoCheckEmail(txtEmail.Text);

				btnCheckEmail.IsEnabled = true;
				txtEmail.IsEnabled = true;
			});

			var btnSupport = new CustomButton
			{
				Style = UI.Styles.ButtonInverted,
				Text = "Help",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true
			};

			btnSupport.Command = new CustomCommand(async () =>
			{
				btnSupport.IsEnabled = false;
				await Navigation.PushModalAsync(new SupportPage(true), App.ShouldAnimate);
				btnSupport.IsEnabled = true;
			});

			// The keyboard's return key runs the same command as tapping BEGIN, so both paths get
			// the same disable/re-enable handling.
			txtEmail.Completed += (sender, e) =>
			{
				btnCheckEmail.Command.Execute(null);
			};

            // Five taps on the logo reveal the override entry, but only when the email field
            // already has text.
            logo.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    if (!string.IsNullOrEmpty(txtEmail?.Text))
                    {
                        this.txtCaptchaOverride.IsVisible = true;
                    }
                }),
                NumberOfTapsRequired = 5
            });

			this.txtCaptchaOverride = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "ENTER CODE TO CONTINUE",
				Keyboard = Keyboard.Create(KeyboardFlags.None),
				IsVisible = false
			};

			Content = new ScrollView
			{
				Padding = new Thickness(10, 0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = new StackLayout
				{
					StyleId = "LoginPage.Content",
					Children = {
						logo,
						txtEmail,
						txtCaptchaOverride,
						btnCheckEmail,
					}
				}
			};

			// Captured by the Appearing handler, so the update notes are pushed at most once per
			// page instance. Appearing fires again when a modal on top of this page is dismissed.
			bool modalPushed = false;
			this.Appearing += async (sender, e) =>
			{
				// The notes show only when the current notes version is exactly "4.0.0" and
				// differs from the last one recorded.
				if (talraRel.Helpers.Settings.LastVersionMessageShown != App.MOST_RECENT_UPDATE_NOTES && App.MOST_RECENT_UPDATE_NOTES == "4.0.0")
                {
                    if (!modalPushed)
                    {
                        modalPushed = true;
                        await Navigation.PushModalAsync(new NavigationPage(new UpdateNotesPage())
                        {
                            BarTextColor = UI.White,
                            BarBackgroundColor = UI.Highlight,
                            BackgroundColor = UI.White
                        }, App.IsAndroid ? false : true);
                        // The shown version is recorded after the push completes, so later
                        // launches skip the notes.
                        talraRel.Helpers.Settings.LastVersionMessageShown = App.MOST_RECENT_UPDATE_NOTES;
                    }
                }

				// Restore and the other-app check run only when there is no user or the user is
				// not logged in.
				if (App.User == null || !App.User.IsLoggedIn())
                {
                    // Resolves the device helper lazily if nothing has set it yet.
                    App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
                    // When the other app is present, the event is tracked and the user is asked to
                    // uninstall. The early return skips credential restore for this appearance.
                    if (App.DeviceInfo.IsOtherAppInstalled())
                    {
                        var otherAppName = "Survey Merchandiser";
                        TrackingHelper.TrackEvent("LoginPage", "OtherAppInstalled", App.DeviceId, false, new Dictionary<string, string>
                        {
                            ["device_id"] = App.DeviceId
                        });
                        var msg = $"It appears that you have our other application ({otherAppName}) installed on this device as well. " +
                                  "Please note that you should only have one of the applications installed at a time. Logging into your account from both applications on the same device could lead to invalidated project assignments. ";
                        msg += "Please uninstall this application and use the Survey Merchandiser app instead.";

                        App.DeviceInfo.UninstallRetail(msg);
                        return;
                    }

                    // A restore is accepted only when both "user_id" and "token" keys exist and
                    // both values pass Utilities.IsValid.
                    App.DeviceInfo.AttemptCredentialRestore(restoredCredentials =>
                    {
                        if (restoredCredentials != null && restoredCredentials.ContainsKey("user_id") && restoredCredentials.ContainsKey("token"))
                        {
                            string user_id = restoredCredentials["user_id"], token = restoredCredentials["token"];
                            if (Utilities.IsValid(user_id) && Utilities.IsValid(token))
                            {
                                CredentialsRestored(user_id, token);
                            }
                        }
                    });
                }
			};
		}

		/// <summary>
		/// Runs on the main thread so the busy indicator, navigation and settings updates happen
		/// there. On a successful token login it records the first logged-in version once, then
		/// pops the modal stack if the page is attached. Exceptions in that step are logged as
		/// warnings. A failed login shows nothing.
		/// </summary>
		void CredentialsRestored(string user_id, string token)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				if (Utilities.IsValid(user_id) && Utilities.IsValid(token))
				{
					UI.Busy(this);
					var newUser = await API.RequestTokenLogin(user_id, token);
					UI.NotBusy(this);

                    if (newUser.IsLoggedIn())
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(talraRel.Helpers.Settings.FirstLoggedInVersion))
                            {
                                talraRel.Helpers.Settings.FirstLoggedInVersion = App.Version;
                            }
                            if (this.Parent != null)
                            {
                                await Navigation.PopModalAsync(App.ShouldAnimate);
                            }
                        }
                        catch (Exception ex)
                        {
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                        return;
					}
				}
			});
		}

		/// <summary>
		/// Validates the email, checks connectivity and login settings, resolves the CAPTCHA value,
		/// asks the server about the email and branches on email_status. Every return after UI.Busy
		/// first calls UI.NotBusy.
		/// </summary>
		async Task DoCheckEmail(string email)
		{
			email = email?.Trim();

			if (string.IsNullOrEmpty(email) || !Regex.Match(email, @"^\S+@\S+\.\S+$").Success)
			{
				txtEmail.Focus();
				notificator.Notify(ToastNotificationType.Warning, "Invalid Email", "Please enter a valid email and try again.", TimeSpan.FromSeconds(3));
				return;
			}

			UI.Busy(this);

			if (!await UI.ConnectedMsg(this))
			{
				UI.NotBusy(this);
				return;
			}

			// A null settings result is treated as a connection problem and stops the check.
			var loginSettings = await App.Api.GetLoginSettings();
			if (loginSettings == null)
			{
				notificator.Notify(ToastNotificationType.Error, "Error", "Please check your connection and try again.", TimeSpan.FromSeconds(6));
				UI.NotBusy(this);
                return;
			}

			string captcha = null;
			// A device CAPTCHA is fetched only when the server flag a_c_e is set and the override
			// is empty. Otherwise captcha is the override text, or stays null when both are
			// absent.
			if (loginSettings.a_c_e && string.IsNullOrEmpty(this.txtCaptchaOverride?.Text))
			{
				captcha = await App.DeviceInfo.GetCaptcha();

				// An empty answer aborts before contacting the server. Android users see a longer
				// message that also mentions the connection.
				if (string.IsNullOrEmpty(captcha))
				{
					UI.NotBusy(this);
					if (App.IsAndroid)
						await notificator.Notify(ToastNotificationType.Error, "Check Failed", "Please answer the CAPTCHA correctly or check your internet connection and try again. Contact support@helpdesk.example if you still face issue.", TimeSpan.FromSeconds(6));
					else
						await notificator.Notify(ToastNotificationType.Error, "Check Failed", "Please answer the CAPTCHA correctly.", TimeSpan.FromSeconds(6));
					return;
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(this.txtCaptchaOverride?.Text))
				{
					captcha = this.txtCaptchaOverride.Text;
				}
			}

			App.GAHelper?.IdentifyUser();

			var parameters = new UserModel
			{
				email = email
			};

			var user = await App.Api.CheckEmailRegistration(parameters, captcha);
			// The busy indicator is cleared before any branch, so alerts and pushed pages are not
			// covered by it.
			UI.NotBusy(this);

			// A null user, or a status not listed, falls to the default branch and shows the
			// connection message.
			switch (user?.email_status)
			{
				case "loginallowed":
					Helpers.Settings.LastClearArchiveTime = DateTime.Now;
					// The email is stored both in settings and on the device, so the constructor
					// can pre-fill it next time.
					Helpers.Settings.EmailLogin = email;
					App.DeviceInfo?.SetStoredValue(StoredValueType.EMAIL, email);
					await Navigation.PushAsync(new PasswordPage(email, ""), App.ShouldAnimate);
					break;
				// Both statuses fall through to the same registration path.
				case "needspassword":
				case "notfound":
					// When likely typos are found, the user confirms; choosing "No, Cancel" ends
					// the check with no navigation.
					var suggestions = Utilities.StupidCheck(email);
					if (suggestions.HasItems())
					{
						if (!await DisplayAlert("Are you sure?", $"\"{email}\" was not found in our system and it looks like it contains one or more common mistakes:\n\n-{suggestions.Stringify("\n-")}\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel"))
						{
							return;
						}
					}

					// Blocked registration stops here, showing either the disabled page or the
					// server's message, or a default text when that message is null.
					if (user.should_block_registration)
					{
						if (user.disable_app)
                        {
                            await Navigation.PushModalAsync(new DisabledPage());
                        }
                        else
                        {
                            await DisplayAlert("Account Exists", user.blocked_registration_message != null ? user.blocked_registration_message
                                                                                                            : "This device is already registered to a deactivated account. Please contact support@helpdesk.example for more information.", "Okay");
                        }
						return;
					}

					// "Yes" fills in the earlier email and returns, so the user must tap Begin
					// again; "No" continues to registration.
					if (user.is_previously_registered && Utilities.IsValid(user.previously_registered_email))
					{
						if (await DisplayAlert("Account Exists", $"This device is already registered to {user.previously_registered_email}. Is this you?", "Yes", "No, Continue to Registration"))
						{
							txtEmail.Text = user.previously_registered_email;
							notificator.Notify(ToastNotificationType.Info, "Login", $"{user.previously_registered_email} has been filled into the email field for you. You can continue to log in to that account by tapping the \"Begin\" button.", TimeSpan.FromSeconds(6));
							return;
						}
					}

					// Default order is AccountInfo, Scheduling, Preferences, FindingProjects.
					// Shipping goes in at index 1 and Onboarding before FindingProjects. With both
					// flags set the result is AccountInfo, Shipping, Scheduling, Preferences,
					// OnboardingOptions, FindingProjects.
					var profileSteps = new List<ProfileStep>
					{
						new AccountInfoStep(false),
						new SchedulingStep(false),
						new PreferencesStep(false, true),
					};
					if (user.show_shipping_step)
						profileSteps.Insert(1, new ShippingInfoStep(false));
					if (user.show_onboarding_request_step)
						profileSteps.Add(new OnboardingOptionsStep(false));
					profileSteps.Add(new FindingProjectsStep(false));

					// The minimal flow replaces the whole list and ignores the shipping and
					// onboarding flags.
					if (user.show_minimal_registration)
					{
						profileSteps.Clear();
						profileSteps = new List<ProfileStep>
						{
							new AccountInfoStepMinimal(false),
							new TermsStepMinimal(false, true),
							new FindingProjectsStepMinimal(false),
						};
					}
                    await Navigation.PushModalAsync(new LandingPage(profileSteps, user), App.ShouldAnimate);
					break;
				case "parentfound":
					// Only a masked form of the parent account's email is shown.
					await DisplayAlert("Account Exists", $"You appear to have another account with us: {Utilities.MaskEmail(user?.parent_email)}. Please use that account to log in or contact support@helpdesk.example for help", "OK");
					break;
				case "unknown":
					// Server responded incorrectly
					await notificator.Notify(ToastNotificationType.Error, "Server Error", "A server error occurred. Please contact support if you continue to experience this error.", TimeSpan.FromSeconds(6));
					break;
				default:
					await UI.ShowConnectionMsg(this);
					break;
			}
		}

		/// <summary>
		/// Returning true consumes the hardware back press, so the user cannot leave the login
		/// screen that way.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}
	}
}
