using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Plugin.Toasts;
using System.Threading.Tasks;
using PCLStorage;
using Survey.Helper;
using talraRel.Controls;
using System.Windows.Input;

namespace talraRel
{
	public class ProfilePage : CustomPage, IChooseImageCallback, ITakeImageCallback, IntegrationPage.IIntegrationCallback, talraRel.Standard.Pages.User.IRegisterStepCallback, talraRel.Controls.IBarcodeScanCallback
	{
		private bool profilePicChanged;
		private bool licenseDataChanged;
		private bool processingScan;
		private ImageCircle profImage;
		private CustomEntry txtPassword;
		private CustomEntry txtPassword2;
		private CustomEntry txtFirst;
		private CustomEntry txtLast;
		private CustomEntry txtPhoneNumber;
		private CustomEntry txtAddress;
		private CustomEntry txtCity;
		private CustomEntry txtState;
		private Picker pickerCountry;
		private CustomEntry txtZip;
		private CustomEntry txtPaypalEmail;
		private CustomButton btnRegister;
		private QuestionModel travelLengthQuestion;
		private _Question_single_select preferredTravelLength;
		private StackLayout referralContainer;
		private CustomLabel referralDisplay;
		private StackLayout merchInfoContainer;
		private CustomDivider merchInfoDivider;
		private CustomButton btnBadge;
		private StackLayout emailContainer;
		private CustomDivider emailDivider;
		private CustomButton btnUpdateEmail;
		private CustomLabel emailLabel;
		private StackLayout licenseContainer;
		private CustomDivider licenseDivider;
		private CustomButton btnUpdateLicense;
		private CustomLabel licenseLabel;
		private CustomDivider probationInfoDivider;
		private CustomDivider ratingInfoDivider;
		private List<RatingView> ratingViews;
		private RankingDisplay rankingDisplay;
		private Grid ratingGrid, ratingOffsetGrid;
		private ContentView ratingFooter;
		private StackLayout probationInfoContainer;
		private RatingDisplay ratingDisplay;
		private StackLayout ratingInfoContainer,
			ratingContainer;
		private CustomLabel ratingEmptyLabel;
		private StackLayout rankingContainer;
		private ProfileDivider rankingDivider;
		private List<talraRel.Standard.Pages.User.ProfileStep> profileSteps;
		private bool isEnabledUi;
		private Type openProfileStepType;
		private AppUpdateView updateView;
		private bool badgeShowing;
		private LicenseDataModel pendingLicenseUpdate;
		public static async Task RestorePage()
		{
			if (!App.IsAndroid)
			{
				await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
			}
			else
			{
				if (App.RootPage != null)
				{
					App.RootPage.Detail = new NavigationPage(new HomePage());
				}
			}
			if (App.RootPage?.Detail?.Navigation != null)
				await App.RootPage.Detail.Navigation.PushAsync(new ProfilePage(), App.ShouldAnimate);
		}

		private IImageHelper imageHelper = DependencyService.Get<IImageHelper>(DependencyFetchTarget.GlobalInstance);


		private int lastScore = -1;
		private int lastRanking = -1;

		public ProfilePage() : this(null) { }

		private List<IntegrationOptionView> socialIntegrationViews = new List<IntegrationOptionView>();

		public ProfilePage(Type openProfileStepType = null)
		{
			this.Title = "Profile";
			this.Icon = (FileImageSource)"user_male2.png";
			imageHelper.SetChooseImageCallback(this);
			profileSteps = new List<talraRel.Standard.Pages.User.ProfileStep>
			{
				new talraRel.Standard.Pages.User.AccountInfoStep(isProfile: true),
				new talraRel.Standard.Pages.User.SchedulingStep(isProfile: true),
				new talraRel.Standard.Pages.User.PreferencesStep(isProfile: true),
				new talraRel.Standard.Pages.User.NotificationOptionsStep(isProfile: true),
				new talraRel.Standard.Pages.User.ShippingInfoStep(isProfile: true),
			};
			this.openProfileStepType = openProfileStepType;

			var alertHelper = DependencyService.Get<IDeviceAlertHandler>(DependencyFetchTarget.GlobalInstance);

			updateView = new AppUpdateView
			{
				Padding = 10d
			};

			merchInfoDivider = new CustomDivider("MERCHANDISER INFO", collapsable: true)
			{
				IsVisible = false,
			};

			referralContainer = new StackLayout
			{
				Padding = new Thickness(0,0, 0, 10),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsVisible = false,
			};

			btnBadge = new CustomButton
			{
				Text = "View Authorization Badge",
				IsBanner = true,
				Command = new Xamarin.Forms.Command(async () =>
				{
					if (!badgeShowing)
					{
						badgeShowing = true;
						var badge = await App.Api.GetBadge();
						if (badge != null && !string.IsNullOrEmpty(badge.html))
						{
							foreach (var item in HtmlCacheUtilities.ExtractMediaUrls(badge.html))
							{
								badge.html = badge.html.Replace(item, item + "?v=" + DateTime.Today.Ticks);
							}

							await alertHelper.PresentAlert(new BadgeRequestPayload
							{
								html = badge.html,
							});
						}
						badgeShowing = false;
					}
				})
			};

			merchInfoContainer = new StackLayout
			{
				Spacing = 0,
				Padding = 0,
				Children =
				{
					referralContainer,
					new ContentView
					{
						Padding = new Thickness(0, 10),
						Content = btnBadge,
					},
				},
			};

			merchInfoDivider.OnToggled += (toggle) =>
			{
				merchInfoContainer.IsVisible = toggle == true;
			};

			probationInfoDivider = new CustomDivider("YOU'RE ON PROBATION", collapsable: true)
			{
				IsVisible = false,
			};

			probationInfoDivider.label.TextColor = UI.Red;

			probationInfoContainer = new StackLayout
			{
				Spacing = 0,
				Padding = 0,
				IsVisible = false,
			};

			probationInfoDivider.OnToggled += (toggle) =>
			{
				probationInfoContainer.IsVisible = toggle == true;
			};

			ratingInfoDivider = new CustomDivider("RATINGS", collapsable: true)
			{
				IsVisible = false,
			};

			ratingContainer = new StackLayout
			{
				Padding = new Thickness(10, 10),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
			};

			ratingEmptyLabel = new CustomLabel(NamedSize.Medium)
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Style = UI.Styles.LabelProfileSubtitle,
				Text = "Complete at least 5 store assignments to see your ratings appear here.",
				IsVisible = false,
			};
			ratingContainer.Children.Add(ratingEmptyLabel);

			rankingContainer = new StackLayout
			{
				Padding = new Thickness(10, 5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				IsVisible = false,
			};

			rankingDivider = new ProfileDivider
			{
				IsVisible = false,
			};

			ratingInfoContainer = new StackLayout
			{
				Spacing = 0,
				Padding = 0,
				Children =
				{
					rankingContainer,
					rankingDivider,
					ratingContainer,
				},
			};

			ratingInfoDivider.OnToggled += (toggle) =>
			{
				ratingInfoContainer.IsVisible = toggle == true;
			};

			emailDivider = new CustomDivider("EMAIL", collapsable: true);

			btnUpdateEmail = new CustomButton
			{
				Text = "Update Email Address",
				IsBanner = true,
				Command = new Xamarin.Forms.Command(async () =>
				{
					await Navigation.PushAsync(new EmailUpdatePage(), App.ShouldAnimate);
				})
			};

			var emailDetailsContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				Padding = 0,
			};

			emailLabel = new CustomLabel(NamedSize.Medium)
			{
				Style = UI.Styles.PaymentEarningsValueLabel,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = 26,
				FontAttributes = FontAttributes.Bold,
				Text = App.User?.email,
			};

			var emailView = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Padding = new Thickness(0, 5, 0, 0),
				Children =
				{
					new CustomLabel(NamedSize.Medium)
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalTextAlignment = TextAlignment.Center,
						HorizontalTextAlignment = TextAlignment.Center,
						Style = UI.Styles.LabelProfileSubtitle,
						Text = "Your Email:",
					},
					emailLabel,
				},
			};
			emailDetailsContainer.Children.Add(emailView);

			emailContainer = new StackLayout
			{
				Padding = 0,
				Spacing = 0,
				Children =
				{
					emailDetailsContainer,
					new ContentView
					{
						Padding = new Thickness(0, 10),
						Content = btnUpdateEmail,
					},
				},
			};

			emailDivider.OnToggled += (toggle) =>
			{
				emailContainer.IsVisible = toggle == true;
			};

			licenseDivider = new CustomDivider("LICENSE/ID", collapsable: true)
			{
				IsVisible = false,
			};

			btnUpdateLicense = new CustomButton
			{
				Text = "Scan your License / State ID",
				IsBanner = true,
				Command = new Xamarin.Forms.Command(async () =>
				{
					btnUpdateLicense.IsEnabled = false;
					try
					{
						await Navigation.PushAsync(new BarcodeCapturePage(this, null), App.ShouldAnimate);
					}
					catch (Exception)
					{
					}
					finally
					{
						if (btnUpdateLicense != null)
						{
							btnUpdateLicense.IsEnabled = true;
						}
					}
				})
			};

			var licenseDetailsContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				Padding = 0,
			};

			licenseLabel = new CustomLabel(NamedSize.Medium)
			{
				Style = UI.Styles.PaymentEarningsValueLabel,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = 26,
				FontAttributes = FontAttributes.Bold,
				Text = App.User?.license_data?.id_number == null ? "License/ID Data Not Uploaded" : App.User.license_data.id_number,
			};

			var licenseView = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Padding = new Thickness(0, 5, 0, 0),
				Children =
				{
					new CustomLabel(NamedSize.Medium)
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalTextAlignment = TextAlignment.Center,
						HorizontalTextAlignment = TextAlignment.Center,
						Style = UI.Styles.LabelProfileSubtitle,
						Text = "Your Uploaded ID:",
					},
					licenseLabel,
				},
			};
			licenseDetailsContainer.Children.Add(licenseView);

			licenseContainer = new StackLayout
			{
				Padding = 0,
				Spacing = 0,
				IsVisible = false,
				Children =
				{
					licenseDetailsContainer,
					new ContentView
					{
						Padding = new Thickness(0, 10),
						Content = btnUpdateLicense,
					},
				},
			};

			licenseDivider.OnToggled += (toggle) =>
			{
				licenseContainer.IsVisible = toggle == true;
			};

			CustomDivider basicHeader = new CustomDivider("PROFILE INFO", collapsable: true);

			CustomLabel bprofilelabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
			{
				Text = "Change your profile image",
			};

			profImage = new ImageCircle
			{
				WidthRequest = 100,
				HeightRequest = 100,
				Aspect = Aspect.AspectFill,
				HorizontalOptions = LayoutOptions.Center,
			};

			profImage.Source = ImageSource.FromFile(App.ProfileImageString);

			var btnPressed = new Command<bool>(async (useCamera) =>
			{
				if (!App.DeviceInfo.IsCameraAllowed())
				{
					var wasAllowed = await App.DeviceInfo.RequestAccessToMedia();
					if (!wasAllowed)
					{
						var response = await this.DisplayAlert("Media Access Denied", "It looks like your device has not allowed acess to the Camera. Please enable access to the Camera from the Field Merchandiser settings page.", "Enable Now", "Cancel", true, true, null);
						if (response)
						{
							App.DeviceInfo.LaunchApplicationSettings(SettingsPageType.PERMISSIONS);
						}
						return;
					}
				}

				if (App.IsAndroid)
				{
					App.IgnoreBackgroundTask = true;
					if (useCamera)
					{
						imageHelper.TakeImageWithCallback(this, "profileImage", true);
					}
					else
					{
						imageHelper.ChooseImageWithCallback(this, "profileImage");
					}
					return;
				}

				var result = await GetPicture(useCamera);

				if (result != null)
				{
					IFolder folder = FileSystem.Current.LocalStorage;

					profImage.Source = ImageSource.FromFile(folder.Path + "/" + App.User._id + ".jpg");

					profilePicChanged = true;

					var webHelper = DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
					if (webHelper != null)
					{
						webHelper.ClearWebCache(true);
					}

					await UpdateProfilePicture();
				}
				else
				{
					await DisplayAlert("Profile Image Unsuccessful", "There was a problem adding your new profile image. Please try again.", "Ok");
				}
			});

			CustomButton bprofCamera = new CustomButton
			{
				Text = "Camera",
				WidthRequest = 135,

				FontSize = 18,
				CommandParameter = true,
				Command = btnPressed,
			};

			CustomButton bprofLibrary = new CustomButton
			{
				Text = "Library",
				WidthRequest = 135,

				FontSize = 18,
				CommandParameter = false,
				Command = btnPressed,
			};

			StackLayout bprofButtons = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand };
			bprofButtons.Children.Add(bprofCamera);
			bprofButtons.Children.Add(new ContentView()
			{
				Padding = 2
			});
			bprofButtons.Children.Add(bprofLibrary);

			StackLayout bprofImage = new StackLayout();
			bprofImage.Padding = new Thickness(8, 10, 8, 10);
			bprofImage.Children.Add(bprofilelabel);
			bprofImage.Children.Add(profImage);
			bprofImage.Children.Add(bprofButtons);

			var profileHint = new CustomLabel(UI.Styles.LabelProfileSubtitle)
			{
				Text = "Edit your information below",
			};

			var profileTextHint = new ContentView
			{
				Padding = new Thickness(0, 10, 0, 0),
				Content = profileHint
			};

			txtPassword = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "NEW PASSWORD",
				IsPassword = true
			};

			txtPassword2 = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "RE-ENTER NEW PASSWORD",
				IsPassword = true
			};

			txtFirst = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "FIRST NAME"
			};

			txtLast = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "LAST NAME"
			};

			txtPhoneNumber = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "PHONE NUMBER",
				Keyboard = Keyboard.Numeric
			};

			txtAddress = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "ADDRESS",
			};

			txtCity = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "CITY",
			};

			txtState = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "STATE",
			};

			pickerCountry = new Picker
			{
				Title = "COUNTRY",
				Style = UI.Styles.PickerLogin
			};
			pickerCountry.Items.Add("United States");
			pickerCountry.Items.Add("Canada");

			txtZip = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "ZIPCODE",
				Keyboard = Keyboard.Numeric
			};

			txtPaypalEmail = new CustomEntry(UI.Styles.EntryLogin)
			{
				Placeholder = "PAYPAL EMAIL",
				Keyboard = Keyboard.Email
			};

			pickerCountry.SelectedIndexChanged += (object sender, EventArgs e) =>
			{
				if (pickerCountry.SelectedIndex == 0) // US
				{
					txtZip.Keyboard = Keyboard.Numeric;
				}
				else
				{
					txtZip.Keyboard = Keyboard.Default;
				}
			};

			btnRegister = new CustomButton
			{
				Text = "UPDATE ACCOUNT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true
			};

			btnRegister.Command = new Xamarin.Forms.Command(async () =>
			{
				btnRegister.IsEnabled = false;
				await DoUpdate(txtPassword.Text, txtPassword2.Text, txtFirst.Text, txtLast.Text, txtPhoneNumber.Text, txtZip.Text, pickerCountry.SelectedIndex == 1 ? "CA" : "US", txtAddress.Text, txtCity.Text, txtState.Text, txtPaypalEmail.Text);
				if (btnRegister != null)
				{
					btnRegister.IsEnabled = true;
				}
			});

			if (App.User.contact_info == null)
			{
				App.User.contact_info = new ContactInfoModel();
			}

			if (App.User.social_media_integrations == null)
			{
				App.User.social_media_integrations = new SocialIntegrationsModel();
			}

			txtPassword.Completed += (object sender, EventArgs e) =>
			{
				txtPassword2.Focus();
			};

			txtPassword2.Completed += (object sender, EventArgs e) =>
			{
				txtFirst.Focus();
			};

			txtFirst.Completed += (object sender, EventArgs e) =>
			{
				txtLast.Focus();
			};

			txtLast.Completed += (object sender, EventArgs e) =>
			{
				txtPhoneNumber.Focus();
			};

			txtPhoneNumber.Completed += (object sender, EventArgs e) =>
			{
				txtAddress.Focus();
			};

			txtAddress.Completed += (object sender, EventArgs e) =>
			{
				txtCity.Focus();
			};

			txtCity.Completed += (object sender, EventArgs e) =>
			{
				txtState.Focus();
			};

			txtState.Completed += (object sender, EventArgs e) =>
			{
				pickerCountry.Focus();
			};

			txtZip.Completed += (object sender, EventArgs e) =>
			{
				txtPaypalEmail.Focus();
			};

			txtPaypalEmail.Completed += (object sender, EventArgs e) =>
			{
				btnRegister.Command.Execute(null);
			};

			txtPassword.TextChanged += (sender, e) =>
			{
				txtPassword2.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
			};

			txtPassword2.IsVisible = false;

			var basicContainer = new StackLayout
			{
				Children =
				{
					bprofImage,
					new ProfileDivider(),
				},
			};

			basicHeader.OnToggled += (toggle) =>
			{
				basicContainer.IsVisible = toggle == true;
			};

			foreach (var item in profileSteps)
			{
				var step = item;
				var dt = new StackLayout
				{
					Spacing = 0,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Children =
					{
						new StackLayout
						{
							Orientation = StackOrientation.Horizontal,
							Spacing = 0,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.CenterAndExpand,
							Padding = 20,
							Children =
							{
								new StackLayout
								{
									Spacing = 0,
									HorizontalOptions = LayoutOptions.FillAndExpand,
									VerticalOptions = LayoutOptions.CenterAndExpand,
									Children =
									{
										new StackLayout
										{
											Spacing = 0,
											Children =
											{
												new CustomLabel(UI.Styles.LabelSurveyTitle)
												{
													Text = step.title,
												},
											},
										},
										new CustomLabel(NamedSize.Medium)
										{
											Text = step.accent,
										}
									}
								},
								new Image
								{
									Source = ImageSource.FromFile("disclosure.png"),
									HeightRequest = 25,
									WidthRequest = 25
								}
							}
						},
						new ProfileDivider(),
					}
				};

				dt.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Xamarin.Forms.Command(async delegate ()
					{
						if (!isEnabledUi)
						{
							return;
						}
						DisableUi();
						await NavigateStep(step);
						EnableUi();
					})
				});

				basicContainer.Children.Add(dt);
			}

			var additionalHeader = new CustomDivider("ADDITIONAL PROFILE INFO", collapsable: true);

			var proHint = new CustomLabel(UI.Styles.LabelProfileSubtitle)
			{
				Text = "Add your social profiles",
			};

			Func<bool> linkedInStep = () =>
			{
				return !string.IsNullOrEmpty(App.User?.social_media_integrations?.linkedin_token);
			};

			var linkedInIntegrationView = new LinkedInIntegrationView(linkedInStep, App.IsAndroid ? this : null);
			var socialMediaContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(8, 8),
				Children =
				{
					new ContentView
					{
						Padding = 0,
						Content = proHint,
					},
					linkedInIntegrationView,
				},
			};
			socialIntegrationViews.Add(linkedInIntegrationView);

			var travelHint = new CustomLabel(UI.Styles.LabelProfileSubtitle)
			{
				Text = "Set how far you are willing to travel",
			};
			travelLengthQuestion = new QuestionModel
			{
				choices = new ChoiceModel[]
				{
					new ChoiceModel
					{
						_id = "choice1",
						value = "five_miles",
						label = "5 miles"
					},
					new ChoiceModel
					{
						_id = "choice2",
						value = "twenty_miles",
						label = "20 miles"
					},
					new ChoiceModel
					{
						_id = "choice3",
						value = "fifty_miles",
						label = "50 miles"
					},
					new ChoiceModel
					{
						_id = "choice4",
						value = "more_than_fifty_miles",
						label = "More than 50 miles"
					},
				},
				response_type = "single_select",
				answer = App.User?.preferred_travel_distance,
			};
			preferredTravelLength = new _Question_single_select(travelLengthQuestion);
			StackLayout travelDistanceContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(8, 8),
				Children =
				{
					new ContentView
					{
						Content = travelHint,
					},
					preferredTravelLength,
				},
			};

			var additionalContainer = new StackLayout
			{
				Children =
				{
					socialMediaContainer,
					new ProfileDivider(),
					travelDistanceContainer,
				},
			};

			additionalHeader.OnToggled += (toggle) =>
			{
				additionalContainer.IsVisible = toggle == true;
			};

			btnRegister = new CustomButton
			{
				Text = "UPDATE ACCOUNT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true
			};

			btnRegister.Command = new Xamarin.Forms.Command(async () =>
			{
				btnRegister.IsEnabled = false;
				await DoUpdate(txtPassword.Text, txtPassword2.Text, txtFirst.Text, txtLast.Text, txtPhoneNumber.Text, txtZip.Text, pickerCountry.SelectedIndex == 1 ? "CA" : "US", txtAddress.Text, txtCity.Text, txtState.Text, txtPaypalEmail.Text);
				if (btnRegister != null)
				{
					btnRegister.IsEnabled = true;
				}
			});

			var goldView = new StackLayout
			{
				IsVisible = false,
				Spacing = 0,
				Padding = new Thickness(0, 5, 0, 0),
				Children = {
					new Image
					{
						Source = (ImageSource)"gold_star.png",
						HeightRequest = 30,
						HorizontalOptions = LayoutOptions.Center
					},
					new CustomLabel (NamedSize.Micro)
					{
						Text = "GOLD STATUS",
						HorizontalOptions = LayoutOptions.Center
					},
					new CustomLabel (NamedSize.Medium)
					{
						Text = "(Tap for more information)",
						FontSize = 10,
						HorizontalOptions = LayoutOptions.Center
					}
				},
			};
			var goldTap = new TapGestureRecognizer();
			goldTap.Tapped += async (sender, e) =>
			{
				if(App.User != null && App.User.is_status_gold && App.User.status_gold_date_promote != DateTime.MinValue)
				{
					var popup = new GoldStatusPopup(this, App.User.status_gold_date_promote);
					ShowPopup(popup);
					await popup.Task;
				}
			};
			goldView.GestureRecognizers.Add(goldTap);
			goldView.IsVisible = App.User != null && App.User.is_status_gold && App.User.status_gold_date_promote != DateTime.MinValue;

			var layout = new StackLayout
			{
				Spacing = 0,
				Padding = 0,
				Children =
				{
					new ScrollView
					{
						Padding = 0,
						VerticalOptions = LayoutOptions.FillAndExpand,
						Content = new StackLayout
						{
							Spacing = 0,
							Padding = 0,
							Children =
							{
								goldView,
								updateView,
								probationInfoDivider,
								probationInfoContainer,
								ratingInfoDivider,
								ratingInfoContainer,
								merchInfoDivider,
								merchInfoContainer,
								emailDivider,
								emailContainer,
								licenseDivider,
								licenseContainer,
								basicHeader,
								basicContainer,
								btnRegister
							}
						}
					}
				}
			};

			Content = layout;

			Appearing += async (object sender, EventArgs e) =>
			{
				UpdateUi();
				await updateView.GetLatestVersion();

				API.OnUserUpdateSuccess += OnUserUpdateSuccess;
				API.OnUserUpdateFailure += OnUserUpdateFailure;
				API.OnSyncUserInfo += OnSyncUserInfo;
				UI.Busy(this);
				DisableUi();
				API.RequestUserSync();
			};

			Disappearing += delegate
			{
				txtPassword.Text = "";
				txtFirst.Text = "";
				txtLast.Text = "";
				txtZip.Text = "";
				txtPhoneNumber.Text = "";
				txtAddress.Text = "";
				txtCity.Text = "";
				txtState.Text = "";
				txtPaypalEmail.Text = "";
				pickerCountry.SelectedIndex = 0;

				UI.NotBusy(this);
				API.OnUserUpdateSuccess -= OnUserUpdateSuccess;
				API.OnUserUpdateFailure -= OnUserUpdateFailure;
				API.OnSyncUserInfo -= OnSyncUserInfo;
				App.DeviceInfo.NotifyOS(OSNotificationType.PAGE_CHANGE, null);
			};
		}

		protected override int GetRestorePriority()
		{
			return 1;
		}

		public void OnIntegrationClose()
		{
			UpdateUi();
			UI.Busy(this);
			DisableUi();
			API.RequestUserSync();
		}

		public void OnSyncUserInfo(UserModel user)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				await AttemptPhotoRestore();
				UI.NotBusy(this);
				UpdateUi();
				EnableUi();

				if(openProfileStepType != null && profileSteps.Any(x => x.GetType() == openProfileStepType))
				{
					if (!isEnabledUi)
					{
						return;
					}
					DisableUi();
					await NavigateStep(profileSteps.FirstOrDefault(x => x.GetType() == openProfileStepType));
					EnableUi();
					openProfileStepType = null;
				}
			});
		}

		private void DisableUi()
		{
			isEnabledUi = false;
			txtPassword.IsEnabled = false;
			txtPassword2.IsEnabled = false;
			txtFirst.IsEnabled = false;
			txtLast.IsEnabled = false;
			txtPhoneNumber.IsEnabled = false;
			txtZip.IsEnabled = false;
			btnRegister.IsEnabled = false;
			pickerCountry.IsEnabled = false;
			txtAddress.IsEnabled = false;
			txtCity.IsEnabled = false;
			txtState.IsEnabled = false;
			txtPaypalEmail.IsEnabled = false;
			foreach (var item in socialIntegrationViews)
			{
				item.Disable();
			}
			preferredTravelLength.Disable();
		}

		private void EnableUi()
		{
			isEnabledUi = true;
			txtPassword.IsEnabled = true;
			txtPassword2.IsEnabled = true;
			txtFirst.IsEnabled = true;
			txtLast.IsEnabled = true;
			txtPhoneNumber.IsEnabled = true;
			txtZip.IsEnabled = true;
			pickerCountry.IsEnabled = true;
			btnRegister.IsEnabled = true;
			txtAddress.IsEnabled = true;
			txtCity.IsEnabled = true;
			txtState.IsEnabled = true;
			txtPaypalEmail.IsEnabled = true;
			foreach (var item in socialIntegrationViews)
			{
				item.Enable();
			}
			preferredTravelLength.Enable();
		}

		private void UpdateUi()
		{
			UpdateProbation();
			UpdateMerchInfo();

			//Make sure everything that depends on ranking for visibility is done after this point
			UpdateRanking(App.User.msa_name, App.User.msa_ranking, App.User.msa_percentile, App.User.msa_ranking_enabled);

			UpdateRatings(App.User.ratings);

			ratingInfoDivider.IsVisible = rankingContainer.IsVisible || ratingContainer.IsVisible;

			txtFirst.Text = App.User.first_name;
			txtLast.Text = App.User.last_name;
			
			if(!string.IsNullOrEmpty(App.User.contact_info?.country))
			{
				var index = 0;
				if(App.User.contact_info?.country == "CA")
				{
					index = 1;
				}
				pickerCountry.SelectedIndex = index;
			}

			txtZip.Text = App.User.contact_info?.zipcode;
			txtPhoneNumber.Text = App.User.contact_info?.phone_number;
			txtAddress.Text = App.User.contact_info?.address;
			txtCity.Text = App.User.contact_info?.city;
			txtState.Text = App.User.contact_info?.state;
			travelLengthQuestion.choices.ForEach(choice =>
			{
				choice.selected = choice.value == App.User.preferred_travel_distance;
			});
			preferredTravelLength.UpdateViews();
			txtPaypalEmail.Text = App.User.paypal_email;
			txtPaypalEmail.IsVisible = App.User.payment_method == "paypal";
			btnUpdateEmail.Text = string.IsNullOrEmpty(App.User.pending_email_update) ? "Update Email Address" : "View Pending Update";
			emailLabel.Text = App.User.email;

			licenseLabel.Text = App.User.license_data?.id_number == null ? pendingLicenseUpdate?.id_number == null ? "License/ID Data Not Uploaded" : pendingLicenseUpdate.id_number : App.User.license_data.id_number;
			licenseDivider.IsVisible = App.User.allow_license_scan;
			licenseContainer.IsVisible = App.User.allow_license_scan;

			if (socialIntegrationViews != null)
			{
				foreach (var item in socialIntegrationViews)
				{
					item.EvaluateIntegration();
				}
			}
		}

		private void UpdateMerchInfo()
		{
			UpdateReferral(App.User.referral_code);

			var show = referralContainer != null && referralContainer.IsVisible == true;
			merchInfoDivider.IsVisible = show;
		}

		private void UpdateReferral(string code)
		{
			if (string.IsNullOrEmpty(code))
			{
				if(referralContainer != null)
				{
					referralContainer.IsVisible = false;
				}
				return;
			}

			if (referralDisplay == null)
			{
				CustomButton invite = new CustomButton
				{
					Text = "Invite Friends",
					WidthRequest = 135,
					FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button))
				};

				invite.Command = new Xamarin.Forms.Command(delegate ()
				{
					TrackingHelper.TrackEvent("ProfilePage", "Share", "Referral");
					ReferralPage.ShareReferral(App.User);
				});

				CustomButton referralsButton = new CustomButton
				{
					Text = "Referrals",
					WidthRequest = 135,
					FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button))
				};

				referralsButton.Command = new Xamarin.Forms.Command(async delegate ()
				{
					referralsButton.IsEnabled = false;
					await Navigation.PushAsync(new ReferralPage(), App.ShouldAnimate);
					referralsButton.IsEnabled = true;
				});

				var referralHintLayout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal,
					Padding = new Thickness(0, 5, 0, 0),
					Children =
					{
						new CustomLabel(NamedSize.Medium)
						{
							VerticalTextAlignment = TextAlignment.Center,
							Style = UI.Styles.LabelProfileSubtitle,
							Text = "Your referral code:",
						},
						new Image
						{
							Source = ImageSource.FromFile ("ic_help_outline_black_36dp.png"),
							HeightRequest = 20,
							WidthRequest = 20,
						},
					},
				};

				var referralCodeStackLayout = new StackLayout
				{
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Orientation = StackOrientation.Vertical,
					Spacing = 0,
					Padding = 0,
					Children =
					{
						referralHintLayout,
					},
				};

				referralDisplay = new CustomLabel(NamedSize.Medium)
				{
					Style = UI.Styles.PaymentEarningsValueLabel,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					HorizontalTextAlignment = TextAlignment.Center,
					FontSize = 26,
					FontAttributes = FontAttributes.Bold,
				};

				referralDisplay.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Xamarin.Forms.Command(async delegate ()
					{
						App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>(DependencyFetchTarget.GlobalInstance);
						App.DeviceInfo.CopyToClipboard(App.User?.referral_code);
						await DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Info, "Referral code copied to clipboard.", string.Empty, TimeSpan.FromSeconds(3));
					})
				});

				referralCodeStackLayout.Children.Add(referralDisplay);

				referralContainer.Children.Add(referralCodeStackLayout);

				StackLayout referralButtons = new StackLayout()
				{
					Padding = 0,
					Children =
					{
						new StackLayout
						{
							Orientation = StackOrientation.Horizontal,
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							Children =
							{
								invite,
								new ContentView()
								{
									Padding = 2
								},
								referralsButton,
							},
						},
					},
				};

				referralContainer.Children.Add(referralButtons);

				referralHintLayout.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Xamarin.Forms.Command(async delegate ()
					{
						await DisplayAlert("Referral Code", "Have your friends enter this code when they register their account.\n\nYou will gain real money as your friends successfully complete assignments. \n\nTap \"Referrals\" for detailed information about payments and your active referrals.", "Okay");
					})
				});
			}
			referralDisplay.Text = code;
			referralContainer.IsVisible = true;
		}

		private void UpdateProbation()
		{
			if (App.User.is_on_probation)
			{
				probationInfoDivider.IsVisible = true;
				probationInfoContainer.IsVisible = true;

				var statusData = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(10, 5, 0, 0),
				};

				statusData.Children.Add(new CustomLabel(NamedSize.Medium)
				{
					HorizontalOptions = LayoutOptions.Start,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Start,
					Style = UI.Styles.LabelProfileSubtitle,
					Text = string.Format("You were probationed on {0}.", App.User.probation_date.ToString("MMMM %d, yyyy")),
				});

				if (!string.IsNullOrEmpty(App.User.selected_probation_reason))
				{
					statusData.Children.Add(new CustomLabel(NamedSize.Medium)
					{
						HorizontalOptions = LayoutOptions.Start,
						VerticalTextAlignment = TextAlignment.Center,
						HorizontalTextAlignment = TextAlignment.Start,
						Style = UI.Styles.LabelProfileSubtitle,
						Text = string.Format("Probation reason is {0}.", App.User.selected_probation_reason.ToProper()),
					});
				}

				if (!string.IsNullOrEmpty(App.User.probation_notes_external))
				{
					statusData.Children.Add(new CustomLabel(NamedSize.Medium)
					{
						HorizontalOptions = LayoutOptions.Start,
						VerticalTextAlignment = TextAlignment.Center,
						HorizontalTextAlignment = TextAlignment.Start,
						Style = UI.Styles.LabelSmall,
						Text = String.Format("Notes: {0}", App.User.probation_notes_external),
					});
				}

				var probationDetailsBtn = new CustomButton
				{
					Text = "Probation Details",
					IsBanner = true,
					Command = new Command(() =>
					{
						App.DeviceInfo.OpenUri(new Uri("https://support.fieldmerch.example/hc/en-us/articles/115005735023-Probation-Information"));
					})
				};

				probationInfoContainer.Children.Clear();

				probationInfoContainer.Children.Add(statusData);

				probationInfoContainer.Children.Add(new ContentView
				{
					Padding = new Thickness(0, 10),
					Content = probationDetailsBtn
				});
			}
			else
			{
				probationInfoDivider.IsVisible = false;
				probationInfoContainer.IsVisible = false;
			}
		}


		private void UpdateRatings(List<RatingModel> ratings)
		{
			if (!ratings.HasItems() ||
				ratings.All(x => !x.show) ||
				ratingContainer == null)
			{
				ratingEmptyLabel.IsVisible = true;
				return;
			}
			var ratingsToShow = ratings.Where(x => x.show).ToList();

			ratingContainer.IsVisible = true;
			ratingEmptyLabel.IsVisible = false;
			ratingContainer.Children.Clear();


			var maxRatingColumns = 2;
			var baseRatingColumns = 1;
			var offsetColumnsToShow = baseRatingColumns;
			var percentagePerColumn = offsetColumnsToShow == 0 ? 0 : 1.0 / offsetColumnsToShow;

			if (offsetColumnsToShow > 0)
			{
				ratingOffsetGrid = ratingOffsetGrid ?? new Grid
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(10, 0),
					RowSpacing = 0,
					ColumnSpacing = 10,
					ColumnDefinitions = new ColumnDefinitionCollection(),
				};
				ratingOffsetGrid.ColumnDefinitions.Clear();
				for (int i = 0; i < offsetColumnsToShow; i++)
				{
					ratingOffsetGrid.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(percentagePerColumn, GridUnitType.Star),
					});
				}
				ratingContainer.Children.Add(ratingOffsetGrid);
			}

			//render our scores in a grid with {maxRatingColumns} columns
			if (ratingGrid == null)
			{
				ratingGrid = new Grid
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(10, 0),
					RowSpacing = 5,
					ColumnSpacing = 10,
					ColumnDefinitions = new ColumnDefinitionCollection { }
				};

				var ratedColPercentage = (double)1 / (double)maxRatingColumns;

				for (int i = 0; i < maxRatingColumns; i++)
				{
					ratingGrid.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(ratedColPercentage, GridUnitType.Star),
					});

					if (ratingsToShow.Count == 2)
					{
						break;
					}
				}
			}

			ratingContainer.Children.Add(ratingGrid);

			int rowIndex = 0, offsetColIndex = 0;

			ratingGrid.Children.Clear();
			ratingOffsetGrid.Children.Clear();

			ratingGrid.RowDefinitions = new RowDefinitionCollection { };

			foreach (var rating in ratingsToShow)
			{
				bool renderOffset = offsetColumnsToShow > 0 && !(offsetColIndex == offsetColumnsToShow);
				var rv = GetRatingView(rating, renderOffset);

				if (renderOffset)
				{
					if (offsetColIndex == 0)
					{
						ratingOffsetGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
					}
					ratingOffsetGrid.Children.Add(rv, offsetColIndex, 0);
					offsetColIndex++;
				}
				else
				{
					var row = rowIndex == 0 ? 0 : rowIndex / maxRatingColumns;
					var col = rowIndex % maxRatingColumns;

					rv.Padding = new Thickness(0, 4);

					if (col == 0)
					{
						ratingGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
					}

					ratingGrid.Children.Add(rv, col, row);
					rowIndex++;
				}
			}

			if (ratingFooter == null)
			{
				ratingFooter = new ContentView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(10, 12, 10, 5),
					Content = new CustomLabel(UI.Styles.LabelBoldSmall)
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						TextColor = UI.LightBlack,
						HorizontalTextAlignment = TextAlignment.Center,
						FontAttributes = FontAttributes.Italic,
						Text = "Tap on a score to view more information."
					}
				};
			}
			ratingContainer.Children.Add(ratingFooter);
		}

		private RatingView GetRatingView(RatingModel rating, bool isOffset)
		{
			ratingViews = ratingViews ?? new List<RatingView>();

			var ratingview = ratingViews.FirstOrDefault(x => x.Parent == null);
			if (ratingview == null)
			{
				ratingview = new RatingView(page: this);
			}

			ratingview.label.FontSize = isOffset ? 18 : 14;
			ratingview.rating.StarSize = isOffset ? 18 : 12;
			ratingview.rating.Label.FontSize = isOffset ? 26 : 18;
			ratingview.BindingContext = rating;

			return ratingview;
		}

		private class RatingView : StackLayout
		{
			public RatingDisplay rating = new RatingDisplay(0);
			public CustomLabel label = new CustomLabel(UI.Styles.LabelCondensedLarge)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};

			public RatingView(CustomPage page)
			{
				Orientation = StackOrientation.Vertical;
				HorizontalOptions = LayoutOptions.CenterAndExpand;
				Spacing = 2;
				Padding = 2;

				rating.Label.TextColor = UI.Green;

				rating.SetBinding(Xamarin.Forms.BindableObject.BindingContextProperty, ".", mode: BindingMode.Default, converter: null, stringFormat: null);
				rating.SetBinding(RatingDisplay.PercentageProperty, new Xamarin.Forms.Binding($"{nameof(RatingModel.value)}"));
				this.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Xamarin.Forms.Command(async delegate ()
					{
						var rating = (RatingModel)BindingContext;
						string title = rating?.name;
						string message = rating?.description;

						if (Utilities.IsValid(title)  && Utilities.IsValid(message) && page != null)
						{
							await page.DisplayAlert(title, message, "Okay");
						}
					})
				});
				Children.Add(rating);

				label.TextColor = UI.LightBlack;
				label.SetBinding(Xamarin.Forms.BindableObject.BindingContextProperty, ".", mode: BindingMode.Default, converter: null, stringFormat: null);
				label.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding($"{nameof(RatingModel.name)}"));
				Children.Add(label);
			}
		}

		private class ProfileDivider : ContentView
		{
			public ProfileDivider()
			{
				Padding = new Thickness(30, 0);
				Content = new BoxView
				{
					Style = UI.Styles.BorderLightH
				};
			}
		}

		private void UpdateRanking(string msa_name, int ranking, int percentile, bool enabled)
		{
			if(!enabled)
			{
				rankingContainer.IsVisible = false;
				return;
			}

			if (lastRanking == ranking)
			{
				return;
			}

			lastRanking = ranking;

			if (rankingDisplay == null)
			{
				rankingDisplay = new RankingDisplay(this, msa_name, ranking, percentile, enabled);
				rankingContainer.Children.Add(rankingDisplay);
			}
			else
			{
				rankingDisplay.Update(msa_name, ranking, percentile, enabled);
			}

			rankingContainer.IsVisible = true;

			if (rankingDivider != null)
			{
				rankingDivider.IsVisible = rankingContainer.IsVisible;
			}
		}

		private async Task AttemptPhotoRestore()
		{
			if (App.DeviceInfo != null && App.IsAndroid)
			{
				PendingMedia pendingMedia = new PendingMedia();
				App.DeviceInfo.NotifyOS(OSNotificationType.GET_PENDING_MEDIA, pendingMedia);
				if (Utilities.IsValid(pendingMedia.image_path) && pendingMedia.question_id == "profileImage")
				{
					Log.DebugWrite(string.Format("ProfilePage.AttemptPhotoRestore()-> Grabbed pending media: {0}", pendingMedia.image_path));
					OnChooseImage(pendingMedia.image_path);
					App.DeviceInfo.NotifyOS(OSNotificationType.CONSUME_PENDING_MEDIA, null);
				}
			}
		}

		private async Task DoUpdate(string password, string password2, string first, string last, string phoneNumber, string zip, string country, string address, string city, string state, string paypal_email)
		{
			var selectedTravelLength = travelLengthQuestion.choices.FirstOrDefault(x => x.selected);
			var travelLengthChanged = selectedTravelLength != null && selectedTravelLength.value != App.User?.preferred_travel_distance;

			if (!string.IsNullOrEmpty(password) && !password.Equals(password2))
			{
				await DisplayAlert("Sorry", "Your new password does not match.", "OK");
				return;
			}
			else if (!profilePicChanged && !licenseDataChanged &&
					(string.IsNullOrEmpty(first) ||
					string.IsNullOrEmpty(last) ||
					string.IsNullOrEmpty(address) ||
					string.IsNullOrEmpty(city) ||
					string.IsNullOrEmpty(state)))
			{
				var missingFields = new List<string>();
				if (string.IsNullOrEmpty(first))
				{
					missingFields.Add("First Name");
				}
				if (string.IsNullOrEmpty(last))
				{
					missingFields.Add("Last Name");
				}
				if (string.IsNullOrEmpty(address))
				{
					missingFields.Add("Address");
				}
				if (string.IsNullOrEmpty(city))
				{
					missingFields.Add("City");
				}
				if (string.IsNullOrEmpty(state))
				{
					missingFields.Add("State");
				}
				await DisplayAlert("Sorry", $"Please enter your all your information and try again. Missing fields:\n{missingFields.Stringify(seperator: "\n")}", "OK");
				return;
			}
			else if (!string.IsNullOrEmpty(password) && (password.Length < 7))
			{
				await DisplayAlert("Sorry", "Password must be at least 7 characters.", "OK");
				return;
			}
			else if (!profilePicChanged && !licenseDataChanged &&
					App.User?.first_name == first &&
					App.User?.last_name == last &&
					App.User.contact_info?.zipcode == zip &&
					App.User.contact_info?.country == country &&
					App.User.contact_info?.phone_number == phoneNumber &&
					App.User.contact_info?.address == address &&
					App.User.contact_info?.city == city &&
					App.User.contact_info?.state == state &&
					(App.User.paypal_email == paypal_email || string.IsNullOrEmpty(paypal_email)) &&
					string.IsNullOrEmpty(password) &&
					!travelLengthChanged)
			{
				await DisplayAlert("Sorry", "No changes have been entered.", "OK");
				return;
			}
			else if (!string.IsNullOrEmpty(paypal_email) && !IsEmailValid(paypal_email))
			{
				await DisplayAlert("Sorry", "Please enter a valid PayPal email or leave the field blank", "OK");
				return;
			}
			else if (country == "CA" && Utilities.IsValidCanadianZip(zip).Count > 0)
			{
				await DisplayAlert("Invalid Zip Code", "\"" + zip + "\" was not in the correct format for a valid Canadian zip code and it looks like it contains one or more common mistakes:\n\n-" + Utilities.IsValidCanadianZip(zip).Stringify(seperator: "\n-") + "\n\nPlease correct the zip code and try again", "Ok");
				return;
			}
			else if (!string.IsNullOrEmpty(paypal_email))
			{
				var cliches = Utilities.StupidCheck(paypal_email);
				if (cliches.HasItems())
				{
					var response = await DisplayAlert("Are you sure?", "The PayPal Email you have entered: \"" + paypal_email + "\" contains one or more common mistakes:\n\n-" + cliches.Stringify(seperator: "\n-") + "\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel");
					if (!response)
					{
						return;
					}
				}
			}

			if (!await UI.ConnectedMsg(this))
			{
				return;
			}

			UI.Busy(this);

			var user = Utilities.Clone(App.User);

			user.password = password;
			user.first_name = first;
			user.last_name = last;
			user.contact_info.country = country;
			user.contact_info.zipcode = zip;
			user.contact_info.phone_number = phoneNumber;
			user.contact_info.address = address;
			user.contact_info.city = city;
			user.contact_info.state = state;
			user.preferred_travel_distance = selectedTravelLength?.value;
			user.paypal_email = paypal_email;

			if(licenseDataChanged)
			{
				user.license_data = pendingLicenseUpdate;
			}

			await API.RequestUserUpdate(user, profilePicChanged, false);
			UI.NotBusy(this);
		}

		public async void OnUserUpdateSuccess(bool profilePicOnly)
		{
			if (this.Parent != null)
			{
				if (profilePicOnly)
				{
					DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Success, "Profile Picture Updated", "You have successfully updated your profile picture.", TimeSpan.FromSeconds(8));
					return;
				}
				else
				{
					await DisplayAlert("Information Updated", null, "Okay");
					App.RootPage.NavigateToPage(new HomePage());
				}
			}
		}

		public async void OnUserUpdateFailure(bool profilePicOnly)
		{
			if (this.Parent != null)
			{
				if (profilePicOnly)
				{
					DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Error, "Profile Image Unsuccessful", "There was an issue attempting to upload profile picture. Please try again.", TimeSpan.FromSeconds(8));
					TrackingHelper.TrackHandledException("Could not upload profile picture.", TrackingHelper.ExceptionSeverity.ERROR);
					return;
				}
				else
				{
					await DisplayAlert("Error during update", "Please try again later", "Okay");
				}
			}
		}

		public async void OnTakeImageSuccess(string path)
		{
			App.IgnoreBackgroundTask = false;
			if (string.IsNullOrEmpty(path))
			{
				Log.Write("ProfilePage.OnTakeImage()-> End Image Picker (Null/Empty)");
				return;
			}

			Log.Write("ProfilePage.OnTakeImage()-> End Image Picker (Success)");

			var result = await AddImage(path);

			if (result != null)
			{
				IFolder folder = FileSystem.Current.LocalStorage;

				profImage.Source = ImageSource.FromFile(folder.Path + "/" + App.User._id + ".jpg");

				profilePicChanged = true;

				var webHelper = DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
				if (webHelper != null)
				{
					webHelper.ClearWebCache(true);
				}
				App.DeviceInfo.NotifyOS(OSNotificationType.CONSUME_PENDING_MEDIA, null);
				await UpdateProfilePicture();
			}
			else
			{
				await DisplayAlert("Profile Image Unsuccessful", "There was a problem adding your new profile image. Please try again.", "Ok");
			}
		}

		private async Task UpdateProfilePicture()
		{
			var user = Utilities.Clone(App.User);

			await API.RequestUserUpdate(user, profilePicChanged, true);
		}

		public void OnTakeImageFailure()
		{
			App.IgnoreBackgroundTask = false;
			Log.Write("ProfilePage.OnTakeImage()-> End Image Picker (Failed)");
			DisplayAlert("Couldn't Attach Image", "There was a problem attaching the image you took. Please try again.", "Okay");
		}

		public async void OnChooseImage(string path)
		{
			App.IgnoreBackgroundTask = false;
			if (string.IsNullOrEmpty(path))
			{
				Log.Write("ProfilePage.OnChooseImage()-> End Image Picker (Null/Empty)");
				return;
			}

			Log.Write("ProfilePage.OnChooseImage()-> End Image Picker (Success)");

			var result = await AddImage(path);

			if (result != null)
			{
				IFolder folder = FileSystem.Current.LocalStorage;

				profImage.Source = ImageSource.FromFile(folder.Path + "/" + App.User._id + ".jpg");


				profilePicChanged = true;

				var webHelper = DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
				if (webHelper != null)
				{
					webHelper.ClearWebCache(true);
				}
				await UpdateProfilePicture();
			}
			else
			{
				await DisplayAlert("Profile Image Unsuccessful", "There was a problem adding your new profile image. Please try again.", "Ok");
			}
		}

		public void OnChooseImageFail(string reason)
		{
			App.IgnoreBackgroundTask = false;
			Log.Write("ProfilePage.OnChooseImageFail()-> End Image Picker (Failed)");
			DisplayAlert("Couldn't Attach Image", reason, "Okay");
		}

		private async Task<string> AddImage(string path)
		{
			if (App.IsAndroid && !Utilities.isImage(path))
			{
				return null;
			}

			IFolder folder = FileSystem.Current.LocalStorage;
			string extension = ".jpg";

			string newFileName = App.User._id + extension;

			if (await FileSystem.Current.GetFileFromPathAsync(path) != null)
			{
				string new_path = imageHelper.AutoScale(path, 1f, 300, 300, folder.Path + "/" + newFileName, false);

				return new_path;
			}
			else
			{
				return null;
			}
		}

		public async Task<string> GetPicture(bool useCamera)
		{
			try
			{
				IFolder folder = FileSystem.Current.LocalStorage;
				string extension = ".jpg";

				string newFileName = App.User._id + extension;

				if (imageHelper != null)
				{
					Task<string> t = null;

					#pragma warning disable 4014
					if (!App.IsAndroid)
					{
						t = imageHelper.Photo(useCamera, folder.Path + "/" + newFileName, App.Position, 1.0f, 0.125f, true);
					}
					#pragma warning restore 4014

					if (t != null)
					{
						string ret = null;
						await t.ContinueWith(delegate (Task<string> t2)
						{
							if (!t2.IsFaulted && !t2.IsCanceled)
							{
								if (!App.IsAndroid)
								{
									Log.Write("ProfilePage.GetPicture()-> Get Picture success, using camera: {0}", false);
									ret = t2.Result;
								}
							}
							else
							{
								Log.Write("ProfilePage.GetPicture()-> Get Picture failed, using camera: {0}", false);
								if (t2.Exception != null)
								{
									TrackingHelper.TrackHandledException(t2.Exception, TrackingHelper.ExceptionSeverity.WARNING);
								}
								ret = null;
							}
						});

						return ret;
					}

					return null;
				}

				return null;
			}
			catch (Exception)
			{
				Log.Write("QuestionPhoto.GetPicture()-> Get Picture failed, using camera: {0}", false);
				return null;
			}
		}

		private bool IsEmailValid(string email)
		{
			return !string.IsNullOrEmpty(email) &&
				email.Length > 0 &&
				email.Contains("@") &&
				email.Contains(".");
		}

		public void SetModel(UserModel userModel)
		{
		}

		public async Task NavigateStep(talraRel.Standard.Pages.User.ProfileStep step)
		{
			try
			{
				var page = new LandingPage(profileSteps, App.User, step, true);
				await Navigation.PushModalAsync(page, App.ShouldAnimate);
			}
			catch (Exception e)
			{
				TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
			}
		}

		public void OnBarcodeScan(SurveyScanSession scan)
		{
			if(processingScan)
			{
				return;
			}

			processingScan = true;

			var codes = scan?.NewlyRecognizedCodes;
			if (codes.HasItems())
			{
				if (codes.Any(x => x.Symbology == SurveySymbology.Pdf417))
				{
					Navigation.PopAsync(App.ShouldAnimate);

					var code = codes?.FirstOrDefault(x => x.Symbology == SurveySymbology.Pdf417);

					var licenseData = new LicenseDataModel();
					try
					{
						licenseData.Parse(code?.Data);
					}
					catch (Exception e)
					{
						TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
					}

					if (licenseData.is_ok)
					{
						var alert = new GenericMessagePopup(this, "License Scanned", $"Your license was scanned successully.\n\nMake sure to tap the Update Account button at the bottom of the page to save the changes.");
						ShowPopup(alert);

						pendingLicenseUpdate = licenseData;
						licenseDataChanged = true;
					}
					else
					{
						var alert = new GenericMessagePopup(this, "Error Scanning License", licenseData?.error);
						ShowPopup(alert);

						licenseDataChanged = false;
					}
				}
			}

			processingScan = false;
		}
	}
}
