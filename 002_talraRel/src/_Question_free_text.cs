/*
 * Shows one text question as an entry whose placeholder and text are bound to the question model,
 * with optional prefix and postfix labels and a hidden banner above for a disable reason. For
 * integer and decimal response types, edits that stop the text parsing are rolled back, and
 * decimals get a cents-style normalizer. On losing focus the value is checked against the
 * question's min and max. Each text change stamps the question with the UTC time and, when known,
 * the device position, then raises OnValueChanged. Disable and Enable move the user's answer into
 * and out of cachedAnswer, so a forced answer can be shown while disabled and the user's value
 * restored afterwards.
 */
using System;
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
	public class _Question_free_text : StackLayout, IQuestionView
	{
		private CustomEntry entry;
        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;

        private QuestionModel question;
        private ContentView disabledLayout;
        private CustomLabel disabledLabel;
        /// <summary>
        /// Holds the user's answer while the entry is disabled. Disable and SetAnswer fill it, and
        /// Enable writes it back and empties it.
        /// </summary>
        private string cachedAnswer;

		IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

		public _Question_free_text(QuestionModel question)
		{
			entry = new CustomEntry()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			this.question = question;

			// This writes the default onto the question model itself, not only onto the view.
			if (question.hint == null) question.hint = "Enter text here";

			entry.BindingContext = question;
			entry.SetBinding(Entry.PlaceholderProperty, "adjusted_hint");
			// Entry.Text binds two ways by default, so typing writes into question.answer, and so
			// does setting entry.Text in code.
			entry.SetBinding(Entry.TextProperty, "answer");

			if (question.response_type == "integer" || question.response_type == "decimal")
			{
				entry.Keyboard = Keyboard.Numeric;

				if(question.response_type == "decimal")
				{
					// Digit-only input is treated as cents. "1234" parses to 1234, which is over
					// 100, so it becomes 12.34 and returns "12.34"; "50" returns "50.00". Text
					// holding a dot, a lone minus, or unparseable text is returned unchanged.
					entry.Normalize = delegate(string currentValue)
					{
						decimal parsedValue = 0;

						if (string.IsNullOrEmpty(currentValue) || currentValue == "-" || currentValue.Contains(".") || !decimal.TryParse(currentValue, out parsedValue))
							return currentValue;

						//assume the last 2 decimal places are cents.
						//ex: 1234 = 12.34
						if (parsedValue > 100)
						{
							parsedValue *= 0.01m;
						}

                        return parsedValue.ToString("F2");
					}; 
				}

				// Rolls back an edit that stops the text parsing, but only when the old text was
				// empty or itself parsed. Blank text, a lone minus and the question's default
				// answers are let through. Example: "12" then "12a" sets the text back to "12".
				// Setting Text raises this event again, and that pass keeps "12" because it
				// parses.
				entry.TextChanged += (object sender, TextChangedEventArgs e) =>
				 {
					 var entry = (sender as CustomEntry);
					 if (entry != null)
					 {		
						 if (question.response_type == "integer")
						 {
							 int parsedValue = 0;
							 if (!string.IsNullOrEmpty(e.NewTextValue) && e.NewTextValue != "-" && !IsDefaultValue(e.NewTextValue))
							 {
								 if (!int.TryParse(e.NewTextValue, out parsedValue) && (e.OldTextValue == "" || int.TryParse(e.OldTextValue, out parsedValue))) { 
									 entry.Text = e.OldTextValue; 
									 return; 
								 }
							 }
						 }
						 else if (question.response_type == "decimal")
						 {
							 decimal parsedValue = 0;
							 if (!string.IsNullOrEmpty(e.NewTextValue) && e.NewTextValue != "-" && !IsDefaultValue(e.NewTextValue))
							 {
								 if (!decimal.TryParse(e.NewTextValue, out parsedValue))
								 {
									 if (e.OldTextValue == "" || decimal.TryParse(e.OldTextValue, out parsedValue))
                                     {
										 entry.Text = e.OldTextValue; 
									 }
								 }
							 }
						 }
					 }
				 };

				// Empty or in-range text is left alone. Out-of-range text shows a two-second error
				// toast, is cleared, and takes focus back so the user must re-enter it.
				entry.Unfocused += async (object sender, FocusEventArgs e) =>
				{
					var entryStatus = GetEntryValueStatus();
					if(entryStatus != EntryValueStatus.EMPTY)
					{
						if (entryStatus != EntryValueStatus.VALID)
						{
							string message = string.Empty;

							if (entryStatus == EntryValueStatus.LESS_THAN)
							{
								message = "Value must be greater than or equal to " + question.min;
							}
							else if (entryStatus == EntryValueStatus.GREATER_THAN)
							{
								message = "Value must be less than or equal to " + question.max;
							}

							await notificator.Notify(ToastNotificationType.Error, "Error", message, TimeSpan.FromSeconds(2));
							if (entry != null)
							{
								entry.Text = "";
								entry.Focus();
							}
						}
					}
				};
			}

			entry.HasBorder = true;
			entry.BackgroundColor = Color.White;
			// Registered for every response type and after the validation handler, so it also runs
			// for edits that handler rolls back. The position is stored only when App.Position
			// exists and neither coordinate is exactly 0.
			entry.TextChanged += (object sender, TextChangedEventArgs e) =>
			{
				// Save Last Updated Time
                if(question != null)
                {
					question.last_answered_at = DateTime.UtcNow;
                    if (App.Position != null && App.Position.Longitude != 0.0 && App.Position.Latitude != 0.0)
                    {
                        question.latitude = App.Position.Latitude;
                        question.longitude = App.Position.Longitude;
                        question.geo_accuracy = App.Position.Accuracy;
                    }
                }
                OnValueChanged?.Invoke();
			};
			entry.Completed += (object sender, EventArgs e) =>
			{
				// Raised with null event arguments when the user presses the keyboard's return
				// key.
				if (this.OnRequestFocusNext != null) this.OnRequestFocusNext(this, null);	
			};

			Orientation = StackOrientation.Vertical;

            disabledLabel = new CustomLabel(UI.Styles.LabelMedium)
            {
                TextColor = UI.Red,
                FontAttributes = FontAttributes.Bold | FontAttributes.Italic
            };

            disabledLayout = new ContentView()
            {
                Padding = new Thickness(10, 0),
                Content = disabledLabel,
                IsVisible = false
            };

            Children.Add(disabledLayout);

            var prefix = new CustomLabel(NamedSize.Medium, default(Color))
            {
                HorizontalOptions = LayoutOptions.Start,
                Text = question.prefix,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = !string.IsNullOrEmpty(question.prefix),
            };

            var postfix = new CustomLabel(NamedSize.Medium, default(Color))
            {
                HorizontalOptions = LayoutOptions.End,
                Text = question.postfix,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = !string.IsNullOrEmpty(question.postfix),
            };

            Children.Add(new StackLayout()
            {
                Padding = new Thickness(10, 0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children =
                {
                    prefix,
                    entry,
                    postfix
                }
            });
		}

        /// <summary>
        /// Returns at once if already enabled, so the cached answer is restored once per
        /// Disable/Enable cycle. clearDefaultValues then blanks text equal to a default answer,
        /// including one that Disable put there.
        /// </summary>
        public void Enable(bool clearDefaultValues)
        {
            if (entry is null || entry.IsEnabled)
                return;

            entry.IsEnabled = true;

            if (cachedAnswer.IsValid())
            {
                entry.Text = cachedAnswer;
                cachedAnswer = string.Empty;
            }

            if (clearDefaultValues && IsDefaultValue(entry.Text))
                entry.Text = "";

            Opacity = 1;

            if (!(disabledLayout is null))
            {
                disabledLabel.Text = "";
                disabledLayout.IsVisible = false;
            }

            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// Only a call made while enabled caches the user's text, and only if that text is not a
        /// default answer. A second Disable keeps the earlier cache rather than storing the
        /// previous answerValue. The entry then shows answerValue, with null shown as empty.
        /// </summary>
        public void Disable(string reason = "", string answerValue = "", Color disableColor = default)
        {
            if (entry is null)
                return;

            var wasEnabled = entry.IsEnabled;
            entry.IsEnabled = false;

            if (wasEnabled && !IsDefaultValue(entry.Text))
                cachedAnswer = entry.Text;

            entry.Text = answerValue ?? "";

            Opacity = 0.7f;

            if (!(disabledLayout is null))
            {
                disabledLabel.Text = reason;
                disabledLabel.TextColor = disableColor;
                disabledLayout.IsVisible = reason.IsValid();
            }

            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// While disabled, the answer goes to the cache instead of the visible text, and Enable
        /// shows it later.
        /// </summary>
        public void SetAnswer(string answer)
        {
            if (entry.IsEnabled)
                entry.Text = answer;
            else
                cachedAnswer = answer;
        }

        /// <summary>
        /// Blank defaults are skipped, so empty text never counts as a default answer.
        /// </summary>
        private bool IsDefaultValue(string text)
        {
            return ((!string.IsNullOrWhiteSpace(question?.default_not_carried_answer) && question.default_not_carried_answer == text) ||
                (!string.IsNullOrWhiteSpace(question?.default_out_of_stock_answer) && question.default_out_of_stock_answer == text));
        }

		/// <summary>
		/// min counts only when it parses as an int, and a max that is 0 or fails to parse means no
		/// upper limit. Every type other than integer uses the decimal branch, and text that does
		/// not parse is VALID. Example: with min "5" and max "10", "3" gives LESS_THAN and "12"
		/// gives GREATER_THAN; with min "4", decimal "3.5" gives LESS_THAN.
		/// </summary>
		private EntryValueStatus GetEntryValueStatus()
		{
			if (entry == null || string.IsNullOrEmpty(entry.Text)) return EntryValueStatus.EMPTY;

			var parsedMin = 0;
			var parsedMax = 0;
            var minRequired = false;

			if(!string.IsNullOrEmpty(question.min))
			{
				minRequired = int.TryParse(question.min, out parsedMin);
			}

			if (!string.IsNullOrEmpty(question.max))
			{
				int.TryParse(question.max, out parsedMax);
			}

			if (question.response_type == "integer")
			{
				int entryValue = 0;

				if (int.TryParse(entry.Text, out entryValue))
				{
					if (minRequired && entryValue < parsedMin) return EntryValueStatus.LESS_THAN;
					if (parsedMax != 0 && entryValue > parsedMax) return EntryValueStatus.GREATER_THAN;
				}
			}
			else
			{
				decimal entryValue = 0.0m;

				if (decimal.TryParse(entry.Text, out entryValue))
				{
					if (minRequired && entryValue < parsedMin) return EntryValueStatus.LESS_THAN;
					if (parsedMax != 0 && entryValue > parsedMax) return EntryValueStatus.GREATER_THAN;
				}
			}

			return EntryValueStatus.VALID;
		}

		public void DisposeQuestion()
		{
		}

		public void RequestFocus()
		{
			if (entry != null && entry.IsEnabled) entry.Focus();
		}

		/// <summary>
		/// Empty text gives EMPTY rather than VALID, so an empty entry fails even when isAnswered
		/// is set.
		/// </summary>
		public bool HasValidAnswer()
		{
			return question != null && question.isAnswered && GetEntryValueStatus() == EntryValueStatus.VALID;
		}

		// Using for linear
		public string GetLinearInvalidMessage()
		{
			return "";
		}

		enum EntryValueStatus
		{
			EMPTY = 0,
			LESS_THAN = 1,
			GREATER_THAN = 2,
			VALID = 3
		}
    }
}
