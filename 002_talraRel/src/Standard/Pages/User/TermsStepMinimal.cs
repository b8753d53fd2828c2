/*
 * The last profile step shows a referral picker, an age checkbox and a terms checkbox; in profile
 * mode the picker and both checkboxes are hidden. Tapping the links opens the terms, privacy and
 * conduct web pages in modals over the inherited page. Next validates the inputs, with the terms
 * check coming first. In profile mode it saves changes through the API in the same way as
 * SchedulingPage.Next. In registration mode it either registers the user or passes the edited copy
 * to callback, and then calls StepFinished. Set must supply the model before Next can save
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Microsoft.AppCenter.Analytics;
using Survey.Helper;
using static talraRel.UI;

namespace talraRel.Standard.Pages.User
{
	public class TermsStepMinimal : ProfileStep
	{
		/// <summary>
		/// The new modifier hides the base class's stack member with this local layout.
		/// </summary>
		new StackLayout stack;
		List<View> registrationViews;

        RegistrationPicker appReferralPicker;
        RegistrationCheckbox checkboxTos;
        RegistrationCheckbox checkboxEighteen;

        CustomLabel progressLabel;
        CustomButton nextButton;



		public TermsStepMinimal(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
		{
			title = "Terms & Conditions";
			accent = "This will complete your registration.";

			// The lambda accepts only indexes above 0, so both the first choice (0) and no
			// selection (-1) fail it.
			appReferralPicker = new RegistrationPicker("How did you hear about us?", UserModel.app_referral_type_choices.Select(x => x.label).ToList(), null, value => value > 0)
			{
				IsVisible = !isProfile
			};
			appReferralPicker.picker.SetBinding(Picker.SelectedIndexProperty, "app_referral_type_index");

			nextButton = new CustomButton
			{
					Text = this.isProfile ? "Update" : "Next",
					StyleId = $"LandingPage.SchedulingNext",
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsBanner = true,
					IsVisible = true,
					Command = new Command(async () =>
					{
							await Next();
					})
			};

			// The age checkbox is required, and it is hidden when editing an existing profile.
			checkboxEighteen = new RegistrationCheckbox("I am at least 18 years old.", null, true)
				{ isRequired = true, IsVisible = !this.isProfile };

			var tosTitle = new CustomLabel(Styles.LabelMedium)
			{
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "I have read and agree to the...",
				FontSize = 14,
				TextColor = LightBlack
			};


            var termsLabel = new CustomLabel(NamedSize.Medium)
            {
                FormattedText = new FormattedString
                {
					Spans =
					{
						new Span {
							Text = "Terms And Conditions,",
							FontAttributes = FontAttributes.Bold,
							FontSize = FontSize.Small,
							ForegroundColor = Highlight
						}
					}
				},
                VerticalTextAlignment = TextAlignment.Center
            };
            // The web page is pushed as a modal over the inherited page rather than over this
            // step.
            termsLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new CustomCommand(async () =>
                {
                    await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://www.company.example/Home/MobileTandC", "Terms And Conditions"))
                    {
                        BarTextColor = White,
                        BarBackgroundColor = Highlight,
                        BackgroundColor = White
                    }, App.ShouldAnimate);
                })
            });

			var privacyLabel = new CustomLabel(NamedSize.Medium)
			{
				FormattedText = new FormattedString
				{
					Spans =
					{
						new Span {
							Text = " the ",
							FontSize = FontSize.Small,
							ForegroundColor = PlaceholderGrey
						},
						new Span {
							Text = "Privacy Policy,",
							FontAttributes = FontAttributes.Bold,
							FontSize = FontSize.Small,
							ForegroundColor = Highlight
						}
					}
				},
				VerticalTextAlignment = TextAlignment.Center
			};
			privacyLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new CustomCommand(async () =>
				{
					await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://www.company.example/Home/Privacy", "Privacy Policy"))
						{
							BarTextColor = White,
							BarBackgroundColor = Highlight,
							BackgroundColor = White
						}, App.ShouldAnimate);
				})
			});

			var codeLabel = new CustomLabel(NamedSize.Medium)
			{
				FormattedText = new FormattedString
				{
					Spans =
					{
						new Span {
							Text = "and the ",
							FontSize = FontSize.Small,
							ForegroundColor = PlaceholderGrey
						},
						new Span {
							Text = "Code of Conduct",
							FontAttributes = FontAttributes.Bold,
							FontSize = FontSize.Small,
							ForegroundColor = Highlight
						}
					}
				},
				VerticalTextAlignment = TextAlignment.Center
			};
			codeLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new CustomCommand(async () =>
				{
					await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://support.company.example/hc/en-us/articles/115005317103-Code-of-Conduct", "Code of Conduct"))
						{
							BarTextColor = White,
							BarBackgroundColor = Highlight,
							BackgroundColor = White
						}, App.ShouldAnimate);
				})
			});

			// The title sits on top, the terms and privacy links sit side by side below it, and
			// the conduct link comes last. The whole block is handed to checkboxTos as its
			// content.
			var tosStack = new StackLayout
			{
				Padding = 0,
				Spacing = 3,
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					tosTitle, 
					new StackLayout
					{
						Padding = 0,
						Spacing = 0,
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Children = { termsLabel, privacyLabel }
					},
					codeLabel
				}
			};

			checkboxTos = new RegistrationCheckbox("I agree to the Terms of Agreement, Privacy Policy, and Code of Conduct.", null, false, null, tosStack)
				{ IsVisible = !this.isProfile };

            progressLabel = new CustomLabel(Styles.LabelSmall)
            {
                TextColor = PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

			stack = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 12,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					appReferralPicker,
					checkboxEighteen,
					checkboxTos,
					progressLabel,
					new ContentView
					{
							HorizontalOptions = LayoutOptions.FillAndExpand,
							Padding = new Thickness(0, 10, 0, 100),
							Content = nextButton
					}
				}
			};

			view = stack;

			// Only the picker reads from the model. The checkboxes are not bound, and their state
			// is read directly in Next.
			registrationViews = new List<View>
			{
				appReferralPicker
			};

			TrackingHelper.TrackEvent("Registration", title, "Shown");
		}

		public override Task Set(UserModel model)
		{
            originalModel = model;
			changeModel = model?.Copy();
			foreach (var view in registrationViews.AsNotNull())
			{
				view.BindingContext = changeModel;
			}
			return Task.FromResult(true);
		}


		async Task Next()
		{
			var validations = new List<IValidation>();
			// The order matters because FirstOrDefault reports the first failing item: picker,
			// then terms, then age.
			validations.Add(appReferralPicker);
			validations.Add(checkboxTos);
			validations.Add(checkboxEighteen);

			Toggle(false);

			var invalidResponse = validations.FirstOrDefault(x => x.IsValid() == false);
			// The terms check comes before the validation results. In registration mode, an
			// unchecked terms box together with referral index 0 shows only the terms alert.
			// Hidden checkboxes, as in profile mode, skip this check.
			if (checkboxTos != null && checkboxTos.IsVisible && checkboxTos.isChecked == false)
			{
				await page.DisplayAlert("Terms & Conditions", "Please review our terms and indicate your approval in the checkbox provided.", "Okay");
			}
			else if (invalidResponse != null)
			{
				if (invalidResponse == checkboxEighteen)
				{
					await page.DisplayAlert("Age Requirement", "You must be 18 years or older to use this application.", "Okay");
				}
				else if (invalidResponse == appReferralPicker)
				{
					await page.DisplayAlert("How Did You Hear About Us?", "Please select an option for How did you hear about about us?", "Okay");
				}
			}
			else if (invalidResponse == null)
			{
				if (isProfile)
				{
					if (changeModel != null && originalModel != null)
					{
						// With no change, the step finishes without calling the API.
						bool hasChanged = originalModel.IsProfileChange(changeModel);
						if (hasChanged)
						{
							// When offline, the save stops and the step stays open with its
							// controls enabled.
							var connected = await UI.ConnectedMsg(page);
							if (connected == false)
							{
								progressLabel.IsVisible = false;
								Toggle(true);
								return;
							}

							progressLabel.Text = "Saving info...";
							progressLabel.IsVisible = true;

							var newUser = await API.RequestUserUpdate(changeModel);
							// This is the same success test as in SchedulingPage: a non-default
							// timestamp from the server that differs from the copy's timestamp.
							if (newUser != null && newUser.last_profile_update != default(DateTime) && newUser.last_profile_update != changeModel.last_profile_update)
							{
                                await page.DisplayAlert("Information Updated", null, "Okay");
								// Profile saves finish with StepFinished(false); registration
								// finishes with true.
								callback?.SetModel(newUser);
								StepFinished(false);
							}
							else
							{
                                await page.DisplayAlert("Error during update", "Please try again later", "Okay");
							}
						}
						else
						{
							progressLabel.IsVisible = true;
							await page.DisplayAlert("Profile Update", "No changes have been made", "Okay");
							StepFinished(false);
						}
					}
				}

				if (isProfile == false)
				{
					// With shouldRegister set, StepFinished(true) runs only when RegisterUser
					// succeeds. On failure the step stays open and its controls are enabled again.
					if(shouldRegister){
						progressLabel.Text = "Saving info and looking for nearby jobs just for you...";
						progressLabel.IsVisible = true;
						if (await RegisterUser()){
							StepFinished(true);
						}
						progressLabel.IsVisible = false;
					} else {
						// Without registration, the edited copy goes to callback and the step ends
						// without any network call.
						callback?.SetModel(changeModel);
						StepFinished(true);
					}
				}
			}

			// Reached after every branch except the offline return.
			progressLabel.IsVisible = false;
			Toggle(true);
		}

		void Toggle(bool isEnabled)
		{
            // Only the button and the two checkboxes are disabled, so the referral picker stays
            // editable while a save runs.
            var views = new List<View>
            {
                nextButton,
                checkboxTos.checkbox,
                checkboxEighteen.checkbox
            };

			foreach (var view in views)
			{
				view.IsEnabled = isEnabled;
			}
		}
	}
}
