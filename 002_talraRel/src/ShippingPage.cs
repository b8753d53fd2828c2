/*
 * Shows a scrolling list of the shipments attached to an assignment. A centered heading comes
 * first, then one ShippingView per shipment, and each view is given this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class ShippingPage : CustomPage
    {
        public ShippingPage(List<ShippingModel> shipments)
        {
            Title = "Shipment Details";

            var mainStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = new Thickness(0, 10, 0, 0),
                Children =
                {
                    new CustomLabel(UI.Styles.LabelBoldMedium)
                    {
                        // The wording depends on the count: two or more shipments read "shipments
                        // … are", while one or none reads "shipment … is".
                        Text = string.Format("The following shipment{0} {1} attached to this assignment:",
                        shipments.AsNotNull().Count() > 1 ? "s" : "", shipments.AsNotNull().Count() > 1 ? "are" : "is"),
                        TextColor = UI.Black,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Margin = new Thickness(10,0),
                    },
                },
            };

            // One view is added per shipment in list order, so an empty list leaves only the
            // heading.
            foreach(var shipment in shipments.AsNotNull())
            {
                mainStack.Children.Add(new ShippingView(shipment, this));
            }

            Content = new ScrollView
            {
                BackgroundColor = UI.White,
                Content = mainStack,
            };
        }
    }
}
