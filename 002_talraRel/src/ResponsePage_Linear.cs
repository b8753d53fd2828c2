/*
 * Walks through a survey response as a carousel that shows one question page at a time and asks
 * TransitionUtilities for the next question each time the shared banner button is pressed. The
 * constructor adds a placeholder page and then replaces it with either the first question or a
 * completion page. The button handler checks the current answer before swapping in the next page
 * on the main thread. When no question remains, it marks the response for upload and shows the
 * completion page, whose DONE button raises the static completion event. Leaving the page saves
 * all responses.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
    public class ResponsePage_Linear : CarouselPage
    {
        SurveyModel response;
        /// <summary>
        /// One banner button is handed to every QuestionPage and re-pointed at each new question,
        /// so its IsEnabled state also serves as the guard against repeated taps.
        /// </summary>
        CustomButton next = new CustomButton { IsBanner = true};

        public delegate void ResponseDelegate(SurveyModel response);
        /// <summary>
        /// Static, so subscribers attach to the class rather than to one page; it is raised only
        /// from the DONE button on the completion page.
        /// </summary>
        public static event ResponseDelegate OnResponseCompletedEvent;

        public ResponsePage_Linear(SurveyModel response)
        {
            this.response = response;
            Title = response.response_title;

            // Placeholder child so the carousel has a page before the question callback runs; it
            // is removed by reference below, or through RemoveAt(0) in RenderCompleteMessage.
            ContentPage dummyView = new ContentPage();
            Children.Add(dummyView);
            TransitionUtilities.GetNextQuestion(response, (QuestionModel first_question) =>
            {
                // Only an "in_progress" status leads to a question page; any other status, such as
                // "disqualified", goes straight to the completion page.
                if(TransitionUtilities.GetStatus(response) == "in_progress"){
                    next.CommandParameter = first_question;
                    next.Command = new Command(OnSwipeHandler);

                    if (first_question != null)
                    {
                        QuestionPage question_page = new QuestionPage(first_question, response, next);
                        Children.Remove(dummyView);
                        Children.Add(question_page);
                    }
                    else
                    {
                        RenderCompleteMessage(response);
                    }
                }
                else
                {
                    RenderCompleteMessage(response);
                }
            });

            Disappearing += ResponsePage_Linear_Disappearing;
            Appearing += ResponsePage_Linear_Appearing;
        }

        async void OnSwipeHandler(object parameter)
        {
            // Disabled until an alert is dismissed or the page swap finishes; both paths below
            // re-enable it.
            next.IsEnabled = false;
            var question_view = (CurrentPage as QuestionPage)?.questionView;

            // When the current page is not a QuestionPage, such as the completion page,
            // question_view is null and validation is skipped.
            if(question_view != null && !question_view.HasValidAnswer())
            {
                string answer_msg = "Please answer this question before continuing";
                // A non-empty message from the question view replaces the generic prompt.
                if (!string.IsNullOrEmpty(question_view.GetLinearInvalidMessage()))
                {
                    answer_msg = question_view.GetLinearInvalidMessage();
                }
                await Compare.DisplayAlert(this, "Oops", answer_msg, "Ok", true);
                next.IsEnabled = true;
                return;
            }
            // UI changes made inside this callback are posted to the main thread rather than
            // applied directly.
            TransitionUtilities.GetNextQuestion(response, (QuestionModel next_question) =>
            {
                if (next_question == null)
                {
                    // Upload is flagged only when questions run out here; the constructor's
                    // non-in-progress path does not set it.
                    response.should_upload = true;
                    Device.BeginInvokeOnMainThread( () =>
                    {
                        RenderCompleteMessage(response);
                    });
                }
                else
                {
                    next.CommandParameter = next_question;
                    QuestionPage next_page = new QuestionPage(next_question, response, next);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The previous page at index 0 is removed before the new one is added, so
                        // the carousel holds only the current question.
                        Children.RemoveAt(0);
                        Children.Add(next_page);
                        CurrentPage = next_page;
                    });
                }
                // Queued on the main thread after the page swap above, so it runs once the swap is done.
                Device.BeginInvokeOnMainThread(() => next.IsEnabled = true);
            });
        }

        private void RenderCompleteMessage(SurveyModel response)
        {
            CustomButton doneButton = new CustomButton()
            {
                Text = "DONE",
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // The command disables the button, raises the completion event, and pops to the
            // navigation root only while this page still has a parent.
            doneButton.Command = new Command(async () =>
            {
                doneButton.IsEnabled = false;
                OnResponseCompletedEvent?.Invoke(response);
                if (Parent != null)
                    await Navigation.PopToRootAsync(App.ShouldAnimate);

                if(doneButton != null)
                    doneButton.IsEnabled = true;
            });

            string messageLabelText = "You can upload your answers from the Upload Projects page.";

            // A disqualified response gets an extra line appended to the upload reminder.
            if (TransitionUtilities.GetStatus(response) == "disqualified")
            {
                messageLabelText += "\n\nUnfortunately, you're not eligible for this payment.";
            }

            CustomPage noMoreQuestionsPage = new CustomPage
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            Padding = 10,
                            Children =
                            {
                                new CustomLabel(NamedSize.Large,UI.Highlight)
                                {
                                    Text = "That was your final question",
                                    VerticalOptions = LayoutOptions.Start,
                                    HorizontalOptions = LayoutOptions.CenterAndExpand
                                },
                                new CustomLabel(NamedSize.Medium){
                                    Text = messageLabelText ,
                                    VerticalOptions = LayoutOptions.StartAndExpand
                                }
                            }
                        },
                        doneButton
                    }
                }
            };

            // Drops the current child, whether a question page or the placeholder, so the
            // completion page ends up as the only page.
            if (Children.Count > 0)
            {
                Children.RemoveAt(0);
            }

            Children.Add(noMoreQuestionsPage);
            this.CurrentPage = noMoreQuestionsPage;
        }


        /// <summary>
        /// When a response that is not yet uploaded is missing from the app's response list, this
        /// reports a warning with its identifiers; the save below runs in every case.
        /// </summary>
        async void ResponsePage_Linear_Disappearing(object sender, EventArgs e)
        {
            if (response != null && !response.is_uploaded)
            {
                if(App.Responses?.responses != null && !App.Responses.responses.Contains(response)){
                    var additionalInfo = new Dictionary<string, string>(){
                        {"source", "response_page_disappear"},
                        {"survey_id", this.response._id},
                        {"place_id", this.response.place?._id},
                        {"user_id", App.User?._id},
                        {"is_deleted",this.response.is_deleted.ToString()},
                        {"is_uploaded", (this.response.media_uploaded && this.response.data_uploaded).ToString()}
                    };
                    TrackingHelper.TrackHandledException(new Exception("Response was not included in responselist"), additionalInfo, TrackingHelper.ExceptionSeverity.WARNING);
                }
            }

            await App.Responses.Save(true, true, null, "response_linear_disappear");
        }

        void ResponsePage_Linear_Appearing(object sender, EventArgs e)
        {
            // The screen is reported under the page's runtime type name.
            App.GAHelper?.TrackScreen(this.GetType().ToString());
        }
    }
}
