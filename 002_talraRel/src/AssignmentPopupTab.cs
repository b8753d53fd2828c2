/*
 * Builds the Assignment tab of a place popup: a five-step progress row for the assignment, an
 * optional destructive-action button, info text, shipping and recurring-visit notices, and a
 * tappable card for the preferred action. Almost every view takes its text, colour and visibility
 * from bindings to the PopupContext, which is assigned as BindingContext only at the end of the
 * constructor, so all bindings resolve together then. The button and the card both read the
 * context at tap time and pass it, with the chosen action, to OnActionSelected. The step row is
 * built from the assignment given at construction and can be rebuilt through its Update method.
 */
using System;
using Xamarin.Forms;
using NControl.Abstractions;
using NGraphics;
using Plugin.Connectivity;

using Survey;

using talraRel.Helpers;

using Color = Xamarin.Forms.Color;
using Rect = NGraphics.Rect;
using TextAlignment = Xamarin.Forms.TextAlignment;
using Image = Xamarin.Forms.Image;

namespace talraRel
{
	public class AssignmentPopupTab: PopupTab
	{
		/// <summary>
		/// Built from the assignment of the context passed in; its Update method rebuilds the
		/// circles for another assignment.
		/// </summary>
		public AssignmentStatusStepView assignment_step { get; set; }
		public AssignmentPopupTab(CustomPage page, PopupContext surveyPlace)
			: base(page, "Assignment")
		{
			Padding = 10;

			// The null-conditional chain turns a null context or place into a null assignment,
			// which the step view shows as step 1.
			assignment_step = new AssignmentStatusStepView(surveyPlace?.survey_place?.assignment)
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};

			CustomButton destructive_button = new CustomButton
			{
				Style = UI.Styles.ButtonSmall,
				BorderColor = UI.Red,
				TextColor = UI.Red,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			destructive_button.SetBinding(Button.TextProperty, "destructive_action", BindingMode.Default, new TemplateConverter<SurveyPlaceAction, string>((x) => x?.action_title));
			// Visible only when a destructive action exists and its tab_type equals this runtime
			// type exactly, so a subclass of this tab would not match.
			destructive_button.SetBinding(IsVisibleProperty, "destructive_action", BindingMode.Default, new TemplateConverter<SurveyPlaceAction, bool>((x) => x != null && x.tab_type == this.GetType()));
			// Reads BindingContext at tap time rather than the constructor argument, so it acts on
			// whatever context is current; a null context passes a null action.
			destructive_button.Command = new Command(async () =>
			{
				var popup = (PopupContext)BindingContext;
				await this.OnActionSelected(popup, popup?.destructive_action);
			});

			// Three equal star columns with the button in the middle one keep the button centred
			// at a third of the width.
			Grid info_and_delete = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) }
				}
			};
			info_and_delete.Children.Add(destructive_button, 1, 0);
			// Uses the same rule as the button so the grid row takes no space when there is
			// nothing to show.
			info_and_delete.SetBinding(IsVisibleProperty, "destructive_action", BindingMode.Default, new TemplateConverter<SurveyPlaceAction, bool>((x) => x != null && x.tab_type == this.GetType()));

			CustomLabel info_accent_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelCondensedMedium,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.LightBlack,
				Text = "{info_accent_text}"
			};
			// The binding replaces the placeholder text from the initializer once the context is
			// set.
			info_accent_label.SetBinding(Label.TextProperty, new Binding("info_accent_text"));
			info_accent_label.SetBinding(IsVisibleProperty, new Binding(
				"info_accent_text", BindingMode.Default, new talraRel.VisibilityConverter()
			));

			CustomLabel info_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelCondensedExtraLarge,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.PlaceholderGrey,
				Text = "{info_text}"
			};
			info_label.SetBinding(Label.TextProperty, new Binding("info_text"));
			// Once bound, the text colour follows info_accent_text_color instead of the grey set
			// above.
			info_label.SetBinding(Label.TextColorProperty, new Binding("info_accent_text_color"));
			info_label.SetBinding(IsVisibleProperty, new Binding(
				"info_text", BindingMode.Default, new talraRel.VisibilityConverter()
			));

			StackLayout info = new StackLayout {
				Spacing = 0,
				Padding = new Thickness(10, -15, 10, 0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
					info_accent_label,
					info_label,
				}
			};
			// has_info hides the whole block regardless of the visibility of its two labels.
			info.SetBinding(IsVisibleProperty, new Binding("has_info"));
			// The order of the Children.Add calls fixes the order in which the sections appear.
			this.Children.Add(info);
			this.Children.Add(info_and_delete);

			CustomLabel shipment_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelCondensedMedium,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.LightBlack,
				Text = "Shipping is Required for this Visit. Make sure you have the materials."
			};

			StackLayout shipment = new StackLayout
			{
				BackgroundColor = UI.LightBackground,
				Spacing = 0,
				Padding = new Thickness(10, 15, 10, 10),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					shipment_label
				}
			};
			shipment_label.SetBinding(IsVisibleProperty, new Binding("show_shipment_required"));
			// The container binds to the same flag as its label so the padded background
			// disappears too.
			shipment.SetBinding(IsVisibleProperty, new Binding("show_shipment_required"));
			this.Children.Add(shipment);

			CustomLabel recurring_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelCondensedMedium,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.LightBlack,
				Text = "{visit_number}"
			};

			StackLayout recurring = new StackLayout
			{
				BackgroundColor = UI.LightBackground,
				Spacing = 0,
				Padding = new Thickness(10, 15, 10, 10),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					recurring_label,
				}
			};
			recurring.SetBinding(IsVisibleProperty, new Binding("show_recurring_message"));
			recurring_label.SetBinding(IsVisibleProperty, new Binding("show_recurring_message"));
			// StringFormat inserts visit_number into the message; a visit_number of 3 shows "This
			// is currently visit #3."
			recurring_label.SetBinding(Label.TextProperty, new Binding("visit_number", BindingMode.Default, null, null, "This Recurring Project has multiple visits. This is currently visit #{0}."));
			this.Children.Add(recurring);

			CustomLabel action_title_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelCondensedLarge,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "{title}"
			};
			action_title_label.SetBinding(Label.TextColorProperty, new Binding("action_color"));
			action_title_label.SetBinding(Label.TextProperty, new Binding("action_title"));
			action_title_label.SetBinding(IsVisibleProperty, new Binding(
				"action_title", BindingMode.Default, new talraRel.VisibilityConverter()
			));

			Image disclosure = new Image
			{
				Source = ImageSource.FromFile("disclosure.png"),
				HeightRequest = 14,
				WidthRequest = 14,
				Aspect = Aspect.AspectFit
			};
			// The arrow appears only when the action can be selected, matching the card's
			// IsEnabled binding.
			disclosure.SetBinding(IsVisibleProperty, new Binding("has_selectable_action"));

			CustomLabel action_subtitle_label = new CustomLabel(NamedSize.Medium, default(Color))
			{
				Style = UI.Styles.LabelMedium,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "{subtitle}"
			};
			action_subtitle_label.SetBinding(Label.TextColorProperty, new Binding("action_color"));
			action_subtitle_label.SetBinding(Label.TextProperty, new Binding("action_subtitle"));
			action_subtitle_label.SetBinding(IsVisibleProperty, new Binding(
				"action_subtitle", BindingMode.Default, new talraRel.VisibilityConverter()
			));

			CardView<StackLayout> action_card = new CardView<StackLayout>(new StackLayout
			{
				Padding = new Thickness(20, 14),
				Spacing = 0,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					new StackLayout
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing = 4,
						Children = 
						{ 
							action_title_label,
							disclosure
						}
					},
					action_subtitle_label,
				}
			}) {
				Padding = new Thickness(10, 7, 10, 3),
				GestureRecognizers = {
					new TapGestureRecognizer {
						// Acts only when has_action is true, and always passes preferred_action
						// rather than destructive_action.
						Command = new Command(async () => {
							var context = (PopupContext)BindingContext;
							if(context != null && context.has_action) {
								await OnActionSelected(context, context.preferred_action);		
							}
						})
					}
				}
			};
			// Shown only when a preferred action exists and belongs to this exact tab type.
			action_card.SetBinding(IsVisibleProperty, new Binding("preferred_action", BindingMode.Default, 
				new TemplateConverter<SurveyPlaceAction, bool>((x) => x != null && x.tab_type == this.GetType())
			));
			// With has_selectable_action false the card stays visible but disabled, so the tap
			// command does not run.
			action_card.SetBinding(IsEnabledProperty, new Binding("has_selectable_action"));
			this.Children.Add(action_card);

			// Assigned last so every binding above receives its values at once.
			BindingContext = surveyPlace;
		}

		/// <summary>
		/// Row of five numbered circles marking how far an assignment has progressed, with the
		/// current step drawn larger.
		/// </summary>
		public class AssignmentStatusStepView : StackLayout
		{
			public AssignmentStatusStepView(AssignmentModel assignment)
			{
				this.HeightRequest = 40;
				this.HorizontalOptions = LayoutOptions.FillAndExpand;
				this.Orientation = StackOrientation.Horizontal;
				this.Padding = 0;
				this.Spacing = 5;

				this.Update(assignment);
			}

			public void Update(AssignmentModel assignment)
			{
				// Removes the old circles first so repeated Update calls do not keep adding rows.
				this.Children?.Clear();

				// Later checks override earlier ones; e.g. assigned, active, has_response and
				// status "pending" goes 2, 3, 4 and ends at 4, while a null assignment stays at 1.
				Int32 current = 1;
				if(assignment != null)
				{
					if(assignment.is_assigned)
					{
						current = 2;
					}

					if (assignment.is_assigned && assignment.is_active)
					{
						current = 3;
					}

					// Either flag is enough for step 4, even when the assignment is not assigned
					// or active.
					if(assignment.has_response || assignment.active_response != null)
					{
						current = 4;
					}

					// Step 5 needs has_response; an active_response alone with status "approved"
					// stays at step 4.
					if(assignment.has_response && assignment.status == "approved")
					{
						current = 5;
					}
				}

				// Builds circles for steps 1 to 5.
				for (Int32 i = 1; i < 6; i++)
				{
					// The number that shows up in the circle
					CustomLabel number = new CustomLabel(NamedSize.Medium, default(Color))
					{
						TextColor = UI.White,
						FontAttributes = FontAttributes.Bold,
						FontFamily = UI.FontRegularBold,
						HorizontalTextAlignment = TextAlignment.Center,
						VerticalTextAlignment = TextAlignment.Center,
						Text = i.ToString()
					};

					// The ellipse is inset by 1 on each side so its 1-wide outline stays inside
					// the view's bounds.
					var step = new NControlView((ICanvas canvas, Rect rect) => {
						canvas.DrawEllipse(new Rect(1, 1, rect.Width - 2, rect.Height - 2), new Pen(UI.ToNGraphicsColor(UI.Highlight), 1));
						canvas.FillEllipse(new Rect(1, 1, rect.Width-2, rect.Height-2), UI.ToNGraphicsColor(UI.Highlight));
					})
					{
						// The current step is 40 square and the others 30; steps after the current
						// one are faded to 0.6 opacity.
						HeightRequest = (i == current) ? 40 : 30,
						WidthRequest = (i == current) ? 40 : 30,
						VerticalOptions = LayoutOptions.CenterAndExpand,
						HorizontalOptions = LayoutOptions.Start,
						Content = number,
						Opacity = (i <= current) ? 1.0f : 0.6f,
					};

					this.Children.Add(step);
				}
			}
		}
	}
}
