/*
 * Builds one list row that shows a survey place's title, address, status, timers, recurring,
 * update, shipment and revision details, each bound by property name to the cell's binding
 * context. Most labels set their text and visibility through bindings. Time-remaining visibility
 * and text are instead assigned in code from the bound SurveyPlace whenever the context changes.
 * The constructor wires every binding before stacking the views into one vertical layout that ends
 * with a horizontal border. UpdateTime is public, so the countdown text can be refreshed again
 * without rebinding.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class AssignmentCell : ViewCell
	{
		/// <summary>
		/// Public so code outside the cell can reach the "Updating" icon-and-label group. Its
		/// visibility is bound to survey.update_available.
		/// </summary>
		public StackLayout updatingNotice;
		/// <summary>
		/// Kept as fields because UpdateTime and the context-changed handler write to timeRemaining
		/// after construction.
		/// </summary>
		CustomLabel timeRemaining, distance;

		/// <summary>
		/// Chains to the main constructor with the distance label shown.
		/// </summary>
		public AssignmentCell() : this(true)
		{}

		/// <summary>
		/// showDistance only sets the distance label's starting visibility. The
		/// should_show_distance binding applied further down takes over once a context is bound.
		/// </summary>
		public AssignmentCell(bool showDistance = true) : base()
		{
			var lbl = new CustomLabel(UI.Styles.LabelPlaceName)
			{
			};
			lbl.SetBinding(Label.TextProperty, new Binding("title_and_reward"));

			// Middle truncation keeps both the start and the end of title_and_reward on the single
			// header row, dropping text from the middle when space runs out.
			lbl.LineBreakMode = LineBreakMode.MiddleTruncation;

			var customTitle = new CustomLabel(UI.Styles.LabelPlaceName)
			{
			};
			customTitle.SetBinding(Label.TextProperty, new Binding("custom_title"));
			// Visibility follows the bound custom_title through VisibilityConverter, so this
			// label's space depends on that value as well as its text.
			customTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("custom_title", BindingMode.Default, new VisibilityConverter())); 

			customTitle.LineBreakMode = LineBreakMode.WordWrap;

			var customSubTitle = new CustomLabel(UI.Styles.LabelSmallPlaceName)
			{
			};
			customSubTitle.SetBinding(Label.TextProperty, new Binding("custom_subtitle"));
			customSubTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("custom_subtitle", BindingMode.Default, new VisibilityConverter()));

			var lblSmall = new CustomLabel(UI.Styles.LabelSmallPlaceName);
			lblSmall.SetBinding(Label.TextProperty, new Binding("place.location_name"));

			var lblAdress = new CustomLabel(UI.Styles.LabelPlaceAddress)
			{
			};
			lblAdress.SetBinding(Label.TextProperty, new Binding("place.address"));
			// The address, location and status labels all share should_show_surveyplace_info, so
			// they appear or hide together.
			lblAdress.SetBinding(Label.IsVisibleProperty, new Binding("should_show_surveyplace_info"));

			var lblLoc = new CustomLabel(UI.Styles.LabelPlaceAddress)
			{
			};
			lblLoc.SetBinding(Label.TextProperty, new Binding("place.location"));
			lblLoc.SetBinding(Label.IsVisibleProperty, new Binding("should_show_surveyplace_info"));

			var status = new CustomLabel(UI.Styles.LabelPlaceStatus)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.Green,
			};
			status.SetBinding(Label.TextProperty, new Binding("status"));
			// The green TextColor set above is only the starting colour; status_color replaces it
			// once bound.
			status.SetBinding(Label.TextColorProperty, new Binding("status_color")); 
			status.SetBinding(Label.IsVisibleProperty, new Binding("should_show_surveyplace_info"));

			var visitDateLabel = new CustomLabel(UI.Styles.LabelPlaceAddress)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};

			visitDateLabel.SetBinding(Label.TextProperty, new Binding("place.start_time_date_string"));
			visitDateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("place.start_time_date_string", BindingMode.Default, new VisibilityConverter()));

			var visitTimeConstraintLabel = new CustomLabel(UI.Styles.LabelPlaceAddress)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				LineBreakMode = LineBreakMode.WordWrap,
			};
			visitTimeConstraintLabel.SetBinding(Label.TextProperty, new Binding("survey.today_allowed_visit_times_string"));
			// This label is shown by a flag on the place, not by whether the bound times string is
			// empty.
			visitTimeConstraintLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("should_show_visit_time_constraints"));

			updatingNotice = new StackLayout
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Horizontal,
				IsVisible = false,
				Spacing = 2,
				Padding = 0,
				Children = 
				{ 
					new Image
					{ 
						Source = ImageSource.FromFile("ic_file_download_black_36dp.png"),
						HeightRequest = 17,
						WidthRequest = 17,
						Aspect = Aspect.AspectFit,
						HorizontalOptions = LayoutOptions.EndAndExpand,
						VerticalOptions = LayoutOptions.Center,

					},
					new CustomLabel(UI.Styles.LabelPlaceStatus)
					{
						TextColor = UI.Green,
						HorizontalOptions = LayoutOptions.End,
						HorizontalTextAlignment = TextAlignment.End,
						VerticalTextAlignment = TextAlignment.Center,
						VerticalOptions = LayoutOptions.Center,
						Text = "Updating",
					},

				}
			};
			// Uses the path-string overload of SetBinding, which binds the same way as the
			// explicit Binding objects used elsewhere.
			updatingNotice.SetBinding(VisualElement.IsVisibleProperty, "survey.update_available");

			timeRemaining = new CustomLabel(UI.Styles.LabelPlaceTime)
			{
				HorizontalOptions = LayoutOptions.StartAndExpand,
				HorizontalTextAlignment = TextAlignment.Start
			};
			// This binding and the context-changed handler below both write IsVisible on
			// timeRemaining.
			timeRemaining.SetBinding(VisualElement.IsVisibleProperty, new Binding("should_show_timer"));

			distance = new CustomLabel(UI.Styles.LabelPlaceTime)
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HorizontalTextAlignment = TextAlignment.End,
				IsVisible = showDistance,
				LineBreakMode = LineBreakMode.NoWrap,
				MinimumWidthRequest = 60
			};
			distance.SetBinding(VisualElement.IsVisibleProperty, new Binding("should_show_distance"));
			// The text and colour come from one pair of context properties that covers either a
			// "new" marker or a distance.
			distance.SetBinding(Label.TextProperty, new Binding("new_or_distance_string"));
			distance.SetBinding(Label.TextColorProperty, new Binding("new_or_distance_color"));

			// Runs whenever a new SurveyPlace is bound. It sets the timer's visibility, then fills
			// its text and colour through UpdateTime.
			BindingContextChanged += (sender, e) => {
				// A null context passes the cast and is rejected by the check below. A non-null
				// context of another type throws InvalidCastException here.
				var sp = ((SurveyPlace)BindingContext);
				if (sp != null && sp.place != null)
				{
					var p = sp.place;
					// The timer shows only when both conditions hold. An unassigned place, or one
					// with no expiration, hides it.
					timeRemaining.IsVisible = p.assignment_non_null.is_assigned && p.has_expiration;
				}
				UpdateTime();
			};

			var recurringLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 2,
				Padding = 0,
				Children = 
				{	new Image
					{
						Source = ImageSource.FromFile("restore_icon.png"),
						HeightRequest = 17,
						WidthRequest = 17,
						Aspect = Aspect.AspectFit,
						HorizontalOptions = LayoutOptions.StartAndExpand,
						VerticalOptions = LayoutOptions.Center,

					},
					new CustomLabel(UI.Styles.LabelPlaceStatus)
					{ 
						TextColor = UI.Green,
						HorizontalOptions = LayoutOptions.Start,
						HorizontalTextAlignment = TextAlignment.Start,
						VerticalTextAlignment = TextAlignment.Center,
						VerticalOptions = LayoutOptions.Center,
						Text = "Recurring",
					},
				}
			};
			// Only the recurring icon group follows survey.is_recurring. The enclosing
			// statusLayout has its own flag.
			recurringLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey.is_recurring"));

		
			var recurString = new CustomLabel(UI.Styles.LabelPlaceAddress)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start
			};
			recurString.SetBinding(Label.TextProperty, new Binding("place.assignment_non_null.recurring_message"));
			// The text is read through place.assignment_non_null, so this binding path does not
			// stop at a null assignment.
			recurString.SetBinding(VisualElement.IsVisibleProperty, new Binding("place.assignment_non_null.recurring_message", BindingMode.Default, new VisibilityConverter()));


			var statusLayout = new StackLayout
			{ 
				Spacing = 0,
				Padding = 0,
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			statusLayout.Children.Add(recurringLayout);
			statusLayout.Children.Add(updatingNotice);

			// Because recurringLayout and updatingNotice both sit inside statusLayout,
			// should_show_recurring being false hides the "Updating" notice too, even when an
			// update is available.
			statusLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("should_show_recurring"));

			var shipmentReceived = new CustomLabel(UI.Styles.LabelPlaceStatus)
			{ 
				TextColor = UI.Green,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Center,
			};

			shipmentReceived.SetBinding(Label.TextProperty, new Binding("shipping_status_display_string"));
			shipmentReceived.SetBinding(VisualElement.IsVisibleProperty, new Binding("shipping_status_display_string", BindingMode.Default, new VisibilityConverter()));

			var shipmentRequired = new CustomLabel(UI.Styles.LabelPlaceStatus)
			{ 
				TextColor = UI.Green,
				HorizontalOptions = LayoutOptions.Start,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Center,
				Text = "Shipment Required",
			};

			// The literal "Shipment Required" text set above is only the starting value;
			// shipment_required_string replaces it once bound.
			shipmentRequired.SetBinding(Label.TextProperty, new Binding("shipment_required_string"));

			var shipmentLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 2,
				Padding = 0,
				Children = 
				{	new Image
					{
						Source = ImageSource.FromFile("shipment_icon.png"),
						HeightRequest = 17,
						WidthRequest = 17,
						Aspect = Aspect.AspectFit,
						HorizontalOptions = LayoutOptions.Start,
						VerticalOptions = LayoutOptions.Center,
					},
					shipmentRequired,
					shipmentReceived,
				}
			};

			// One flag hides the shipment icon together with both the required and received
			// labels.
			shipmentLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("show_shipment_required"));

			var revisionLabel = new CustomLabel(UI.Styles.LabelPlaceStatus)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				TextColor = UI.LightBlack,
			};

			revisionLabel.SetBinding(Label.TextProperty, new Binding("survey.revision_message"));
			revisionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey.revision_message", BindingMode.Default, new VisibilityConverter()));


			// Root view: a padded content stack followed by a BoxView styled as a horizontal
			// border that separates rows.
			View = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness(0),
				Children = 
				{
					new StackLayout
					{
						// A padding of (10, 10, 10, 2) gives 10 on the left, top and right but
						// only 2 at the bottom, so the content sits close to the border below it.
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.StartAndExpand,
						Padding = new Thickness(10, 10, 10, 2),
						Spacing = 0,
						Children = 
						{ 
							new StackLayout
							{
								// Header row. distance uses EndAndExpand with NoWrap and a 60-unit
								// minimum width, so it stays at the right edge while the title
								// beside it truncates or wraps.
								Orientation = StackOrientation.Horizontal,
								Spacing = 0,
								Children =
								{
									lbl,
									customTitle,
									distance
								}
							},
							customSubTitle,
							lblSmall,
							lblAdress,
							lblLoc,
							status,
							timeRemaining,
							statusLayout,
							shipmentLayout,
							visitTimeConstraintLabel,
							recurString,
							revisionLabel,
						}
					},

					new BoxView { Style = UI.Styles.BorderH }
				}
			};
		}

		/// <summary>
		/// Copies the place's remaining-time string and colour into timeRemaining. It does not
		/// change visibility. With a null context or null place it leaves the previous text in
		/// place.
		/// </summary>
		public void UpdateTime()
		{
			var sp = ((SurveyPlace)BindingContext);
			if (sp != null && sp.place != null)
			{
				var p = sp.place;
				timeRemaining.Text = p.assigned_time_remaining_string;
				timeRemaining.TextColor = p.assigned_time_color;

			}
		}

		/// <summary>
		/// Same steps as the constructor's BindingContextChanged lambda: it sets timer visibility
		/// from assignment and expiration, then refreshes the text through UpdateTime.
		/// </summary>
		void HandleBindingContextChanged(object sender, EventArgs e)
		{
			// A non-null context that is not a SurveyPlace throws here, as in the lambda.
			var sp = ((SurveyPlace)BindingContext);
			if (sp != null && sp.place != null)
			{
				var p = sp.place;
				timeRemaining.IsVisible = p.assignment_non_null.is_assigned && p.has_expiration;
			}
			UpdateTime();
		}
	}
}
