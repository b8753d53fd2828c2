/*
 * Shows a user's payout summary (lifetime earnings, store assignment count, available and pending
 * balances) and lets them request a payout or change the PayPal email payouts go to. The
 * constructor builds every view and shows a loading view. The first Appearing event calls
 * UpdateEarnings, which syncs the user, fetches the payout history into the shared earnings field,
 * and hands off to UpdateEarningsDisplay, which fills the labels and swaps the loading view for
 * the main scroll view. Tap handlers and the payout command read earnings. The paymentMethod
 * field, checked through IsPaypalCashout, decides whether the PayPal email entry and messages are
 * shown and sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Survey.Helper;
using Plugin.Toasts;

using System.Collections.Generic;
using System.Windows.Input;

namespace talraRel {
    public class NewPaymentsPage : CustomPage {
        private CustomLabel promoLabel;
        private ContentView promoLayout;
        private CustomLabel lifetimeEarningsLabel;
        private CustomLabel lifetimeVisitsLabel;
        private CustomLabel availablePaymentLabel;
        private CustomLabel pendingApprovalLabel;
        private StackLayout requestPaymentLayout;
        private ContentView minimumPaymentLayout;
        private CustomLabel minimumPayoutLabel;
        private CustomEntry email;
        private CustomButton requestPaymentButton;
        private CustomButton updatePaypalButton;
        /// <summary>
        /// Starts as "paypal" in the constructor, is replaced by App.User.payment_method when a
        /// user is loaded, and later by earnings.payment_method when that is valid; IsPaypalCashout
        /// compares it exactly, so any other spelling or case turns the PayPal-specific UI off.
        /// </summary>
        private string paymentMethod;
        private CustomLabel paypal_email_message;
        private StackLayout availablePaymentLayout;
        private StackLayout pendingApprovalLayout;

        /// <summary>
        /// Stays null until a history fetch succeeds and becomes null again after a failed fetch;
        /// every tap handler and the payout flow check it, so taps made before the first load do
        /// nothing.
        /// </summary>
        private PayoutHistoryModel earnings = null;
        /// <summary>
        /// Set at the very start of UpdateEarnings, so only the first Appearing triggers a load;
        /// later reloads come from the Refresh item or a completed payout.
        /// </summary>
        private bool hasfirstLoadOccurred = false;
        private ActivityIndicator indicator;
        private CustomLabel loadingLabel;
        private StackLayout loadingStack;

        /// <summary>
        /// Guards the Refresh toolbar item so repeated taps while a reload is running are ignored
        /// rather than starting overlapping requests.
        /// </summary>
        private bool isRefreshing = false;
        ScrollView mainStack;
        IToastNotificator notificator = DependencyService.Get<IToastNotificator> ();

        public NewPaymentsPage ()
            : base () {
            Title = "Payment Center";
            Icon = "wallet.png";

            var alertHelper = DependencyService.Get<IDeviceAlertHandler> ();

            #region Toolbar
            var help = new ToolbarItem ("Help", App.IsIos ? "ic_help_outline_white_25dp.png" : "ic_help_outline_white_36dp.png", () => {
                Device.OpenUri (new Uri ("https://company.example/About/Payment"));
            }, ToolbarItemOrder.Primary, 0);
            ToolbarItems.Add (help);

            // The flag is cleared only after UpdateEarnings finishes, so the whole reload,
            // including any prompts it shows, counts as one refresh.
            var refresh = new ToolbarItem ("Refresh", "reload.png", async () => {
                if (isRefreshing == false) {
                    isRefreshing = true;
                    await UpdateEarnings ();
                    isRefreshing = false;
                }
            }, ToolbarItemOrder.Primary, 0);
            ToolbarItems.Add (refresh);
            #endregion

            #region Top Section
            promoLabel = new CustomLabel (){FontAttributes = FontAttributes.Bold, TextColor = UI.Highlight, Style = UI.Styles.PaymentVisitsLabel};
            promoLayout = new ContentView () { Padding = 10, Content = promoLabel, IsVisible = false };
            lifetimeEarningsLabel = new CustomLabel (){Text = "$0.00", Style = UI.Styles.PaymentEarningsValueLabel};
            lifetimeVisitsLabel = new CustomLabel (){Text = "0 Store Assignments", Style = UI.Styles.PaymentVisitsLabel};

            StackLayout earningSection = new StackLayout () {
                Padding = 12,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                GestureRecognizers = {
                    new TapGestureRecognizer () {
                        // Opens the history page with the loaded model; before the first
                        // successful load earnings is null and the tap is ignored.
                        Command = new Command (async () => {
                            if (earnings != null) {
                                await Navigation.PushAsync(new PaymentsHistoryPage(earnings),App.ShouldAnimate);
                            }
                        })
                    }
                },
                Children = {
                    promoLayout,
                    new CustomLabel (){Text = "Lifetime Earnings\n(Tap for Details)", Style = UI.Styles.PaymentEarningsLabel},
                    lifetimeEarningsLabel,
                    lifetimeVisitsLabel
                }
            };
            #endregion

            #region Balences
            // The grid's grey background shows through the 1-unit row and column spacing between
            // the white cells, which draws the divider lines; the two star columns of 50 each
            // split the width evenly.
            Grid balanceGrid = new Grid () {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.EntryBorderGrey,
                Padding = 0,
                RowSpacing = 1,
                ColumnSpacing = 1,
                RowDefinitions = {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions = {
                    new ColumnDefinition(){ Width = new GridLength(50, GridUnitType.Star) },
                    new ColumnDefinition(){ Width = new GridLength(50, GridUnitType.Star)}
                }
            };
            
            // This overload takes left, right, top and bottom bounds, so the header spans columns
            // 0 up to 2 (both columns) in row 1; the two balance cells then share row 2.
            balanceGrid.Children.Add(new StackLayout(){
                Padding = new Thickness(8, 8, 8, 6),
                Spacing = 0,
                BackgroundColor = UI.BackgroundGrey,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Children = {
                    new CustomLabel(UI.Styles.PaymentBalanceLabel){
                        Text = "BALANCE (ALL AMOUNTS IN USD)\nTAP SECTION FOR DETAILS"
                    }
                }
            },0,2,1,2);

            availablePaymentLabel = new CustomLabel(UI.Styles.PaymentAmountsLabel){Text = "$0.00"};
            availablePaymentLayout = new StackLayout(){
                Padding = 12,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children = {
                    new CustomLabel(UI.Styles.PaymentPendingLabel){
                        Text = "Available for Payment"
                    },
                    availablePaymentLabel
                },
                GestureRecognizers = {
                    new TapGestureRecognizer () {
                        Command = new Command (async () => {
                            // Only opens the detail page when the loaded model actually has an
                            // awaiting-request entry; otherwise the tap does nothing.
                            if (earnings?.awaiting_request_payout_entry != null) {
                                await Navigation.PushAsync(new PaymentsDetailPage(earnings?.awaiting_request_payout_entry, "Available for Payment"),App.ShouldAnimate);
                            }
                        })
                    }
                }
            };
            
            balanceGrid.Children.Add(availablePaymentLayout,0,2);

            pendingApprovalLabel = new CustomLabel(UI.Styles.PaymentAmountsLabel){Text = "$0.00"};
            pendingApprovalLayout = new StackLayout(){
                Padding = 12,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children = {
                    new CustomLabel(UI.Styles.PaymentPendingLabel){
                        Text = "Pending Approval"
                    },
                    pendingApprovalLabel
                },
                GestureRecognizers = {
                    new TapGestureRecognizer () {
                        Command = new Command (async () => {
                            // Same rule as the available cell, but for the pending entry.
                            if (earnings?.pending_payout_entry != null) {
                                await Navigation.PushAsync(new PaymentsDetailPage(earnings?.pending_payout_entry, "Pending Approval"),App.ShouldAnimate);
                            }
                        })
                    }
                }
            };

            balanceGrid.Children.Add(pendingApprovalLayout,1,2);
            #endregion

            #region Bottom Section
            paymentMethod = "paypal";
            // Without a loaded user the page keeps the "paypal" default, logs a warning and
            // carries on instead of failing.
            if (App.User == null) {
                TrackingHelper.TrackHandledException(new InvalidOperationException("App User is not loaded for payments page."), TrackingHelper.ExceptionSeverity.WARNING);
            } else {
                paymentMethod = App.User.payment_method;
            }

            // The $5.00 text is only the default; UpdateEarningsDisplay replaces it when the
            // server reports a positive minimum.
            minimumPayoutLabel = new CustomLabel(){Text = "You must have at least $5.00 available before you may request a payment.", Style = UI.Styles.PaymentVisitsLabel};
            minimumPaymentLayout = new ContentView () {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness (10, 5),
                Content = new StackLayout () {
                    Padding = 0,
                    Children = {
                        minimumPayoutLabel,
                        new CustomLabel () {
                            Text = "(You can update your default PayPal email at anytime from the Profile page)",
                            FontSize = 11,
                            HorizontalTextAlignment = TextAlignment.Center,
                            IsVisible = IsPaypalCashout()
                        }
                    }
                }
            };
            // A null App.User is treated as payment requests not being disabled.
            requestPaymentButton = new CustomButton (){ Text = "REQUEST PAYMENT", IsEnabled = true, HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true, IsVisible = App.User?.disable_payment_request != true };
            // Uses the same flag as the request button but the opposite test, so exactly one of
            // the two buttons is visible; with no user loaded, the request button shows and this
            // one does not.
            updatePaypalButton = new CustomButton () { Text = "UPDATE PAYPAL EMAIL", IsEnabled = true, HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true, IsVisible = App.User?.disable_payment_request == true };
            // The command parameter is ignored; the email is read from the entry inside
            // UpdatePayoutEmail.
            updatePaypalButton.Command = new Command<object>(async (dummy) => {
                await UpdatePayoutEmail();
            });

            if(App.IsIos) {
                requestPaymentButton.HeightRequest = 45;
                updatePaypalButton.HeightRequest = 45;
            } else {
                requestPaymentButton.MinimumHeightRequest = 45;
                updatePaypalButton.HeightRequest = 45;
            }

            email = new CustomEntry(null){HasBorder=true, Placeholder = "Enter PayPal Email", Keyboard = Keyboard.Email, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = IsPaypalCashout()};
            // Disables the button first so a second tap can't start another request while this one
            // awaits dialogs; every early return below re-enables it.
            Command payoutCommand = new Command<object>(async (dummy) => {
                requestPaymentButton.IsEnabled = false;
                // This local shadows the entry field, so the checks and the request all use the
                // text as it was when the command started.
                string email = this.email?.Text;
                // paypalme verification
                if(IsPaypalMeLink(email) && App.User != null && App.User.IsPaypalCashout()) {
                    await DisplayAlert("Error", "It appears that you have entered a Paypal.Me link instead of your Paypal email.\n\n"+
                        "Please enter the email address associated with your Paypal acocunt and try again.\n\nSteps to find your Paypal email:\n" +
                        "1. Log in to Paypal.com\n" +
                        "2. Click the gear icon at the top right\n" +
                        "3. Look for the email address that says \"Primary\" underneath", "Ok");
                    App.GAHelper?.TrackEvent("PaymentsPage", "PaypalMeLink");
                    UI.NotBusy(this);
                    requestPaymentButton.IsEnabled = true;

                    return;
                }
                if(!IsEmailValid(email) && App.User != null && App.User.IsPaypalCashout()) {
                    await DisplayAlert("Error", "Please enter a valid email address.", "Ok");
                    UI.NotBusy(this);
                    requestPaymentButton.IsEnabled = true;
                    return;
                }

                if(App.User != null && App.User.IsPaypalCashout()) {
                    // A non-empty result is only a warning: the user can confirm and continue, or
                    // cancel, which re-enables the button and stops here.
                    var suspectEmailProblems = Utilities.StupidCheck(email);
                    if(suspectEmailProblems.HasItems()) {
                        if(!await DisplayAlert("Are you sure?", $"\"{email}\" contains one or more common mistakes:\n\n" +
                            $"-{ suspectEmailProblems.Stringify("\n-", "{0}") }" +
                            $"\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel")) {
                            UI.NotBusy(this);
                            requestPaymentButton.IsEnabled = true;
                            return;
                        }
                    }
                }

                // Build the popup
                // Confirm they really want it
                var generatedMessage = string.Empty;
                // May be null; string.Format turns a null argument into an empty string, so the
                // message still reads correctly.
                var apiMessage = earnings?.payment_request_message;
                if(IsPaypalCashout()) {
                    generatedMessage = string.Format("You are about to request a payment of your approved balance to the PayPal address {0}. {1}\n\nPress Yes to process your payment request, No to return to the previous screen.", email, apiMessage);
                } else {
                    generatedMessage = string.Format("You are about to request a payment of your approved balance. {0}\n\nPress Yes to process your payment request, No to return to the previous screen.", apiMessage);
                }

                // The email is sent only for PayPal payouts; other methods get null so the popup
                // doesn't show an address.
                var requestModel = new PayoutRequestModel () {
                    email = IsPaypalCashout() ? email : null,
                    message =  generatedMessage,
                    available_amount = earnings?.approved_formatted,
                    other_actions = new List<PayoutRequestAction> () {
                        new PayoutRequestAction () {
                            title = "Yes",
                            onSelected = async (page, payoutRequest) => {
                                UI.Busy (this);

                                // Get them paid!!!!
                                var payout = await Cashout (email);

                                // Tell them how things worked
                                var errorMessage = payout == null ? "Couldn't process your request, please try again." : string.Join(" ", payout.error_messages.AsNotNull()).Trim();
                                if (string.IsNullOrEmpty (errorMessage)) {
                                    // Success whassup!
                                    if(!string.IsNullOrEmpty(payout?.share_text)) {
                                        // We have share text, lets share it!
                                        var doShare = await Compare.DisplayAlert (this,"Success", earnings?.payment_success_message ?? apiMessage, "Share", "Ok", true);
                                        if (doShare) {
                                            DependencyService.Get<IShareHelper> ().ShareText (payout.share_text,"");
                                        }
                                    } else {
                                        await Compare.DisplayAlert (this,"Success", earnings?.payment_success_message ?? apiMessage, "Ok", true);
                                    }
                                } else {
                                    // Oh no!!!
                                    await Compare.DisplayAlert (this,"Error", errorMessage, "Ok", true);
                                }

                                // Get the latest and greatests
                                await UpdateEarnings ();
                                UI.NotBusy (this);

                                // Do some stuffs here about appstore ratings
                                var ratingsRequestDaysAgo = DateTime.UtcNow;
                                // Example: if the last ratings request was 10 days ago, now minus
                                // 7 days is still later than it, CompareTo returns a positive
                                // value and the rating prompt is shown; at 3 days ago it is not.
                                ratingsRequestDaysAgo = ratingsRequestDaysAgo.AddDays (-7);
                                if (ratingsRequestDaysAgo.CompareTo (Helpers.Settings.LastRatingsRequest) > 0) {
                                    await alertHelper.PresentAlert (new RatingRequestPayload ());
                                }
                                requestPaymentButton.IsEnabled = true;
                            }
                        },
                        new PayoutRequestAction () {
                            title = "No",
                            is_destructive = true
                        }
                    }
                };

                PayoutRequestPopup payoutRequestPopup = new PayoutRequestPopup (this, requestModel);
                var shouldSaveEmail = false;
                // Only PayPal payouts ask to change the default email; the question is asked
                // before the popup is shown.
                if (IsPaypalCashout()) {
                    // Check if the email is different, ask them to update
                    if (email.Trim ().ToLower () != App.User?.paypal_email) {
                        var upatePaypalMessage = string.Empty;
                        if (string.IsNullOrEmpty (App.User?.paypal_email)) {
                            upatePaypalMessage = string.Format ("Would you like to make {0} your new default PayPal?",email.Trim ().ToLower ());
                        } else {
                            upatePaypalMessage = string.Format ("This email is different than your default payout email ({0}), would you like to make {1} your new default?", App.User?.paypal_email, email.Trim ().ToLower ());
                        }
                        shouldSaveEmail = await DisplayAlert ("Update PayPal", upatePaypalMessage, "Yes", "No");
                    }
                }

                // The popup is shown before the email update is sent, so the save runs while the
                // user is deciding and finishes before the command waits on the popup.
                ShowPopup (payoutRequestPopup);

                if (shouldSaveEmail) {
                    var updateSuccess = await App.Api.UpdatePayoutEmail (email.Trim ().ToLower (), null);
                    // Only a successful update changes the in-memory user; on failure the old
                    // default stays.
                    if (updateSuccess.success) {
                        // Save it for later
                        App.User.paypal_email = email.Trim ().ToLower ();
                    }
                }

                // Wait until they are done
                await payoutRequestPopup.Task;

                UI.NotBusy(this);
                requestPaymentButton.IsEnabled = true;
            });
            requestPaymentButton.Command = payoutCommand;
            // Pressing the keyboard's return key submits only when the basic email check passes;
            // otherwise nothing happens and the user keeps editing.
            email.Completed += (object sender, System.EventArgs e) => {
                if(IsEmailValid(this.email?.Text)) {
                    payoutCommand.Execute(null);
                }
            };

            paypal_email_message = new CustomLabel () {
                Text = "(You can update your default PayPal email at anytime from the Profile page)",
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = IsPaypalCashout() && App.User?.disable_payment_request != true
            };
            // Hidden until UpdateEarningsDisplay finds the account eligible; the minimum-payment
            // notice is shown in its place.
            requestPaymentLayout = new StackLayout () {
                Padding = new Thickness (10, 8),
                Spacing = 5,
                IsVisible = false,
                Children = {
                    email,
                    paypal_email_message,
                    new CustomLabel () {
                        Text = "You will be automatically paid any available funds during the next payment period. Make sure that you have a valid PayPal email set on your account!",
                        FontSize = 11,
                        HorizontalTextAlignment = TextAlignment.Center,
                        IsVisible = App.User?.disable_payment_request == true
                    },
                    requestPaymentButton,
                    updatePaypalButton
                }
            };

            // Both buttons start enabled; the commands turn them off only while they run.
            requestPaymentButton.IsEnabled = true;
            updatePaypalButton.IsEnabled = true;
            #endregion

            // The indicator and label form the loading view; ShowError reuses them with the
            // spinner hidden.
            indicator = new ActivityIndicator () { Color = UI.Highlight, IsRunning = true, HorizontalOptions = LayoutOptions.Center };
            loadingLabel = new CustomLabel (){HorizontalOptions = LayoutOptions.Center, Style = UI.Styles.LabelCondensedExtraLarge};
            loadingStack = new StackLayout () { Padding = 20, Children = { indicator, loadingLabel }, VerticalOptions = LayoutOptions.Center };

            mainStack = new ScrollView () {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout () {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                BackgroundColor = UI.White,
                Children = {
                    earningSection,
                    balanceGrid,
                    minimumPaymentLayout,
                    requestPaymentLayout
                }}
            };

            // Must run after mainStack is assigned, because ShowLoading hides it; it puts the
            // loading view in place until the first load finishes.
            ShowLoading ();
            // Loads only on the first appearance, but on every appearance copies the user's stored
            // PayPal email back into the entry, so a change made elsewhere in the app shows up
            // here.
            Appearing += async (object sender, EventArgs e) => {
                if (!hasfirstLoadOccurred) {
                    await UpdateEarnings ();
                }

                if (this.email != null) {
                    if (this.email.Text != App.User?.paypal_email) {
                        this.email.Text = App.User?.paypal_email;
                    }
                }
            };
        }

        /// <summary>
        /// Follows the same validation steps as the payout command, then also stops when the entry
        /// already matches the stored default, and only then sends the trimmed, lower-cased email
        /// to the API.
        /// </summary>
        async Task UpdatePayoutEmail() {
            // Go for it
            updatePaypalButton.IsEnabled = false;
            // A null entry or text becomes an empty string, so the validity check below rejects
            // it.
            var payoutEmail = email?.Text ?? string.Empty;

            // paypalme verification
            if (IsPaypalMeLink(payoutEmail) && App.User != null && App.User.IsPaypalCashout()) {
                await DisplayAlert("Error", "It appears that you have entered a Paypal.Me link instead of your Paypal email.\n\n" +
                    "Please enter the email address associated with your Paypal acocunt and try again.\n\nSteps to find your Paypal email:\n" +
                    "1. Log in to Paypal.com\n" +
                    "2. Click the gear icon at the top right\n" +
                    "3. Look for the email address that says \"Primary\" underneath", "Ok");
                App.GAHelper?.TrackEvent("PaymentsPage", "PaypalMeLink");
                UI.NotBusy(this);
                updatePaypalButton.IsEnabled = true;
                return;
            }
            if (!IsEmailValid(payoutEmail) && App.User != null && App.User.IsPaypalCashout()) {
                await DisplayAlert("Error", "Please enter a valid email address.", "Ok");
                UI.NotBusy(this);
                updatePaypalButton.IsEnabled = true;
                return;
            }

            if (App.User.IsPaypalCashout()) {
                var suspectEmailProblems = Utilities.StupidCheck(payoutEmail);
                if (suspectEmailProblems.HasItems()) {
                    if (!await DisplayAlert("Are you sure?", $"\"{payoutEmail}\" contains one or more common mistakes:\n\n" +
                        $"-{ suspectEmailProblems.Stringify("\n-", "{0}") }" +
                        $"\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel")) {
                        UI.NotBusy(this);
                        updatePaypalButton.IsEnabled = true;
                        return;
                    }
                }
            }
            // Prevents a pointless API call when the lower-cased entry equals the stored default.
            if (IsPaypalCashout() && payoutEmail.Trim().ToLower() == App.User.paypal_email) {
                await DisplayAlert("Update PayPal", "This email is already set as your default payout email.", "OK");
                UI.NotBusy(this);
                updatePaypalButton.IsEnabled = true;
                return;
            } 

            var updateResult = await App.Api.UpdatePayoutEmail (payoutEmail.Trim ().ToLower (), null);
            // On success the in-memory user is updated to the same lower-cased value and a
            // six-second toast confirms it; a failed result only re-enables the button.
            if (updateResult.success) {
                // Save it for later
                App.User.paypal_email = payoutEmail.Trim().ToLower();
                await notificator.Notify(ToastNotificationType.Success, "Update PayPal", "Payout email successfully updated.", TimeSpan.FromSeconds(6), null, true);
            }

            UI.NotBusy(this);
            updatePaypalButton.IsEnabled = true;
        }

        /// <summary>
        /// Marks the first load as done, shows the loading view and disables the main view for the
        /// duration. When connected it syncs the user, then fetches the history. When offline it
        /// shows the connection message and redraws with whatever earnings were held before, which
        /// shows the error view if none were loaded.
        /// </summary>
        async Task UpdateEarnings () {
            hasfirstLoadOccurred = true;
            ShowLoading ();
            UI.Busy(this);
            this.mainStack.IsEnabled = false;

            if (await App.Api.IsConnected ()) {
                await API.RequestUserSync ();
                // Overwrites the previous model; a null result discards earlier data, so tap
                // handlers stop working until a later load succeeds.
                earnings = await App.Api.GetPayoutHistory ();

                if (earnings == null) {
                    notificator.Notify (ToastNotificationType.Error, "Error", "There was an error getting your payment history, please check your connection and try again.", TimeSpan.FromSeconds (6), null, true);
                }

                UpdateEarningsDisplay ();

                // Offers to adopt the email from the last successful payment only when PayPal is
                // the method, the user has no default yet and the history has one.
                if (earnings != null && IsPaypalCashout () && App.User != null && string.IsNullOrEmpty (App.User.paypal_email) && !string.IsNullOrEmpty (earnings.paypal_email)) {
                    // Check if we need to update the users account
                    var updateUser = await DisplayAlert ("Set PayPal Email?", $"We now allow you to set your preferred PayPal email at any time directly from the Profile Page in the app! Would you like to go ahead and set this to your last successful payment email ({earnings.paypal_email})?", "Okay", "No Thanks");
                    if (updateUser) {
                        // The change is made on a clone, which is passed to RequestUserUpdate
                        // rather than being written to App.User here.
                        var newUser = Utilities.Clone (App.User);
                        newUser.paypal_email = earnings.paypal_email;
                        await API.RequestUserUpdate (newUser, false, false);
                    }
                }
            } else {
                UI.ShowConnectionMsg (this);
                UpdateEarningsDisplay ();
            }

            UI.NotBusy (this);
        }

        /// <summary>
        /// A null model shows the error view and stops. Otherwise it switches to the main view and
        /// fills every label from the model. It also refreshes the email entry, the PayPal messages
        /// and which of the request layout and minimum notice is visible.
        /// </summary>
        private void UpdateEarningsDisplay () {
            if (earnings == null) {
                ShowError ();
                lifetimeEarningsLabel.Text = "Error Loading Payments";
                return;
            }

            HideLoading ();

            // Keeps the current method unless the history supplies a valid one.
            if (Utilities.IsValid(earnings.payment_method)) {
                paymentMethod = earnings.payment_method;
            }

            lifetimeEarningsLabel.Text = earnings.earned_formatted;
            lifetimeVisitsLabel.Text = $"{earnings.store_visits} Store Assignments";
            availablePaymentLabel.Text = earnings.approved_formatted;
            pendingApprovalLabel.Text = earnings.pending_formatted;

            // Prefers the user's stored email, then the one from the history, then an empty
            // string, so the entry never holds null here.
            this.email.Text = App.User?.paypal_email ?? earnings.paypal_email ?? "";
            email.IsVisible = IsPaypalCashout ();
            paypal_email_message.IsVisible = IsPaypalCashout() && App.User?.disable_payment_request != true;

            // The two layouts are always opposite: eligible accounts see the request controls,
            // others see the minimum-payout notice.
            requestPaymentLayout.IsVisible = earnings.eligible;
            minimumPaymentLayout.IsVisible = !earnings.eligible;
            // A minimum of zero or less leaves the previous text, which is the $5.00 default on
            // first load.
            if (earnings.payout_min_cents > 0) {
                minimumPayoutLabel.Text = $"You must have at least {earnings.payout_min_cents_formatted} available before you may request a payment.";
            }

            // The promo block is hidden when the message is null or empty.
            promoLayout.IsVisible = !string.IsNullOrEmpty(earnings.promo_message);
            promoLabel.Text = earnings.promo_message;

            requestPaymentButton.IsEnabled = true;
            mainStack.IsEnabled = earnings != null;
        }

        /// <summary>
        /// Replaces the page content with the loading view; mainStack is hidden too, so HideLoading
        /// must make it visible again.
        /// </summary>
        void ShowLoading () {
            loadingLabel.Text = "Loading Payment History";
            indicator.IsVisible = true;
            this.mainStack.IsVisible = false;
            this.Content = loadingStack;
        }

        /// <summary>
        /// Puts the main scroll view back as the page content.
        /// </summary>
        void HideLoading () {
            this.mainStack.IsVisible = true;
            this.Content = this.mainStack;
        }

        /// <summary>
        /// Reuses the loading view with the spinner hidden and an error text; the page content
        /// stays there until a later load succeeds.
        /// </summary>
        void ShowError () {
            loadingLabel.Text = "Error Loading Payments";
            indicator.IsVisible = false;
            this.Content = loadingStack;
        }

        /// <summary>
        /// When UI.ConnectedMsg reports no connection, no request is made. Instead it returns a
        /// model with one error message, which the Yes handler then shows as an error. When
        /// connected it requests the payout and reloads earnings before returning the API result.
        /// </summary>
        async Task<EarningsModel.PayoutModel> Cashout(string email) {
            if (await UI.ConnectedMsg (this)) {
                var payout = await App.Api.Cashout (email);
                await UpdateEarnings ();
                return payout;
            } else {
                return new EarningsModel.PayoutModel () {
                    error_messages = new List<string> () { "No internet connection available." }.ToArray()
                };
            }
        }

        // HELPERS
        private bool IsEmailValid(string email) {
            return !string.IsNullOrEmpty(email) && email.Length > 0 && email.Contains("@") && email.Contains(".");
        }

        private bool IsPaypalMeLink(string text) {
            if (text != null) {
                var regex = new Regex(@"^(https?(:\/\/))?paypal\.me", RegexOptions.IgnoreCase);
                return regex.IsMatch(text);
            }
            
            return false;
        }

        public bool IsPaypalCashout()
        {
            // A null or differently cased method returns false, which hides the email entry and
            // sends no email with the payout request.
            return paymentMethod == "paypal";
        }
    }
}
