/*
 * Builds a card that summarizes one shipment: a title that opens the tracking URL when tapped,
 * then status, estimated delivery, projects, contents, destination address and distances involving
 * a hold location, and finally a bar with up to two action buttons. Every row goes into one inner
 * stack, which is wrapped in a CardView and added as this view's only child. Optional rows are
 * either skipped entirely or added but hidden when their data is empty. The page argument is used
 * to show the tracking popup and to open maps, and App.Surveys.surveys is searched to find the
 * store place for the shipment.
 */
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// All content is built once in the constructor by assigning Text and IsVisible values rather
    /// than binding them, so later changes to the shipment model do not update the card.
    /// </summary>
    public class ShippingView : StackLayout
    {
        public ShippingView(ShippingModel shipment, CustomPage page)
        {
            Spacing = 0;
            BackgroundColor = UI.White;
            var info = new StackLayout
            {
                Spacing = 0,
                Padding = 5
            };
            var title = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                Text = shipment.title,
                TextColor = UI.Highlight,
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // The tap does nothing when tracking_url is null or empty; otherwise the URL is handed
            // to the platform to open.
            title.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command((obj) =>
                {
                    if (!string.IsNullOrEmpty(shipment.tracking_url))
                    {
                        Device.OpenUri(new System.Uri(shipment.tracking_url));
                    }
                })
            });
            info.Children.Add(title);

            var statusLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                Text = "Status:"
            };
            info.Children.Add(statusLabel);
            // The null-conditional call means a null status leaves the label's text null instead
            // of throwing.
            var status = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.status?.ToProper()
            };
            info.Children.Add(status);

            // These rows are added only when a date is present; the "D" format renders it with the
            // current culture's long date pattern.
            if (shipment.est_delivery_date.HasValue)
            {
                var estDeliveryLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
                {
                    Text = "Est. Delivery:"
                };
                info.Children.Add(estDeliveryLabel);
                var estDelivery = new CustomLabel(UI.Styles.LabelDefault)
                {
                    Text = shipment.est_delivery_date.Value.ToString("D")
                };
                info.Children.Add(estDelivery);
            }

            // From here on, most heading and value pairs are always added but hidden when their
            // source is empty: HasItems checks the project title list and IsNullOrEmpty checks the
            // strings. The child order of the stack therefore does not depend on the data.
            var surveyLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                Text = "For Project(s):",
                IsVisible = shipment.survey_titles.HasItems()
            };
            info.Children.Add(surveyLabel);
            var survey = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.survey_titles_label,
                IsVisible = shipment.survey_titles.HasItems(),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(survey);

            var contentsLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                Text = "Contents:",
                IsVisible = !string.IsNullOrEmpty(shipment.contents)
            };
            info.Children.Add(contentsLabel);
            // The displayed text is trimmed, but visibility is decided on the untrimmed value.
            var contents = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.contents?.Trim(),
                IsVisible = !string.IsNullOrEmpty(shipment.contents),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(contents);

            var addressLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                Text = "Shipping to:",
                IsVisible = !string.IsNullOrEmpty(shipment.address_name)
            };
            info.Children.Add(addressLabel);
            var addressName = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.address_name,
                IsVisible = !string.IsNullOrEmpty(shipment.address_name),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(addressName);
            var addressStreet = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.address_street,
                IsVisible = !string.IsNullOrEmpty(shipment.address_street),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(addressStreet);
            var addressCity = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = shipment.address_city_state_zip,
                IsVisible = !string.IsNullOrEmpty(shipment.address_city_state_zip),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(addressCity);

            // When fedex_hal_place is null, the null-conditional access yields null, so both of
            // these labels are hidden.
            var distanceFromHoldLocationLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                Text = "Distance to hold location:",
                IsVisible = !string.IsNullOrEmpty(shipment.fedex_hal_place?.distance_miles_string)
            };
            info.Children.Add(distanceFromHoldLocationLabel);
            // The value is shown with a "~" prefix in front of distance_miles_string.
            var distanceToHoldLocation = new CustomLabel(UI.Styles.LabelDefault)
            {
                Text = "~" + shipment.fedex_hal_place?.distance_miles_string,
                IsVisible = !string.IsNullOrEmpty(shipment.fedex_hal_place?.distance_miles_string),
                LineBreakMode = LineBreakMode.WordWrap
            };
            info.Children.Add(distanceToHoldLocation);


            // This row pair is added only when the shipment should be held at a location and some
            // survey has a place whose _id equals place_id. AsNotNull lets null survey or place
            // lists count as empty instead of throwing.
            if (shipment.should_hold_at_location && App.Surveys.surveys.AsNotNull().Any(x => x.places.AsNotNull().Any(p => p._id == shipment.place_id)))
            {
                // The search is repeated to fetch the place: first the first matching survey, then
                // the first matching place in it. The Any check above ensures both lookups find a
                // match.
                var place = App.Surveys.surveys.AsNotNull().FirstOrDefault(x => x.places.AsNotNull().Any(p => p._id == shipment.place_id)).places.FirstOrDefault(p => p._id == shipment.place_id);
                var distanceFromHoldLocationToStoreLabel = new CustomLabel(UI.Styles.LabelBoldSmall)
                {
                    Text = "Distance from hold location to store:",
                };
                info.Children.Add(distanceFromHoldLocationToStoreLabel);
                // If fedex_hal_place is null, the concatenation yields just "~".
                var distanceFromHoldLocationToStore = new CustomLabel(UI.Styles.LabelDefault)
                {
                    Text = "~" + shipment.fedex_hal_place?.GetDistanceFromLocationString(place.ToMapsPosition()),
                    IsVisible = true,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                info.Children.Add(distanceFromHoldLocationToStore);
            }

            // Counts the buttons the bar will hold. The two conditions must match the ones that
            // add the buttons below, because the count sets the column widths and the directions
            // button's column.
            int actions = 0;
            if (shipment.tracking_details.HasItems())
            {
                actions++;
            }
            if (shipment.should_hold_at_location && shipment.fedex_hal_place != null && shipment.fedex_hal_place.latitude != 0 && shipment.fedex_hal_place.longitude != 0)
            {
                actions++;
            }
            // One action gives the first column 1* and the second 0*, so it fills the whole width.
            // Two actions give 0.5* each. With zero actions the bar is hidden.
            var actionsBar = new Grid
            {
                Padding = new Thickness(10, 0),
                RowSpacing = 0,
                ColumnSpacing = 10,
                IsVisible = actions > 0,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(actions == 1 ? 1 : 0.5, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(actions == 1 ? 0 : 0.5, GridUnitType.Star) }
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition{ Height=new GridLength(1, GridUnitType.Auto) }
                }
            };

            // The button is created in every case but added only when tracking details exist.
            // Children.Add without a position places it at column 0, row 0.
            var showTrackingDetailsButton = new CardButton { Text = "Tracking Details", FontSize = 14, BorderThickness = 1 };
            showTrackingDetailsButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // The popup is shown on the owning page, and the handler then waits until the
                    // popup's Task completes.
                    var popup = new ShipmentTrackingDetailsPopup(page, shipment);
                    page.ShowPopup(popup);
                    await popup.Task;
                })
            });
            if (shipment.tracking_details.HasItems())
            {
                actionsBar.Children.Add(showTrackingDetailsButton);
            }

            var showDirections = new CardButton { Text = "Directions to Hold Location", FontSize = 14, BorderThickness = 1 };
            showDirections.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    await Utilities.OpenMap(shipment.fedex_hal_place.ToMapsPosition(), true, page);
                })
            });
            if (shipment.should_hold_at_location && shipment.fedex_hal_place != null && shipment.fedex_hal_place.latitude != 0 && shipment.fedex_hal_place.longitude != 0)
            {
                // The column is actions - 1. When directions is the only button (actions = 1), it
                // goes into column 0 at full width. When tracking details is also present (actions
                // = 2), it goes into column 1 beside it.
                actionsBar.Children.Add(showDirections, actions - 1, 0);
            }

            info.Children.Add(actionsBar);

            var card = new CardView<StackLayout>(info);
            Children.Add(card);
        }
    }
}
