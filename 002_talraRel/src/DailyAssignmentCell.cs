/*
 * Builds a list cell that shows one daily assignment as a bordered card. Every label, icon and
 * visibility flag is driven by data bindings against the cell's binding context, which is expected
 * to be a DailyAssignmentContext. From top to bottom the card holds a title row with an optional
 * reward badge, a block of detail lines, and a bottom row split into an info section and a
 * tappable action section. The only behaviour beyond layout is the tap on the action section: it
 * checks the context and the enclosing element's enabled state before raising OnActionTapped. The
 * outer frame is a horizontal StackLayout on Android and a three-column Grid on other platforms.
 */
using Xamarin.Forms;

namespace talraRel {
    /// <summary>
    /// All views are built once in the constructor and kept in no fields, so every later change to
    /// what the cell shows arrives only through its bindings.
    /// </summary>
    public class DailyAssignmentCell : ViewCell {

        /// <summary>
        /// Raised with the bound context when the action section is tapped and the checks in
        /// HandleActionTap pass; with no subscribers, a tap has no effect.
        /// </summary>
        public event DailyAssignmentContext.AsyncDelegate OnActionTapped;


        public DailyAssignmentCell() {
            
            // Dotted binding paths walk nested properties of the context, so this label shows the
            // title of survey_place's assignment. Undotted paths lower down, such as info_text or
            // has_info, read properties of the context itself.
            var titleLabel = new CustomLabel(UI.Styles.LabelBoldLarge) {
                TextColor = UI.Highlight
            };
            titleLabel.SetBinding(Label.TextProperty,
                                  new Binding("survey_place.assignment.title"));

            var rightTitleLabel = new CustomLabel(UI.Styles.LabelBoldMedium) {
                TextColor = UI.White
            };
            rightTitleLabel.SetBinding(Label.TextProperty,
                                       new Binding("survey_place.assignment.result_reward_string"));

            // Highlight-coloured badge holding the reward string. MinimumWidthRequest asks for at
            // least 130 units of width, and the padding keeps the text 8 units from the badge's
            // sides.
            var rightSubtitleParent = new StackLayout {
                Spacing = 0,
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Vertical,
                MinimumWidthRequest = 130,
                BackgroundColor = UI.Highlight,
                Children = { rightTitleLabel }
            };
            // Visibility comes from the same reward string that fills the label, passed through
            // VisibilityConverter, so the badge and its text depend on one property.
            rightSubtitleParent.SetBinding(StackLayout.IsVisibleProperty,
                                           new Binding("survey_place.assignment.result_reward_string", converter: new VisibilityConverter()));

            // Title row. Column 0 is star-sized and takes whatever width the auto-sized column 1
            // leaves after the badge, so a long title gets less room instead of pushing the badge
            // off the card. The single auto row takes the height of the taller of the two.
            var titleStackWrapper = new Grid {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { 
                        Height = new GridLength(1, GridUnitType.Auto)
                    }
                },
                ColumnDefinitions = {
                    new ColumnDefinition{
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition{
                        Width = new GridLength(1, GridUnitType.Auto)
                    }
                },
                Children = {{
                    new StackLayout {
                        Spacing = 0,
                        Padding = new Thickness(10, 0),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children = { titleLabel }
                    }
                    
                },
                    {rightSubtitleParent, 1, 0} //Allows a space-less label and background
                }
            };

            // TailTruncation keeps the subtitle on one line and cuts it with an ellipsis when it
            // is too long.
            var subtitleLabel = new CustomLabel(UI.Styles.LabelBoldCondensedMedium) {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            subtitleLabel.SetBinding(Label.TextProperty,
                                     new Binding("survey_place.assignment.subtitle"));

            // The bonus line takes its text, colour and visibility from the context, using
            // bonus_text for text and visibility and bonus_text_color for colour.
            var bonusTextLabel = new CustomLabel(UI.Styles.LabelBoldMedium) {
                FontSize = 12
            };
            bonusTextLabel.SetBinding(Label.TextProperty,
                                      new Binding("survey_place.assignment.bonus_text"));
            bonusTextLabel.SetBinding(Label.TextColorProperty,
                                      new Binding("survey_place.assignment.bonus_text_color"));
            // StackLayout.IsVisibleProperty is the IsVisible property inherited from
            // VisualElement, so binding it on a label works the same as the
            // Label.IsVisibleProperty bindings further down.
            bonusTextLabel.SetBinding(StackLayout.IsVisibleProperty,
                                      new Binding("survey_place.assignment.bonus_text",
                                                  converter: new VisibilityConverter()));

            var visitTimeConstraintsLabel = new CustomLabel(UI.Styles.LabelPlaceAddress) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap
            };
            visitTimeConstraintsLabel.SetBinding(Label.TextProperty,
                                new Binding("survey_place.survey.today_allowed_visit_times_string"));
            // Unlike the lines around it, this label's visibility comes from a separate context
            // flag rather than from its own text, so a time string can be present and still be
            // hidden.
            visitTimeConstraintsLabel.SetBinding(StackLayout.IsVisibleProperty,
                                new Binding("should_show_visit_time_constraints"));

            var recurringLabel = new CustomLabel(UI.Styles.LabelPlaceAddress) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };
            recurringLabel.SetBinding(Label.TextProperty,
                                 new Binding("survey_place.assignment.recurring_message"));
            // Visibility follows recurring_message itself, so this line appears only when the
            // converter lets that text through.
            recurringLabel.SetBinding(StackLayout.IsVisibleProperty,
                                 new Binding("survey_place.assignment.recurring_message",
                                             converter: new VisibilityConverter()));


            // Icon and fixed "Recurring" text. Only the wrapper's visibility is bound, to
            // is_recurring, so the icon and text show or hide together.
            var recurrencyWrapper = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 2,
                Padding = 0,
                Children = {
                    new Image {
                        Source = ImageSource.FromFile("restore_icon.png"),
                        HeightRequest = 17,
                        WidthRequest = 17,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new CustomLabel(UI.Styles.LabelPlaceStatus) {
                        TextColor = UI.Green,
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Text = "Recurring"
                    }
                }
            };
            recurrencyWrapper.SetBinding(StackLayout.IsVisibleProperty,
                                        new Binding("survey_place.assignment.is_recurring"));
                                         

            var shipmentStatuslabel = new CustomLabel(UI.Styles.LabelPlaceStatus) {
                TextColor = UI.Green,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Visibility follows the status string itself, so with no status this label drops out
            // and only the icon and the required text remain in the row.
            shipmentStatuslabel.SetBinding(StackLayout.IsVisibleProperty,
                                    new Binding("survey_place.assignment.shipping_status_display_string",
                                                converter: new VisibilityConverter()));
            shipmentStatuslabel.SetBinding(Label.TextProperty,
                                    new Binding("survey_place.assignment.shipping_status_display_string"));

            // The literal "Shipment Required" is only an initial value; the binding below replaces
            // it with shipment_required_string.
            var shipmentRequiredLabel = new CustomLabel(UI.Styles.LabelPlaceStatus) {
                TextColor = UI.Green,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "Shipment Required"
            };
            shipmentRequiredLabel.SetBinding(Label.TextProperty, new Binding("shipment_required_string"));

            var shipmentStatusWrapper = new StackLayout{
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 6,
                Padding = 0,
                Children = {
                    new Image {
                        Source = ImageSource.FromFile("shipment_icon.png"),
                        HeightRequest = 14,
                        WidthRequest = 14,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center
                    },
                    shipmentRequiredLabel,
                    shipmentStatuslabel
                }
            };
            // show_shipment_required hides the icon, the required text and the status text
            // together, whatever each label's own bindings say.
            shipmentStatusWrapper.SetBinding(StackLayout.IsVisibleProperty, new Binding("show_shipment_required"));

            // The brace texts are initial values that the bindings right after replace. Each label
            // in the bottom row also hides itself through VisibilityConverter on the same property
            // that supplies its text.
            var actionLeftLabel = new CustomLabel(NamedSize.Medium, default(Color)) {
                Style = UI.Styles.LabelCondensedSmall,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.PlaceholderGrey,
                Text = "{info_accent_text}"
            };
            actionLeftLabel.SetBinding(Label.TextProperty,
                                       new Binding("info_accent_text"));
            actionLeftLabel.SetBinding(Label.TextColorProperty,
                                       new Binding("info_accent_text_color"));
            actionLeftLabel.SetBinding(Label.IsVisibleProperty,
                                       new Binding("info_accent_text",
                                                   converter: new VisibilityConverter()));

            var actionRightLabel = new CustomLabel(NamedSize.Medium, default(Color)) {
                Style = UI.Styles.LabelCondensedMedium,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "{info_text}",
            };
            actionRightLabel.SetBinding(Label.TextProperty,
                                        new Binding("info_text"));
            actionRightLabel.SetBinding(Label.TextColorProperty,
                                        new Binding("info_text_color"));
            actionRightLabel.SetBinding(Label.IsVisibleProperty,
                                        new Binding("info_text",
                                                    converter: new VisibilityConverter()));

            // Info section on the left of the bottom row. has_info hides it as a whole, even if
            // its labels would be visible on their own.
            var actionParent = new StackLayout {
                Spacing = 0,
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { actionLeftLabel, actionRightLabel }
            };
            actionParent.SetBinding(StackLayout.IsVisibleProperty,
                                    new Binding("has_info"));

            // This divider is a separate BoxView from borderLeft because a view can sit in only
            // one parent. Binding it to has_info removes it together with the info section, so the
            // action section is not left next to a stray line.
            var actionLineLeft = new BoxView {
                Style = UI.Styles.BorderLightV
            };
            actionLineLeft.SetBinding(BoxView.IsVisibleProperty,
                                      new Binding("has_info"));

            var mainTitleLabel = new CustomLabel(NamedSize.Medium, default(Color)) {
                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "{title}"
            };
            mainTitleLabel.SetBinding(Label.TextColorProperty,
                                      new Binding("action_color"));
            mainTitleLabel.SetBinding(Label.TextProperty,
                                      new Binding("action_title"));
            mainTitleLabel.SetBinding(Label.IsVisibleProperty,
                                      new Binding("action_title",
                                                  converter: new VisibilityConverter()));

            // The disclosure arrow appears only when the action can be selected, which is the same
            // flag that enables the action section below.
            var mainRightArrow = new Image {
                Source = ImageSource.FromFile("disclosure.png"),
                HeightRequest = 12,
                WidthRequest = 12,
                Aspect = Aspect.AspectFit
            };
            mainRightArrow.SetBinding(Image.IsVisibleProperty,
                                      new Binding("has_selectable_action"));

            var mainActionLabel = new CustomLabel(NamedSize.Medium, default(Color)) {
                Style = UI.Styles.LabelCondensedSmall,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "{subtitle}"
            };
            mainActionLabel.SetBinding(Label.TextColorProperty,
                                      new Binding("action_color"));
            mainActionLabel.SetBinding(Label.TextProperty,
                                      new Binding("action_subtitle"));
            mainActionLabel.SetBinding(Label.IsVisibleProperty,
                                      new Binding("action_subtitle",
                                                  converter: new VisibilityConverter()));

            // Action section: a centred row with the action title and arrow, with the action
            // subtitle beneath. Both texts take their colour from action_color.
            var mainActionParent = new StackLayout {
                Spacing = 0,
                Padding = new Thickness(20, 15),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    new StackLayout{
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = 0,
                        Spacing = 4,
                        Children = {mainTitleLabel, mainRightArrow}
                    },
                    mainActionLabel
                }
            };
            // has_action controls whether the section is shown at all, while has_selectable_action
            // controls whether it is enabled, so an action can be visible but not enabled.
            mainActionParent.SetBinding(StackLayout.IsVisibleProperty,
                                        new Binding("has_action"));
            mainActionParent.SetBinding(VisualElement.IsEnabledProperty,
                                        new Binding("has_selectable_action"));
            // The command ignores any parameter and hands off to HandleActionTap, which checks the
            // context itself rather than relying on the view state alone.
            mainActionParent.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command(() => HandleActionTap())
            });


            // The side borders are created here but placed only in the platform-specific frame at
            // the end of the constructor.
            var borderLeft = new BoxView {
                Style = UI.Styles.BorderLightV
            };


            // Bottom row laid out left to right: info section, divider, action section. Both
            // sections use FillAndExpand and share the width left by whichever of them is visible.
            var verticalSubParent = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children = {
                    actionParent,
                    actionLineLeft,
                    mainActionParent
                }
            };

            // Card body from top to bottom: top border, title row, detail lines, separator, bottom
            // row, and a bottom border whose HeightRequest of 2 overrides the style's height.
            var parent = new StackLayout {
                BackgroundColor = UI.White,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0),
                Spacing = 0,
                Children = {
                    new BoxView {
                        Style = UI.Styles.BorderLightH
                    },
                    titleStackWrapper,
                    new StackLayout {
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(10, 3, 10, 8),
                        Spacing = 2,
                        Children = {
                            subtitleLabel,
                            recurrencyWrapper,
                            shipmentStatusWrapper,
                            bonusTextLabel,
                            visitTimeConstraintsLabel,
                            recurringLabel
                        }
                    },
                    new BoxView {
                        Style = UI.Styles.BorderLightH
                    },
                    verticalSubParent,
                    new BoxView {
                        Style = UI.Styles.BorderLightH,
                        HeightRequest = 2
                    },
                }
            };

            var borderRight = new BoxView {
                Style = UI.Styles.BorderLightV
            };

            // Both branches give the frame 10 units of padding on each side and 20 below the card,
            // which sets the gap between consecutive cells in a list.
            if (App.IsAndroid) {
                // In a horizontal StackLayout, FillAndExpand lets the card take the width left
                // between the two side borders.
                parent.HorizontalOptions = LayoutOptions.FillAndExpand;
                var s = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    Spacing = 0,
                    Children = {
                        borderLeft,
                        parent,
                        borderRight
                    }
                };

                View = s;

            } else { // We can use Grid on iOS...
                // Columns 0 and 2 are 1 unit wide for the side borders, and the star column takes
                // the rest. For example, a 340-wide cell minus 20 of padding leaves 320, so the
                // card gets 318.
                var grid = new Grid {
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions = {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    },
                    ColumnDefinitions = {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) }
                    },
                    Children = {
                        borderLeft,
                        {parent, 1, 0},
                        {borderRight, 2, 0 }
                    }
                };

                View = grid;
            }
        }

        /// <summary>
        /// Returns the enclosing element's IsEnabled. When the cell has no parent yet it returns
        /// true, so the parent check never blocks a tap on an unattached cell.
        /// </summary>
        bool IsParentEnabled {
            get {
                if (Parent != null) {
                    VisualElement parentElement = (VisualElement)Parent;
                    if (parentElement != null) {
                        return parentElement.IsEnabled;
                    }
                }

                return true;
            }
        }

        void HandleActionTap() {
            // The cast expects the binding context to be a DailyAssignmentContext; with no context
            // set, the result is null, which the test below handles.
            var a = (DailyAssignmentContext)BindingContext;
            // A tap does nothing when there is no context, when the context has no action, or when
            // the enclosing element is disabled. has_selectable_action is not checked here.
            if (a != null && a.has_action && IsParentEnabled ) {
                // The ?. operator skips the call when nothing has subscribed, and whatever the
                // delegate returns is not used.
                OnActionTapped?.Invoke(a);
            }
        }
    }
}
