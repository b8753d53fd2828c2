/*
 * Builds a scrolling settings screen whose controls write their values into Settings or app state
 * from their own event handlers as the user changes them. It holds a platform-dependent switch, a
 * single-select camera question, a Google Analytics opt-out switch and a calendar-sync switch,
 * plus banner buttons that open the device's app settings and log out. The camera question is
 * backed by the cameraCaptureQuestion model, and UpdateUi re-marks its selected choice from
 * Settings.PreferredCameraType on each Appearing. OnUserUpdateSuccess and OnUserUpdateFailure are
 * public, are not called within this class, and show an alert only while the page has a parent.
 */
using System;
using System.Linq;

using PCLStorage;

using Xamarin.Forms;

using talraRel.Helpers;
using Survey.Helper;

namespace talraRel
{
	public class SettingsPage : CustomPage
	{
		/// <summary>
		/// View built from cameraCaptureQuestion in the constructor; UpdateUi calls its UpdateViews
		/// after changing the choices' selected flags.
		/// </summary>
		_Question_single_select preferredCameraCapture;
		/// <summary>
		/// Each choice's value is the string compared against, and stored into,
		/// Settings.PreferredCameraType. answer is read only once, when the page object is created,
		/// so later changes to the setting reach the control through UpdateUi instead.
		/// </summary>
		QuestionModel cameraCaptureQuestion = new QuestionModel()
		{
			choices = new ChoiceModel[]
			{
				new ChoiceModel
				{
					_id = "default_capture",
					value = "default_capture",
					label = "Use the preferred camera (default)"
				},
				new ChoiceModel
				{
					_id = "single_capture",
					value = "single_capture",
					label = "Always use the single-photo camera"
				},
				new ChoiceModel
				{
					_id = "multiple_capture",
					value = "multiple_capture",
					label = "Always use the multiple-photo camera"
				}
			},
			response_type = "single_select",
			answer = Settings.PreferredCameraType
		};

		/// <summary>
		/// Set while DoLogout is awaited, so repeated taps on LOG OUT start only one logout.
		/// </summary>
		bool isLoggingOut;

		public SettingsPage ()
		{
			Title = "Settings";

			var body = new CustomLabel (UI.Styles.LabelProfileTitle)
			{ 
				Text = "UPDATE YOUR APP SETTINGS" 
			};

			// One switch serves two settings: on Android it reads and writes UseLegacyRecorder,
			// elsewhere IOSMapsPreference, and the label text follows the same split.
			var useLegacyRecorderToggle = new Switch
            {
				HorizontalOptions = LayoutOptions.End,
				IsToggled = App.IsAndroid ? Settings.UseLegacyRecorder : Settings.IOSMapsPreference
            };
			useLegacyRecorderToggle.Toggled += (object sender, ToggledEventArgs e) =>
            {
                if (e != null)
                {
                    if (App.IsAndroid)
                    {
                        Settings.UseLegacyRecorder = e.Value;
                    }
                    else
                    {
                        Settings.IOSMapsPreference = e.Value;
                        // Records that a maps choice has been made, in addition to storing the
                        // choice itself.
                        Settings.IOSMapsPreferenceSet = true;
                    }
                }
			};
			var useLegacyRecorderToggleLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
			{
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				LineBreakMode = App.IsAndroid ? LineBreakMode.TailTruncation : LineBreakMode.WordWrap // Android can't break words
			};
            useLegacyRecorderToggleLabel.Text = App.IsAndroid ? "Use Legacy Video Recorder" : "Use Google Maps (Instead of Apple Maps)";

			// Column 0 is star-sized and takes the remaining width for the label; column 1 is Auto
			// and fits the switch, placed there by the {view, 1, 0} initializer (column 1, row 0).
			// The whole row is hidden when App.IsAndroid is true.
			var useLegacyRecording = new Grid
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(5, 10, 5, 0),
				ColumnDefinitions =
				{
                    new ColumnDefinition
					{
						Width = new GridLength(1, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = GridLength.Auto
					},
				},
				Children = { useLegacyRecorderToggleLabel, {useLegacyRecorderToggle, 1, 0 } },
				IsVisible = !App.IsAndroid
			};
			var cameraOptionLabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
			{
				Text = "Camera Option"
			};

			preferredCameraCapture = new _Question_single_select(cameraCaptureQuestion, false);
			preferredCameraCapture.OnValueChanged += () =>
			{
				// The setting is written on the main thread. A value that fails Utilities.IsValid
				// is not saved, so the previous preference stays in effect.
				Device.BeginInvokeOnMainThread(() =>
				{
					if (preferredCameraCapture != null && Utilities.IsValid(preferredCameraCapture.SelectedValue))
					{
						Settings.PreferredCameraType = preferredCameraCapture.SelectedValue;
					}
				});
			};

			var optUseMultiPhotoCaptureRow = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0, 10),
				Children =
				{
					new ContentView
					{
						Content = cameraOptionLabel
					},
					preferredCameraCapture,
				},
			};

	        var optOutGa = new Switch
			{
				HorizontalOptions = LayoutOptions.End,
				IsToggled = Settings.OptedOutOfGA
			};
			// Writes straight through to Settings with no confirmation step.
			optOutGa.Toggled += (object sender, ToggledEventArgs e) =>
			{
				if (e != null)
				{
					Settings.OptedOutOfGA = e.Value;
				}
			};

			var optOutGaLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
			{
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.FillAndExpand,
				LineBreakMode = LineBreakMode.WordWrap
			};
		    optOutGaLabel.Text = "Opt Out of Google Analytics";

		    var gaInfo = new Image
		    {
		        Source = ImageSource.FromFile(App.IsIos ? "help.png" : "help_black.png"),
                HorizontalOptions = LayoutOptions.Start,
		    };
		    gaInfo.GestureRecognizers.Add(new TapGestureRecognizer
		    {
		        Command = new Command(async () =>
		        {
		            await Compare.DisplayAlert(this, "Google Analytics", "This app uses Google Analytics to track screen views and app interactions. This information is used to improve the app and also to help track down issues within the app. No personally identifiable information is collected and transmitted with Google Analytics.", "Okay");
		        })
		    });
		    
		    // The label column is Auto, the info icon's column is star and the switch's column is
		    // Auto. With the icon aligned Start, it sits right after the label while its star
		    // column absorbs the spare width, pushing the switch to the right edge.
		    var gaGrid = new Grid
			{
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(5, 10, 5, 0),
				ColumnDefinitions =
				{
                    new ColumnDefinition
					{
						Width = GridLength.Auto
					},
					new ColumnDefinition
					{
						Width = new GridLength(1, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = GridLength.Auto
					},
				},
				Children = { optOutGaLabel, {gaInfo, 1, 0 }, {optOutGa, 2, 0 } }
			};


		    var calendarSyncSwitch = new Switch
		    {
		        HorizontalOptions = LayoutOptions.End,
		        IsToggled = App.CalendarLookup?.calendar_sync_enabled == true
		    };
		    calendarSyncSwitch.Toggled += async (object sender, ToggledEventArgs e) =>
		    {
		        if (e != null)
		        {
		            // Falls back to loading a lookup via Model.Load when App has none; the loaded
		            // instance is not assigned back to App.CalendarLookup here.
		            var calLookup = App.CalendarLookup ?? await Model.Load<CalendarEventLookupModel>();
		            calLookup.calendar_sync_enabled = e.Value;
		            // Turning sync off saves the lookup and only removes the device calendar if
		            // the user confirms; turning it on saves it.
		            if (!e.Value)
		            {
                        // The disable is logged before the removal prompt, so it is reported
                        // whichever answer the user gives; the lookup is saved after the prompt in
                        // both cases.
                        await App.Api.LogStateChange(UserStateEnum.calendar_sync_disabled);
                        if (await DisplayAlert("Remove Calendar", "Would you like to remove the current synced calendar from your Calendars app?", "Yes", "No Thanks"))
		                {
		                    await calLookup.RemoveCalendarAndEvents();
		                }
                        await calLookup.Save(true, false, null, "CalendarToggle");
		            }
                    else
                    {
                        await App.Api.LogStateChange(UserStateEnum.calendar_sync_enabled);
                        await calLookup.Save(true, false, null, "CalendarToggle");
                    }
		        }
		    };

		    var calendarSyncLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
		    {
		        VerticalTextAlignment = TextAlignment.Center,
		        HorizontalOptions = LayoutOptions.Start,
		        VerticalOptions = LayoutOptions.FillAndExpand,
		        LineBreakMode = LineBreakMode.WordWrap
		    };
		    calendarSyncLabel.Text = "Enable Assignment Calendar Syncing";

		    var calendarSyncInfo = new Image
		    {
		        Source = ImageSource.FromFile(App.IsIos ? "help.png" : "help_black.png"),
		        HorizontalOptions = LayoutOptions.Start,
		    };
		    calendarSyncInfo.GestureRecognizers.Add(new TapGestureRecognizer
		    {
		        Command = new Command(async () =>
		        {
		            await Compare.DisplayAlert(this, "Calendar Sync", "When enabled, the app will create a calendar on your device and sync your assignments to the calendar every time you visit the \"Weekly Agenda\" page.", "Okay");
                })
		    });

            // Same three-column layout as gaGrid: label, info icon in the star column, switch at
            // the right.
            var calendarSyncGrid = new Grid
		    {
		        VerticalOptions = LayoutOptions.Center,
		        Padding = new Thickness(5, 10, 5, 0),
		        ColumnDefinitions =
		        {
                    new ColumnDefinition
                    {
                        Width = GridLength.Auto
                    },
		            new ColumnDefinition
		            {
		                Width = new GridLength(1, GridUnitType.Star)
		            },
		            new ColumnDefinition
		            {
		                Width = GridLength.Auto
		            },
		        },
                Children = { calendarSyncLabel, { calendarSyncInfo, 1, 0 }, { calendarSyncSwitch, 2, 0 } }
            };

            var appSettingsButton = new CustomButton()
			{
				Text = "APP SETTINGS (FOR DEVICE)",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(() =>
				{
					// Opens the device's permissions settings page for this app rather than
					// anything in-app.
					App.DeviceInfo.LaunchApplicationSettings(SettingsPageType.PERMISSIONS);
				})
			};

			var logoutButton = new CustomButton()
			{
				Text = "LOG OUT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
				Command = new Command(async () =>
				{
					if (!isLoggingOut)
					{
						isLoggingOut = true;
						// Navigates to UploadPage only when DoLogout returns true; on false the
						// user stays here, and the guard is cleared either way.
						if (await App.RootPage.DoLogout())
						{
							App.RootPage.NavigateToPage(new UploadPage());
						}
						isLoggingOut = false;
					}
				})
			};

			var layout = new StackLayout
			{
				Children =
				{
					body,
					useLegacyRecording,
					optUseMultiPhotoCaptureRow,
					gaGrid,
					calendarSyncGrid,
					appSettingsButton,
					logoutButton
				}
			};

			Content = new ScrollView
			{
				Padding = 10,
				Content = layout,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			// Manually create a new NotificationSettingsModel if there's no user
			// notification settings yet
			if (App.User.notification_settings == null)
				App.User.notification_settings = new NotificationSettingsModel ();

			// Before appearing on screen, update the UI ...
			Appearing += (object sender, EventArgs e) =>
			{
				// Runs on every appearance, so the camera control reflects the stored preference
				// even if it changed while the page was away.
				UpdateUi();
			};
		}


		/// <summary>
		/// Sets selected to true only on the choice whose value equals the stored preference and
		/// false on the rest. For example, a stored "single_capture" selects only the second
		/// choice, while a value matching none leaves all three unselected. UpdateViews then
		/// redraws the control.
		/// </summary>
		void UpdateUi()
		{
			cameraCaptureQuestion.choices.ForEach(choice => choice.selected = choice.value == Settings.PreferredCameraType);
			preferredCameraCapture.UpdateViews();
		}

		public async void OnUserUpdateSuccess()
		{
			// A null Parent means the page is not attached, so the alert is skipped. Being async
			// void, callers cannot await it.
			if (Parent != null)
			{
				await DisplayAlert ("Notification Settings Updated", null, "Okay");
			}
		}

		public async void OnUserUpdateFailure()
		{
			if (Parent != null)
			{
				await DisplayAlert ("Error during update", "Please try again later", "Okay");
			}
		}
	}
}
