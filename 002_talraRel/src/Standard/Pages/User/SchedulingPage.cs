/*
 * A modal page where a user edits scheduling and availability preferences. The pickers and
 * checkboxes bind by property name to a copy of the user model, which Set installs as their
 * binding context. Update compares the copy with the original and saves through the API only when
 * something changed and the device is online. It then reports the result, passes the server's user
 * to Updated and closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Microsoft.AppCenter.Analytics;
using static talraRel.UI;
using Survey.Helper;

namespace talraRel.Standard.Pages.User
{
	public class SchedulingPage : CustomPage
	{
		StackLayout stack;
        /// <summary>
        /// Set walks this list to assign the binding context, so it must exist before Set runs.
        /// Checkboxes are listed by their inner checkbox because the bindings are placed on that
        /// control.
        /// </summary>
        List<View> registrationViews;

		RegistrationPicker preferredTravelPicker;
        RegistrationPicker experiencePicker;
        RegistrationCheckbox checkboxOwnCar;
		RegistrationCheckbox checkboxSaturdays;
		RegistrationCheckbox checkboxSundays;
		RegistrationCheckbox checkboxRecurring;
		RegistrationPicker preferredHoursPicker;

        CustomLabel progressLabel;
        CustomButton nextButton;

		/// <summary>
		/// Called only after a confirmed server update, with the user the server returned.
		/// </summary>
		public Action<UserModel> Updated { get; set; }
		/// <summary>
		/// The copy that the controls edit. originalModel stays as it is for the change check in
		/// Next.
		/// </summary>
		public UserModel changeModel { get; set; }
		public UserModel originalModel { get; set; }

		public SchedulingPage(UserModel userModel)
		{
			// A failed modal pop is logged as a warning rather than thrown out of the toolbar
			// handler.
			var closeButton = new ToolbarItem("Close", "", async () =>
			{
				try {
					await Navigation.PopModalAsync(App.ShouldAnimate);
				}
				catch(Exception ex){
					TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
				}
			}, ToolbarItemOrder.Primary);
            ToolbarItems.Add(closeButton);

            Title = "Scheduling";

			var preAccent = new CustomLabel(Styles.LabelSmall)
			{
					TextColor = PlaceholderGrey,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Text = "These settings will help us recommend projects according to your availability."
			};



			preferredTravelPicker = new RegistrationPicker("I'm willing to travel...", UserModel.preferred_travel_choices.Select(x => x.label).ToList());
			// The binding path names a UserModel property and is resolved against the changeModel
			// set in Set.
			preferredTravelPicker.picker.SetBinding(Picker.SelectedIndexProperty, "preferred_travel_index");

			checkboxSaturdays = new RegistrationCheckbox("I'm willing to complete projects on Saturdays. (Optional)");
			checkboxSaturdays.checkbox.SetBinding(CustomCheckbox.CheckedProperty, "available_saturdays");

			checkboxSundays = new RegistrationCheckbox("I'm willing to complete projects on Sundays. (Optional)");
			checkboxSundays.checkbox.SetBinding(CustomCheckbox.CheckedProperty, "available_sundays");

			checkboxRecurring = new RegistrationCheckbox("I'm willing to revisit the same stores on a consistent basis. (Optional)");
			checkboxRecurring.checkbox.SetBinding(CustomCheckbox.CheckedProperty, "available_recurring");

			preferredHoursPicker = new RegistrationPicker("I'd prefer to do projects...", UserModel.preferred_hours.Select(x => x.label).ToList());
			preferredHoursPicker.picker.SetBinding(Picker.SelectedIndexProperty, "preferred_hours_index");

            checkboxOwnCar = new RegistrationCheckbox("I own a car (Optional).");
            checkboxOwnCar.checkbox.SetBinding(CustomCheckbox.CheckedProperty, "has_car");

            // The selected index is stored in registration_experience, so the order of these three
            // entries decides the stored values: 0 means none, 2 means full-time.
            experiencePicker = new RegistrationPicker("My experience is...", new List<string>
            {
                "None. This is all new to me!",
                "Part-time merchandising.",
                "Full-time merchandising."
            });
            experiencePicker.picker.SetBinding(Picker.SelectedIndexProperty, "registration_experience");




            nextButton = new CustomButton
			{
					Text = "Update",
					StyleId = $"LandingPage.SchedulingNext",
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsBanner = true,
					IsVisible = true,
					Command = new Command(async () =>
					{
							await Next();
					})
			};

			progressLabel = new CustomLabel(Styles.LabelSmall)
			{
					TextColor = PlaceholderGrey,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsVisible = false
			};


			stack = new StackLayout
			{
				Padding = new Thickness(20, 20),
				Spacing = 12,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
				Children =
				{
					preAccent,
					experiencePicker,
                    checkboxOwnCar,
					checkboxSaturdays,
					checkboxSundays,
					checkboxRecurring,
					preferredHoursPicker,
                    preferredTravelPicker,
                    progressLabel,
					new ContentView 
					{ 
						HorizontalOptions=LayoutOptions.FillAndExpand,
						Padding=new Thickness(0,10,0,100),
						Content=nextButton
					}
				}
			};

            Content = stack;

            registrationViews = new List<View>
			{
                experiencePicker,
				checkboxOwnCar.checkbox,
                checkboxSaturdays.checkbox,
				checkboxSundays.checkbox,
				checkboxRecurring.checkbox,
				preferredHoursPicker,
				preferredTravelPicker
			};

			// Set is called last so that registrationViews exists. Its task completes
			// synchronously, so nothing is awaited.
			Set(userModel);
            TrackingHelper.TrackEvent("Registration", Title, "Shown");
        }

		public Task Set(UserModel model)
		{
			originalModel = model;
			// A null model leaves changeModel null, and Next then skips the save entirely.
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

			// Controls are disabled during the save so repeated taps cannot start overlapping
			// updates. They are re-enabled on the offline return and at the end of the method.
			Toggle(false);

			var invalidResponse = validations.FirstOrDefault(x => x.IsValid() == false);
			if (invalidResponse == null)
			{
				if (changeModel != null && originalModel != null)
				{
					// When nothing has changed, no network call is made; the user only sees the
					// "No changes" alert.
					bool hasChanged = originalModel.IsProfileChange(changeModel);
					if (hasChanged)
					{
						// When UI.ConnectedMsg reports false, the save is abandoned and the page
						// stays editable.
						if (await UI.ConnectedMsg(this) == false)
						{
							progressLabel.IsVisible = false;
							Toggle(true);
							return;
						}
						progressLabel.Text = "Saving info...";
						progressLabel.IsVisible = true;

						var newUser = await API.RequestUserUpdate(changeModel);
						// Success requires a returned user with a non-default last_profile_update
						// that differs from the copy's value. If the server echoes back the same
						// timestamp, this counts as a failed update.
						if (newUser != null && newUser.last_profile_update != default(DateTime) && newUser.last_profile_update != changeModel.last_profile_update)
						{
							await DisplayAlert("Information Updated", null, "Okay");
							// Updated fires before the page closes, so the caller gets the new
							// user even if the pop later fails.
							Updated?.Invoke(newUser);
							try {
								await Navigation.PopModalAsync(App.ShouldAnimate);
							}
							catch (Exception ex){
								TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
							}
						}
						else
						{
							await DisplayAlert("Error during update", "Please try again later", "Okay");
						}
					}
					else
					{
						// The label is shown while the alert is open and hidden again right after
						// it.
						progressLabel.IsVisible = true;
                        await DisplayAlert("Profile Update", "No changes have been made", "Okay");
					}
				}
				progressLabel.IsVisible = false;
				Toggle(true);
			}
		}

		void Toggle(bool isEnabled)
		{
            // Toggle affects the button and every input. Checkboxes are toggled through their
            // inner checkbox, which is the control that receives input.
            var views = new List<View>
            {
                nextButton,
                preferredTravelPicker,
                preferredHoursPicker,
                checkboxSaturdays.checkbox,
                checkboxSundays.checkbox,
                checkboxRecurring.checkbox,
                checkboxOwnCar.checkbox,
                experiencePicker
            };

			foreach (var view in views)
			{
				view.IsEnabled = isEnabled;
			}
		}
	}
}
