/*
 * Builds a card-style list cell whose every displayed value comes from bindings against a
 * BindingContext of type T, either on the context itself or on its nested assignment object. A
 * header grid puts the project title beside a reward badge. A vertical stack of place, status,
 * shipment, description and time rows follows, then a horizontal border and a bottom row holding
 * info text, a vertical divider and a tappable action. Each optional element binds IsVisible
 * through VisibilityConverter to the same path that supplies its text. The cell raises
 * OnActionTapped with its current context only when that context is a T, reports has_action and
 * the parent element is enabled.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class SimpleAssignmentCell<T> : ViewCell where T : SimpleAssignmentContext
    {
        #region Events
        /// <summary>
        /// Raised from the action area's tap command with the cell's current BindingContext cast to
        /// T. With no subscriber the tap does nothing.
        /// </summary>
        public event SimpleAssignmentContext.AsyncDelegate<T> OnActionTapped;
        #endregion
        #region Properties
        /// <summary>
        /// Returns the parent's IsEnabled when the parent is a VisualElement. It returns true when
        /// there is no parent or the parent is some other element, so such a cell accepts taps.
        /// </summary>
        bool IsParentEnabled
        {
            get
            {
                if (Parent != null && Parent is VisualElement e)
                {
                    return e.IsEnabled;
                }
                return true;
            }
        }
        #endregion
        public SimpleAssignmentCell()
        {
            // Bold large title in the highlight colour, bound through the nested path
            // assignment.project.title, so it reads the project of the context's assignment.
            CustomLabel assignmentNameLabel = new CustomLabel(UI.Styles.LabelBoldLarge)
            {
                TextColor = UI.Highlight,
            };
            assignmentNameLabel.SetBinding(Label.TextProperty,
               new Xamarin.Forms.Binding("assignment.project.title"));

            // Reward text is white so it reads against the highlight-coloured badge that contains
            // it.
            CustomLabel assignmentRewardLabel = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                TextColor = UI.White,
            };
            assignmentRewardLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.reward_string"));

            // Badge anchored top-right with a minimum width request of 130, so short reward
            // strings still produce a badge of consistent width.
            StackLayout assignmentRewardStack = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Vertical,
                MinimumWidthRequest = 130,
                BackgroundColor = UI.Highlight,
                Children = { assignmentRewardLabel },
            };
            // Visibility is bound on the badge stack rather than the label, so the highlight
            // background and padding follow the reward value together with the text.
            assignmentRewardStack.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.reward_string", converter: new VisibilityConverter()));

            // One auto-height row and two columns: the star column takes all width the auto column
            // leaves, and the auto column is sized to the reward badge. For example, with a
            // 130-wide badge on a 360-wide cell the title column gets the remaining 230.
            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) },
                },
                Children =
                {
                    new StackLayout
                    {
                        // This title stack is added without a position, so the grid places it in
                        // column 0, row 0. The badge entry below uses the (view, left, top) form
                        // to land in column 1, row 0.
                        Spacing = 0,
                        Padding = new Thickness(10, 0),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children = { assignmentNameLabel },
                    },
                    { assignmentRewardStack, 1, 0 },
                },
            };

            #region Place info

            // Place name always stays visible. Address and location below also bind IsVisible to
            // their own values.
            CustomLabel assignmentPlaceNameLabel = new CustomLabel(UI.Styles.LabelBoldCondensedMedium);
            assignmentPlaceNameLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.place.name"));

            // Tail truncation keeps a long address to the width available instead of wrapping.
            CustomLabel assignmentPlaceAddressLabel = new CustomLabel(UI.Styles.LabelCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            assignmentPlaceAddressLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.place.address"));
            assignmentPlaceAddressLabel.SetBinding(IsVisibleProperty,
               new Xamarin.Forms.Binding("assignment.place.address", converter: new VisibilityConverter()));

            CustomLabel assignmentPlaceLocationLabel = new CustomLabel(UI.Styles.LabelSmall);
            assignmentPlaceLocationLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.place.location"));
            assignmentPlaceLocationLabel.SetBinding(IsVisibleProperty,
               new Xamarin.Forms.Binding("assignment.place.location", converter: new VisibilityConverter()));
            #endregion

            #region Assignment
            // Unlike most rows, the status string is read from the context itself rather than from
            // its assignment.
            CustomLabel assignmentStatusLabel = new CustomLabel(UI.Styles.LabelCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            assignmentStatusLabel.SetBinding(Label.TextProperty,
                    new Xamarin.Forms.Binding("assignment_status_string"));
            assignmentStatusLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment_status_string", converter: new VisibilityConverter()));

            CustomLabel assignmentProjectShortDescriptionLabel = new CustomLabel(UI.Styles.LabelMedium);
            // The description label sits in a padded ContentView. Visibility is bound on the
            // wrapper at the binding below, so its padding disappears along with the text.
            ContentView assignmentProjectShortDescriptionView = new ContentView
            {
                Padding = new Thickness(6, 6, 6, 8),
                Content = assignmentProjectShortDescriptionLabel,
            };
            assignmentProjectShortDescriptionLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.project.truncated_short_description"));
            assignmentProjectShortDescriptionView.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.project.truncated_short_description", converter: new VisibilityConverter()));

            // Recurring message in dark green, filling the row width with text aligned to the
            // start.
            CustomLabel recurringMessageLabel = new CustomLabel(UI.Styles.LabelBoldDemiMedium)
            {
                TextColor = UI.DarkGreen,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
            };
            recurringMessageLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.recurring_message"));
            recurringMessageLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.recurring_message", converter: new VisibilityConverter()));


            // Shows the shipping status next to the fixed icon and "Shipment Required" text in the
            // same horizontal row.
            CustomLabel shipmentStatusLabel = new CustomLabel(UI.Styles.LabelPlaceStatus)
            {
                TextColor = UI.Highlight,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            shipmentStatusLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.shipping_status_display_string", converter: new VisibilityConverter()));
            shipmentStatusLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.shipping_status_display_string"));

            // Horizontal row: a 14x14 icon, a fixed caption, then the bound status label, spaced 6
            // apart.
            StackLayout shipmentStatusStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 6,
                Padding = 0,
                Children =
                {
                    new Image {
                        Source = ImageSource.FromFile("shipment_icon.png"), 
                        HeightRequest = 14,
                        WidthRequest = 14,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                    },
                    new CustomLabel(UI.Styles.LabelPlaceStatus)
                    {
                        TextColor = UI.Highlight,
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 12,
                        Text = "Shipment Required"
                    },
                    shipmentStatusLabel,
                }
            };
            // The whole row binds visibility to the same shipping status path as its label, so the
            // icon and fixed caption disappear together with the status.
            shipmentStatusStack.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.shipping_status_display_string", converter: new VisibilityConverter()));

            // Word wrap, unlike the truncated rows, lets the slot confirmation message span
            // several lines.
            CustomLabel assignmentNextShiftTimeLabel = new CustomLabel(UI.Styles.LabelCondensedMedium)
            {
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = UI.Highlight,
            };
            assignmentNextShiftTimeLabel.SetBinding(Label.TextProperty,
                    new Xamarin.Forms.Binding("assignment.slot_confirmation_message"));
            assignmentNextShiftTimeLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.slot_confirmation_message", converter: new VisibilityConverter()));

            // Confirmation start time is truncated to a single line. The arrival message below
            // wraps instead.
            CustomLabel confirmationTimeLabel = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = UI.Highlight,
            };
            confirmationTimeLabel.SetBinding(Label.TextProperty,
                    new Xamarin.Forms.Binding("assignment.confirmation_start_time_string"));
            confirmationTimeLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.confirmation_start_time_string", converter: new VisibilityConverter()));

            CustomLabel assignmentConfirmationArrivalLabel = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = UI.Highlight,
            };
            assignmentConfirmationArrivalLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.slot_confirmation_arrival_message"));
            assignmentConfirmationArrivalLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.slot_confirmation_arrival_message", converter: new VisibilityConverter()));

            // Completion time row, last in the detail stack. It is tail-truncated and shown only
            // per its own value.
            CustomLabel assignmentCompleteTimeLabel = new CustomLabel(UI.Styles.LabelCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            assignmentCompleteTimeLabel.SetBinding(Label.TextProperty,
                new Xamarin.Forms.Binding("assignment.complete_time_string"));
            assignmentCompleteTimeLabel.SetBinding(IsVisibleProperty,
                new Xamarin.Forms.Binding("assignment.complete_time_string", converter: new VisibilityConverter()));

            #endregion

            // The literal text is only a placeholder, replaced by the action_title binding once a
            // BindingContext is set. Style is assigned after construction, and text colour comes
            // from action_color on the context.
            CustomLabel assignmentActionTitleLabel = new CustomLabel(NamedSize.Medium)
            {
                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "{title}",
            };
            assignmentActionTitleLabel.SetBinding(Label.TextColorProperty, new Xamarin.Forms.Binding("action_color"));
            assignmentActionTitleLabel.SetBinding(Label.TextProperty, new Xamarin.Forms.Binding("action_title"));
            // The title label and its enclosing action stack both bind visibility to action_title,
            // so the whole action area follows that value.
            assignmentActionTitleLabel.SetBinding(IsVisibleProperty, new Xamarin.Forms.Binding("action_title", converter: new VisibilityConverter()));
            // Disclosure arrow shown beside the action title.
            Image assignmentActionDisclosureIndicator = new Image
            {
                Source = ImageSource.FromFile("disclosure.png"),
                HeightRequest = 12,
                WidthRequest = 12,
                Aspect = Aspect.AspectFit,
            };
            // Bound straight to has_selectable_action with no converter, so the arrow appears only
            // for selectable actions.
            assignmentActionDisclosureIndicator.SetBinding(IsVisibleProperty, "has_selectable_action");

            // Action area, padded 20 horizontally and 15 vertically, with the title and arrow
            // centred in an inner horizontal stack.
            StackLayout assignmentActionStack = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(20, 15),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = 0,
                        Spacing = 4,
                        Children =
                        {
                            assignmentActionTitleLabel,
                            assignmentActionDisclosureIndicator,
                        },
                    }
                },
            };

            assignmentActionStack.SetBinding(IsVisibleProperty, new Xamarin.Forms.Binding("action_title", converter: new VisibilityConverter()));
            // Enablement follows has_selectable_action, while the tap command below separately
            // checks has_action and the parent's state. Keep both in mind when changing which
            // actions respond.
            assignmentActionStack.SetBinding(VisualElement.IsEnabledProperty, new Xamarin.Forms.Binding("has_selectable_action"));
            assignmentActionStack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Nothing happens when the BindingContext is null or not a T, when has_action
                    // is false, or when the parent element is disabled. Otherwise the event
                    // receives the typed context.
                    if (BindingContext is T context && context.has_action && IsParentEnabled)
                    {
                        OnActionTapped?.Invoke(context);
                    }
                })
            });

            // Smaller grey accent line above the info text. Its text and colour both bind to
            // context-level properties: info_accent_text and info_accent_text_color.
            CustomLabel assignmentInfoAccentLabel = new CustomLabel(NamedSize.Medium)
            {
                Style = UI.Styles.LabelCondensedSmall,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.PlaceholderGrey,
                Text = "{info_accent_text}"
            };
            assignmentInfoAccentLabel.SetBinding(Label.TextProperty, new Xamarin.Forms.Binding("info_accent_text"));
            assignmentInfoAccentLabel.SetBinding(Label.TextColorProperty, new Xamarin.Forms.Binding("info_accent_text_color"));
            assignmentInfoAccentLabel.SetBinding(IsVisibleProperty, new Xamarin.Forms.Binding("info_accent_text", converter: new VisibilityConverter()));

            // Main info text, with its colour bound to info_text_color. Each label hides itself
            // per its own text value.
            CustomLabel assignmentInfoLabel = new CustomLabel(NamedSize.Medium)
            {
                Style = UI.Styles.LabelCondensedMedium,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "{info_text}"
            };
            assignmentInfoLabel.SetBinding(Label.TextProperty, new Xamarin.Forms.Binding("info_text"));
            assignmentInfoLabel.SetBinding(Label.TextColorProperty, new Xamarin.Forms.Binding("info_text_color"));
            assignmentInfoLabel.SetBinding(IsVisibleProperty, new Xamarin.Forms.Binding("info_text", converter: new VisibilityConverter()));

            // Info column on the left of the bottom row. It has 10 padding on every side and
            // stacks the accent line above the info text.
            StackLayout assignmentInfoStack = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    assignmentInfoAccentLabel,
                    assignmentInfoLabel,
                },
            };
            // Visibility comes from has_info directly, independent of the individual labels' own
            // visibility bindings.
            assignmentInfoStack.SetBinding(IsVisibleProperty, "has_info");

            // Vertical divider between the info and action areas. It binds to the same has_info
            // flag, so it is hidden together with the info stack.
            BoxView infoBoxView = new BoxView()
            {
                Style = UI.Styles.BorderLightV,
            };
            infoBoxView.SetBinding(IsVisibleProperty, "has_info");

            // The nested "View = { ... }" initializer sets properties on the StackLayout the
            // CardView's View getter returns rather than assigning a new one. Child order sets
            // top-to-bottom order: header grid, detail rows, horizontal border, then the info and
            // action row.
            View = new CardView<StackLayout>()
            {
                View =
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = 0,
                    Spacing = 0,
                    Children =
                    {
                        grid,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            VerticalOptions = LayoutOptions.StartAndExpand,
                            Padding = new Thickness(10,2,10,4),
                            Spacing = 0,
                            Children =
                            {
                                assignmentPlaceNameLabel,
                                assignmentPlaceAddressLabel,
                                assignmentPlaceLocationLabel,
                                assignmentStatusLabel,
                                recurringMessageLabel,
                                shipmentStatusStack,
                                assignmentProjectShortDescriptionView,
                                assignmentNextShiftTimeLabel,
                                confirmationTimeLabel,
                                assignmentConfirmationArrivalLabel,
                                assignmentCompleteTimeLabel,
                            },
                        },
                        new BoxView()
                        {
                            Style = UI.Styles.BorderLightH,
                        },
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = 0,
                            Spacing = 0,
                            Children =
                            {
                                assignmentInfoStack,
                                infoBoxView,
                                assignmentActionStack,
                            },
                        },
                    },
                },
            };
        }
    }
}
