/*
 * Shows an open-ended question as a 200-high text editor bound to the question's answer. Each text
 * change stamps the question with the current UTC time and, when a usable position is known, its
 * coordinates and accuracy, then raises OnValueChanged for listeners. Answer validity is left to
 * the question model.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    public class _Question_open_ended_text : ContentView, IQuestionView
    {
        CustomEditor editor;
        QuestionModel question;
        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;
        public _Question_open_ended_text(QuestionModel question)
        {
            this.question = question;

            Padding = new Thickness(10, 2);
            Keyboard keyboard = App.IsIos ? Keyboard.Chat : Keyboard.Text;

            editor = new CustomEditor
            {
                Style = UI.Styles.EditorDefault,
                BindingContext = question,
                Keyboard = keyboard,
                HeightRequest = 200
            };

            // Editor text binds two-way by default, so typing writes straight into the question's
            // answer.
            editor.SetBinding(Editor.TextProperty, "answer");
            Content = editor;
            editor.Focus();


			editor.TextChanged += (sender, e) => { 
                if (question != null)
                {
                    question.last_answered_at = DateTime.UtcNow;
                    // A zero latitude or longitude counts as no fix, so the last stored location
                    // is kept.
                    if(App.Position != null && App.Position.Longitude != 0 && App.Position.Latitude != 0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }

                OnValueChanged?.Invoke();
            };
        }
        public void DisposeQuestion()
        {
            // nothing to dispose
        }

		public void RequestFocus()
		{
            editor.Focus();
		}

        public bool HasValidAnswer()
        {
            // A missing question never counts as answered.
            return question != null && question.isAnswered;
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }
    }
}
