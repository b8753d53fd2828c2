/*
 * Shows a time-of-day or duration question through a time picker and keeps the picker's value in
 * the question model's answer. The constructor restores an earlier answer, and any text that does
 * not parse, or that reaches 24 hours or more, is shown as zero. Each change to the picker's Time
 * property writes the value, a UTC timestamp and, when known, the position back to the model and
 * raises OnValueChanged.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    public class _Question_time : StackLayout, IQuestionView
    {

        private ExtendedTimePicker entry;
        private QuestionModel question;

        public event EventHandler OnRequestFocusNext;

        public event App.EmptyHandler OnValueChanged;

        public _Question_time(QuestionModel question)
        {
            this.question = question;

            // Only the response_type "time" gets the 12-hour clock format; "duration" and any
            // other type show hours and minutes.
            entry = new ExtendedTimePicker(question.response_type == "duration")
            {
                Format = question.response_type == "time" ? "hh:mm tt" : "H' hour(s) : 'mm' minute(s)'",
            };

            TimeSpan fakeValue = new TimeSpan();
			if (!String.IsNullOrEmpty(question.answer))
            {
                // "13:45" is shown as 13 h 45 min, while "1.02:00" parses to 26 total hours and is
                // reset to zero because the picker only covers a single day.
                if(TimeSpan.TryParse(question.answer, out TimeSpan ts))
                {
                    if (ts.TotalHours >= 24)
                    {
                        entry.Time = fakeValue;
                    }
                    else
                    {
                        entry.Time = ts;  
                    }
                }
                else
                {
                    entry.Time = fakeValue;
                }
                
            }
            else
            {
                entry.Time = fakeValue;
            }

			// The handler is attached after Time is set, so restoring an answer does not overwrite
			// it or raise OnValueChanged.
			entry.PropertyChanged += (sender, e) =>
			{
				if (e?.PropertyName == "Time")
				{
					// TimeSpan.ToString gives the constant "hh:mm:ss" format, so choosing 1:45 PM
					// stores "13:45:00", which the constructor can parse again.
					question.answer = ((ExtendedTimePicker)sender)?.Time.ToString();

					if (question != null)
					{
						question.last_answered_at = DateTime.UtcNow;

						if (App.Position != null && App.Position.Longitude != 0 && App.Position.Latitude != 0)
						{
							question.latitude = App.Position.Latitude;
							question.longitude = App.Position.Longitude;
							question.geo_accuracy = App.Position.Accuracy;
						}
					}

					if (OnValueChanged != null)
					{
						OnValueChanged.Invoke();
					}
				}
			};

			Padding = new Thickness(10, 0);
            Children.Add(entry);
        }

        public void DisposeQuestion()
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
        public void RequestFocus()
        {
        }
    }
}
