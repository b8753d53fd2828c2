/*
 * Builds a popup that asks the user for a date range in which they could complete a batch of
 * assignments. Two date questions are prefilled from the offer's start_time and complete_by. Their
 * change handlers write each parsed date into the offer's user_suggested_completion_window. The
 * offer is then set as the tab's binding context.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// The generic arguments tie the tab to an OfferBatchAction and the AssignmentOfferBatchModel
    /// it edits.
    /// </summary>
    public class AnotherTimePopupTab : BindablePopupTab<OfferBatchAction, AssignmentOfferBatchModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="iSurvey.AnotherTimePopupTab"/> class.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="offer"></param>
        public AnotherTimePopupTab(CustomPage page, AssignmentOfferBatchModel offer) : base(page, null, true)
        {
            {
                var descriptionLabel = new CustomLabel
                {
                    Style = UI.Styles.LabelBoldMedium,
                    Text = "When would you be able to complete these assignments?",
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                };

                Children.Add(descriptionLabel);

                var betweenLabel = new CustomLabel
                {
                    Style = UI.Styles.LabelBoldSmall,
                    Text = "Between",
                    TextColor = UI.Highlight,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                // The question starts empty when start_time is missing or equals
                // DateTime.MinValue; otherwise it shows the stored time converted to local time
                // with the default ToString format.
                var start_question = new QuestionModel
                {
                    text = "Window Start",
                    response_type = "date",
                    _id = "window_start",
                    date_format = "MM/dd/yyyy",
                    answer = (offer.start_time == null || offer.start_time == DateTime.MinValue) ? null : offer.start_time.Value.ToLocalTime().ToString(),
                };
                var startDateAnswer = new _Question_date(start_question);
                // The handler reads the answer back from the shared QuestionModel rather than from
                // the control. If the text does not parse as a date, the window start keeps its
                // previous value.
                startDateAnswer.OnValueChanged += () =>
                {
                    var date = DateTime.MinValue;
                    if (DateTime.TryParse(start_question.answer, out date))
                    {
                        offer.user_suggested_completion_window.startDateTime = date;
                    }
                };
                Children.Add(betweenLabel);
                Children.Add(startDateAnswer);

                var andLabel = new CustomLabel
                {
                    Style = UI.Styles.LabelBoldSmall,
                    Text = "And",
                    TextColor = UI.Highlight,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                // Mirrors the start question, but is prefilled from complete_by and feeds the
                // window's end.
                var end_question = new QuestionModel
                {
                    text = "Window End",
                    response_type = "date",
                    _id = "window_end",
                    date_format = "MM/dd/yyyy",
                    answer = (offer.complete_by == null || offer.complete_by == DateTime.MinValue) ? null : offer.complete_by.Value.ToLocalTime().ToString(),
                };
                var endDateAnswer = new _Question_date(end_question);
                // A failed parse leaves endDateTime unchanged, the same as for the start.
                endDateAnswer.OnValueChanged += () =>
                {
                    var date = DateTime.MinValue;
                    if (DateTime.TryParse(end_question.answer, out date))
                    {
                        offer.user_suggested_completion_window.endDateTime = date;
                    }
                };
                Children.Add(andLabel);
                Children.Add(endDateAnswer);
            }

            // The binding context is set only after all the children exist, so they inherit the
            // offer as their context.
            BindingContext = offer;
        }
    }
}
