/*
 * Shows a numeric question as a slider with its minimum and maximum labels above it and the
 * current value below it. The constructor reads the limits and any earlier answer from the
 * question model, falling back to defaults when a text does not parse. Each slider move writes the
 * new value, a UTC timestamp and, when known, the device position back into the same model, then
 * raises OnValueChanged. HasValidAnswer leaves the decision to the model's own isAnswered flag.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    public class _Question_rating_scale : StackLayout, IQuestionView
    {

        private QuestionModel question;
        public event EventHandler OnRequestFocusNext;

        public event App.EmptyHandler OnValueChanged;

        public _Question_rating_scale(QuestionModel question)
        {
            this.question = question;
            // Double.TryParse follows the current culture, so a limit such as "2.5" may fail to
            // parse on a device that uses a comma decimal separator and then fall back to the
            // default.
            double min;
            if (!Double.TryParse(question.min, out min))
            {
                min = 0.0;
            }

            double max;
            if(!Double.TryParse(question.max, out max))
            {
                max = 10;
            }

            double value;
            if(!Double.TryParse(question.answer, out value))
            {
                // With no earlier answer the slider starts at the minimum, but nothing is written
                // to question.answer until the user moves the slider.
                value = min;
            }

            // The Value is set here, before the ValueChanged handler is attached, so showing a
            // restored answer does not raise OnValueChanged or update the timestamp.
            var slider = new CustomSlider()
            {
                StepValue = 1.0,
                Maximum = max,
                Minimum = min,
                Value = value,
            };

            var minLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = question.min_label != null ? question.min_label : question.min,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };

            var valueLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = "Value: " + value.ToString(),
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var maxLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = question.max_label != null ? question.max_label : question.max,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            var labelStack = new StackLayout() {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {minLabel, maxLabel }
            };

            slider.ValueChanged += (sender, e) =>
            {
                if(question != null)
                {
                    question.last_answered_at = DateTime.UtcNow;
                    // Position is copied only when both coordinates are non-zero; otherwise any
                    // earlier location on the model is kept.
                    if(App.Position != null && App.Position.Longitude != 0 && App.Position.Latitude != 0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }

                // The answer is stored as the double's text, for example "7" for a step to 7.0.
                question.answer = e.NewValue.ToString();
                valueLabel.Text = "Value: " + e.NewValue.ToString();

                if(OnValueChanged != null)
                {
                    OnValueChanged.Invoke();
                }
            };


            Padding = new Thickness(10, 15);

            this.Children.Add(labelStack);
            this.Children.Add(slider);
            this.Children.Add(valueLabel);
        }

        public void DisposeQuestion()
        {
        }

        public void RequestFocus()
        {
        }

        public bool HasValidAnswer()
        {
            return question != null && question.isAnswered;
        }
        public string GetLinearInvalidMessage()
        {
            return "";
        }
    }
}
