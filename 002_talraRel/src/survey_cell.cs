/*
 * Defines a binding context and a list cell for a survey summary. The context wraps a survey and
 * decides which action, if any, the cell offers. The cell binds its labels, visibility and enabled
 * state to the context's properties by name. Every action-related property is recomputed on each
 * read from the static Actions list, taking the first action whose IsActionAvailable accepts the
 * survey, so the order of that list sets precedence. The cell lays out a white card with a title,
 * a description and an action area, placed between side borders in a Grid on non-Android platforms
 * and in a horizontal StackLayout on Android.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace talraRel {
	public class SurveySummaryContext : Model {
		public SurveySummaryModel survey { get; set; }

		public bool has_action {
			get { return preferred_action != null; }
		}

		public bool has_selectable_action {
			get { return has_action && preferred_action.is_action_selectable; }
		}
			
		/// <summary>
		/// Returns the first entry of Actions that reports itself available for the survey. It
		/// returns null when no survey is set or no action qualifies, and has_action then becomes
		/// false.
		/// </summary>
		public Helpers.SurveySummaryAction preferred_action {
			get { 
				if (survey == null) { return null; }
				return Actions.FirstOrDefault(x => x.IsActionAvailable(survey));                
			}
		}

		/// <summary>
		/// Unlike preferred_action, this returns every available action, and an empty list rather
		/// than null when no survey is set.
		/// </summary>
		public List<Helpers.SurveySummaryAction> available_actions {
			get { 
				if (survey == null) { return new List<Helpers.SurveySummaryAction>(); }
				return Actions.Where(x => x.IsActionAvailable(survey)).ToList();
			}
		}

		public string action_title {
			get { return preferred_action?.action_title; }
		}

		public string action_subtitle {
			get { return preferred_action?.action_subtitle; }
		}

		/// <summary>
		/// Highlight is used only when an action exists and can be selected. A shown but
		/// unselectable action, or no action at all, gets placeholder grey.
		/// </summary>
		public Color action_color {
			get {
				if (preferred_action != null && preferred_action.is_action_selectable) {
					return UI.Highlight;
				}
				return UI.PlaceholderGrey;
			}
		}

		/// <summary>
		/// Both info texts are null without a survey or a preferred action. Otherwise the action
		/// builds them from the survey.
		/// </summary>
		public string info_text {
			get { 
				if (survey == null) { return null; }
				return preferred_action?.InfoText(survey);
			}
		}

		public string info_accent_text {
			get { 
				if (survey == null) { return null; }
				return preferred_action?.InfoAccentText(survey);
			}
		}

		public bool has_info {
			get { return false; }
		}

        /// <summary>
        /// These are handler signatures that receive the context of the cell involved. The async
        /// form is the type of SurveySummaryCell.OnActionTapped.
        /// </summary>
        public delegate void Delegate(SurveySummaryContext context);

        public delegate System.Threading.Tasks.Task AsyncDelegate(SurveySummaryContext context);

        /// <summary>
        /// List order is the precedence used by preferred_action. With the single
        /// ActionUnArchiveSurvey entry, the cell offers that action or nothing.
        /// </summary>
        private static readonly List<Helpers.SurveySummaryAction> Actions = new List<Helpers.SurveySummaryAction> {
            new Helpers.ActionUnArchiveSurvey()
        };
    }

	public class SurveySummaryCell : ViewCell {
        public event SurveySummaryContext.AsyncDelegate OnActionTapped;

		public SurveySummaryCell() {
			var title = new CustomLabel(UI.Styles.LabelBoldLarge) {
				TextColor = UI.Highlight,
				LineBreakMode = LineBreakMode.WordWrap
			};
			// Binding paths resolve against the cell's BindingContext, so "survey.title" reaches
			// through the context's survey property to its title.
			title.SetBinding(Label.TextProperty, "survey.title");
			var info_grid = new Grid {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Padding = new Thickness(0, 5, 0, 0),
				ColumnSpacing = 0,
				RowSpacing = 0,
				RowDefinitions = {
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
				},
				Children = {
					new StackLayout {
						Spacing = 0,
						Padding = new Thickness(10, 0),
						VerticalOptions = LayoutOptions.CenterAndExpand,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Vertical,
						Children = { title }
					}
				}
			};
			var desclabel = new CustomLabel(UI.Styles.LabelMedium);
			desclabel.SetBinding(Label.TextProperty, "survey.truncated_short_description");
			var desc = new ContentView {
				Padding = new Thickness(4, 3, 4, 5),
				Content = desclabel
			};
			// VisibilityConverter is applied to the same description text to decide whether the
			// padded box is shown at all, not just the label inside it.
			desc.SetBinding(IsVisibleProperty, "survey.truncated_short_description", converter: new VisibilityConverter());
			var action_title = new CustomLabel(NamedSize.Medium) {
				Style = UI.Styles.LabelCondensedLarge,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "{title}"
			};
			// These bindings replace the "{title}" text. Tying the colour to action_color makes
			// the title turn grey whenever the action cannot be selected.
			action_title.SetBinding(Label.TextColorProperty, "action_color");
			action_title.SetBinding(Label.TextProperty, "action_title");
			action_title.SetBinding(IsVisibleProperty, "action_title", converter: new VisibilityConverter());
            var action_image = new Image {
                Source = ImageSource.FromFile("disclosure.png"),
                HeightRequest = 12,
                WidthRequest = 12,
                Aspect = Aspect.AspectFit
            };
            // The disclosure arrow appears only for a selectable action, so an unselectable one
            // shows as plain text.
            action_image.SetBinding(IsVisibleProperty, "has_selectable_action");
			var action_sub = new CustomLabel(NamedSize.Medium) {
				Style = UI.Styles.LabelCondensedSmall,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				Text = "{subtitle}",
			};
			// The subtitle shares action_color and uses the same visibility rule as the title, so
			// each line hides independently when its text is absent.
			action_sub.SetBinding(Label.TextColorProperty, "action_color");
			action_sub.SetBinding(Label.TextProperty, "action_subtitle");
			action_sub.SetBinding(IsVisibleProperty, "action_subtitle", converter: new VisibilityConverter());
			var actionlayout = new StackLayout {
				Spacing = 0,
				Padding = new Thickness(20, 15),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
                    new StackLayout {                        
                        HorizontalOptions=LayoutOptions.CenterAndExpand,
                        Orientation=StackOrientation.Horizontal,
                        Padding=0,
                        Spacing=4,
                        Children={action_title,action_image}
                    },
                    action_sub
                }
			};
			// The whole action area is hidden when no action is available. It is shown but
			// disabled when an action exists but is not selectable.
			actionlayout.SetBinding(IsVisibleProperty, "has_action");
			actionlayout.SetBinding(IsEnabledProperty, "has_selectable_action");
			var topborder = new BoxView { Style = UI.Styles.BorderLightV };
			var cardview= new StackLayout {
				BackgroundColor = UI.White,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = (Thickness)0,
				Spacing = 0,
				Children = {
					new BoxView { Style = UI.Styles.BorderLightH },
					info_grid,
					new StackLayout {
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.StartAndExpand,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(10, 3, 10, 6),
						Spacing = 4,
						Children = {
							desc
						}
					},
					new BoxView { Style = UI.Styles.BorderLightH },
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = (Thickness)0,
						Spacing = 0,
						Children = {
							actionlayout
						}
					},
                    new BoxView {Style = UI.Styles.BorderLightH, HeightRequest=2}
				}
			};
            var bottomborder = new BoxView { Style = UI.Styles.BorderLightV };
			// Non-Android platforms use three grid columns: 1-unit absolute borders on each side
			// of a star-width card. Android instead uses a horizontal StackLayout with the same
			// three children and padding.
			if (!App.IsAndroid) {
                var layout = new Grid {
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
					RowSpacing = 0,
					ColumnSpacing = 0,
					RowDefinitions={
						new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
					},
					ColumnDefinitions={
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) }
					},
					Children = {
						{topborder,0,0},
						{cardview,1,0},
						{bottomborder,2,0}
					}
				};
				View = layout;
			} else {
				cardview.HorizontalOptions=LayoutOptions.FillAndExpand;
                var layout = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    Spacing = 0,
                    Children = { topborder, cardview, bottomborder },

                };
                View = layout;
            }
		}
    }
}
