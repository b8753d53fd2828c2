/*
 * Builds a map legend made of an intro sentence, a two-column ICON/DESCRIPTION heading bar and one
 * row per pin icon. The pin descriptions live in a dictionary keyed by image file name. Each entry
 * becomes a StatusInfoCell whose binding context is that key/value pair, so the cell's bindings
 * take the icon from Key and the text from Value. The header and the rows are stacked in one
 * grey-backed layout, which is the only child this tab adds.
 */
using Xamarin.Forms;
using System.Collections.Generic;

namespace talraRel
{
    public class MapLegendPopupTab : SimplePopupTab
    {
        public MapLegendPopupTab(CustomPage page) : base(page)
        {

            #region CREATE CONTENT

            var info_label = new CustomLabel
            {
                Text = "Below is a list of descriptions for the various icons used on the map page.",
                Style = UI.Styles.PaymentEarningsLabel,
                HorizontalTextAlignment = TextAlignment.Start,
                FontSize = 15
            };

            var info = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = 12,
                Children = { info_label }
            };

            // The heading widths of 110 and 250 set the column positions that the rows below line
            // up with approximately.
            var headings = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.LightBlueGrey,
                Padding = new Thickness(7, 10),
                Spacing = 5,
                Children = {
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = "ICON",
                        WidthRequest = 110,
                        HorizontalOptions = LayoutOptions.Start
                    },
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = "DESCRIPTION",
                        HorizontalOptions = LayoutOptions.Start,
                        WidthRequest = 250
                    }
                }
            };

            // Grouping the intro and the headings on a white background sets them apart from the
            // grey behind the rows.
            var heading_holder = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children = { info, headings }
            };

            #endregion

            // To add a legend entry, add the image file name and its text here. No other code
            // needs to change, since each entry produces its own cell.
            var descriptions = new Dictionary<string, string>
            {
                { "pin_available.png", "Available projects that are open for requesting/claiming" },
                { "pin_assigned.png", "Projects that are assigned to you" },
                { "pin_started.png", "Projects that you have started" },
                { "pin_expired.png", "Projects that are expiring soon (within the next 24 hours)" },
                { "pin_offered.png", "Assignments that have been offered directly to you." }
            };

            // The heading block is added first so it sits above every row.
            var status_info = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.BackgroundGrey,
                Children = { heading_holder }
            };

            foreach (var description in descriptions)
            {
                StatusInfoCell cell = new StatusInfoCell();
                // The binding context is a KeyValuePair<string, string>, whose Key and Value
                // properties are the paths the cell's bindings name.
                cell.BindingContext = description;
                status_info.Children.Add(cell);
            }

            this.Children.Add(status_info);

            this.UpdateLayout();
        }

        /// <summary>
        /// One legend row: an icon on the left, wrapping text on the right and a border line
        /// underneath. It fills nothing from data itself and relies entirely on the binding context
        /// the caller sets.
        /// </summary>
        private class StatusInfoCell : ContentView
        {
            public StatusInfoCell()
            {

                Image icon_image = new Image
                {
                    WidthRequest = 50,
                    HeightRequest = 50,
                    Aspect = Aspect.AspectFit
                };

                // Binding Source to the string Key lets the image file name be converted into the
                // image source for the pin icon.
                icon_image.SetBinding(Image.SourceProperty, "Key");

                CustomLabel description_label = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
                {
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 250,
                    // NOTE: this is required for the text to wrap instead of going off screen
                    LineBreakMode = LineBreakMode.WordWrap,
                    FontSize = 14
                };

                description_label.SetBinding(Label.TextProperty, new Binding { Path = "Value" });

                // The outer stack puts the padded row above a BorderH-styled box, which draws the
                // line between consecutive rows.
                Content = new StackLayout
                {
                    Padding = 0,
                    BackgroundColor = UI.White,
                    Children =
                    {
                        new StackLayout {
                            Padding = new Thickness(10, 10, 10, 0),
                            Spacing = 0,
                            Children = {
                                new StackLayout {
                                    // The icon width of 50 plus the spacing of 60 gives 110, the
                                    // ICON heading's width, so the text starts near the
                                    // DESCRIPTION column.
                                    Orientation = StackOrientation.Horizontal,
                                    Spacing = 60,
                                    Padding = 0,
                                    Children =
                                    {
                                        icon_image,
                                        new ContentView{
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            VerticalOptions = LayoutOptions.FillAndExpand,
                                            Content = description_label
                                        }
                                    }
                                }
                            }
                        },
                        new BoxView
                        {
                            Style = UI.Styles.BorderH
                        }
                    }
                };
            }
        }
    }
}
