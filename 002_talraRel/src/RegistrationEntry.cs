/*
 * Labeled registration field made of a caption, an optional right-aligned validation label and a
 * CustomEntry, checked by validationRule whenever the entry loses focus.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class RegistrationEntry : StackLayout, IValidation
	{
		public CustomLabel validationLabel;
		public CustomEntry entry;
		public CustomLabel label;
		public Func<string, bool> validationRule {
			get; set;
		}
		private string invalidMessage;

		private bool lastValidation = true;

		public RegistrationEntry (string label, string invalidMessage = null, Func<string, bool> validationRule = null, CustomEntry.AutoFillType autoFillType = CustomEntry.AutoFillType.None)
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			Padding = new Thickness(8, 3, 8, 2);
			Spacing = 0;

			this.label = new CustomLabel (UI.Styles.LabelSmall) {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.PlaceholderGrey,
				Text = label
			};

			entry = new CustomEntry (UI.Styles.EntryRegistration) {
				AutoFill = autoFillType
			};

			var labelStack = new StackLayout () {
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions= LayoutOptions.FillAndExpand,
				Spacing = 0,
				Padding = 0
			};

			this.validationRule = validationRule;
			this.invalidMessage = invalidMessage;
			labelStack.Children.Add(this.label);
			// The validation label exists only when invalidMessage passes IsValid; it starts with
			// the caption text and gets invalidMessage on the first change of result.
			if (this.invalidMessage.IsValid ()) {
				validationLabel = new CustomLabel (UI.Styles.LabelSmall) {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.End,
					TextColor = UI.Red,
					Text = label,
					IsVisible = false
				};
				labelStack.Children.Add (validationLabel);
			}

			Children.Add (labelStack);
			Children.Add (entry);

			entry.Unfocused += delegate(object sender, FocusEventArgs args) {
				IsValid();
			};
		}

		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();
			if (entry != null) {
				// Forwards the context to the entry; the null check covers any call before entry
				// is assigned.
				entry.BindingContext = BindingContext;
			}
		}

		public bool IsValid(){
			// A hidden field counts as valid and keeps its last state.
			if (!IsVisible) {
				return true;
			}
			// Without a rule the result is true. lastValidation starts true, so the label changes
			// only when the result flips: a first failing check shows invalidMessage, which stays
			// until a later check passes.
			var isValid = lastValidation || validationRule == null;
			if (validationRule != null) {
				isValid = validationRule (entry?.Text);
			}
			if (isValid != lastValidation && validationLabel != null) {
				validationLabel.IsVisible = !isValid;
				validationLabel.Text = invalidMessage;
			}

			lastValidation = isValid;
			return isValid;
		}
	}
}
