/*
 * A Xamarin.Forms list cell that renders one PlaceContext: place name, reward badge, address and
 * distance, two countdown labels, an info and action strip, a list of assignment slot views, and a
 * footer that expands or collapses that list. The constructor builds the whole view tree once and
 * binds most of it to property paths on the binding context. Two BindingContextChanged handlers
 * then run in subscription order: the first sets timer visibility and calls UpdateTime, the second
 * calls UpdateAssignmentSlots to reuse, attach or detach slot views. Taps on the action strip and
 * the slot views raise OnActionTapped or OnInfoTapped with the context, but only while the parent
 * element is enabled.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
    public class PlaceCell : ViewCell
    {
        /// <summary>
        /// Kept as fields because timeRemaining is updated in code by UpdateTime rather than by a
        /// binding; distance is configured only in the constructor.
        /// </summary>
        CustomLabel timeRemaining, distance;
        /// <summary>
        /// Starts empty and is filled only by UpdateAssignmentSlots; UpdateAssignmentSlots returns
        /// early while this is still null.
        /// </summary>
        StackLayout slotContainer;
        /// <summary>
        /// Created on first use and only ever grows. Index i holds the view for slot i, and that
        /// view is reused across context changes. A view can stay in this list while detached from
        /// slotContainer, which is why attach and detach checks use Parent.
        /// </summary>
        List<AssignmentSlotView> slotViews;
        /// <summary>
        /// Like timeRemaining, its text and colour come from UpdateTime and its visibility from the
        /// BindingContextChanged handler, not from bindings.
        /// </summary>
        CustomLabel assignmentInProgresstimer;

        /// <summary>
        /// Raised with the cell's PlaceContext from the action strip, and from a slot view when its
        /// handler reports an action.
        /// </summary>
        public event PlaceContext.AsyncDelegate OnActionTapped;
        /// <summary>
        /// Raised only from slot views, when their handler reports a non-action tap.
        /// </summary>
        public event PlaceContext.AsyncDelegate OnInfoTapped;
        
        /// <summary>
        /// Gates every tap handler, so disabling the containing element blocks taps from this cell.
        /// It returns true when there is no parent or when the parent is not a VisualElement.
        /// </summary>
        bool IsParentEnabled
        {
            get {
                if (this.Parent != null) {
                    VisualElement parent = this.Parent as VisualElement;
                    if (parent != null) {
                        return parent.IsEnabled;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Chains to the main constructor with distance shown; the optional parameter there means
        /// both overloads behave the same for a plain new PlaceCell().
        /// </summary>
        public PlaceCell() : this(true)
        {
        }

        /// <summary>
        /// showDistance only sets the distance label's initial IsVisible; the binding set later on
        /// the same property targets that value too.
        /// </summary>
        public PlaceCell(bool showDistance = true)
        {
            CustomLabel placeName = new CustomLabel(UI.Styles.LabelPlaceName);
            // Binding paths are relative to the cell's BindingContext, which the code elsewhere
            // treats as a PlaceContext.
            placeName.SetBinding(Label.TextProperty, "place.location_name");

            CustomLabel rewardLabel = new CustomLabel(UI.Styles.LabelBoldMedium) {
                TextColor = UI.White
            };
            // The reward text sits next to an optional hourly icon inside the badge.
            rewardLabel.SetBinding(Label.TextProperty, "survey_place.reward_string");

            Image hourlyIcon = new Image() {
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 16,
                WidthRequest = 16,
                Source = "hourly_icon.png"
            };
            // The hourly icon is visible only when the survey place reports an hourly reward.
            hourlyIcon.SetBinding(VisualElement.IsVisibleProperty, "survey_place.has_hourly_reward");

            // The reward badge sits at the right end of topBar. Its MinimumWidthRequest of 130
            // keeps it wide while the name column expands.
            StackLayout reward = new StackLayout() {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(8, 4),
                    MinimumWidthRequest = 130,
                    BackgroundColor = UI.Highlight
                    , Spacing = 0
            };
            reward.Children.Add(new StackLayout(){
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children = {
                    rewardLabel,
                    hourlyIcon
                }
            });
            // The badge's visibility comes from the reward string through VisibilityConverter, not
            // from a separate bool property.
            reward.SetBinding(VisualElement.IsVisibleProperty, "survey_place.reward_string", converter: new VisibilityConverter());

            CustomLabel specialOffer = new CustomLabel(NamedSize.Medium) {
                Text = "Special Offer",
                VerticalOptions = LayoutOptions.Start,
                Style = UI.Styles.LabelBoldSmall,
                TextColor = UI.DarkGreen,
                HorizontalOptions = LayoutOptions.Start
            };
            // The special offer tag sits above the place name in the same column.
            specialOffer.SetBinding(VisualElement.IsVisibleProperty, "survey_place.is_special_offer");

            // A horizontal bar: the name column fills the space on the left and the reward badge
            // takes the right.
            StackLayout topBar = new StackLayout(){
                Orientation = StackOrientation.Horizontal
                , HorizontalOptions = LayoutOptions.FillAndExpand
                , VerticalOptions = LayoutOptions.CenterAndExpand
                ,Padding = new Thickness(0,5,0,0), Spacing = 0
            };
            topBar.Children.Add(new StackLayout(){
                Padding = new Thickness(10,0)
                , VerticalOptions = LayoutOptions.CenterAndExpand
                , HorizontalOptions = LayoutOptions.FillAndExpand
                , Orientation = StackOrientation.Vertical
                , Spacing = 0
                , Children = {
                    specialOffer, placeName
                }
            });
            topBar.Children.Add(reward);

            CustomLabel shipmentTypeName = new CustomLabel(UI.Styles.LabelBoldSmall) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = UI.Highlight,
                LineBreakMode = LineBreakMode.TailTruncation,
                MinimumWidthRequest = 60
            };
            // The same shift_title path drives both the text and, through the converter, the
            // visibility.
            shipmentTypeName.SetBinding(Label.TextProperty, "survey_place.shift_title");
            shipmentTypeName.SetBinding(VisualElement.IsVisibleProperty, "survey_place.shift_title", converter: new VisibilityConverter());

            CustomLabel address = new CustomLabel(UI.Styles.LabelCondensedMedium);
            address.SetBinding(Label.TextProperty, "place.address");

            CustomLabel location = new CustomLabel(UI.Styles.LabelSmall);
            location.SetBinding(Label.TextProperty, "place.location");

            // This label has no bindings. Its text is set in UpdateTime, and it is shown only when
            // the place is assigned and has an expiration.
            timeRemaining = new CustomLabel(UI.Styles.LabelPlaceTime) {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            assignmentInProgresstimer = new CustomLabel(UI.Styles.LabelPlaceTime) {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            // The fixed width minimum and NoWrap keep the distance on one line.
            distance = new CustomLabel(UI.Styles.LabelBoldSmall) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = showDistance,
                LineBreakMode = LineBreakMode.NoWrap,
                MinimumWidthRequest = 60
            };
            // Visibility, text and colour all come from survey_place, so distance presentation is
            // decided by the model.
            distance.SetBinding(Label.IsVisibleProperty, "survey_place.should_show_distance");
            distance.SetBinding(Label.TextProperty, "survey_place.new_or_distance_string");
            distance.SetBinding(Label.TextColorProperty, "survey_place.new_or_distance_color");

            // Registered before OnContextChanged, so timer visibility is set before the slots are
            // rebuilt. When the new context has no place, both timer labels keep the visibility
            // that an earlier context gave them.
            BindingContextChanged += (sender, e) =>
            {
                var context = BindingContext as PlaceContext;
                var place = context?.place;
                if (place != null)
                {
                    // Both conditions must hold; for example, is_assigned true with has_expiration
                    // false hides the countdown.
                    timeRemaining.IsVisible = place.assignment_non_null.is_assigned && place.has_expiration;
                    // The in-progress timer shows only for a timed assignment whose time limit has
                    // started.
                    assignmentInProgresstimer.IsVisible = place.assignment_non_null.is_assignment_timed && place.assignment_non_null.assignment_time_limit_started;
                }
                // Called even when place is null; UpdateTime then leaves the labels alone unless
                // survey_place.place is present.
                UpdateTime();
            };

            CustomLabel startTime = new CustomLabel(UI.Styles.LabelPlaceAddress) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            startTime.SetBinding(Label.TextProperty, "place.start_time_date_string");
            // The start time is hidden through the converter, keyed on its own string.
            startTime.SetBinding(CustomLabel.IsVisibleProperty, "place.start_time_date_string", converter: new VisibilityConverter());

            CustomLabel visitTimes = new CustomLabel(UI.Styles.LabelPlaceAddress) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap
            };
            visitTimes.SetBinding(Label.TextProperty, "survey.today_allowed_visit_times_string");
            // Unlike its neighbours, visibility here uses a separate bool property instead of a
            // converter on the text.
            visitTimes.SetBinding(CustomLabel.IsVisibleProperty, "should_show_visit_time_constraints");

            CustomLabel extraMessage = new CustomLabel(UI.Styles.LabelBoldDemiMedium) {
                TextColor = UI.DarkGreen,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };
            extraMessage.SetBinding(Label.TextProperty, "place_message");
            // extraMessage is shown through the converter, keyed on place_message.
            extraMessage.SetBinding(CustomLabel.IsVisibleProperty, "place_message", converter: new VisibilityConverter());

            // The left part of the bottom strip: an accent line above an info line, each hidden by
            // its own converter, with the whole block bound to has_info.
            StackLayout placeInfo = new StackLayout() {
                Orientation = StackOrientation.Vertical
                , Spacing = 0, Padding = new Thickness(10,10)
                , VerticalOptions = LayoutOptions.CenterAndExpand
                , HorizontalOptions = LayoutOptions.FillAndExpand
                , Children = {
                    new CustomLabel(NamedSize.Medium){
                        // The literal Text is replaced by the TextProperty binding chained just
                        // after it.
                        Style = UI.Styles.LabelCondensedSmall,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = UI.PlaceholderGrey,
                        Text = "{info_accent_text}"
                    }.SetBinding(Label.TextProperty, "info_accent_text")
                    .SetBinding(Label.TextColorProperty, "info_accent_text_color")
                    .SetBinding(CustomLabel.IsVisibleProperty, "info_accent_text", converter: new VisibilityConverter()),
                    new CustomLabel(NamedSize.Medium){
                        Style = UI.Styles.LabelCondensedMedium,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = "{info_text}"
                    }.SetBinding(Label.TextProperty, "info_text")
                    .SetBinding(Label.TextColorProperty, "info_text_color")
                    .SetBinding(CustomLabel.IsVisibleProperty, "info_text", converter: new VisibilityConverter()),
                }
            };
            placeInfo.SetBinding(CustomLabel.IsVisibleProperty, "has_info");

            // A vertical divider between the info block and the action area; it shares the
            // has_info flag with placeInfo.
            BoxView infoBottomBorderView = new BoxView
            {
                Style = UI.Styles.BorderLightV
            }
            .SetBinding(CustomLabel.IsVisibleProperty, "has_info");

            // The action area: a title with a disclosure arrow, and a subtitle, both coloured by
            // action_color.
            StackLayout buttonContainer = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(20,15),
                Spacing = 0,
                Children = {
                    new StackLayout() {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(0),
                        Spacing = 4,
                        Children = {
                            new CustomLabel(NamedSize.Medium) {
                                Style = UI.Styles.LabelCondensedLarge,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalTextAlignment = TextAlignment.Center,
                                HorizontalTextAlignment = TextAlignment.Center,
                                Text = "{title}",
                            }.SetBinding(CustomLabel.TextColorProperty, "action_color")
                            .SetBinding(CustomLabel.TextProperty, "action_title")
                            .SetBinding(CustomLabel.IsVisibleProperty, "action_title", converter: new VisibilityConverter()),
                            new Image() {
                                Source = ImageSource.FromFile("disclosure.png"),
                                HeightRequest = 12,
                                WidthRequest = 12,
                                Aspect = Aspect.AspectFit
                            }.SetBinding(Image.IsVisibleProperty, "has_selectable_action")
                        }
                    },
                    new CustomLabel(NamedSize.Medium) {
                        Style = UI.Styles.LabelCondensedSmall,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        Text = "{subtitle}",
                    }.SetBinding(CustomLabel.TextColorProperty, "action_color")
                    .SetBinding(CustomLabel.TextProperty, "action_subtitle")
                    .SetBinding(CustomLabel.IsVisibleProperty, "action_subtitle", converter: new VisibilityConverter())
                }
            };
            buttonContainer.SetBinding(CustomLabel.IsVisibleProperty, "has_action");
            // Visibility follows has_action, but being enabled follows has_selectable_action; the
            // disclosure arrow uses the same selectable flag.
            buttonContainer.SetBinding(CustomLabel.IsEnabledProperty, "has_selectable_action");
            buttonContainer.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    var context = BindingContext as PlaceContext;
                    // The handler rechecks has_action at tap time and drops the tap when the
                    // parent is disabled.
                    if (context != null && context.has_action && IsParentEnabled)
                    {
                        OnActionTapped?.Invoke(context);
                    }
                })
            });

            // Shown through InverseBoolConverter on has_assignment_slots, while slotContainer
            // binds the same flag directly, so one flag switches between the two areas.
            StackLayout bottomInfoContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Spacing = 0,
                Children = {
                    new BoxView {
                        Style = UI.Styles.BorderLightH
                    },
                    new StackLayout {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0),
                        Spacing = 0,
                        Children = {
                            placeInfo,
                            infoBottomBorderView,
                            buttonContainer
                        }
                    }
                }
            }
            .SetBinding(CustomLabel.IsVisibleProperty, "has_assignment_slots", converter: new InverseBoolConverter());

            // Visibility follows has_assignment_slots. Children are added and removed only in
            // UpdateAssignmentSlots, never by bindings.
            slotContainer = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Spacing = 0
            }
            .SetBinding(CustomLabel.IsVisibleProperty, "has_assignment_slots");

            // A tappable footer whose title and icon come from the context. It is both visible and
            // enabled only when has_footer is set.
            StackLayout footer = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Spacing = 0,
                Children = {
                    new BoxView {
                        Style = UI.Styles.BorderLightH
                    },
                    new StackLayout() {
                        Padding = new Thickness(20,15),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Spacing = 0,
                        Children = {
                            new StackLayout() {
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                                Orientation = StackOrientation.Horizontal,
                                Padding = new Thickness(0),
                                Spacing = 4,
                                Children = {
                                    new CustomLabel(NamedSize.Medium) {
                                        Style = UI.Styles.LabelCondensedMedium,
                                        TextColor = UI.PlaceholderGrey,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        VerticalTextAlignment = TextAlignment.Center,
                                        HorizontalTextAlignment = TextAlignment.Center
                                    }.SetBinding(CustomLabel.TextProperty, "footer_title"),
                                    new Image() {
                                        HeightRequest = 14,
                                        WidthRequest = 14,
                                        Aspect = Aspect.AspectFit
                                    }.SetBinding(Image.SourceProperty, "footer_image_source")
                                }
                            }
                        }
                    }
                }
            }
            .SetBinding(VisualElement.IsVisibleProperty, "has_footer")
            .SetBinding(VisualElement.IsEnabledProperty, "has_footer");

            footer.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    var context = BindingContext as PlaceContext;
                    // The tap needs a survey_place; it does not check has_footer, since the footer
                    // is disabled without one.
                    if (context?.survey_place != null && IsParentEnabled)
                    {
                        // Changing the flag alone does not redraw the slots, so
                        // UpdateAssignmentSlots is called directly to attach or detach the views
                        // past the collapse limit.
                        context.is_slots_expanded = !context.is_slots_expanded;
                        UpdateAssignmentSlots();
                    }
                })
            });

            // A row with an icon and a green label; the label's literal text is replaced by the
            // shipment_required_string binding.
            StackLayout shipmentRequiredContainer = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 6,
                Padding = new Thickness(0),
                Children =
                {
                    new Image()
                    {
                        Source = ImageSource.FromFile("shipment_icon.png"),
                        Aspect = Aspect.AspectFit,
                        HeightRequest = 14,
                        WidthRequest = 14,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new CustomLabel(UI.Styles.LabelPlaceStatus)
                    {
                        TextColor = UI.Green,
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Text = "Shipment Required",
                    }.SetBinding(CustomLabel.TextProperty, "shipment_required_string")
                }
            }
            .SetBinding(VisualElement.IsVisibleProperty, "show_shipment_required");

            // Child order here is the on-screen order.
            StackLayout innerSurveyCell = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10,3,10,8),
                Spacing = 2,
                Children = {
                    shipmentTypeName,
                    address,
                    location,
                    distance,
                    timeRemaining,
                    assignmentInProgresstimer,
                    visitTimes,
                    extraMessage,
                    shipmentRequiredContainer
                }
            };

            // The outer layout puts vertical borders on the left and right around an inner column.
            // That column opens and closes with horizontal borders and places topBar, details, the
            // bottom strip or slots, and the footer in between.
            StackLayout cell = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 0, 10, 20),
                Spacing = 0,
                Children = {
                    new BoxView {
                        Style = UI.Styles.BorderLightV
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0),
                        Spacing = 0,
                        Children = {
                            new BoxView {
                                Style = UI.Styles.BorderLightH
                            },
                            topBar,
                            innerSurveyCell,
                            bottomInfoContainer,
                            slotContainer,
                            footer,
                            new BoxView {
                                HeightRequest = 2,
                                Style = UI.Styles.BorderLightH
                            }
                        }
                    },
                    new BoxView {
                        Style = UI.Styles.BorderLightV
                    }
                }
            };

            View = cell;
            // Subscribed after the timer handler in the constructor, so slot views are updated
            // after timer visibility on each context change.
            this.BindingContextChanged += this.OnContextChanged;
        }

        private void OnContextChanged(object sender, EventArgs e)
        {
            // A context change is the only automatic trigger for the slot update; the footer tap
            // is the other caller.
            UpdateAssignmentSlots();
        }

        /// <summary>
        /// Reconciles slotViews against context.assignment_slots. Views are reused by index,
        /// created when there are more slots than views, and detached when their slot is missing or
        /// collapsed. It returns early when there is no context or no slots, leaving any earlier
        /// slot views in slotContainer, which is hidden through its has_assignment_slots binding.
        /// </summary>
        private void UpdateAssignmentSlots()
        {
            var context = BindingContext as PlaceContext;
            if (context == null || !context.has_assignment_slots || slotContainer == null)
            {
                return;
            }
            // Created on the first call that gets past the early return.
            slotViews = slotViews ?? new List<AssignmentSlotView>();
            List<AssignmentSlotModel> slots = context.assignment_slots;
            int slotCount = slots.Count;
            int currentChildrenCount = slotViews.Count;
            // The loop runs to the larger count so leftover views from a longer earlier list get a
            // null model and are detached. For example, with 5 views and 2 slots, indexes 2 to 4
            // get null and are removed.
            for (int i = 0; i < Math.Max(currentChildrenCount, slotCount); i++)
            {
                AssignmentSlotView slotView = null;
                bool isNew = false;
                // Create new view if needed.
                if (i >= slotViews.Count)
                {
                    // Each new view gets a handler that mirrors the action-strip tap: it is
                    // ignored for a null context or a disabled parent, and otherwise sends
                    // isAction true to OnActionTapped and false to OnInfoTapped.
                    slotViews.Add(new AssignmentSlotView()
                    {
                        inputHandler = (SurveyPlaceContext surveyPlaceContext, bool isAction) =>
                        {
                            if (surveyPlaceContext != null && IsParentEnabled)
                            {
                                if (isAction)
                                {
                                    OnActionTapped?.Invoke((PlaceContext)surveyPlaceContext);
                                } else
                                {
                                    OnInfoTapped?.Invoke((PlaceContext)surveyPlaceContext);
                                }
                            }
                        }
                    });
                    // isNew forces SetSlotContext below even when the model matches the view's
                    // initial SlotContext, so every new view is set up once.
                    isNew = true;
                }
                slotView = slotViews[i];
                AssignmentSlotModel model = null;
                // Indexes past the slot count keep a null model, which marks the view for
                // detaching.
                if (slots.Count > i)
                {
                    model = slots[i];
                }

                // Except on iOS, a collapsed list shows only the first three slots: i + 1 > 3
                // holds from index 3 up. With 5 slots collapsed, indexes 0 to 2 stay and 3 and 4
                // are detached; expanding through the footer reattaches them.
                if (!App.IsIos && !context.is_slots_expanded && i + 1 > 3)
                {
                    model = null;
                }

                // Views whose SlotContext already equals the chosen model are skipped, so
                // unchanged slots are not reset.
                if (isNew || slotView.SlotContext != model)
                {
                    // The cell's context is passed along with the slot model, including when the
                    // model is null.
                    slotView.SetSlotContext(model, context);

                    // A view is attached only if it has no parent, which avoids adding the same
                    // view twice.
                    if (model != null && slotView.Parent == null)
                    {
                        slotContainer.Children.Add(slotView);
                    }
                    // A view is detached only if slotContainer is its parent.
                    if (model == null && slotView.Parent == slotContainer)
                    {
                        slotContainer.Children.Remove(slotView);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the countdown text and colours from survey_place.place into the two timer labels.
        /// It is public so the labels can be refreshed without a new binding context. When that
        /// place is null, nothing changes.
        /// </summary>
        public void UpdateTime()
        {
            PlaceModel place = (BindingContext as PlaceContext)?.survey_place?.place;
            if (place != null)
            {
                timeRemaining.Text = place.assigned_time_remaining_string;
                timeRemaining.TextColor = place.assigned_time_color;
                assignmentInProgresstimer.Text = place.assignment_in_progress_time_remaining_string;
                assignmentInProgresstimer.TextColor = place.assignment_in_progress_time_remaining_color;
            }
        }
    }
}
