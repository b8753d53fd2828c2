/*
 * Builds a read-only popup tab that explains each notification setting in a two-column table. The
 * constructor puts an intro label and a SETTING/DESCRIPTION header row into a white block at the
 * top of a grey outer stack. It then appends one SettingsInfoCell below that block for each entry
 * of a local text dictionary. Each cell gets its key/value pair as BindingContext and binds its
 * two labels to the pair's Key and Value, so all the text lives in the dictionary. UpdateLayout
 * runs once, after the outer stack has been added to the tab.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel
{
    public class SettingsInfoPopupTab : SimplePopupTab
    {
        public SettingsInfoPopupTab(CustomPage page) : base(page, null, true)
        {
            var mainStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = 12,
                Children =
                {
                    new CustomLabel(NamedSize.Small)
                    {
                        Text = "Below is a list of descriptions for the notification settings found on the Settings page.",
                        Style = UI.Styles.PaymentEarningsLabel,
                        HorizontalTextAlignment = TextAlignment.Start,
                        FontSize = 15
                    }
                }
            };

            // Header row. The fixed widths of the two captions plus the 50-unit spacing decide
            // where the column titles sit. These are set apart from the widths used inside each
            // cell.
            var labelStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = UI.LightBlueGrey,
                Padding = new Thickness(7, 10),
                Spacing = 50,
                Children =
                {
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = "SETTING",
                        WidthRequest = 110,
                        HorizontalOptions = LayoutOptions.Start
                    },
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = "DESCRIPTION",
                        HorizontalOptions = LayoutOptions.Start,
                        WidthRequest = 250
                    },
                }
            };

            // Groups the intro text and the header row on a white background so they read as one
            // block above the rows.
            var content = new StackLayout() 
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Padding = 0,
                Spacing = 0,
                Children = { mainStack, labelStack }
            };

            // Outer container. Rows are appended to it after the header block, so the header
            // always stays first.
            var infoStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.BackgroundGrey,
                Children = { content }
            };

            // Maps setting name to description. Keys must be distinct: a repeated key in this
            // initializer throws ArgumentException when the constructor runs, before anything is
            // shown.
            var settingInfo = new Dictionary<string, string>()
            {
                { "Preferred Contact Method", "The preferred method of communication you would like us to use to reach out to you" },
                { "Don't text me", "When set, we will not send texts to your device in most cases (we may still send in certain cases such as support)" },
                { "Opt out of new project pushes", "When set, we will not send you promotional push notifications for open projects available in your area" },
                { "Notify me of referral updates", "When set, we will notify you when someone signs up using your referral code and also when a new referral bonus is approved" },
                { "Notify me when responses are approved", "When set, we will notify you when your responses are done being reviewed and are approved (available for payment)" },
            };

            // One row per entry, in the dictionary's enumeration order. Adding an entry here is
            // enough to add a row; the cell code needs no change.
            foreach (var setting in settingInfo)
            {
                // The BindingContext is a KeyValuePair<string, string>, which is what the "Key"
                // and "Value" binding paths in SettingsInfoCell resolve against.
                var cell = new SettingsInfoCell() { BindingContext = setting };
                infoStack.Children.Add(cell);
            }

            Children.Add(infoStack);

            UpdateLayout();
        }

        /// <summary>
        /// One table row: a bold name label on the left, a word-wrapped description on the right,
        /// and a horizontal border below. It sets no text itself and shows nothing until it gets a
        /// BindingContext with Key and Value properties.
        /// </summary>
        private class SettingsInfoCell : ContentView
        {
            public SettingsInfoCell()
            {
                CustomLabel cellLabel = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
                {
                    HorizontalOptions = LayoutOptions.Start,
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.WordWrap,
                    FontSize = 14,
                    WidthRequest = 150
                };

                // Reads the Key property of whatever becomes this view's BindingContext; with the
                // pair from the tab, that is the setting name.
                cellLabel.SetBinding(Label.TextProperty, "Key");

                CustomLabel cellLabel2 = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
                {
                    HorizontalOptions = LayoutOptions.Start,
                    LineBreakMode = LineBreakMode.WordWrap,
                    WidthRequest = 250,
                    FontSize = 14
                };
                // Same mechanism for the description. A context without a Value property leaves
                // this label empty.
                cellLabel2.SetBinding(Label.TextProperty, "Value");

                var content = new StackLayout() 
                {
                    Padding = 0,
                    BackgroundColor = UI.White,
                    Children = 
                    { 
                        new StackLayout() 
                        {
                            // Top and side padding only; the border under the row closes it off,
                            // so no bottom padding is applied.
                            Padding = new Thickness(10, 10, 10, 0),
                            Spacing = 0,
                            Children = 
                            { 
                                new StackLayout() 
                                {
                                    // The description sits in a FillAndExpand ContentView, so it
                                    // takes the rest of the row's width while keeping its 250
                                    // width request and word wrapping.
                                    Orientation = StackOrientation.Horizontal,
                                    Padding = 0,
                                    Spacing = 30,
                                    Children = 
                                    {
                                        cellLabel,
                                        new ContentView()
                                        {
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            VerticalOptions = LayoutOptions.FillAndExpand,
                                            Content = cellLabel2
                                        },
                                    }
                                }
                            }
                        },
                        new BoxView() { Style = UI.Styles.BorderH }
                    }
                };

                Content = content;
            }
        }
    }
}
