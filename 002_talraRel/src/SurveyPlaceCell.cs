/*
 * Builds a list cell that shows one survey place: a title and reward header, a column of detail
 * lines, an info and action strip or a list of assignment slots, and a footer that expands or
 * collapses those slots. The constructor creates every view and binds it to a SurveyPlaceContext
 * set as BindingContext. Paths starting with "survey_place." read through that context's
 * survey_place; the others read flags on the context itself. When the context changes, two
 * handlers run in the order they were added. The first sets the timer labels' visibility and calls
 * UpdateTime. The second rebuilds the slot views through UpdateAssignmentSlots, which reuses a
 * growing list of AssignmentSlotView instances. Taps on the action panel or on a slot raise
 * OnActionTapped or OnInfoTapped, but only while the parent element is enabled.
 */
using System;
using System.Collections.Generic;
using Survey;
using Xamarin.Forms;

namespace talraRel
{
    public class SurveyPlaceCell : ViewCell
    {
        /// <summary>
        /// Public so outside code can reach the "Updating" row, an icon and a label shown while the
        /// bound survey has update_available set.
        /// </summary>
        public StackLayout updatingNotice;
        /// <summary>
        /// Its text and colour are set in code by UpdateTime, not by a binding, so they change only
        /// when UpdateTime runs.
        /// </summary>
        CustomLabel timeRemaining;
        CustomLabel distance;
        /// <summary>
        /// Holds the AssignmentSlotView children that UpdateAssignmentSlots adds and removes; it is
        /// assigned in the constructor before the context-changed handler that uses it is attached.
        /// </summary>
        private StackLayout slotContainer;
        /// <summary>
        /// Created on the first UpdateAssignmentSlots pass that has slots, then only ever grows. A
        /// view whose slot disappears stays in this list for reuse and is only taken out of
        /// slotContainer.
        /// </summary>
        private List<AssignmentSlotView> slotViews = null;
        /// <summary>
        /// Like timeRemaining, its text and colour come from UpdateTime rather than from a binding.
        /// </summary>
        CustomLabel assignmentInProgresstimer;

        /// <summary>
        /// Raised with the current context when the action panel is tapped, or when a slot view
        /// reports an action input.
        /// </summary>
        public event SurveyPlaceContext.AsyncDelegate OnActionTapped;
        /// <summary>
        /// Raised only from slot views, when their input handler reports a non-action (info) input.
        /// </summary>
        public event SurveyPlaceContext.AsyncDelegate OnInfoTapped;

        /// <summary>
        /// True when the parent is not a VisualElement, null included, so a detached cell still
        /// accepts taps.
        /// </summary>
        private bool IsParentEnabled => Parent is VisualElement visualElement ? visualElement.IsEnabled : true;


        /// <summary>
        /// Chains to the main constructor with the distance label initially visible.
        /// </summary>
        public SurveyPlaceCell() : this(true)
        {

        }

        /// <summary>
        /// showDistance only sets the distance label's first IsVisible value. Once a context is
        /// bound, the should_show_distance binding added later controls it.
        /// </summary>
        public SurveyPlaceCell(bool showDistance = true)
        {
            updatingNotice = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                IsVisible = false,
                Spacing = 2,
                Padding = 0,
                Children = {
                    new Image
                    {
                        Source = ImageSource.FromFile("ic_file_download_black_36dp.png"),
                        HeightRequest = 17,
                        WidthRequest = 17,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new CustomLabel(style: UI.Styles.LabelPlaceStatus) {
                        TextColor = UI.Green,
                        HorizontalOptions = LayoutOptions.End,
                        HorizontalTextAlignment = TextAlignment.End,
                        VerticalTextAlignment = TextAlignment.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Text = "Updating"
                    },
              }
            };

            // The notice starts hidden and after that follows the survey's update_available flag.
            updatingNotice.SetBinding(VisualElement.IsVisibleProperty, "survey_place.survey.update_available");

            var title = new CustomLabel(style: UI.Styles.LabelBoldLarge)
            {
                TextColor = UI.Highlight
            };

            title.SetBinding(Label.TextProperty, new Binding("survey_place.survey.title"));

            var placeTitle = new CustomLabel(style: UI.Styles.LabelBoldExtraLarge)
            {
                TextColor = UI.Highlight
            };

            placeTitle.SetBinding(Label.TextProperty, new Binding("survey_place.custom_title"));
            // The text and the visibility both bind to custom_title, with visibility passed
            // through VisibilityConverter, so the label's presence follows the same value it
            // displays.
            placeTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.custom_title", converter: new VisibilityConverter()));
            // Word wrap lets a long place title grow the header row downward instead of being cut
            // off.
            placeTitle.LineBreakMode = LineBreakMode.WordWrap;

            var placeSubTitle = new CustomLabel(style: UI.Styles.LabelBoldMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };

            placeSubTitle.SetBinding(Label.TextProperty, new Binding("survey_place.custom_subtitle"));
            placeSubTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.custom_subtitle", converter: new VisibilityConverter()));

            var rewardString = new CustomLabel(style: UI.Styles.LabelBoldMedium)
            {
                TextColor = UI.White,
                VerticalOptions = LayoutOptions.Center
            };
            rewardString.SetBinding(Label.TextProperty, new Binding("survey_place.reward_string"));

            var hourlyIcon = new Image
            {
                HeightRequest = 16,
                WidthRequest = 16,
                Source = "hourly_icon.png",
                VerticalOptions = LayoutOptions.Center
            };
            // The hourly icon sits right of the reward text and appears only when
            // has_hourly_reward is true.
            hourlyIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.has_hourly_reward"));

            // The coloured reward box goes in the header grid's auto-width right column. Its
            // MinimumWidthRequest keeps it at least 130 units wide.
            var reward = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Vertical,
                MinimumWidthRequest = 130,
                BackgroundColor = UI.Highlight,
                Children = {
                    new StackLayout {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Children = {
                            rewardString,
                            hourlyIcon,
                        },
                    },
                },
            };

            // The whole reward box takes its visibility from reward_string through
            // VisibilityConverter, the same value the inner label shows.
            reward.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.reward_string", converter: new VisibilityConverter()));

            // One auto-height row with two columns. The star column takes the space left over for
            // the text stack, and the auto column sizes to the reward box.
            var topContainer = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                },
            };

            var specialOfferTag = new CustomLabel()
            {
                Text = "Special Offer",
                VerticalOptions = LayoutOptions.Start,
                Style = UI.Styles.LabelBoldSmall,
                TextColor = UI.DarkGreen,
                HorizontalOptions = LayoutOptions.Start
            };
            // The tag text is fixed. Only its visibility is bound, to is_special_offer.
            specialOfferTag.SetBinding(VisualElement.IsVisibleProperty, new Binding ("survey_place.is_special_offer"));

            // The text stack goes into column 0, row 0. Its children stack top to bottom: offer
            // tag, survey title, place title, updating notice.
            topContainer.Children.Add(new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 0),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    specialOfferTag,
                    title,
                    placeTitle,
                    updatingNotice,
                },
            }, 0, 0);

            // Column 1, row 0, so the reward box sits to the right of the text stack on the same
            // row.
            topContainer.Children.Add(reward, 1, 0);

            var timeString = new CustomLabel(style: UI.Styles.LabelBoldSmall)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = UI.Highlight,
                LineBreakMode = LineBreakMode.TailTruncation,
                MinimumWidthRequest = 60
            };

            // The shift title is cut off at the end rather than wrapped, so it stays on one line
            // in the detail column.
            timeString.SetBinding(Label.TextProperty, new Binding("survey_place.shift_title"));
            timeString.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.shift_title", converter: new VisibilityConverter()));

            var locationName = new CustomLabel(style: UI.Styles.LabelBoldCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            locationName.SetBinding(Label.TextProperty, new Binding("survey_place.place.location_name"));

            var address = new CustomLabel(style: UI.Styles.LabelCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            address.SetBinding(Label.TextProperty, new Binding("survey_place.place.address"));
            // The address, the location line and the status line all use
            // should_show_surveyplace_info for their visibility, so they appear and disappear
            // together.
            address.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_surveyplace_info"));

            var loc = new CustomLabel(style: UI.Styles.LabelSmall);
            loc.SetBinding(Label.TextProperty, new Binding("survey_place.place.location"));
            loc.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_surveyplace_info"));

            var dateString = new CustomLabel(style: UI.Styles.LabelSmall);
            // The converter wraps the formatted start date in a prefix. A value of "Mon 3" becomes
            // "Starts: Mon 3".
            dateString.SetBinding(Label.TextProperty, new Binding("survey_place.survey.start_default_date_formatted", converter: new TemplateConverter<string, string>((x) => string.Format("Starts: {0}", x))));
            // The visibility binding takes the whole survey_place object so its converter can
            // check several fields together. The date shows only when an assignment exists,
            // is_claiming is true and the formatted date is not empty.
            dateString.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place", converter: new TemplateConverter<SurveyPlace, bool>(
                (x) => x != null && x.assignment != null && x.assignment.is_claiming && !string.IsNullOrEmpty(x.survey.start_default_date_formatted))));


            var status = new CustomLabel(style: UI.Styles.LabelBoldDemiMedium)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = UI.Green,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // Both the text and the colour of the status line come from the place, through status
            // and status_color.
            status.SetBinding(Label.TextProperty, new Binding("survey_place.status"));
            status.SetBinding(Label.TextColorProperty, new Binding("survey_place.status_color"));
            status.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_surveyplace_info"));

            var visitTimeConstraints = new CustomLabel(style: UI.Styles.LabelMedium)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap
            };

            visitTimeConstraints.SetBinding(Label.TextProperty, new Binding("survey_place.survey.today_allowed_visit_times_string"));
            // This visibility path has no "survey_place." prefix, so it reads
            // should_show_visit_time_constraints from the context itself, while the text comes
            // from the survey.
            visitTimeConstraints.SetBinding(VisualElement.IsVisibleProperty, new Binding("should_show_visit_time_constraints"));

            timeRemaining = new CustomLabel(style: UI.Styles.LabelPlaceTime)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
            };

            // Visibility starts out bound to should_show_timer. The context-changed handler below
            // also sets it directly from the place.
            timeRemaining.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_timer"));

            // Registered before the second BindingContextChanged handler at the end of the
            // constructor, so it runs first. It uses assignmentInProgresstimer, which is only
            // assigned further down. That works because the handler cannot run until the context
            // changes after construction.
            this.BindingContextChanged += (sender, e) =>
            {
                var placeContext = BindingContext as SurveyPlaceContext;
                var surveyPlace = placeContext?.survey_place;
                // Without a place, the timers' visibility is left to their bindings, but the times
                // are still refreshed.
                if (surveyPlace != null && surveyPlace.place != null)
                {
                    var place = surveyPlace.place;
                    // The countdown shows only when the place's assignment is assigned and the
                    // place has an expiration.
                    timeRemaining.IsVisible = place.assignment_non_null.is_assigned && place.has_expiration;
                    assignmentInProgresstimer.IsVisible = surveyPlace.should_show_in_progress_timer;
                }
                // Called whether or not a place exists. UpdateTime does its own null checks.
                UpdateTime();
            };

            assignmentInProgresstimer = new CustomLabel(style: UI.Styles.LabelPlaceTime)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
            };

            // Bound to the same flag the handler above reads, should_show_in_progress_timer.
            assignmentInProgresstimer.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_in_progress_timer"));

            distance = new CustomLabel(style: UI.Styles.LabelBoldSmall)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = showDistance,
                LineBreakMode = LineBreakMode.NoWrap,
                MinimumWidthRequest = 60
            };

            // From here on the bound should_show_distance flag, not the showDistance argument,
            // decides visibility. The text and colour switch together between a "new" and a
            // distance reading.
            distance.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.should_show_distance"));
            distance.SetBinding(Label.TextProperty, new Binding("survey_place.new_or_distance_string"));
            distance.SetBinding(Label.TextColorProperty, new Binding("survey_place.new_or_distance_color"));

            var recurringString = new CustomLabel(style: UI.Styles.LabelBoldDemiMedium)
            {
                TextColor = UI.DarkGreen,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };

            // Read through assignment_non_null, so the path works even for a place with no real
            // assignment. The label appears only when the message passes VisibilityConverter.
            recurringString.SetBinding(Label.TextProperty, new Binding("survey_place.place.assignment_non_null.recurring_message"));
            recurringString.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.place.assignment_non_null.recurring_message", converter: new VisibilityConverter()));

            var shipmentRequiredString = new CustomLabel(style: UI.Styles.LabelPlaceStatus)
            {
                TextColor = UI.Green,
                Text = "Shipment Required",
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // The fixed "Shipment Required" text is only a starting value. The text binds to
            // shipment_required_string on the context.
            shipmentRequiredString.SetBinding(Label.TextProperty, new Binding("shipment_required_string"));

            var ShippingStatus = new CustomLabel(style: UI.Styles.LabelPlaceStatus)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = UI.Highlight,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };

            // The shipping status shares the shipment row. It appears only when its display string
            // passes VisibilityConverter.
            ShippingStatus.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.shipping_status_display_string", converter: new VisibilityConverter()));
            ShippingStatus.SetBinding(Label.TextProperty, new Binding("survey_place.shipping_status_display_string"));

            var shipmentRequired = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 6,
                Padding = 0,
                Children = {
                    new Image
                    {
                        Source = ImageSource.FromFile("shipment_icon.png"),
                        HeightRequest = 14,
                        WidthRequest = 14,
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center
                    },
                    shipmentRequiredString,
                    ShippingStatus
                }
            };

            // The whole row (icon, required text and status) follows the context's
            // show_shipment_required flag.
            shipmentRequired.SetBinding(VisualElement.IsVisibleProperty, new Binding("show_shipment_required"));

            var surveyRevisionText = new CustomLabel(style: UI.Styles.LabelPlaceStatus)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = UI.LightBlack
            };

            surveyRevisionText.SetBinding(Label.TextProperty, new Binding("survey_place.survey.revision_message"));
            surveyRevisionText.SetBinding(VisualElement.IsVisibleProperty, new Binding("survey_place.survey.revision_message", converter: new VisibilityConverter()));

            var infoAccentText = new CustomLabel()
            {
                Style = UI.Styles.LabelCondensedSmall,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.PlaceholderGrey,
                Text = "{info_accent_text}"
            };

            // The literal "{info_accent_text}" set above is only a starting text; this binding
            // supplies the real text and colour from the context.
            infoAccentText.SetBinding(Label.TextProperty, new Binding("info_accent_text"));
            infoAccentText.SetBinding(Label.TextColorProperty, new Binding("info_accent_text_color"));
            infoAccentText.SetBinding(VisualElement.IsVisibleProperty, new Binding("info_accent_text", converter: new VisibilityConverter()));

            var infoText = new CustomLabel()
            {
                Style = UI.Styles.LabelCondensedMedium,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "{info_text}",
            };

            infoText.SetBinding(Label.TextProperty, new Binding("info_text"));
            infoText.SetBinding(Label.TextColorProperty, new Binding("info_text_color"));
            infoText.SetBinding(VisualElement.IsVisibleProperty, new Binding("info_text", converter: new VisibilityConverter()));

            // Despite its name, this is the stack holding the accent line above the main info
            // line, on the left of the bottom strip.
            var infoText2 = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                    {
                        infoAccentText,
                        infoText
                    }
            };

            // The info stack and the divider to its right both follow has_info, so the divider
            // never shows without the info beside it.
            infoText2.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_info"));

            var dividerLeftBottomInfo = new BoxView() { Style = UI.Styles.BorderLightV };
            dividerLeftBottomInfo.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_info"));

            var mainActionTitle = new CustomLabel()
            {
                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "{title}"
            };
            // The title and subtitle share action_color, so both lines of the action take the same
            // colour.
            mainActionTitle.SetBinding(Label.TextColorProperty, new Binding("action_color"));
            mainActionTitle.SetBinding(Label.TextProperty, new Binding("action_title"));
            mainActionTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("action_title", converter: new VisibilityConverter()));

            var mainActionArrow = new Image
            {
                Source = ImageSource.FromFile("disclosure.png"),
                HeightRequest = 12,
                WidthRequest = 12,
                Aspect = Aspect.AspectFit
            };
            // The disclosure arrow shows only when the action can be selected.
            mainActionArrow.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_selectable_action"));

            var mainActionSubtitle = new CustomLabel()
            {
                Style = UI.Styles.LabelCondensedSmall,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "{subtitle}"
            };
            mainActionSubtitle.SetBinding(Label.TextColorProperty, new Binding("action_color"));
            mainActionSubtitle.SetBinding(Label.TextProperty, new Binding("action_subtitle"));
            mainActionSubtitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("action_subtitle", converter: new VisibilityConverter()));

            // Visible when there is an action and enabled only when it is selectable, so an action
            // can be shown as plain text without being tappable.
            var actionPanel = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(20, 15),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Padding = 0,
                            Spacing = 4,
                            Children = { mainActionTitle, mainActionArrow }
                        },
                        mainActionSubtitle,
                    },
            };

            actionPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_action"));
            actionPanel.SetBinding(VisualElement.IsEnabledProperty, new Binding("has_selectable_action"));
            // The tap handler checks has_action and the parent's state again before raising
            // OnActionTapped.
            actionPanel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // This is a hard cast. A null context passes and is caught by the check below,
                    // but a context of another type would throw InvalidCastException.
                    var context = (SurveyPlaceContext)BindingContext;

                    if (context != null && context.has_action && IsParentEnabled)
                    {
                        OnActionTapped?.Invoke(context);
                    }
                })
            });

            // A horizontal border on top of a row holding info, divider and action panel. It is
            // shown only when the context has no assignment slots.
            var bottomContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children = {
                    new BoxView
                    {
                        Style = UI.Styles.BorderLightH
                    },
                    new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = 0,
                            Spacing = 0,
                            Children = {
                                infoText2,
                                dividerLeftBottomInfo,
                                actionPanel,
                            }
                        }
                }
            };
            // Paired with slotContainer's binding below: both read has_assignment_slots, this one
            // through InverseBoolConverter, so they take turns in the same place.
            bottomContainer.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_assignment_slots", converter: new InverseBoolConverter()));

            slotContainer = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
            };

            // Its children are managed only by UpdateAssignmentSlots. The binding here only
            // decides whether the container shows.
            slotContainer.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_assignment_slots"));

            var footerText = new CustomLabel()
            {
                Style = UI.Styles.LabelCondensedMedium,
                TextColor = UI.PlaceholderGrey,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            footerText.SetBinding(Label.TextProperty, new Binding("footer_title"));

            var footerIcon = new Image
            {
                HeightRequest = 14,
                WidthRequest = 14,
                Aspect = Aspect.AspectFit
            };
            // The footer image comes from a bound source, so the context can swap it when slots
            // expand or collapse.
            footerIcon.SetBinding(Image.SourceProperty, new Binding("footer_image_source"));

            var footerPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children = {
                    new BoxView
                    {
                        Style = UI.Styles.BorderLightH
                    },
                    new StackLayout {
                        Spacing = 0,
                        Padding = new Thickness(20,15),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children = {
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.CenterAndExpand,
                                Orientation = StackOrientation.Horizontal,
                                Padding = 0,
                                Spacing = 4,
                                Children = { footerText, footerIcon }
                            },
                        }
                    }
                }
            };

            // Visibility and enabled state both follow has_footer, so a hidden footer is also not
            // interactive.
            footerPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("has_footer"));
            footerPanel.SetBinding(VisualElement.IsEnabledProperty, new Binding("has_footer"));
            footerPanel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    var context = (SurveyPlaceContext)BindingContext;

                    // A null context or a context without survey_place makes the tap do nothing.
                    // So does a disabled parent.
                    if (context?.survey_place != null && IsParentEnabled)
                    {
                        // Flips the expansion flag stored on the context, so the state stays with
                        // the data, not with this reusable cell. It then re-runs the slot pass,
                        // which hides or restores slots past the collapse limit.
                        context.is_slots_expanded = !context.is_slots_expanded;

                        UpdateAssignmentSlots();
                    }
                })
            });

            // The cell's root sits between two vertical border lines. The white column in the
            // middle stacks, in order: top border, header grid, detail lines, the info and action
            // strip or the slot list, the footer, and a 2-unit bottom border.
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 0, 10, 15),
                Spacing = 0,
                Children = {
                    new BoxView
                    {
                        Style = UI.Styles.BorderLightV
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = UI.White,
                        Padding = 0,
                        Spacing = 0,
                        Children = {
                             new BoxView
                              {
                                  Style = UI.Styles.BorderLightH
                              },

                             topContainer,
                            new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                VerticalOptions = LayoutOptions.StartAndExpand,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Padding = new Thickness(10, 3, 10, 8),
                                Spacing = 2,
                                Children = {
                                    placeSubTitle,
                                    timeString,
                                    locationName,
                                    address,
                                    loc,
                                    dateString,
                                    distance,
                                    recurringString,
                                    timeRemaining,
                                    assignmentInProgresstimer,
                                    visitTimeConstraints,
                                    surveyRevisionText,
                                    shipmentRequired
                                }
                            },
                              bottomContainer,
                              slotContainer,
                              footerPanel,
                              new BoxView
                              {
                                  Style = UI.Styles.BorderLightH,
                                  HeightRequest = 2
                              }
                          }
                    },
                    new BoxView { Style = UI.Styles.BorderLightV },
                }
            };

            // Attached after the first BindingContextChanged handler, so the slot rebuild runs
            // after the timer update for each new context.
            this.BindingContextChanged += OnContextChanged;
        }

        private void OnContextChanged(object sender, EventArgs e)
        {
            // Runs the same slot pass as the footer tap, now for the newly set context.
            UpdateAssignmentSlots();
        }

        /// <summary>
        /// Walks every index up to the larger of the existing view count and the new slot count,
        /// reusing views by position. A view is rebound and added to or removed from slotContainer
        /// only when it is new or its slot context differs from the model for that index.
        /// </summary>
        void UpdateAssignmentSlots()
        {
            var context = this.BindingContext as SurveyPlaceContext;

            // Returns without changes when there is no SurveyPlaceContext or the context has no
            // slots. Views left from an earlier context stay in place, and slotContainer's binding
            // hides them.
            if (context == null || !context.has_assignment_slots || this.slotContainer == null) return;
            if (slotViews == null)
            {
                slotViews = new List<AssignmentSlotView>();
            }

            var newSlots = context.assignment_slots;

            var index = 0;
            // Example: 2 existing views and 4 slots loops over indexes 0 to 3, reusing two views
            // and creating two. Going back to 1 slot then loops over 0 to 3 again and gives
            // indexes 1 to 3 a null model.
            var newCount = newSlots.Count;

            // The bound is computed again on every pass but stays fixed, because the list grows by
            // at most one per index and never past the new count.
            while (index < Math.Max(slotViews.Count, newCount))
            {
                AssignmentSlotView slotView = null;
                var isNew = false;

                // Existing views are reused by position. The model at an index may belong to a
                // different slot than before, and the check at the end of the loop handles that.
                if (index < slotViews.Count)
                {
                    slotView = slotViews[index];
                }
                else
                {
                    // Each new view gets a handler that routes its input to the cell's events. The
                    // handler checks IsParentEnabled on each input, not at creation.
                    slotViews.Add(new AssignmentSlotView()
                    {
                        inputHandler = (surveyPlaceContext, isAction) =>
                        {
                            if (surveyPlaceContext != null && IsParentEnabled)
                            {
                                if (isAction)
                                    OnActionTapped?.Invoke(surveyPlaceContext);
                                else
                                    OnInfoTapped?.Invoke(surveyPlaceContext);
                            }
                        }
                    });

                    slotView = slotViews[index];
                    // Marks the view so it is always bound below, even when its model is null and
                    // a plain comparison would find no change.
                    isNew = true;
                }

                AssignmentSlotModel model = null;

                // Indexes past the new slot count keep a null model, which removes their view from
                // the container.
                if (newSlots.Count > index)
                {
                    model = newSlots[index];
                }

                // Outside iOS, a collapsed context shows only the first
                // AssignmentSlotsBeforeCollapse slots. With a limit of 3, index 3 gives 3 + 1 > 3
                // and its model becomes null, so the fourth slot is hidden until the footer
                // expands the list. On iOS every slot is shown.
                if (!App.IsIos && !context.is_slots_expanded && (index + 1) > SurveyPlaceContext.AssignmentSlotsBeforeCollapse)
                {
                    model = null;
                }

                // Skips views whose bound slot has not changed, so a context change or footer tap
                // with the same slots does not rebind or re-add existing views.
                if (isNew || slotView.SlotContext != model)
                {
                    // The owning context is passed along with the slot, so the view can hand it
                    // back through inputHandler.
                    slotView.SetSlotContext(model, context);

                    // The Parent checks keep a view from being added twice, and only remove it
                    // when slotContainer is the parent it actually has.
                    if (model != null && slotView.Parent == null)
                        slotContainer.Children.Add(slotView);
                    if (model == null && slotView.Parent == slotContainer)
                        slotContainer.Children.Remove(slotView);
                }

                index++;
            }
        }

        /// <summary>
        /// Public so a caller can refresh the time remaining and in-progress timer texts, for
        /// example on a periodic tick. It does nothing without a context. When the in-progress
        /// timer is not shown, its text is left as it was.
        /// </summary>
        public void UpdateTime()
        {
            // Reads the same context the handlers use, so it can be called at any time after
            // binding without extra arguments.
            var placeContext = BindingContext as SurveyPlaceContext;
            var surveyPlace = placeContext?.survey_place;
            if (surveyPlace != null)
            {
                // The countdown text and colour come from the place. Without a place,
                // timeRemaining keeps its earlier values.
                if (surveyPlace.place != null)
                {
                    timeRemaining.Text = surveyPlace.place.assigned_time_remaining_string;
                    timeRemaining.TextColor = surveyPlace.place.assigned_time_color;
                }
                // Checked on the survey place each time, so the in-progress text is written only
                // while that timer is meant to be visible.
                if (surveyPlace.should_show_in_progress_timer)
                {
                    assignmentInProgresstimer.Text = surveyPlace.place.assignment_in_progress_time_remaining_string;
                    assignmentInProgresstimer.TextColor = surveyPlace.place.assignment_in_progress_time_remaining_color;
                }
            }
        }
    }
}
