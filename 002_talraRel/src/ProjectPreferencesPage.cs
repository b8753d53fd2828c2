/*
 * Two pages live here, both reached through App.Api. The first loads the user's preference for
 * each project type every time it appears and draws one row per type, each with a single-choice
 * picker. The update button sends the edited list back to the server. Each picker writes into the
 * loaded preference objects, so the list that is sent is the one on screen. The second page shows
 * the user's referral code, earnings, history, steps and promo rewards, loading them once on first
 * appearance. Both pages wrap each awaited call in UI.Busy/UI.NotBusy, and the static
 * ShareReferral builds invite text for the platform share service.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;
using Plugin.Toasts;

namespace talraRel
{
    public class ProjectPreferencesPage : CustomPage
    {
        /// <summary>
        /// Holds the last list accepted from the server. The picker handlers in GenerateRow edit
        /// its preference entries in place, and the update button sends this same object.
        /// </summary>
        ProjectPreferenceListModel prefs;
        CustomButton updateButton;
        CustomLabel titleLabel;
        /// <summary>
        /// Resolved once, when the page is constructed, and shared by the update command and the
        /// Appearing handler.
        /// </summary>
        IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
        /// <summary>
        /// UpdateUI rebuilds the rows inside this stack. DisableUI turns it off so a selection
        /// can't change while a request is running.
        /// </summary>
        StackLayout preferenceStack = new StackLayout() { Margin = 0, Padding = 0 };
        
        public ProjectPreferencesPage()
        {
            Title = "Project Preferences";
            titleLabel = new CustomLabel(UI.Styles.LabelProfileTitle)
            {
                Text = "This page allows you to set preferences on which project types you would like to complete.",
                TextColor = UI.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // Starts disabled so nothing can be sent before the first load in Appearing reaches
            // EnableUI.
            updateButton = new CustomButton()
            {
                Text = "Update Preferences",
                IsEnabled = false,
                Command = new Command(async () =>
                {
                    UI.Busy(this);

                    // The controls are locked before the await and unlocked only after UpdateUI,
                    // so the rows can't be edited while prefs may be replaced.
                    DisableUI();
                    var result = await App.Api.UpdateProjectPreferences(prefs);
                    // Success needs a non-null result whose error_message fails Utilities.IsValid.
                    // Only then does the result replace prefs; on failure prefs keeps the user's
                    // unsent selections.
                    if (result != null && !Utilities.IsValid(result.error_message))
                    {
                        prefs = result;
                        notificator.Notify(ToastNotificationType.Success, "Preferences Updated", $"Your project preferences have been updated!", TimeSpan.FromSeconds(8), null, true);
                    }
                    else
                    {
                        // This branch runs when result is null or carries an error message, so the
                        // generic text appears only when no response object came back.
                        var message = result?.error_message ?? "There was an issue attempting to update your preferences, please check your connection and try again.";
                        notificator.Notify(ToastNotificationType.Error, "Error", message, TimeSpan.FromSeconds(8), null, true);
                    }

                    // After a failure this redraws the same edited objects, so the selections the
                    // user made stay visible.
                    UpdateUI();
                    // Re-enabled whatever the outcome, so the user can try again.
                    EnableUI();

                    UI.NotBusy(this);
                })
            };

            Content = new ScrollView()
            {
                Content = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Children =
                    {
						new ContentView()
						{
							Padding = 10,
							Content = titleLabel
						},
                        preferenceStack,
						updateButton
                    }
                }
            };

            // Runs on every appearance, not only the first. A successful reload replaces prefs, so
            // selections that were never sent are replaced by the server's values.
            Appearing += async (sender, e) => 
            {
                UI.Busy(this);

                DisableUI();
                var loaded = await App.Api.GetProjectPreferences();
                // Failure uses the same test as the update command: a null response, or one with a
                // valid error_message.
                var failed = loaded == null || Utilities.IsValid(loaded.error_message);
                // On a failed reload the previously loaded list is kept so the shown rows and prefs
                // stay in step. On a failed first load, prefs may hold a response object whose
                // error_message is set; UpdateUI will build rows if that object carries preferences.
                prefs = failed && prefs != null ? prefs : loaded;
                if (failed)
                {
                    // Uses the server's own error text when a response arrived; otherwise falls
                    // back to a connection message.
                    var message = loaded?.error_message ?? "There was an issue loading your project preferences. Please check your connection and try again.";
                    notificator.Notify(ToastNotificationType.Error, "Error", message, TimeSpan.FromSeconds(8), null, true);
                }
                UpdateUI(); 
                // Runs whether or not the load succeeded.
                EnableUI();

                UI.NotBusy(this);
            };
        }

        void EnableUI()
        {
            updateButton.IsEnabled = true;
            preferenceStack.IsEnabled = true;
        }

        void DisableUI()
        {
            updateButton.IsEnabled = false;
            preferenceStack.IsEnabled = false;
        }

        /// <summary>
        /// Does nothing when prefs is null or has no preferences, so rows drawn earlier stay on
        /// screen. Otherwise it clears the stack and adds a divider above each row; three
        /// preferences give six children: divider, row, divider, row, divider, row.
        /// </summary>
        void UpdateUI()
        {
            if (prefs != null && prefs.preferences.HasItems())
            {
                preferenceStack.Children?.Clear();
                foreach (var pref in prefs.preferences)
                {
                    var newRow = GenerateRow(pref);
                    preferenceStack.Children.Add(new PreferenceDivider());
                    preferenceStack.Children.Add(newRow);
                }

                // Update title if it's present.
                if (Utilities.IsValid(prefs.title_message))
                {
                    // Replaced only when the server sent a valid title_message; otherwise the
                    // label keeps its previous text.
                    titleLabel.Text = prefs.title_message;
                }
            }
        }

        /// <summary>
        /// The heading is project_type with underscores turned into spaces and then passed through
        /// Utilities.ToTitleCase; "store_audit" reaches that call as "store audit". The same text
        /// is reused as the title of the help alert.
        /// </summary>
        StackLayout GenerateRow(ProjectPreferenceModel pref)
        {
            var label = new CustomLabel(UI.Styles.LabelProfileSubtitle)
            {
                Text = Utilities.ToTitleCase(pref.project_type.Replace("_", " ")),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // The icon is visible only when prefs.GetProjectDescription returns valid text. The
            // tap recognizer below is added under the same test, so a hidden icon never gets a
            // handler.
            var learnmore = new Image()
            {
                WidthRequest = 25,
                HeightRequest = 25,
                Source = "help.png",
                IsVisible = Utilities.IsValid(prefs.GetProjectDescription(pref)),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            if (Utilities.IsValid(prefs.GetProjectDescription(pref)))
            {
                learnmore.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        // The description is looked up again at tap time, from whatever object
                        // prefs points to by then.
                        await DisplayAlert(Utilities.ToTitleCase(pref.project_type.Replace("_", " ")), prefs.GetProjectDescription(pref), "Ok");
                    })
                });
            }

            // Create a fake question so we can make it a single-select abstraction.
            var pQuestion = new QuestionModel()
            {
                choices = prefs.preference_options.Where(x => x.user_selectable).Select(x => new ChoiceModel()
                {
                    _id = x.value,
                    value = x.value,
                    label = x.label
                }).ToArray(),
                response_type = "single_select",
                answer = pref.preference
            };

            // The choices come from prefs.preference_options filtered to user_selectable entries,
            // with each option's value used as both _id and value. A stored preference equal to a
            // non-selectable option therefore matches no choice.
            var psingleSelect = new _Question_single_select(pQuestion, false);
            // Marks exactly the choice whose value equals the stored preference, and clears every
            // other. If none matches, nothing is selected. UpdateViews is then called so the view
            // is refreshed after the flags are set.
            pQuestion.choices.ForEach(choice => { choice.selected = choice.value == pref.preference; });
			psingleSelect.UpdateViews();

            psingleSelect.OnValueChanged += () =>
            {
                // Writes the first selected choice's value back into pref on each change, which is
                // how edits reach the list the update button sends. With no selection the
                // preference becomes null.
                pref.preference = pQuestion.choices.FirstOrDefault(x => x.selected)?.value;
            };

            return new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(8, 8),
                Children =
				{
					new StackLayout()
					{
						Padding = new Thickness(4,0),
						Margin = 0,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							label,
							learnmore
						}
					},
                    psingleSelect
                }
            };
        }

        /// <summary>
        /// A thin horizontal rule inset 30 units on each side, placed by UpdateUI above every
        /// preference row.
        /// </summary>
        class PreferenceDivider : ContentView
        {
            public PreferenceDivider()
            {
                Padding = new Thickness(30, 0);
                Content = new BoxView()
                {
                    Style = UI.Styles.BorderLightH,
                    Color = UI.Highlight
                };
            }
        }
    }

	/// <summary>
	/// Shows the user's referral code and earnings, loading the data once, on the page's first
	/// appearance.
	/// </summary>
	public class ReferralPage : CustomPage
	{
		CustomLabel referralHeadlineLabel, referralInfoLabel, referralEarningsLabel, referralVisitsLabel, referralRegisteredLabel;
		StackLayout referralInfoLayout, referralEarningsLayout, referralRewardsLayout, referralHowToLayout;
		CustomLabel referralDisplay;
		ReferralHistoryListModel referrals;
		/// <summary>
		/// This list is the page's whole content. Every other section sits in its Header, so the
		/// header scrolls together with the referral rows, each drawn by ReferralCell.
		/// </summary>
		CustomListView referralList = new CustomListView(typeof(ReferralCell)) { HasUnevenRows = false };
		/// <summary>
		/// Set at the start of UpdateEarnings, before its await. An Appearing event that fires
		/// while the load is still running therefore does not start a second one.
		/// </summary>
		bool hasfirstLoadOccurred;

		public ReferralPage()
		{
			Title = "Referrals";

            referralHeadlineLabel = new CustomLabel()
            {
                Style = UI.Styles.PaymentPendingLabel,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = 19,
                FontAttributes = FontAttributes.Bold,
                TextColor = UI.Highlight,
                IsVisible = false
            };

            referralInfoLabel = new CustomLabel()
            {
                Style = UI.Styles.PaymentPendingLabel,
                HorizontalTextAlignment = TextAlignment.Start,
                IsVisible = false
            };

            referralHowToLayout = new StackLayout()
            {
                Padding = new Thickness(15, 0, 15, 0),
                Spacing = 2
            };

            referralInfoLayout = new StackLayout()
            {
                Padding = new Thickness(15,20,15,10),
                Children =
                {
                    referralHeadlineLabel,
                    referralInfoLabel,
                    new ContentView{ Padding = 1 },
                    new CustomLabel()
                    {
                         Style = UI.Styles.PaymentPendingLabel,
                         HorizontalTextAlignment = TextAlignment.Start,
                         FontSize = 17,
                         FontAttributes = FontAttributes.Bold,
                         Text = "How it Works:"
                    },
                    referralHowToLayout
                }
            };

			// These texts are placeholders that stay until UpdateEarningsDisplay gets a non-null
			// response.
			referralEarningsLabel = new CustomLabel() { Text = "$0.00", Style = UI.Styles.PaymentEarningsValueLabel };
            referralRegisteredLabel = new CustomLabel() { Text = "0 Users Registered", Style = UI.Styles.PaymentVisitsLabel };
            referralVisitsLabel = new CustomLabel() { Text = "0 Store Assignments", Style = UI.Styles.PaymentVisitsLabel };
			referralEarningsLayout = new StackLayout()
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.Fill,
				Spacing = 0,
				Padding = 9,
				Children =
				{
                    new CustomLabel() { Text = "Referral Earnings", Style = UI.Styles.PaymentEarningsLabel },
					referralEarningsLabel,
					referralRegisteredLabel
				}
			};

			StackLayout referralDisplayStack, referralStack;

			referralStack = new StackLayout()
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				Padding = 0,
				Children =
				{
					// Static text
					new StackLayout()
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = new Thickness(0, 5, 0, 0),
						Children =
						{
							new CustomLabel{ VerticalTextAlignment = TextAlignment.Center, Style = UI.Styles.LabelProfileSubtitle, Text = "Your referral code:" }
						}
					},

					// Referral code display
					(referralDisplay = new CustomLabel()
					{
						Style = UI.Styles.PaymentEarningsValueLabel,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						HorizontalTextAlignment = TextAlignment.Center,
						FontSize = 26,
						FontAttributes = FontAttributes.Bold,
						Text = App.User?.referral_code,
						GestureRecognizers =
						{
							new TapGestureRecognizer()
							{
								// DeviceInfo is resolved on first tap and stored in App.DeviceInfo
								// for later taps. The code is read from App.User again at tap
								// time, while the label text was set when the page was built.
								Command = new Command(async () =>
								{
									App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
									App.DeviceInfo.CopyToClipboard(App.User?.referral_code);
									await DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Info, "Referral code copied to clipboard.", string.Empty, TimeSpan.FromSeconds(3), null, true);
								})
							}
						}
					})
				}
			};

			referralDisplayStack = new StackLayout()
			{
				Children =
				{
					new StackLayout()
					{
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Children =
						{
							new CustomButton()
							{
		                        Text = "Invite Friends",
								Command = new Command(() => 
		                        {
		                            TrackingHelper.TrackEvent("ReferralPage", "Share", "Referral");
		                            // Before the history has loaded, referrals is null and so is
		                            // the body. ShareReferral treats null like empty and falls
		                            // back to its default text.
		                            ShareReferral(App.User, referrals?.share_text);
		                        }),
		                        HorizontalOptions = LayoutOptions.FillAndExpand,
		                        FontSize = 18,
		                        IsBanner = true
							}
						}
					},
				},
				Padding = new Thickness(10, 10, 10, 10),
			};

			var rewardTaskDivider = new CustomDivider("REFERRALS", false, true);

            // Hidden until UpdateEarningsDisplay finds promo rewards. The title row is the only
            // child until then.
            referralRewardsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 2,
                Padding = new Thickness(0,3,0,3),
                Children =
                {
                    new ContentView
                    { 
                        Padding = new Thickness(0,4,0,2),
                        Content = new CustomLabel() 
                        { 
                            Text = "Referral Payments", 
                            Style = UI.Styles.PaymentEarningsLabel
                        }
                    },
                },
                IsVisible = false
            };

			Content = referralList;
			referralList.Header = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Padding = 0,
                Spacing = 0,
				Children =
				{
					referralInfoLayout,
					referralStack,
					referralDisplayStack,
                    new BoxView(){ Style = UI.Styles.BorderH },
                    referralEarningsLayout,
                    referralRewardsLayout,
					rewardTaskDivider
				}
			};

			// Only the first appearance loads; later appearances keep the data already shown.
			Appearing += async (sender, e) =>
			{
				if (!hasfirstLoadOccurred)
				{
					await UpdateEarnings();
				}
			};
		}

		/// <summary>
		/// Dims the earnings block to half opacity during the request. Afterwards it restores the
		/// opacity and clears the list's IsRefreshing flag.
		/// </summary>
		async System.Threading.Tasks.Task UpdateEarnings()
		{
			hasfirstLoadOccurred = true;
			UI.Busy(this);

			referralEarningsLayout.Opacity = 0.5;
			referrals = await App.Api.GetReferralHistory();
			// This only queues the label updates on the main thread. They may run after the
			// opacity below has already been restored.
			UpdateEarningsDisplay();

			referralList.IsRefreshing = false;
			referralEarningsLayout.Opacity = 1;

			UI.NotBusy(this);
		}

		void UpdateEarningsDisplay()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// With a null response every label keeps its placeholder and the list keeps its
				// previous items.
				if (referrals == null)
					return;
				referralEarningsLabel.Text = referrals.referral_reward_total_formatted;
                // A referral_count of 3 shows "3 User(s) Registered".
                referralRegisteredLabel.Text = $"{referrals.referral_count.ToString()} User(s) Registered";
                referralList.ItemsSource = referrals.referrals.AsNotNull();
                referralHeadlineLabel.Text = referrals.referral_headline;
                referralHeadlineLabel.IsVisible = !string.IsNullOrEmpty(referrals.referral_headline);
                referralInfoLabel.Text = referrals.referral_info;
                referralInfoLabel.IsVisible = !string.IsNullOrEmpty(referrals.referral_info);

				// Steps are appended without clearing the layout. Because the load runs only once
				// per page, each step appears once.
				if (referrals.how_to_steps.HasItems())
				{
					foreach(var step in referrals.how_to_steps)
					{
						referralHowToLayout.Children.Add(new CustomLabel()
						{
							Style = UI.Styles.PaymentPendingLabel,
							HorizontalTextAlignment = TextAlignment.Start,
							Text = step
						});
					}
				}

                // Rewards are appended the same way, and the section is shown only when at least
                // one reward exists.
                if (referrals.referral_promo_rewards.HasItems())
                {
                    referralRewardsLayout.IsVisible = true;
                    foreach (var reward in referrals.referral_promo_rewards)
                    {
                        referralRewardsLayout.Children.Add(new ReferralRewardView(reward));
                    }
                }
			});
		}

		/// <summary>
		/// Public and static, so other pages can share a referral without this page. The helper is
		/// checked before the user. Each missing piece is logged as a handled ShareException at
		/// WARNING, and the method returns without sharing.
		/// </summary>
		public static void ShareReferral(UserModel user, string body = "")
		{
			// Attempt to resolve dependency
			var helper = DependencyService.Get<IShareHelper>();

			if (helper == null)
			{
				TrackingHelper.TrackHandledException(new ShareException("Helper could not be resolved"), TrackingHelper.ExceptionSeverity.WARNING);
				return;
			}

			if (user == null)
			{
				TrackingHelper.TrackHandledException(new ShareException("User could not be resolved"), TrackingHelper.ExceptionSeverity.WARNING);
				return;
			}

			var fullname = user.full_name;
			// Built from the user's full_name and passed as the second argument of ShareText,
			// separate from the body.
			var referrer = $"{fullname} has invited you to try Shelfwise Merchandiser!";

			// The default body is used when the caller passes null or an empty string. It puts the
			// user's referral_code into the registration address as a query value.
			if (string.IsNullOrEmpty(body))
			{
				body = $"Earn money with your smartphone by completing small projects at local stores. \n\nhttps://app.shelfwise.example/register?referral_code={user.referral_code}&src=AppRef";
			}

			// Attempt share
			helper.ShareText(body, referrer);
		}

        /// <summary>
        /// One reward per row. The amount sits in a right-aligned column 100 units wide so amounts
        /// line up across rows, and the description fills the remaining width.
        /// </summary>
        class ReferralRewardView : ContentView
        {
            CustomLabel rewardLabel, descriptionLabel;
            public ReferralRewardView(ReferralReward reward)
            {
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new CustomLabel
                        { 
                            Text = reward.reward_cents_formatted,
                            Style = UI.Styles.PaymentEarningsValueLabel,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.End,
                            FontSize = 18,
                            WidthRequest = 100
                        },
                        new CustomLabel
                        { 
                            Text = reward.description,
                            Style = UI.Styles.PaymentVisitsLabel,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            FontSize = 16,
                        }
                    }
                };
            }
        }
	}
}
