/*
 * Registration step that looks up recommended nearby surveys for the user's location and lists
 * their available store places to claim. Set disables the bottom button, queries the API with the
 * current or last saved coordinates, then either fills the list or shows an error. It rewires that
 * one button between retrying the lookup and finishing the step. A counter of lookups makes a
 * repeated failure offer Continue and a contact request instead of another retry. Tapping a
 * place's action runs it, then rebuilds the list from the cached result, and the step finishes
 * once nothing claimable remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;
using talraRel.Helpers;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace talraRel.Standard.Pages.User
{
	public class FindingProjectsStep : ProfileStep
	{
		UserModel registrationModel;
		CustomLabel statusText;
		ActivityIndicator indicator;
		CustomListView assignmentListView;
		StackLayout stack;
		CustomButton retryButton;
		CustomButton gettingStartedButton;
		CustomButton requestContactButton;
		ContentView requestContactContainer;
		SurveysGetModel recommendedSurveyList;
		Command retryCommand;
		Command finishCommand;
		/// <summary>
		/// Counts lookups made by Set and is never reset, so every failure after the first takes
		/// the continue path.
		/// </summary>
		int retryCount;

		public FindingProjectsStep(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
		{
			title = "Paid Training Projects";
			accent = "Paid training projects let you learn how to use the app and prepare you for future store visits.";
			retryButton = new CustomButton{ Text = "CHECK AGAIN", StyleId="FindingProjectsStep.Retry", HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true};
			// Reruns Set with the model stored by the previous Set call.
			retryCommand = new Command(async () => await Set(registrationModel));
			// Disables the bottom button for the duration of StepFinished(true) and re-enables it
			// afterwards.
			finishCommand = new Command(() => 
			{
				Toggle(false);
				StepFinished(true);
				Toggle(true);
			});
			retryButton.Command = retryCommand;
            gettingStartedButton = new CustomButton { Text = "VIEW GETTING STARTED GUIDE", StyleId = "FindingProjectsStep.GettingStarted", HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true, Command = new Command(async () => await (page as Page)?.Navigation?.PushModalAsync(new WebPage("https://support.fieldapp.example/hc/en-us/articles/getting-started", "Getting Started Guide", true)))};
            requestContactButton = new CustomButton { Text = "CONTACT ME", StyleId = "FindingProjectsStep.ContactMe", HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true, Command = new Command(async () =>
            {
                var notificator = DependencyService.Get<IToastNotificator>();
                // The state change is logged before the toast is shown and the button is hidden,
                // so a failing log call leaves the contact button visible.
                await App.Api.LogStateChange(UserStateEnum.registration_contact_requested);
                notificator?.Notify(ToastNotificationType.Success, "Contact Requested", "Someone will reach out to you shortly about projects in your area!", TimeSpan.FromSeconds(6));
                requestContactContainer.IsVisible = false;
            })};
            // Stays hidden until a repeated failed lookup in Set reveals it, and hides again once
            // contact is requested.
            requestContactContainer = new ContentView{ HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 10, 0, 10), Content = requestContactButton, IsVisible = false}; 
			statusText = new CustomLabel(UI.Styles.LabelLarge){ TextColor = UI.Green, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand};
			indicator = new ActivityIndicator { IsRunning = true, Color = UI.Green};
			// Rows are SurveyPlaceContext items built by SetListView, and each cell forwards its
			// action taps to OnActionTapped.
			assignmentListView = new CustomListView(typeof(SurveyPlaceCell)){ DisableLongClick=false, SeparatorVisibility = SeparatorVisibility.None, BackgroundColor = UI.OffWhite, IsVisible = false };
			assignmentListView.ItemTemplate = new DataTemplate(() => 
			{
				var presenter = new SurveyPlaceCell();
				presenter.OnActionTapped += OnActionTapped;
				return presenter;
			});
			// Clearing the selection at once stops a row from staying highlighted and lets the
			// same row raise ItemSelected again.
			assignmentListView.ItemSelected += (sender, e) => { assignmentListView.SelectedItem = null; };
			view = assignmentListView;

			stack = new StackLayout{ Padding = new Thickness(0, 0, 0, 0), Spacing = 20, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = 
				{
					new StackLayout{ Padding = 0, Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Children = 
						{
							indicator,
							assignmentListView,
							new ContentView{ Padding = new Thickness(20, 10), Content = statusText}
						}
					},
					new ContentView{ HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 10, 0, 10), Content = retryButton},
					requestContactContainer,
					new ContentView{ HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 10, 0, 10), Content = gettingStartedButton}
				}
			};

			view = stack;
			TrackingHelper.TrackEvent("Registration", title, "Shown");
		}

		public override async Task Set(UserModel model)
		{
			Toggle(false);
			indicator.IsVisible = true;
			assignmentListView.IsVisible = false;
			retryButton.Text = "LOOKING...";
			registrationModel = model;
			statusText.Text = "Finding stores close to you...";
			// A missing position, or a zero latitude or longitude, falls back to both saved
			// coordinates. For example, a position of (0, 12.5) is replaced entirely by the last
			// saved pair.
			var lat = App.Position == null ? 0 : App.Position.Latitude;
			var lon = App.Position == null ? 0 : App.Position.Longitude;
			if (lat == 0 || lon == 0)
			{
				lat = Settings.LastLatitude;
				lon = Settings.LastLongitude; 
			}
			// The result is kept in a field so OnActionTapped can rebuild the list from it later
			// without another request.
			recommendedSurveyList = await App.Api.GetRecommended(lat, lon, 2, "");
			// The count grows whether or not the lookup found anything.
			retryCount += 1;
            // Surveys can exist while none of their places is available, in which case SetListView
            // shows an empty list even on this branch.
            if (recommendedSurveyList?.surveys != null && recommendedSurveyList.surveys.HasItems())
			{
				statusText.Text = "Finding stores close to you...";
				SetListView(recommendedSurveyList.surveys);
				assignmentListView.IsVisible = true;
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
			else
			{
				// The first failure offers CHECK AGAIN. The second and later failures switch to
				// CONTINUE and show the contact button.
				if (retryCount > 1)
				{
					statusText.Text = "It looks like we were unable to find any recommended nearby stores for you. You can always look for nearby projects after you've registered! Tap 'Continue' below to continue or tap 'Contact Me' to let us know that you want to be contacted about new any projects available near you.";
					retryButton.Text = "CONTINUE";
					retryButton.Command = finishCommand;
					requestContactContainer.IsVisible = true;
				}
				else
				{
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
			}
			indicator.IsVisible = false;
			Toggle(true);
		}

		/// <summary>
		/// Does nothing when the context or its preferred action is null, and otherwise disables
		/// the list while the action runs.
		/// </summary>
		public async Task OnActionTapped(SurveyPlaceContext surveyPlaceContext)
		{
			var preferredAction = surveyPlaceContext?.preferred_action;
			if (preferredAction != null)
			{
				if (assignmentListView != null)
				{
					assignmentListView.IsEnabled = false;
				}
				// A missing survey place, or one whose assignment is no longer available, ends the
				// step with StepFinished(false) instead of running the action.
				if (surveyPlaceContext.survey_place != null && surveyPlaceContext.survey_place.place.assignment_non_null.is_available)
				{
					if (await preferredAction.OnActionSelected(surveyPlaceContext.survey_place, page))
					{
						// SetListView returns zero when no place in the cached list is still
						// marked available, which triggers the alert and the finish command.
						if (SetListView(recommendedSurveyList.surveys) == 0)
						{
							await (page as Page).DisplayAlert("Stores Claimed!", "Good job - you're now assigned real stores with real payments. Make sure to actually visit these stores and complete the tasks or let us know if you can't make it.", "Okay");
							// The parameterless lambda behind finishCommand ignores the
							// retryButton argument.
							finishCommand.Execute(retryButton);
						}
					}
				}
				else
				{
					StepFinished(false);
				}
				if (assignmentListView != null)
				{
					assignmentListView.IsEnabled = true;
				}
			}
		}

		/// <summary>
		/// Flattens the surveys into one row per non-null available place, each paired with its
		/// survey, and returns the row count. For example, two surveys with three and one available
		/// places give four rows and return 4.
		/// </summary>
		int SetListView(ObservableCollection<SurveyModel> surveys)
		{
			var items = surveys.AsNotNull().SelectMany(x => x.places.AsNotNull().Where(y => y != null && y.assignment_non_null.is_available).Select(y => new SurveyPlaceContext(new SurveyPlace { survey = x, place = y}))).ToList();
			if (assignmentListView != null)
			{
				assignmentListView.ItemsSource = items;
			}
			return items.Count;
		}

		void Toggle(bool isEnabled)
		{
			// Only retryButton is affected, since that single button carries the retry, continue
			// and finish commands.
			var views = new List<View> { retryButton };
			foreach (var view in views)
			{
				view.IsEnabled = isEnabled;
			}
		}
	}
}
