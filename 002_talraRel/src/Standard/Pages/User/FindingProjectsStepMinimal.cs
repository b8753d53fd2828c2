/*
 * Runs a registration step that looks up recommended nearby jobs and lets the user claim them,
 * retry, or move on. Set fetches recommendations for the current or last stored position. It then
 * puts the page in one of three states: a list of claimable places, a retry prompt after a first
 * empty result, or a continue-or-contact prompt after later empty results. A tap on a place's
 * action goes through OnActionTapped, which rebuilds the list with SetListView. The retry button's
 * text and command switch between retryCommand and finishCommand with these states, and the
 * payment and scheduling modals write their updated user back into registrationModel for later
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
	public class FindingProjectsStepMinimal : ProfileStep
	{
		/// <summary>
		/// User given to Set and replaced by the payment and scheduling modals' Updated callbacks;
		/// retryCommand runs Set again with it.
		/// </summary>
		UserModel registrationModel;
		CustomLabel statusText;
		ActivityIndicator indicator;
		CustomListView assignmentListView;
		StackLayout stack;
		CustomButton retryButton;
		CustomButton gettingStartedButton;
		CustomButton requestContactButton;
		ContentView requestContactContainer;
		CustomLabel paymentLabel;
		CustomButton paymentButton;
		CustomButton helpButton;
		CustomButton schedulingButton;
		StackLayout footerLayout;
		/// <summary>
		/// Result of the last lookup; OnActionTapped rebuilds the list from its surveys after a
		/// claim.
		/// </summary>
		SurveysGetModel recommendedSurveyList;
		Command retryCommand;
		Command finishCommand;
		/// <summary>
		/// Counts every Set call and is never reset, so after the first lookup any empty result
		/// goes to the continue-or-contact state, even if an earlier call found stores.
		/// </summary>
		int retryCount;

		public FindingProjectsStepMinimal(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
		{
			// On iOS the step's scroll view is turned off; there the list view also carries the
			// footer as its own footer.
			if (App.IsIos) {
				disableScrollView = true;
			}

			title = "Start Working!";
			accent = "Here are some jobs we have available in your area that you can start working on today.";

			retryButton = new CustomButton()
			{
				Text = "CHECK AGAIN",
				StyleId = "FindingProjectsStep.Retry",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
			};

			paymentLabel = new CustomLabel(UI.Styles.LabelMedium)
			{
				TextColor = UI.Grey,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text	= "Connect Survey App to your Paypal or bank account now so we can get you paid faster for the work you do."
			};
			paymentButton = new CustomButton() 
			{ 
				Text = "Add Payment Info", 
				Style = UI.Styles.ButtonInverted,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BorderColor = UI.Highlight,
				CornerRadius = 0,
				BorderWidth = 1,
				Command = new Command(async () =>
				{
					var nextPage = new PaymentInfoModalMinimal(registrationModel);
					// Keeps the user returned by the payment modal so a later retry passes it to
					// Set.
					nextPage.Updated = new Action<UserModel>(user =>
					{
						registrationModel = user;
					});
					await page?.Navigation?.PushModalAsync(new NavigationPage(nextPage));
				})
			};

			schedulingButton = new CustomButton() 
			{ 
				Text = "Set Schedule", 
				Style = UI.Styles.ButtonInverted,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BorderColor = UI.Highlight,
				CornerRadius = 0,
				BorderWidth = 1,
				Command = new Command(async () =>
				{
					var nextPage = new SchedulingPage(registrationModel);
					// Same write-back as the payment modal, for the schedule.
					nextPage.Updated = new Action<UserModel>(user =>
					{
						registrationModel = user;
					});
					await page?.Navigation?.PushModalAsync(new NavigationPage(nextPage));
				})
			};

			helpButton = new CustomButton() 
			{ 
				Text = "HELP & TRAINING",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
				Command = new Command(async () => 
				{
					await page?.Navigation?.PushModalAsync(new WebPage("https://support.example/hc/en-us/articles/getting-started-guide", "Getting Started Guide", true));
				})
			};

			// Runs the whole lookup again with the latest user; each run raises retryCount.
			retryCommand = new Command(async () =>
			{
				await Set(registrationModel);
			});

			// Keeps the retry button disabled while StepFinished(true) runs, then enables it
			// again.
			finishCommand = new Command(() =>
			{
				Toggle(false);
				StepFinished(true);
				Toggle(true);
			});

			retryButton.Command = retryCommand;

			gettingStartedButton = new CustomButton()
			{
				Text = "VIEW GETTING STARTED GUIDE",
				StyleId = "FindingProjectsStep.GettingStarted",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
				Command = new Command(async () => 
				{
					await page?.Navigation?.PushModalAsync(new WebPage("https://support.example/hc/en-us/articles/getting-started-guide", "Getting Started Guide", true)); 
				})
			};

			requestContactButton = new CustomButton()
			{
				Text = "CONTACT ME",
				StyleId = "FindingProjectsStep.ContactMe",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsBanner = true,
				Command = new Command(async () =>
				{
					IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
					await App.Api.LogStateChange(UserStateEnum.registration_contact_requested);
					notificator?.Notify(ToastNotificationType.Success, "Contact Requested", "Someone will reach out to you shortly about projects in your area!", TimeSpan.FromSeconds(6));
					// Hides the contact button after one request; it only shows again if Set
					// reaches its later-failure branch.
					requestContactContainer.IsVisible = false;
				})
			};

			requestContactContainer = new ContentView()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0, 10, 0, 10),
				Content = requestContactButton,
				IsVisible = false
			};

			statusText = new CustomLabel(UI.Styles.LabelLarge)
			{
				TextColor = UI.Green,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			indicator = new ActivityIndicator
			{
				IsRunning = true,
				Color = UI.Green
			};

			assignmentListView = new CustomListView(typeof(SurveyPlaceCell))
			{
				DisableLongClick = false,
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = UI.OffWhite,
				IsVisible = false
			};

			// Each cell's action tap goes to OnActionTapped, which claims the place and refreshes
			// the list.
			assignmentListView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new SurveyPlaceCell();
				cell.OnActionTapped += new SurveyPlaceContext.AsyncDelegate(OnActionTapped);

				return cell;
			});

			// Clearing the selection stops rows from staying highlighted; rows react only through
			// their action tap.
			assignmentListView.ItemSelected += (sender, e) => 
			{
				assignmentListView.SelectedItem = null;
			};

			var footer = new StackLayout()
			{
				Spacing = 20,
				Children =
				{
					new ContentView() { Padding = new Thickness(20, 10), Content = statusText },
					new StackLayout()
					{
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							schedulingButton,
							paymentButton
						}
					},
					new ContentView()
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 10, 0, 10),
						Content = retryButton
					},
					new ContentView()
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 10, 0, 10),
						Content = helpButton
					},
					requestContactContainer
				}
			};

			// On iOS the footer is also set as the list footer; Set hides footerLayout there once
			// results are shown, so the footer then appears below the list items.
			if (App.IsIos)
			{
				assignmentListView.Footer = footer;
			}
			footerLayout = new StackLayout
			{
				Children =
				{
					footer
				}
			};
			
			stack = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 20,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					new StackLayout
					{
						Padding = 0,
						Spacing = 0,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.Start,
						Children =
						{
							indicator,
							assignmentListView,
							footerLayout
						}
					}
				}
			};
			view = stack;

			TrackingHelper.TrackEvent("Registration", title, "Shown");
		}

		/// <summary>
		/// Disables the retry button and shows the spinner while fetching, then leaves the page in
		/// one state and enables the button again. Example: a first call that returns no surveys
		/// makes retryCount 1, and the page asks the user to check again. A second empty call makes
		/// it 2, so CONTINUE finishes the step and the contact button appears.
		/// </summary>
		public override async Task Set(UserModel model)
		{
			Toggle(false);

			indicator.IsVisible = true;
			assignmentListView.IsVisible = false;
			footerLayout.IsVisible = true;
			retryButton.Text = "LOOKING...";
			registrationModel = model;

			statusText.Text = "Finding stores close to you...";

			// A missing position gives 0, and a zero latitude or longitude counts as no fix, so
			// both coordinates fall back to the last stored ones.
			var lat = App.Position == null ? 0 : App.Position.Latitude;
			var lon = App.Position == null ? 0 : App.Position.Longitude;
			if (lat == 0 || lon == 0)
			{
				lat = talraRel.Helpers.Settings.LastLatitude;
				lon = talraRel.Helpers.Settings.LastLongitude;
			}

			recommendedSurveyList = await App.Api.GetRecommended(lat, lon, 3, "");

			retryCount++;
			// Success needs a non-null response that holds surveys; an empty survey list goes to
			// the failure branches even without an error message.
			if (recommendedSurveyList?.surveys != null && recommendedSurveyList.surveys.HasItems())
			{
				statusText.Text = "Finding stores close to you...";
				SetListView(recommendedSurveyList.surveys);

				assignmentListView.IsVisible = true;
				if (App.IsIos)
				{
					footerLayout.IsVisible = false;
				}
				// With results on screen, the retry button becomes a way to skip to the next step.
				retryButton.Text = "MAYBE LATER";
				retryButton.Command = finishCommand;

				if (!string.IsNullOrEmpty(recommendedSurveyList?.instructions))
				{
					statusText.Text = recommendedSurveyList.instructions;
				}
				else
				{
					statusText.Text = "These stores have been chosen just for you, claim them now!";
				}
			}
			else if (retryCount > 1)
			{
				statusText.Text = "It looks like we were unable to find any recommended nearby stores for you. You can always look for nearby projects after you've registered! Tap 'Continue' below to continue or tap 'Contact Me' to let us know that you want to be contacted about new any projects available near you.";
				retryButton.Text = "CONTINUE";
				retryButton.Command = finishCommand;
				requestContactContainer.IsVisible = true;
			}
			else
			{
				// First failure: shows the server's error message if there is one, otherwise a
				// connection hint, and keeps the button on retry.
				if (!string.IsNullOrEmpty(recommendedSurveyList?.error_message))
				{
					statusText.Text = recommendedSurveyList.error_message;
				}
				else
				{
					statusText.Text = "It looks like there was an issue checking for nearby stores. Check your connection and tap 'Check Again' below.";
				}
				retryButton.Text = "CHECK AGAIN";
				retryButton.Command = retryCommand;
			}

			indicator.IsVisible = false;
			Toggle(true);
		}

		/// <summary>
		/// Does nothing when the context has no preferred action. Otherwise the list is disabled
		/// while the action runs, so no other row can be tapped meanwhile. For an available place
		/// the action runs; on success the list is rebuilt, and when no available places remain a
		/// confirmation is shown and the status text hidden. An unavailable place or a missing
		/// survey_place ends the step with StepFinished(false).
		/// </summary>
		public async Task OnActionTapped(SurveyPlaceContext surveyPlaceContext)
		{
			var action = surveyPlaceContext?.preferred_action;
			if (action != null)
			{
				if (assignmentListView != null) assignmentListView.IsEnabled = false;
				if (surveyPlaceContext.survey_place != null && surveyPlaceContext.survey_place.place.assignment_non_null.is_available)
				{
					if (await action.OnActionSelected(surveyPlaceContext.survey_place, page))
					{
						if (SetListView(recommendedSurveyList.surveys) == 0)
						{
							await page.DisplayAlert("Stores Claimed!", "Good job - you're now assigned real stores with real payments. Make sure to actually visit these stores and complete the tasks or let us know if you can't make it.", "Okay");
							statusText.IsVisible = false;
						}
					}
					// Set whether or not the action succeeded; the command stays as Set left it,
					// which is finishCommand once results were shown.
					retryButton.Text = "CONTINUE";
				}
				else
				{
					StepFinished(false);
				}
				if (assignmentListView != null) assignmentListView.IsEnabled = true;
			}
		}

		 /// <summary>
		 /// Flattens every survey's places into one context per place, skipping null places and
		 /// places whose assignment is not available. It binds them to the list and returns the
		 /// count. Example: surveys with 2 and 1 places, one of them unavailable, give 2 rows and
		 /// return 2; a return of 0 tells OnActionTapped that every place was claimed.
		 /// </summary>
		 int SetListView(System.Collections.ObjectModel.ObservableCollection<SurveyModel> surveys)
		{
						var places = surveys.AsNotNull().SelectMany(x => x.places.AsNotNull().Where(y => y != null && y.assignment_non_null.is_available).Select(y => new SurveyPlaceContext(new SurveyPlace()
						{
							survey = x,
							place = y
						}))).ToList();
						if (assignmentListView != null)
								assignmentListView.ItemsSource = places;
						return places.Count;
		}

		 /// <summary>
		 /// Only the retry button is in the list, so it is the one control switched here.
		 /// </summary>
		 void Toggle(bool isEnabled)
		{
			var items = new List<View>
			{
				retryButton
			};

			foreach (var item in items)
			{
				item.IsEnabled = isEnabled;
			}
		}
	}
}
