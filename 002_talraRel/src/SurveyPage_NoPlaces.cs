/*
 * Shows a survey's details without any place selection and lets the user start or continue a
 * response. RestorePage rebuilds the detail navigation stack with this page on top. The
 * constructor lays out a title and HTML description, an optional payment and time row, and a start
 * button. The button passes the survey to App.Responses.StartOrContinue, then pushes the linear or
 * non-linear response page that fits the returned response.
 */
using System;
using Xamarin.Forms;
using Survey.Helper;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace talraRel
{
	public class SurveyPage_NoPlaces : CustomPage
	{
		/// <summary>
		/// Resets the detail stack before pushing. Outside Android it pops back to the root; on
		/// Android it swaps in a fresh NavigationPage rooted at HomePage. In both cases the stack
		/// ends as root, then this survey page.
		/// </summary>
		public static async Task RestorePage(SurveyModel survey)
		{
			if (!App.IsAndroid)
				await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
			else
				App.RootPage.Detail = new NavigationPage(new HomePage());

			await App.RootPage.Detail.Navigation.PushAsync(new SurveyPage_NoPlaces(survey), App.ShouldAnimate);
		}

		public SurveyPage_NoPlaces(SurveyModel survey)
		{
			#region Displays

			Title = "Survey";
			var title = new CustomLabel(UI.Styles.LabelSurveyTitle) { Text = survey.title };


			#region Cash / Time

			// Holds the payment and time blocks side by side. Each block fills and expands, so a
			// block shown alone takes the full width.
			var cash_time_container = new StackLayout() { Padding = 0, Spacing = 0, Orientation = StackOrientation.Horizontal };


			#region Cash

			var cash_container = new StackLayout() { Padding = 0, Spacing = 0 };
			cash_container.Children.Add(new BoxView() { Style = UI.Styles.BorderH });
			cash_container.Children.Add(new StackLayout()
			{
				Padding = new Thickness(10),
				Spacing = 0,
				Children = {
					new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "PAYMENT:" },
					new CustomLabel(UI.Styles.LabelSurveyBlockB) { Text = survey.reward_string }
				}
			});
			cash_container.Children.Add(new BoxView() { Style = UI.Styles.BorderH });
			cash_container.HorizontalOptions = LayoutOptions.FillAndExpand;
			cash_container.IsVisible = !string.IsNullOrEmpty(survey.reward_string);
			cash_time_container.Children.Add(cash_container);

			#endregion

			// The vertical divider shows only when both blocks do. For example, a reward string
			// with survey_time 0 hides the divider and the time block but keeps the row.
			cash_time_container.Children.Add(new BoxView() { Style = UI.Styles.BorderV, IsVisible = !string.IsNullOrEmpty(survey.reward_string) && survey.survey_time > 0 });


			#region Time

			var time_container = new StackLayout() { Padding = 0, Spacing = 0 };
			time_container.Children.Add(new BoxView() { Style = UI.Styles.BorderH });
			time_container.Children.Add(new StackLayout()
			{
				Padding = new Thickness(10),
				Spacing = 0,
				Children = {
					new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "EST TIME:" },
					new CustomLabel(UI.Styles.LabelSurveyBlockB) { Text = survey.survey_time_string }
				}
			});
			time_container.Children.Add(new BoxView() { Style = UI.Styles.BorderH });
			time_container.HorizontalOptions = LayoutOptions.FillAndExpand;
			time_container.IsVisible = survey.survey_time > 0;
			cash_time_container.Children.Add(time_container);

			#endregion


			// The whole row hides only when neither block has anything to show.
			cash_time_container.IsVisible = !string.IsNullOrEmpty(survey.reward_string) || survey.survey_time > 0;

			#endregion


			var btnStart = new CustomButton()
			{
				Text = survey.is_linear ? "START" : "START / CONTINUE",
				VerticalOptions = LayoutOptions.End,
				IsBanner = true,
			};
			btnStart.Command = new Command(async () =>
				{
					// Disabled while starting so repeated taps cannot start several responses; it is
					// enabled again when starting finishes or fails.
					btnStart.IsEnabled = false;
					try
					{
					// Passes null for the two middle arguments, plus the current position and
					// user. The page pushed next depends on the returned response's is_linear, not
					// on the survey flag that set the button text.
					var response = await App.Responses.StartOrContinue(survey, null, null, App.Position, App.User);
                    Log.Write("SurveyPage_NoPlaces()-> Survey Start/Continue {0}", survey._id);
                    TrackingHelper.TrackEvent("Survey", "Start/Continue", null, new Dictionary<string, string> { { "survey_id", survey._id } });
					if (response.is_linear)
					{
						await Navigation.PushAsync(new ResponsePage_Linear(response), App.ShouldAnimate);
					}
					else
					{
						await Navigation.PushAsync(new ResponsePage(response), App.ShouldAnimate);
					}
					}
					catch (Exception ex)
					{
						// Failures are only logged. The user stays on this page with no message,
						// and the finally block re-enables the button.
						Log.Write("SurveyPage_NoPlaces()-> Survey Start/Continue failed {0}", ex.Message);
					}
					finally
					{
						btnStart.IsEnabled = true;
					}
				});
			#endregion

			Padding = 0;
            var cal = new StackLayout() { Spacing = 0 };
            cal.Padding = 0;
            // The title and description web view take up the remaining height, which pushes the
            // payment and time row and the end-aligned button to the bottom.
            cal.Children.Add(new StackLayout()
			{
				Padding = new Thickness(10),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					title,
					new StandardWebView()
					{
						Source = new HtmlWebViewSource { Html = UI.FormatAsHtml(survey.description, false) },
						ShouldOpenExternal = true,
						VerticalOptions = LayoutOptions.FillAndExpand,
						BackgroundColor = Color.Transparent,
					}
				}
			});
            cal.Children.Add(cash_time_container);
            cal.Children.Add(btnStart);
            Content = cal;
		}




		public ToolbarItem chatIcon;



	}
}
