/*
 * Shows a platform-specific date picker for a date question, seeded from the stored answer and
 * writing changes back. The answer string holds the UTC value; on load it is parsed and moved to
 * local time. An empty or unparsable answer falls back to the current time with showInitialValue
 * false. Each Date change and each tap on the clear icon stamps last_answered_at, and also the
 * location when a nonzero position is known.
 */
using System;

using Xamarin.Forms;
using PCLStorage;
using Plugin.Connectivity;
using Survey.Helper;
using talraRel.Controls;

namespace talraRel
{
    public class _Question_date : StackLayout, IQuestionView
    {
        private View entry;
        private QuestionModel question;


        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;

        public _Question_date(QuestionModel question)
        {
            this.question = question;
            // Fallback shown in the picker when there is no usable stored answer.
            var dateString = DateTime.Now;

            // Questions without their own date_format use month/day/year.
            var _format = string.IsNullOrEmpty(question.date_format) ? "MM/dd/yyyy" : question.date_format;

            if (!string.IsNullOrEmpty(question.answer))
            {
                DateTime result;
                // Parsing uses the current culture, matching the ToString call that wrote the
                // answer.
                var parsedSuccessfully = DateTime.TryParse(question.answer, out result);
                if (parsedSuccessfully)
                {
                    // A parsed string without an offset has no time zone, so ToLocalTime treats it
                    // as UTC and shifts it into local time for display.
                    var localDate = result.ToLocalTime();
                    // iOS takes the values through its constructor, Android through properties;
                    // true asks the picker to show the stored date.
                    if (!App.IsAndroid)
                        entry = new CustomDatePicker_iOS(localDate, _format, true);
                    else
                        entry = new CustomDatePicker_Android
                        {
                            Format = _format,
                            Date = localDate,
                            showInitialValue = true
                        };
                }
                else
                {
                    // An unreadable answer is shown like an empty one, as a fallback with no
                    // initial value displayed.
                    if (!App.IsAndroid)
                        entry = new CustomDatePicker_iOS(dateString, _format, false);
                    else
                        entry = new CustomDatePicker_Android
                        {
                            Format = _format,
                            Date = dateString,
                            showInitialValue = false
                        };
                }
            }
            else
            {
                if (!App.IsAndroid)
                    entry = new CustomDatePicker_iOS(dateString, _format, false);
                else
                    entry = new CustomDatePicker_Android
                    {
                        Format = _format,
                        Date = dateString,
                        showInitialValue = false
                    };
            }

            entry.PropertyChanged += (sender, e) =>
            {
                // nameof yields "Date", which is the property name checked for both picker types.
                if (e?.PropertyName == nameof(CustomDatePicker_Android.Date))
                {
                    // The chosen local date is converted back to UTC before being stored as text.
                    if (!App.IsAndroid)
                        question.answer = ((CustomDatePicker_iOS)sender)?.Date.ToUniversalTime().ToString();
                    else
                        question.answer = ((CustomDatePicker_Android)sender)?.Date.ToUniversalTime().ToString();
                    if (question != null)
                    {
                        question.last_answered_at = DateTime.UtcNow;
                        // A position at zero latitude or longitude is treated as no fix, so the
                        // earlier location values stay.
                        if (App.Position != null)
                            if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                            {
                                question.latitude = App.Position.Latitude;
                                question.longitude = App.Position.Longitude;
                                question.geo_accuracy = App.Position.Accuracy;
                            }
                    }
                    OnValueChanged?.Invoke();
                }
            };

            var clear = new Image
            {
                Source = ImageSource.FromFile("ic_cancel_grey_36dp.png")
            };

            clear.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The picker is cast to the same platform type created above; the stored
                    // answer then becomes an empty string.
                    if (!App.IsAndroid)
                        (this.entry as CustomDatePicker_iOS).ClearDate();
                    else
                        (this.entry as CustomDatePicker_Android).ClearDate();
                    question.answer = "";
                    question.last_answered_at = DateTime.UtcNow;
                    if (App.Position != null)
                        if (App.Position.Longitude != 0 && App.Position.Latitude != 0)
                        {
                            question.latitude = App.Position.Latitude;
                            question.longitude = App.Position.Longitude;
                            question.geo_accuracy = App.Position.Accuracy;
                        }
                })
            });

            // The picker takes the remaining width, leaving the clear icon at its right.
            entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            Padding = new Thickness(10, 0);
            Orientation = StackOrientation.Horizontal;
            this.Children.Add(entry);
            this.Children.Add(clear);
        }

        public void DisposeQuestion()
        {
        }

        public bool HasValidAnswer()
        {
            // Validity depends only on the model's isAnswered flag, not on the picker's contents.
            return question != null && question.isAnswered;
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }

        public void RequestFocus()
        {
        }

    }
}
