/*
 * Displays one assignment slot of a surveyed place as a bordered row, with a tappable info area on
 * the left and a tappable action area on the right. SetSlotContext builds a PlaceContext around a
 * copy of the parent's place that carries the slot's id, status and slot reference. It sets that
 * context as the BindingContext, and every label, image and row built in the constructor binds to
 * it by property name. Taps on either area are reported through inputHandler, and the bool tells
 * which area was tapped.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class AssignmentSlotView : StackLayout
	{
		//--Properties--//

		AssignmentSlotModel _contextTarget;
		public AssignmentSlotModel SlotContext
		{
			get
			{
				return _contextTarget;
			}
		}

		/// <summary>
		/// Called with the current PlaceContext when a row is tapped: false comes from the info row
		/// and true from the action row. While it is null, taps do nothing.
		/// </summary>
		public Action<SurveyPlaceContext, bool> inputHandler;

		//--Public Methods--//

		public void SetSlotContext (AssignmentSlotModel slotModel, SurveyPlaceContext parentContext)
		{
			// This is a reference comparison, so passing the same slot instance again, or null
			// twice, returns early and the place is not cloned again.
			if ((object)_contextTarget == (object)slotModel) 
			{
				return;
			}
			else 
			{
				_contextTarget = slotModel;
			}

			var newContext = slotModel;
			// Without a slot, a survey and a place, the BindingContext is left as it was, even
			// though _contextTarget has already changed above.
			if (newContext != null && parentContext?.survey_place?.survey != null && parentContext.survey_place.place != null)
			{
				//Clone the Place Data
				PlaceModel clonedPlace = parentContext.survey_place.place.InfoClone ();

				//Assign the assignment submodel id and status data
				clonedPlace.assignment_id = slotModel.assignment_id;
				clonedPlace.assignment = slotModel.status;
				// This is the caller's slot object, not a copy, so the request flag set below is
				// written onto the shared slot model.
				clonedPlace.assignment_slot = slotModel;

				if (parentContext.survey_place.survey.max_slots_in_advance_to_allow_requesting.HasValue && parentContext.survey_place.place.assignment_slots.HasItems ())
				{
					var slots_allowed_to_request = parentContext.survey_place.survey.max_slots_in_advance_to_allow_requesting.Value;
					var index_pos_of_slot = parentContext.survey_place.place.assignment_slots.IndexOf (clonedPlace.assignment_slot);
					// A slot is excluded from requesting when it sits at or beyond the survey's
					// limit in the place's slot list. For example, with a limit of 2 the slots at
					// indexes 0 and 1 stay requestable and the slot at index 3 is excluded. A
					// limit of 0 or less, or a slot not found in the list (index -1), leaves it
					// requestable.
					clonedPlace.assignment_slot.request_excluded_by_survey_limit = (index_pos_of_slot != -1 && slots_allowed_to_request > 0 && index_pos_of_slot >= slots_allowed_to_request);
				}

				//Take special care to rebind the existing module asspciations.
				clonedPlace.assignments = parentContext.survey_place.place.assignments;

				//Create a combined SurveyPlace that has an assignment and store submodel
				//Create new Context from new Place and Store info
				var combined_place = new SurveyPlace ()
				{
					survey = parentContext.survey_place.survey,
					place = clonedPlace
				};
				// A BindingContext set here passes down to every child, so all bindings built in
				// the constructor switch to the new slot at once.
				BindingContext = new PlaceContext (combined_place);
			}
		}

		//--Constructors--//

		public AssignmentSlotView ()
		{
			//--Main Stack Properties--//
			Orientation = StackOrientation.Vertical;
			VerticalOptions = LayoutOptions.StartAndExpand;
			Padding = new Thickness (0);
			Spacing = 0;

			//--Info Labs--//
			var assignmentInfoAccessoryLabel = new CustomLabel (NamedSize.Medium)
			{
				Style = UI.Styles.LabelCondensedSmall,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = UI.PlaceholderGrey,
				Text = "{info_accent_text}",
			};
			assignmentInfoAccessoryLabel.SetBinding (Label.TextProperty, new Binding ("info_accent_text"));
			assignmentInfoAccessoryLabel.SetBinding (Label.TextColorProperty, new Binding ("info_accent_text_color"));
			assignmentInfoAccessoryLabel.SetBinding (Label.IsVisibleProperty, new Binding ("info_accent_text", BindingMode.Default, new talraRel.VisibilityConverter ()));

			var assignmentInfoLabel = new CustomLabel (NamedSize.Medium)
			{
				Style = UI.Styles.LabelCondensedMedium,
				VerticalTextAlignment = TextAlignment.Center,
				Text = "{info_text}",
			};
			assignmentInfoLabel.SetBinding (Label.TextProperty, new Binding ("info_text"));
			assignmentInfoLabel.SetBinding (Label.TextColorProperty, new Binding ("info_text_color"));
			assignmentInfoLabel.SetBinding (Label.IsVisibleProperty, new Binding ("info_text", BindingMode.Default, new talraRel.VisibilityConverter ()));

			//--Info Rows--//
			var assignmentInfoRow = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness (10, 10),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
					assignmentInfoAccessoryLabel,
					assignmentInfoLabel,
				}
			};
			assignmentInfoRow.SetBinding (IsVisibleProperty, new Binding ("has_info"));
			// The cast expects the PlaceContext set by SetSlotContext. Until a context has been
			// set, the check keeps the handler from running.
			assignmentInfoRow.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (() => { var pc = (PlaceContext)BindingContext; if (pc is object) inputHandler?.Invoke (pc, false); }) });
			var assignmentInfoBorder = new BoxView ();
			assignmentInfoBorder.Style = UI.Styles.BorderLightV;
			assignmentInfoBorder.SetBinding (IsVisibleProperty, new Binding ("has_info"));

			//--Action Labs--//
			var assignmentActionLabel = new CustomLabel (NamedSize.Medium)
			{
				Style = UI.Styles.LabelCondensedLarge,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "{title}",
			};
			assignmentActionLabel.SetBinding (Label.TextColorProperty, new Binding ("action_color"));
			assignmentActionLabel.SetBinding (Label.TextProperty, new Binding ("action_title"));
			assignmentActionLabel.SetBinding (Label.IsVisibleProperty, new Binding ("action_title", BindingMode.Default, new talraRel.VisibilityConverter ()));

			var assignmentActionAccessoryImage = new Image
			{
				HeightRequest = 12,
				WidthRequest = 12,
				Source = ImageSource.FromFile ("disclosure.png"),
				Aspect = Aspect.AspectFit,
			};
			// The disclosure arrow appears only when the action can be selected, which matches the
			// row's IsEnabled binding below.
			assignmentActionAccessoryImage.SetBinding (IsVisibleProperty, new Binding ("has_selectable_action"));

			var assignmentActionSubLabel = new CustomLabel (NamedSize.Medium)
			{
				Style = UI.Styles.LabelCondensedSmall,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				Text = "{subtitle}",
			};
			assignmentActionSubLabel.SetBinding (Label.TextColorProperty, new Binding ("action_color"));
			assignmentActionSubLabel.SetBinding (Label.TextProperty, new Binding ("action_subtitle"));
			assignmentActionSubLabel.SetBinding (Label.IsVisibleProperty, new Binding ("action_subtitle", BindingMode.Default, new talraRel.VisibilityConverter ()));

			//--Action Rows--//
			var assignmentActionRow = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness (20, 15),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.Fill,
				WidthRequest = 104,
				Orientation = StackOrientation.Vertical,
				Children = {
					new StackLayout
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = new Thickness(0),
						Spacing = 4,
						Children = {
							assignmentActionLabel,
							assignmentActionAccessoryImage
						}
					},
					assignmentActionSubLabel,
				}
			};
			assignmentActionRow.SetBinding (IsVisibleProperty, new Binding ("has_action"));
			// A row can be visible through has_action and still be disabled when
			// has_selectable_action is false.
			assignmentActionRow.SetBinding (IsEnabledProperty, new Binding ("has_selectable_action"));
			// Only a context whose has_action is true reaches the handler, which gets true to mark
			// an action-row tap.
			assignmentActionRow.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (() => { var pc = (PlaceContext)BindingContext; if (pc?.has_action == true)inputHandler?.Invoke (pc, true); }) });
			//--Assemble All--//
			Children.Add (new BoxView () { Style = UI.Styles.BorderH });
			Children.Add (new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness (0),
				Spacing = 0,
				Children = {
					assignmentInfoRow,
					assignmentInfoBorder,
					assignmentActionRow,
				}
			});
		}
	}
}
