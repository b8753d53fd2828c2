/*
 * Shows one message, made of a survey's title and HTML description, with an Archive button. A
 * static helper resets the main navigation before opening a message. Each time the page appears,
 * the survey is marked as read through the API. Archiving asks for confirmation, requests deletion
 * and then pops the page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public class MessagePage : CustomPage
    {
		/// <summary>
		/// Resets navigation differently by platform. Non-Android platforms pop the detail stack to
		/// its root, while Android replaces the detail with a fresh home page. The message is then
		/// pushed on top when a survey is given.
		/// </summary>
		public static async Task RestorePage(SurveyModel survey)
        {
            if (!App.IsAndroid)
            {
                await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
            }
            else if (App.RootPage != null)
            {
                App.RootPage.Detail = new NavigationPage(new HomePage());
            }

            if (survey != null)
                await App.RootPage.Detail.Navigation.PushAsync(new MessagePage(survey), App.ShouldAnimate);
        }

		public MessagePage(SurveyModel survey)
        {
            Title = "Message";

            CustomLabel title = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = survey.title
            };

            // Runs on every appearance, so returning to the page calls MarkAsRead again.
            Appearing += async (object sender, EventArgs e) =>
            {
                if (survey != null)
                    await App.Api.MarkAsRead(survey);
            };

			CustomButton delete = new CustomButton
			{
                Text = "ARCHIVE",
                VerticalOptions = LayoutOptions.End,
                IsBanner = true
            };
            // The button stays disabled while the confirmation and archive run. It is re-enabled
            // afterwards whether or not the user confirmed.
            delete.Command = new Command(async () => {
                delete.IsEnabled = false;  
                if (await Compare.DisplayAlert(this, "Warning", "Are you sure you want to archive this message (" + survey.title + ")?", "Yes", "No", true, false, null))
                {
					API.RequestDeleteSurvey(survey);

                    try
                    {
                        // Skipped when the page is no longer attached; navigation failures are
                        // tracked as warnings.
                        if (Parent != null)
                            await Navigation.PopAsync(App.ShouldAnimate);
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                }
                if (delete != null)
                    delete.IsEnabled = true;
            });


            Padding = 0;          
            Content = new StackLayout
            {
                Children = {

                    new StackLayout {
                        Padding = 10,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            title,
                            new StandardWebView {
                            Source = new HtmlWebViewSource{Html=UI.FormatAsHtml(survey.description)},
                            ShouldOpenExternal = true,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = Color.Transparent
                            }
                        }
                    },

                    delete
                }
            };
        }
    }
}
