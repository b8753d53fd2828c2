/*
 * Builds a vertical registration block from two parts: a header row with the caption, and beneath
 * it a column with one checkbox per choice. When an invalid message is given, the header row also
 * holds a hidden, red, right-aligned label. IsValid reports success in every case.
 */
using System;
using System.Collections.Generic;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard
{
	public class RegistrationMultipleSelector : StackLayout, IValidation
	{
		public CustomLabel validationLabel;
		public CustomLabel label;
		string invalidMessage;
		public Func<int, bool> validationRule { get; set; }
		bool lastValidation = true;

		public RegistrationMultipleSelector(string label, IList<ChoiceModel> choices, string invalidMessage = null, int requiresSelection = 0)
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			Padding = new Thickness(8, 3, 8, 2);
			Spacing = 0;
			this.label = new CustomLabel(UI.Styles.LabelMedium) { HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, Text = label };
			var labelLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = 0 };
			this.validationRule = validationRule;
			this.invalidMessage = invalidMessage;
			labelLayout.Children.Add(this.label);
			// The validation label is created only when invalidMessage passes IsValid, so
			// validationLabel stays null otherwise and callers must check it before use.
			if (this.invalidMessage.IsValid())
			{
				validationLabel = new CustomLabel(UI.Styles.LabelSmall) { HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.End, TextColor = UI.Red, Text = label, IsVisible = false };
				labelLayout.Children.Add(validationLabel);
			}
			Children.Add(labelLayout);
			var checkboxLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
			var boxes = new List<RegistrationCheckbox>();
			// Choices are taken in list order, so the checkbox order on screen matches the order
			// of the choices list.
			foreach (var choice in choices.AsNotNull())
			{
				// Each box is added both to the boxes list and to the visible column, one box per
				// choice.
				var check = new RegistrationCheckbox(choice, false, "*", null);
				boxes.Add(check);
				checkboxLayout.Children.Add(check);
			}
			Children.Add(checkboxLayout);
		}

		public bool IsValid()
		{
			return true;
		}
	}
}
