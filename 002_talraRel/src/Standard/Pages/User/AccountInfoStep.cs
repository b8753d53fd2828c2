/*
 * Builds the contact and credentials form step that serves both new registration and profile
 * editing, binding every field to a copy of the user model. The constructor creates the entries
 * and wires the country picker to the zip field. It also chains focus between the visible, enabled
 * entries and makes the last of them run the Next command. Set must be called with a model before
 * Next, because it stores the original, makes the editable copy and assigns it as binding context.
 * Next locks the inputs and validates them in list order, then saves a profile change through the
 * API, registers the user, or hands the copy to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
	/*
	 * This step handles the collection of contact information when registering users or updating their profile.
	 */
	public class AccountInfoStep : ProfileStep
	{
		StackLayout stack;
		List<View> registrationViews;
		List<RegistrationEntry> registrationEntries;
		RegistrationEntry txtFirstName;
		RegistrationEntry txtLastName;
		RegistrationEntry txtPhoneNumber;
		RegistrationEntry txtEmail;
		RegistrationEntry txtPaypalEmail;
		RegistrationEntry txtPassword;
		RegistrationEntry txtPasswordTwo;
		RegistrationEntry txtReferralCode;
		RegistrationEntry txtZip;
		RegistrationPicker pickerCountry;
		RegistrationEntry txtAddress;
		CustomLabel progressLabel;
		CustomButton nextButton;

		/// <summary>
		/// Picker index 0 is treated as the United States; a missing picker counts as not US.
		/// </summary>
		bool IsUnitedStates
		{
			get
			{
				return pickerCountry?.picker != null && pickerCountry.picker.SelectedIndex == 0;
			}
		}

		public AccountInfoStep(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
		{
			title = "Account Info";
			accent = "Your contact information and credentials for logging into your account.";

			//First Name
			{
				txtFirstName = new RegistrationEntry("First Name", "*",
					value => Utilities.IsValid(value),
					CustomEntry.AutoFillType.FirstName);

				txtFirstName.entry.StyleId = "LandingPage.FirstNameText";
				txtFirstName.entry.Keyboard = Keyboard.Default;
				txtFirstName.entry.SetBinding(Entry.TextProperty,UserModel.PropertyName(u => u.first_name));
			}

			//Last Name
			{
                txtLastName = new RegistrationEntry("Last Name", "*",
                    value => Utilities.IsValid(value),
					CustomEntry.AutoFillType.LastName);
                
				txtLastName.entry.StyleId = "LandingPage.LastNameText";
				txtLastName.entry.Keyboard = Keyboard.Default;
				txtLastName.entry.SetBinding(Entry.TextProperty,UserModel.PropertyName(u => u.last_name));
			}

			//Phone Number
			{
                txtPhoneNumber = new RegistrationEntry("Phone Number", "10-digit format.",
                    value => Utilities.IsValid(value) && value.Length >= 10,
					CustomEntry.AutoFillType.Phone);
                
				txtPhoneNumber.entry.StyleId = "LandingPage.PhoneNumber";
				txtPhoneNumber.entry.Keyboard = Keyboard.Numeric;
				txtPhoneNumber.entry.SetBinding(Entry.TextProperty,UserModel.PropertyName(u => u.PhoneNumber));
				txtPhoneNumber.entry.Placeholder = "(000)000-0000";
			}

            pickerCountry = new RegistrationPicker("Country", ContactInfoModel.Countries);
			pickerCountry.picker.WidthRequest = 40;
			pickerCountry.picker.SetBinding(Picker.SelectedIndexProperty, UserModel.PropertyName(x => x.CountryInt));

			//Zip Code
			{
				// For the US only the general IsValid check applies; otherwise IsValidCanadianZip
				// must return no items, and Next lists those same items in an alert when the zip
				// fails.
				txtZip = new RegistrationEntry("Zip", "*",
                    value => Utilities.IsValid(value) && (IsUnitedStates || !Utilities.IsValidCanadianZip(value).Any()),
					CustomEntry.AutoFillType.Zip);

                // The handler is attached before the default selection below, so setting index 0
                // for a new user also sets the keyboard and placeholder when that changes the
                // index.
                pickerCountry.picker.SelectedIndexChanged += delegate
				{
					if (txtZip?.entry != null)
					{
						txtZip.entry.Keyboard = IsUnitedStates ? Keyboard.Numeric : Keyboard.Default;
						txtZip.entry.Placeholder = IsUnitedStates ? "00000" : "1A1A1A";
						// During registration a country change clears the zip, while profile edits
						// keep the existing value.
						if( !isProfile ){
							txtZip.entry.Text = string.Empty;
						}
						// Re-runs validation so the field's error state follows the rule for the
						// newly selected country.
						txtZip.IsValid();
					}
				};

				if(	!isProfile ){
					pickerCountry.picker.SelectedIndex = 0;
				}

				txtZip.entry.StyleId = "LandingPage.Zip";
				txtZip.entry.Keyboard = Keyboard.Numeric;
				txtZip.entry.SetBinding(Entry.TextProperty,UserModel.PropertyName( u => u.Zipcode));
			}

			//Address
			{
				txtAddress = new RegistrationEntry("Address", "*",
                    value => Utilities.IsValid(value),
					CustomEntry.AutoFillType.Address);
				txtAddress.entry.StyleId = "LandingPage.Address";
				txtAddress.entry.Keyboard = Keyboard.Default;
				txtAddress.entry.SetBinding(Entry.TextProperty, UserModel.PropertyName(x => x.Address));
			}

			//Email
			{
				txtEmail = new RegistrationEntry("Email", "test@survey.com format",
					value => Utilities.IsValid(value) && Utilities.IsValidEmail(value),
					CustomEntry.AutoFillType.Email)
				{
					IsVisible = !isProfile
				};
				txtEmail.entry.StyleId = "LandingPage.EmailText";
				txtEmail.entry.Keyboard = Keyboard.Email;
				txtEmail.entry.SetBinding(Entry.TextProperty, UserModel.PropertyName(u => u.email));
				// Disabled entries are skipped when the focus chain is built below, so this field
				// is never a target of the Completed focus jump.
				txtEmail.entry.IsEnabled = false;
			}

			//Paypal Email
			{
                txtPaypalEmail = new RegistrationEntry("PayPal Email", "email@test.com format",
                    value => !Utilities.IsValid(value) || ( Utilities.IsValid(value) && Utilities.IsValidEmail(value) ),
					CustomEntry.AutoFillType.Email);
				txtPaypalEmail.entry.StyleId = "LandingPage.PaypalEmailText";
				txtPaypalEmail.entry.Keyboard = Keyboard.Email;
				txtPaypalEmail.entry.SetBinding(Entry.TextProperty, UserModel.PropertyName(u => u.paypal_email));

				txtPaypalEmail.entry.Placeholder = "(Optional)";
			}

			//Referral Code
			{
				// The null validator and its absence from registrationEntries mean this field is
				// never checked in Next; it is still bound in Set and locked by Toggle.
				txtReferralCode = new RegistrationEntry("Referral Code", null, null, CustomEntry.AutoFillType.None)
				{
					IsVisible = !isProfile
				};
				txtReferralCode.entry.Placeholder = "(Optional)";
				txtReferralCode.entry.StyleId = "LandingPage.ReferralText";
				txtReferralCode.entry.Keyboard = Keyboard.Default;
				txtReferralCode.entry.SetBinding(Entry.TextProperty, UserModel.PropertyName(u => u.referral_signup));
			}

			//Password
			{
				txtPassword = new RegistrationEntry("Password", "At least 6 characters long.",
					value => (!Utilities.IsValid(value) && isProfile) || (Utilities.IsValid(value) && value.Length >= 6),
					CustomEntry.AutoFillType.None);
				txtPassword.entry.StyleId = "LandingPage.PasswordText";
				txtPassword.entry.IsPassword = true;
				txtPassword.entry.SetBinding(Entry.TextProperty, UserModel.PropertyName(u => u.password));
			}

			//Password 2
			{
				txtPasswordTwo = new RegistrationEntry("Confirm password", "Passwords must match.",
					value => !Utilities.IsValid(txtPassword.entry.Text) || (Utilities.IsValid(value) && value.Equals(txtPassword.entry?.Text)),
					CustomEntry.AutoFillType.None);
				txtPasswordTwo.entry.StyleId = "LandingPage.Password2Text";
				txtPasswordTwo.entry.IsPassword = true;
			}

			//Next Button
			{
				nextButton = new CustomButton()
				{
					Text = isProfile ? "Update" : "Next",
					StyleId = "LandingPage.AccountInfoNext",
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsBanner = true,
					IsVisible = true,
					Command = new Command(async () => await Next())
				};
			}

			//Status Label
			{
				progressLabel = new CustomLabel(UI.Styles.LabelSmall)
				{
					TextColor = UI.PlaceholderGrey,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsVisible = false
				};
			}

			stack = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 5,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					new StackLayout
					{
						HorizontalOptions=LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing=0,
						Children =
						{
							txtFirstName,
							txtLastName,
						}
					},
					txtEmail,
					txtPaypalEmail,
					txtPhoneNumber,
					txtAddress,
					new StackLayout
					{
						HorizontalOptions=LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing=0,
						Children =
						{
							pickerCountry,
							txtZip
						}
					},
					txtReferralCode,
					txtPassword,
					txtPasswordTwo,
					progressLabel,
					new ContentView
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 10, 0, 100),
						Content = nextButton
					},
				}
			};

			view = stack;

			// This order sets the validation order in Next, the focus chain below and which field
			// is focused first on failure. The referral entry and the country picker are left out.
			registrationEntries = new List<RegistrationEntry>
			{
				txtFirstName,
				txtLastName,
				txtEmail,
				txtPaypalEmail,
				txtPhoneNumber,
				txtAddress,
				txtZip,
				txtPassword,
				txtPasswordTwo
			};

			// Links each visible, enabled entry's OnCompletedFocus to the next one. For example,
			// the email entry is disabled, so last name jumps straight to PayPal email.
			RegistrationEntry last = null;

			foreach (var entry in registrationEntries)
			{
				if (entry.IsVisible && entry.entry.IsEnabled)
				{
					if (last != null)
					{
						last.entry.OnCompletedFocus = entry.entry;
					}
					last = entry;
				}
			}

			if (last?.entry != null)
			{
				// Pressing return on the final entry submits the form. The IsEnabled check stops a
				// second run while Next has the button disabled.
				last.entry.Completed += (sender, args) =>
				{
					if (nextButton?.Command != null && nextButton.IsEnabled)
					{
						nextButton.Command.Execute(nextButton);
					}
				};
			}

			// Every view that needs the model as BindingContext, including the referral entry and
			// picker that Set would otherwise miss.
			registrationViews = registrationEntries.Select(x => (View)x).Concat(new List<View>
			{
				txtReferralCode,
				pickerCountry,
			}).ToList();

			TrackingHelper.TrackEvent("Registration", title, "Shown");
		}

		/// <summary>
		/// Edits go to a copy so Next can compare it against the untouched original; a null model
		/// leaves both the copy and the binding context null.
		/// </summary>
		public override Task Set(UserModel model)
		{
			originalModel = model;
			changeModel = (UserModel)model?.Copy();

			foreach (var entry in registrationViews.AsNotNull())
			{
				entry.BindingContext = changeModel;
			}

			// Fills the zip from geolocation only when the field is empty, the model has no zip
			// and the user is registering.
			if (string.IsNullOrEmpty(txtZip?.entry?.Text))
			{
				if (string.IsNullOrEmpty(changeModel?.Zipcode) && !isProfile)
				{
					// The lookup runs in the background, and the UI change is sent back to the
					// main thread.
					Task.Run(async () =>
					{
						var localGeo = await GeoUtilities.GetLocalGeoAsync();
						if (localGeo != null)
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								if (Utilities.IsValid(localGeo.zip))
								{
									// Re-checks that the field is still empty and enabled, since
									// the user may have typed or submitted while the lookup ran.
									if (txtZip?.entry != null
										&& txtZip.entry.IsEnabled
										&& string.IsNullOrEmpty(txtZip.entry.Text))
									{
										if (pickerCountry?.picker != null
										    && pickerCountry.picker.IsEnabled)
										{
											// The country is set before the zip because the picker
											// handler clears the zip text during registration.
											pickerCountry.picker.SelectedIndex = (int)localGeo.country;
										}
										txtZip.entry.Text = localGeo.zip;
									}
								}
							});
						}
					});
				}
			}

			// Returns at once; the geolocation fill may finish later.
			return Task.FromResult(true);
		}

		async Task Next()
		{
			// Disabling the button blocks re-entry from a tap or from the last entry's Completed
			// handler.
			nextButton.IsEnabled = false;

			var validations = registrationEntries.AsNotNull().Select(x => (IValidation)x).Concat(new List<IValidation>
			{
				pickerCountry
			}).ToList();

			Toggle(false);

			// Takes the first failing element in list order, with the picker checked last.
			var invalidElement = validations.FirstOrDefault(x => !x.IsValid());

			if (invalidElement == null)
			{
				if (isProfile && changeModel != null && originalModel != null)
				{
					// When IsProfileChange reports no difference, an alert is shown and the step
					// finishes without an API call.
					if (originalModel.IsProfileChange(changeModel))
					{
						var paypalEmail = changeModel?.paypal_email;
						if (Utilities.IsValid(paypalEmail))
						{
							// The mistake check runs only when the PayPal email differs from the
							// account email. Cancelling restores the form and returns before the
							// connectivity check.
							if (paypalEmail != originalModel.email)
							{
								var possibleMistakes = Utilities.StupidCheck(paypalEmail);
								if (possibleMistakes.HasItems())
								{
									if (!await page.DisplayAlert("Are you sure?", "The PayPal Email you have entered: \"" + paypalEmail + "\" contains one or more common mistakes:\n\n-" + possibleMistakes.Stringify("\n-", "{0}") + "\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel"))
									{
										nextButton.IsEnabled = true;
										progressLabel.IsVisible = false;
										Toggle(true);
										return;
									}
								}
							}
						}

						if (!await UI.ConnectedMsg(page))
						{
							nextButton.IsEnabled = true;
							progressLabel.IsVisible = false;
							Toggle(true);
							return;
						}

						// When the address or zip changed, the user may copy only the changed
						// parts into the shipping fields. A new street also clears the second
						// shipping line.
						if (originalModel.contact_info.address != changeModel.contact_info.address ||
						    originalModel.contact_info.zipcode != changeModel.contact_info.zipcode)
						{
							if (await page.DisplayAlert("New Address", "Would you like to update your shipping address to the new address as well?", "Yes", "No"))
							{
								if (originalModel.contact_info.address != changeModel.contact_info.address)
								{
									changeModel.contact_info.shipping_street1 = changeModel.contact_info.address;
									changeModel.contact_info.shipping_street2 = string.Empty;
								}
								if (originalModel.contact_info.zipcode != changeModel.contact_info.zipcode)
								{
									changeModel.contact_info.shipping_zip = changeModel.contact_info.zipcode;
								}
							}
						}

						progressLabel.Text = "Saving info...";

						progressLabel.IsVisible = true;

						var newUser = await API.RequestUserUpdate(changeModel, false, false);

						// The update counts as successful only when the returned user has a
						// non-default last_profile_update that differs from the value sent.
						if (newUser != null
							&& (newUser.last_profile_update != default(DateTime)
							    && newUser.last_profile_update != changeModel.last_profile_update))
						{
							await page.DisplayAlert("Information Updated", null, "Okay");

							callback?.SetModel( newUser );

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

				// With shouldRegister set, RegisterUser must succeed before the step finishes; on
				// failure the form is re-enabled and stays. Otherwise the copy goes to the
				// callback.
				if (!isProfile)
				{
					if (shouldRegister)
					{
						if (await RegisterUser())
						{
							StepFinished(true);
						}
					}
					else
					{
						callback?.SetModel(changeModel);
						StepFinished(true);
					}
				}
			}
			else if (invalidElement == txtZip && !IsUnitedStates)
			{
				var entryText = txtZip.entry.Text;
				// The alert is not awaited, so the controls below are re-enabled while it is still
				// showing.
				page.DisplayAlert("Invalid Zip Code", "\"" + entryText + "\" was not in the correct format for a valid Canadian zip code and it looks like it contains one or more common mistakes:\n\n-" + Utilities.IsValidCanadianZip(entryText).Stringify("\n-", "{0}") + "\n\nPlease correct the zip code and try again", "Ok");
			}
			else
			{
				// When the picker is the failing element, no registration entry matches, so
				// nothing is focused.
				var invalidEntry = registrationEntries.FirstOrDefault(x => x == invalidElement);
				invalidEntry?.entry?.Focus();
			}

			// Shared exit for every path except the two early returns above, which restore the
			// same state themselves.
			nextButton.IsEnabled = true;
			progressLabel.IsVisible = false;
			Toggle(true);
		}

		void Toggle(bool isEnabled)
		{
			// Applies one enabled state to every registration entry's input, the referral entry
			// and the picker.
			var entries = registrationEntries.AsNotNull().Select(x => x.entry);
			var other = new List<View> { txtReferralCode.entry, pickerCountry.picker };

			foreach (var view in entries.Concat(other).ToList())
			{
				view.IsEnabled = isEnabled;
			}
		}
	}
}
