/*
 * Builds a popup tab that lists a shipment's tracking events from top to bottom. Each event shows
 * an optional timestamp and then a block of Message, Status and Location rows. The loop appends
 * straight to the tab's Children, so each event adds a separator, then a timestamp, then an info
 * block, and the grey one-pixel separator appears only between events. Rows with missing data are
 * still created but hidden through IsVisible. UpdateLayout runs once, after every event has been
 * added.
 */
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel
{
    public class ShipmentTrackingDetailsPopupTab : SimplePopupTab
    {
        public ShipmentTrackingDetailsPopupTab(CustomPage page, ShippingModel shipment) : base(page, null, true)
        {
            // Tracks whether an event has been rendered yet. With three events, two separators are
            // added: one before the second event and one before the third.
            bool isFirst = true;
            // Events are shown in the order the sequence yields them; nothing here sorts them by
            // date.
            foreach (var detail in shipment.tracking_details.AsNotNull())
            {
                // if is not first item, add a gray border in between
                if (!isFirst)
                {
                    var border = new BoxView()
                    {
                        Color = UI.BackgroundGrey,
                        HeightRequest = 1,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 5)
                    };

                    Children.Add(border);
                }
                // Cleared after the first pass whether or not a separator was added, so the first
                // event never gets one.
                isFirst = false;

                // if there's datetime, add the datetime as it's own item
                if (detail.datetime.HasValue)
                {
                    // Converted to local time and formatted with the standard "g" pattern, which
                    // is the short date plus short time of the current culture.
                    var dateTime = new CustomLabel(UI.Styles.LabelBoldMedium)
                    {
                        Text = detail.datetime.Value.ToLocalTime().ToString("g"),
                        Margin = new Thickness(5, 0, 0, 0)
                    };

                    // add the datetime before all the other stacked items
                    Children.Add(dateTime);
                }

                // Create a layout for all the tracking detail items
                var infoLayout = new StackLayout()
                {
                    Padding = new Thickness(10, 0, 0, 0),
                    Spacing = 0,
                    Children =
                    {
                        new StackLayout()
                        {
                            // The message row shows only when this event has a message.
                            Orientation = StackOrientation.Horizontal,
                            IsVisible = !string.IsNullOrEmpty(detail.message),
                            Children =
                            {
                                new CustomLabel(UI.Styles.LabelBoldSmall)
                                {
                                    Text = "Message:"
                                },
                                new CustomLabel(UI.Styles.LabelDefault)
                                {
                                    Text = detail.message,
                                    IsVisible = !string.IsNullOrEmpty(detail.message),
                                    LineBreakMode = LineBreakMode.WordWrap,
                                },
                            }
                        },
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new CustomLabel(UI.Styles.LabelBoldSmall)
                                {
                                    // The status row is always visible. A null status gives a null
                                    // label text through the null-conditional call, so only the
                                    // caption shows.
                                    Text = "Status:"
                                },
                                new CustomLabel(UI.Styles.LabelDefault)
                                {
                                    Text = detail.status?.ToProper(),
                                },
                            }
                        },
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            IsVisible =
                                detail.tracking_location?.city != null &&
                                detail.tracking_location?.state != null,
                            Children =
                            {
                                new CustomLabel(UI.Styles.LabelBoldSmall)
                                {
                                    // Shown only when both city and state are non-null. The zip is
                                    // not checked: with city "Springfield", state "IL" and a null
                                    // zip, the text becomes "Springfield, IL " with a trailing
                                    // space.
                                    Text = "Location:"
                                },
                                new CustomLabel(UI.Styles.LabelDefault)
                                {
                                    Text = $"{detail.tracking_location?.city}, {detail.tracking_location?.state} {detail.tracking_location?.zip}",
                                    IsVisible =
                                        detail.tracking_location?.city != null &&
                                        detail.tracking_location?.state != null,
                                },
                            }
                        },
                    }
                };

                // add the info layout after the optional datetime item
                Children.Add(infoLayout);
            }

            // recalculate the layouts
            UpdateLayout();
        }
    }
}
