/*
 * Builds one list cell for a history entry as a white card framed by thin border lines. A title
 * row shows the visit title with an optional highlighted amount box, and below it sits a column of
 * optional visit details, then a bottom row with an info block and an action button. Every value
 * comes from bindings on the cell's BindingContext: visit fields through nested "detail.visit.*"
 * paths, and info and action fields from the context's own properties. Tapping the action area
 * raises OnActionTapped with the current HistoryDetailContext, so the page hosting the list
 * decides what the action does. The frame is built with a horizontal stack on Android and with a
 * three-column grid on other platforms.
 */
using Xamarin.Forms;

namespace talraRel
{
    using static UI;

    public class HistoryDetailCell : ViewCell
    {
        /// <summary>
        /// Raised from the action area's tap command with the cell's current context as the only
        /// argument, so subscribers get the data item rather than the cell; with several
        /// subscribers each is invoked in turn, and whatever Invoke returns is not used, so the tap
        /// handler never waits for them.
        /// </summary>
        public event HistoryDetailContext.AsyncDelegate OnActionTapped;

        public HistoryDetailCell()
        {
            CustomLabel lblVisitName = new CustomLabel(Styles.LabelBoldLarge)
            {
                TextColor = Highlight
            };
            // The path is resolved against whatever BindingContext the cell receives, walking
            // detail, then visit, then title, so the label updates whenever the cell is given a
            // new item.
            lblVisitName.SetBinding(CustomLabel.TextProperty, "detail.visit.title");

            CustomLabel lblAmount = new CustomLabel(Styles.LabelBoldMedium)
            {
                TextColor = White
            };
            // The amount is bound as an already formatted string, so this label does no number
            // formatting of its own.
            lblAmount.SetBinding(CustomLabel.TextProperty, "detail.visit.amount_cents_formatted");

            StackLayout layAmount = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Vertical,
                MinimumWidthRequest = 130,
                BackgroundColor = Highlight,
                Children =
                {
                    lblAmount
                }
            };

            // Visibility is bound to the same formatted amount through VisibilityConverter, so
            // whether the highlighted box shows is decided from the amount text itself rather than
            // from a separate flag.
            layAmount.SetBinding(StackLayout.IsVisibleProperty, "detail.visit.amount_cents_formatted", converter: new VisibilityConverter());

            Grid grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        // The single Auto row takes the height of its taller child, either the
                        // title or the amount box.
                        Height = new GridLength(1, GridUnitType.Auto)
                    }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        // The star column gets whatever the Auto amount column leaves; for
                        // example, in a 340-wide grid with the amount box at its 130 minimum
                        // width, the title column gets 210 and the title wraps within it.
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Auto)
                    }
                },
                Children =
                {
                    new StackLayout
                    {
                        // This stack is added without a row or column, so it lands in column 0,
                        // row 0, beside the amount box in column 1.
                        Spacing = 0,
                        Padding = new Thickness(10, 0),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            lblVisitName
                        }
                    },
                    { layAmount, 1, 0 }
                }
            };

            // Tail truncation keeps a long place name on one line and cuts it off at the end
            // instead of wrapping.
            CustomLabel lblPlaceName = new CustomLabel(Styles.LabelBoldCondensedMedium)
            {
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            // This label and each of the detail labels below it binds both visibility and text to
            // the same visit field, so VisibilityConverter decides from the field's own value
            // whether the label takes up space in the column.
            lblPlaceName.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.place_location_name", converter: new VisibilityConverter());
            lblPlaceName.SetBinding(CustomLabel.TextProperty, "detail.visit.place_location_name");

            CustomLabel lblPlaceAddress = new CustomLabel(Styles.LabelPlaceAddress);
            lblPlaceAddress.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.place_address", converter: new VisibilityConverter());
            lblPlaceAddress.SetBinding(CustomLabel.TextProperty, "detail.visit.place_address");

            CustomLabel lblVisitNote = new CustomLabel(Styles.PaymentDetailDetailsLabel);
            lblVisitNote.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.visit_note", converter: new VisibilityConverter());
            lblVisitNote.SetBinding(CustomLabel.TextProperty, "detail.visit.visit_note");

            CustomLabel lblVisitMessage = new CustomLabel(Styles.PaymentDetailDetailsLabel);
            lblVisitMessage.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.message", converter: new VisibilityConverter());
            lblVisitMessage.SetBinding(CustomLabel.TextProperty, "detail.visit.message");

            CustomLabel lblVisitStatus = new CustomLabel(Styles.HistoryVisitStatusLabel);
            lblVisitStatus.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.status_note", converter: new VisibilityConverter());
            lblVisitStatus.SetBinding(CustomLabel.TextProperty, "detail.visit.status_note");

            CustomLabel lblPaymentNote = new CustomLabel(Styles.PaymentDetailDetailsLabel);
            lblPaymentNote.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.payment_note", converter: new VisibilityConverter());
            lblPaymentNote.SetBinding(CustomLabel.TextProperty, "detail.visit.payment_note");

            CustomLabel lblTimeCreditIncrementMinutes = new CustomLabel(Styles.PaymentDetailDetailsLabel);
            lblTimeCreditIncrementMinutes.SetBinding(CustomLabel.IsVisibleProperty, "detail.visit.time_credit_formatted", converter: new VisibilityConverter());
            lblTimeCreditIncrementMinutes.SetBinding(CustomLabel.TextProperty, "detail.visit.time_credit_formatted");

            // The literal text is only what shows before a context is bound; the binding below
            // replaces it as soon as the cell gets its item.
            CustomLabel lblAccentInfo = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Style = Styles.LabelCondensedSmall,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = PlaceholderGrey,
                Text = "{info_accent_text}"
            };
            lblAccentInfo.SetBinding(CustomLabel.TextProperty, "info_accent_text");
            // Binding the colour lets each item choose its own accent colour, overriding the
            // PlaceholderGrey set above once the context is bound.
            lblAccentInfo.SetBinding(CustomLabel.TextColorProperty, "info_accent_text_color");
            // Both info labels hide on their own values, so either can be missing while the other
            // still shows.
            lblAccentInfo.SetBinding(CustomLabel.IsVisibleProperty, "info_accent_text", converter: new VisibilityConverter());
            CustomLabel lblMainInfo = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Style = Styles.LabelCondensedMedium,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "{info_text}"
            };
            lblMainInfo.SetBinding(CustomLabel.TextProperty, "info_text");
            lblMainInfo.SetBinding(CustomLabel.IsVisibleProperty, "info_text", converter: new VisibilityConverter());
            StackLayout layInfo = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    lblAccentInfo,
                    lblMainInfo
                }
            };
            // Bound directly, with no converter, so has_info must be a bool; it hides the whole
            // block even when the individual labels inside it would show.
            layInfo.SetBinding(StackLayout.IsVisibleProperty, "has_info");

            BoxView vLine = new BoxView
            {
                Style = Styles.BorderLightV
            };
            // The divider shares has_info with the info block, so it disappears along with that
            // block and the action button is not left with a line beside it.
            vLine.SetBinding(BoxView.IsVisibleProperty, "has_info");

            CustomLabel lblButton = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Style = Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "{title}"
            };
            // The title and subtitle both take action_color, so the two lines of the button always
            // share one colour.
            lblButton.SetBinding(CustomLabel.TextColorProperty, "action_color");
            lblButton.SetBinding(CustomLabel.TextProperty, "action_title");
            // When action_title makes the label hidden, the row can still show the arrow and
            // subtitle, depending on their own bindings.
            lblButton.SetBinding(CustomLabel.IsVisibleProperty, "action_title", converter: new VisibilityConverter());

            // A fixed 12 by 12 size with AspectFit keeps the arrow small beside the button text
            // whatever the image file's real size.
            Image imgNavButton = new Image { Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 12, WidthRequest = 12, Aspect = Xamarin.Forms.Aspect.AspectFit };
            // The arrow shows only for selectable actions, matching the IsEnabled binding on
            // layButton below.
            imgNavButton.SetBinding(Image.IsVisibleProperty, "has_selectable_action");

            CustomLabel lblSubTitle = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Style = Styles.LabelCondensedSmall,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "{subtitle}"
            };
            lblSubTitle.SetBinding(CustomLabel.TextColorProperty, "action_color");
            lblSubTitle.SetBinding(CustomLabel.TextProperty, "action_subtitle");
            // The subtitle truncates at the tail so a long text cannot push the row wider than the
            // button area.
            lblSubTitle.SetBinding(CustomLabel.IsVisibleProperty, "action_subtitle", converter: new VisibilityConverter());
            StackLayout layButton = new StackLayout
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
                        Children =
                        {
                            lblButton,
                            imgNavButton
                        }
                    },
                    lblSubTitle
                }
            };
            // Visibility and enabled state come from different flags, so an action can be shown
            // while still not being tappable.
            layButton.SetBinding(StackLayout.IsVisibleProperty, "has_action");
            // When has_selectable_action is false the area is disabled, which in Xamarin.Forms
            // stops its tap gesture from firing.
            layButton.SetBinding(StackLayout.IsEnabledProperty, "has_selectable_action");
            // The tap handler reads BindingContext at tap time, not at construction, so it always
            // acts on the item the cell shows at that moment.
            layButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // The explicit cast throws if BindingContext is some other type; a null
                    // context passes the cast and is caught by the check below.
                    HistoryDetailContext context = (HistoryDetailContext)BindingContext;
                    if (context != null)
                    {
                        // Tested here at tap time, in addition to the visibility binding, so the
                        // event is raised only for an item that has an action.
                        if (context.has_action)
                        {
                            OnActionTapped?.Invoke(context);
                        }
                    }
                })
            });

            // vLine1 is the card's left edge in both layouts, and vLine2 is the right edge.
            BoxView vLine1 = new BoxView
            {
                Style = Styles.BorderLightV
            };
            // The card's stack runs top to bottom: top border, title and amount grid, detail
            // labels, a separator, the info and action row, and a 2-high bottom line, all on a
            // white background.
            StackLayout layContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                BackgroundColor = White,
                Children =
                {
                    new BoxView
                    {
                        // A top border line, a 1-unit left edge from vLine1, a right edge from
                        // vLine2, and the 2-high line at the bottom together frame the white card.
                        Style = Styles.BorderLightH
                    },
                    grid,
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 0,
                        Padding = new Thickness(10, 6, 10, 6),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Spacing = 0,
                                Padding = 0,
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        // The order of these children sets the order of the
                                        // details on screen; a hidden label takes no space, so the
                                        // visible ones close up.
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        Spacing = 0,
                                        Padding = 0,
                                        Children =
                                        {
                                            lblPlaceName,
                                            lblPlaceAddress,
                                            lblVisitStatus,
                                            lblVisitMessage,
                                            lblVisitNote,
                                            lblPaymentNote,
                                            lblTimeCreditIncrementMinutes
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new BoxView
                    {
                        Style = Styles.BorderLightH,
                        IsVisible = layButton.IsVisible
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            layInfo,
                            vLine,
                            layButton
                        }
                    },
                    new BoxView
                    {
                        Style = Styles.BorderLightH,
                        HeightRequest = 2
                    }
                }
            };
            // vLine2 is created after the card so both platform layouts below can place it to the
            // card's right.
            BoxView vLine2 = new BoxView
            {
                Style = Styles.BorderLightV
            };
            // Either layout puts vLine1, the card and vLine2 side by side with 10 units on each
            // side and 20 below, and that bottom padding is the gap between neighbouring cells.
            if (App.IsAndroid)
            {
                layContainer.HorizontalOptions = LayoutOptions.FillAndExpand;
                // With Spacing 0 the two edge lines sit directly against the card, leaving no gap
                // between them and its sides.
                View = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    Spacing = 0,
                    Children =
                    {
                        vLine1,
                        layContainer,
                        vLine2
                    }
                };
            }
            else
            {
                // On platforms other than Android the frame is a grid, so the edge lines get exact
                // 1-unit columns instead of depending on the stack's measured sizes.
                View = new Grid
                {
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions =
                    {
                        new RowDefinition
                        {
                            // The single Auto row takes the card's height, and the 1-wide edge
                            // columns stretch to match it.
                            Height = new GridLength(1, GridUnitType.Auto)
                        }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            // The two Absolute columns of width 1 hold vLine1 and vLine2 as the
                            // card's left and right borders. vLine1 is added without a position, so
                            // it lands in column 0, row 0, and the star column between them gives
                            // the card all the remaining width.
                            Width = new GridLength(1, GridUnitType.Absolute)
                        },
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        },
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Absolute)
                        }
                    },
                    Children =
                    {
                        vLine1,
                        { layContainer, 1, 0 },
                        { vLine2, 2, 0 }
                    }
                };
            }
        }
    }
}
