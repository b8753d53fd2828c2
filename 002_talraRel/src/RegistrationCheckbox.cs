/*
 * Builds a registration row of a checkbox followed by either a caption stack or a supplied
 * contentView, bound to a ChoiceModel. The caption stack holds a hidden validation label, the
 * bound label, and accent and description labels. BindingContext is set last so the bindings
 * resolve and OnBindingContextChanged sizes the label; IsValid reports whether a visible, required
 * box is checked.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class RegistrationCheckbox : StackLayout, IValidation
	{
		public const int DefaultCheckboxSize = 24;

		public CustomLabel validationLabel;
		public CustomCheckbox checkbox;
		public CustomLabel label;
		public CustomLabel descriptionLabel;
		public CustomLabel accentLabel;
		public ContentView labelContainer;
		public bool isRequired;
		private string invalidMessage;

		/// <summary>
		/// Reads false and ignores writes when checkbox is null; both constructors end up assigning
		/// it.
		/// </summary>
		public bool isChecked {
			get { return checkbox != null && checkbox.Checked; } 
			set { if (checkbox != null) { checkbox.Checked = value; }}
		}

		/// <summary>
		/// Wraps label and description in a new ChoiceModel; requiredMessage is passed on
		/// explicitly, so its null default replaces the other constructor's "*".
		/// </summary>
		public RegistrationCheckbox(
			string label,
			string description = null,
			bool isRequired = false,
			string requiredMessage = null,
			View contentView = null
		): this(
			new ChoiceModel {
				label = label,
				description = description
		},
			isRequired, requiredMessage, contentView
		)
		{
		}

		private bool lastValidation = true;

		public RegistrationCheckbox(ChoiceModel item, bool isRequired = false, string requiredMessage = "*", View contentView = null)
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			VerticalOptions = LayoutOptions.CenterAndExpand;
			Orientation = StackOrientation.Horizontal;
			Padding = new Thickness (14, 5, 14, 2);
			Spacing = 8;

			label = new CustomLabel (UI.Styles.LabelLarge){
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.LightBlack
			};
			label.SetBinding (CustomLabel.TextProperty, "label");

			checkbox = new CustomCheckbox (){
				HeightRequest= DefaultCheckboxSize,
				WidthRequest= DefaultCheckboxSize
			};
			checkbox.SetBinding (CustomCheckbox.CheckedProperty, "selected");

			var labelStack = new StackLayout () {
				Orientation = StackOrientation.Vertical,
				HorizontalOptions= LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 0,
				Padding = 0
			};
			this.isRequired = isRequired;
			validationLabel = new CustomLabel (UI.Styles.LabelSmall) {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.Red,
				Text = requiredMessage,
				IsVisible = false
			};
			labelStack.Children.Add (validationLabel);
			labelStack.Children.Add(label);
			accentLabel = new CustomLabel(UI.Styles.LabelSmall) {
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			accentLabel.SetBinding(CustomLabel.TextProperty, "accent");
			// Accent and description labels take both text and visibility from the same model
			// property, the visibility going through VisibilityConverter.
			accentLabel.SetBinding(CustomLabel.IsVisibleProperty, "accent", converter: new talraRel.VisibilityConverter());
			labelStack.Children.Add(accentLabel);


			descriptionLabel = new CustomLabel(UI.Styles.LabelMedium){
				TextColor = UI.PlaceholderGrey,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = UI.FontSize.Small
			};
			descriptionLabel.SetBinding (CustomLabel.TextProperty, "description");
			descriptionLabel.SetBinding (CustomLabel.IsVisibleProperty, "description", converter: new talraRel.VisibilityConverter());
			labelStack.Children.Add (descriptionLabel);

			Children.Add (checkbox);
			// With a contentView the caption stack is built and bound but never added, so only the
			// checkbox and contentView show.
			if (contentView == null) {
				Children.Add (labelStack);
			} else {
				Children.Add (contentView);
			}

			BindingContext = item;
		}

		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();
			// A direct cast: a non-null context that is not a ChoiceModel throws here; null leaves
			// the font size as it is.
			var item = (ChoiceModel)BindingContext;
			if (item == null) {
				return;
			}
			if (item.description.IsValid()) {
				label.FontSize = UI.FontSize.Large;
			} else {
				label.FontSize = UI.FontSize.Medium;
			}
		}
		
		#region IValidation implementation
		public bool IsValid ()
		{
			// Visible, required and unchecked is the only invalid case; the validation label is
			// neither shown nor hidden here.
			return !IsVisible || !isRequired || (checkbox != null && checkbox.Checked);
		}
		#endregion
	}
}
