/*
 * Presents a captioned picker for registration forms, with optional description text and an inline
 * validation message. One constructor takes a plain string list. The other wraps a SelectorModel
 * and binds the title, items, selected index and description to it, so a pick in the picker writes
 * back to the model's choice flags through SelectedChoiceIndex. Each binding-context change
 * restyles the caption by whether a description exists and reruns validation. SelectorModel
 * remembers the first selected choice as originalSelection and reports IsChanged when the current
 * selection is a different object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard
{
	public class RegistrationPicker : StackLayout, IValidation
	{
		public CustomLabel validationLabel;
		public CustomPicker picker;
		public CustomLabel label;
		public CustomLabel descriptionLabel;
		public SelectorModel selector;
		string invalidMessage;
		public Func<int, bool> validationRule { get; set; }
		bool lastValidation = true;

		public RegistrationPicker(string label, IList<string> items, string invalidMessage = null, Func<int, bool> validationRule = null)
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			Padding = new Thickness(8, 3, 8, 2);
			Spacing = 0;
			this.label = new CustomLabel(UI.Styles.LabelMedium) { HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, Text = label };
			descriptionLabel = new CustomLabel(UI.Styles.LabelMedium) { HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, IsVisible = false };
			picker = new CustomPicker(UI.Styles.PickerRegistration) { HorizontalOptions = LayoutOptions.FillAndExpand, Title = label };
			// Items are set only when the list has entries, which leaves ItemsSource unset for the
			// model constructor; that constructor passes null here and binds the items afterwards.
			if (items.HasItems())
			{
				picker.ItemsSource = (IList)items;
			}
			var labelLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = 0 };
			this.validationRule = validationRule;
			this.invalidMessage = invalidMessage;
			labelLayout.Children.Add(this.label);
			if (this.invalidMessage.IsValid())
			{
				validationLabel = new CustomLabel(UI.Styles.LabelSmall) { HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.End, TextColor = UI.Red, Text = invalidMessage, IsVisible = false };
				labelLayout.Children.Add(validationLabel);
			}
			Children.Add(labelLayout);
			Children.Add(descriptionLabel);
			Children.Add(new ContentView { Padding = new Thickness(10, 0), Content = picker });

			// selector has not been assigned yet at this point, so the context set here is null;
			// the SelectorModel constructor assigns both after this body runs.
			BindingContext = selector;
		}

		/// <summary>
		/// Chains to the list constructor with no items, then replaces the static values with
		/// bindings on the selector, so the title, options and selection follow the model.
		/// </summary>
		public RegistrationPicker(SelectorModel selector, string invalidMessage = null, Func<int, bool> validationRule = null)
			: this(selector.label, null, invalidMessage, validationRule)
		{
			this.selector = selector;
			picker.SetBinding(Picker.TitleProperty, "label");
			// Each ChoiceModel maps to its label, and null entries stay null, so picker positions
			// line up with indices into choices.
			picker.SetBinding(Picker.ItemsSourceProperty, new Binding("choices", converter: new TemplateConverter<List<ChoiceModel>, IList>(x =>
				{
					return x.AsNotNull().Select(y => y?.label).ToList();
				})));
			// Picker.SelectedIndex binds two-way by default, so a user pick reaches the
			// SelectedChoiceIndex setter and updates the selected flags on the choices.
			picker.SetBinding(Picker.SelectedIndexProperty, "SelectedChoiceIndex");
			picker.BindingContext = selector;
			descriptionLabel.SetBinding(Label.TextProperty, "description");
			descriptionLabel.SetBinding(IsVisibleProperty, new Binding("description", converter: new talraRel.VisibilityConverter()));
			BindingContext = selector;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// Only a picker without a model takes the view's context; with a selector, the picker
			// stays bound to that model.
			if (picker != null && selector == null)
			{
				picker.BindingContext = BindingContext;
			}
			if (label != null && descriptionLabel != null)
			{
				// With a description present, the caption becomes large and placeholder grey;
				// without one, it is medium and light black.
				label.Style = descriptionLabel.Text.IsValid() ? UI.Styles.LabelLarge : UI.Styles.LabelMedium;
				label.TextColor = descriptionLabel.Text.IsValid() ? UI.PlaceholderGrey : UI.LightBlack;
			}
			IsValid();
		}

		public bool IsValid()
		{
			// A hidden picker counts as valid and leaves lastValidation unchanged.
			if (!IsVisible)
			{
				return true;
			}
			// With no rule the result is true; with a rule, it is replaced below by the rule's
			// verdict.
			var valid = lastValidation || validationRule == null;
			if (validationRule != null)
			{
				// The rule receives the selected index, or -1 when no picker exists.
				valid = validationRule(picker == null ? -1 : picker.SelectedIndex);
			}
			// The message label is touched only when the verdict flips: true to false shows it,
			// false to true hides it, and repeated equal results leave it as is.
			if (valid != lastValidation && validationLabel != null)
			{
				validationLabel.IsVisible = !valid;
				validationLabel.Text = invalidMessage;
			}
			lastValidation = valid;

			return valid;
		}
	}

	public class SelectorModel
	{
		public string index { get; set; }
		public string label { get; set; }
		public string description { get; set; }

		List<ChoiceModel> _choices { get; set; }

		public List<ChoiceModel> choices
		{
			get { return _choices; }
			set
			{
				// Assigning a list records its first non-null selected entry as the baseline; for
				// example, A unselected, B selected, C selected gives originalSelection B.
				originalSelection = value.HasItems() ? value.FirstOrDefault(x => x != null && x.selected) : null;
				_choices = value;
			}
		}

		public ChoiceModel originalSelection { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public IEnumerable<string> ChoiceLabels
		{
			get
			{
				return choices.AsNotNull().Select(x => x?.label);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public ChoiceModel SelectedChoice
		{
			get
			{
				return choices.AsNotNull().FirstOrDefault(x => x != null && x.selected);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public int SelectedChoiceIndex
		{
			get
			{
				var selected = SelectedChoice;
				if (selected != null)
				{
					// The index is found by value, so if several choices share the selected
					// choice's value, the first of them is returned.
					return choices.FindIndex(x => x != null && x.value == selected.value);
				}
				// With nothing selected the getter returns 0, so a bound picker shows the first
				// choice even though no flag is set.
				return 0;
			}
			set
			{
				if (!choices.HasItems())
				{
					return;
				}
				for (int i = 0; i < choices.Count; i++)
				{
					if (choices[i] != null)
					{
						// Only the choice at the new index becomes selected and all others are
						// cleared; a value such as -1 clears every flag, and null entries are
						// skipped.
						choices[i].selected = value == i;
						// The baseline is filled here only if none was recorded when choices were
						// assigned, so the first pick then becomes the baseline.
						if (originalSelection == null && choices[i].selected)
						{
							originalSelection = choices[i];
						}
					}
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool IsChanged
		{
			get
			{
				var selected = SelectedChoice;
				// This compares references: going from B to C and back to B makes IsChanged false
				// again, and having no selection or no baseline gives false.
				return originalSelection != null && selected != null && (object)selected != (object)originalSelection;
			}
		}
	}
}
