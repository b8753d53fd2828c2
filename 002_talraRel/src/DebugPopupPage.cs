/*
 * Test screen that loads the survey and response lists if they are still null, then shows the
 * place action sheet for one fixed assignment. It shows the sheet each time the page appears and
 * on each tap.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace talraRel
{
    public class DebugPopupPage : CustomPage
    {
        CardButton popupButton;
        public DebugPopupPage()
        {
            Title = "Popup Test";

            Content = popupButton = new CardButton()
            {
                Text = "Show Popup",
            };

            popupButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    DisplayPopup();
                })
            });

            Appearing += async (sender, e) =>
            {
                App.Surveys = (App.Surveys == null ? await Model.Load<SurveyListModel>(false) : App.Surveys);
                App.Responses = (App.Responses == null ? await Model.Load<ResponseListModel>(false) : App.Responses);
                await DisplayPopup();
            };
        }

        async Task DisplayPopup()
        {
            // Passes the survey and place found for the fixed assignment id, with a literal title,
            // to the action sheet.
            var sp = App.Surveys.GetAssignmentSurveyPlace("598dd5b20176b455646cf836");
            await PlaceClickUtilities.ShowActionSheet(this, sp.survey, sp.place, "title", false, false);
        }
    }
}
