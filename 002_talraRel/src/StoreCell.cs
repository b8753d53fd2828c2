/*
 * Builds a fixed card for one store entry in a list and wires each view to binding paths instead
 * of setting values directly. Paths that start with place reach into the place model. The other
 * paths (action_title, info_text, has_action and the like) match members of StoreContext, so the
 * cell expects a StoreContext as its binding context. The card stacks a header row, a detail block
 * and an info/action row between thin border views. That card is then framed by one-unit vertical
 * borders, using a horizontal StackLayout on Android and a three-column Grid elsewhere.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class StoreCell : ViewCell
    {
        CustomLabel distance;

        public StoreCell()
        {
            var name = new CustomLabel(UI.Styles.LabelPlaceName);
            // The path first goes through the context's place property and then through a place
            // member on that object to reach location_name.
            name.SetBinding(Label.TextProperty, "place.place.location_name");

            // The negative right margin of 5 pulls the name column 5 units toward the star, and
            // the is_user_favorite binding below shows or hides the star per place.
            var favoriteStar = new Image
            {
                Source = "favoriteOn.png",
                Margin = new Thickness(5,0,-5,0),
                HeightRequest = 12,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };

            favoriteStar.SetBinding(Image.IsVisibleProperty, "place.place.is_user_favorite");


            // White text sits on the highlight-colored badge built next, and its text is the
            // place's reward string.
            var jobs = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                TextColor = UI.White
            };
            jobs.SetBinding(Label.TextProperty, "place.reward_string");

            // Thickness(8, 4) gives 8 units of horizontal and 4 of vertical padding, and the
            // minimum width keeps the badge at least 130 wide at the end of the header row.
            var rewards_layout = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(8, 4),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Vertical,
                MinimumWidthRequest = 130,
                BackgroundColor = UI.Highlight,
                Children =
                {
                    jobs
                }
            };

            // The badge's visibility and the text inside it both come from reward_string, and the
            // converter turns that string into the boolean IsVisible needs, so the badge and its
            // text follow one source.
            rewards_layout.SetBinding(StackLayout.IsVisibleProperty, "place.reward_string", converter: new VisibilityConverter());

            // The header row holds the star, a name column that takes the free width, and the
            // reward badge pushed to the end.
            var cell = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 5, 0, 0),
                Spacing = 0,
                Children =
                {
                    favoriteStar,
                    new StackLayout
                    {
                        Spacing = 0,
                        Padding = new Thickness(10,0),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            name
                        }
                    },
                    rewards_layout
                }
            };

            var address = new CustomLabel(UI.Styles.LabelCondensedMedium);
            address.SetBinding(Label.TextProperty, "place.place.address");

            var note = new CustomLabel(UI.Styles.LabelSmall);
            note.SetBinding(Label.TextProperty, "place.place.location");

            // NoWrap keeps the distance on one line, and its minimum width of 60 reserves room for
            // it; both text and color are bound, so the place model decides how the distance is
            // colored.
            distance = new CustomLabel(UI.Styles.LabelBoldSmall)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.NoWrap,
                MinimumWidthRequest = 60
            };
            distance.SetBinding(Label.TextProperty, "place.distance_string");
            distance.SetBinding(Label.TextColorProperty, "place.distance_color");

            // The job count uses the highlight color, which is the same color the reward badge
            // uses as its background.
            var job_count = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                TextColor = UI.Highlight
            };
            job_count.SetBinding(Label.TextProperty, "place.jobs_available_string");

            var store_image = new ImageCircle
            {
                HeightRequest = 50,
                WidthRequest = 50,
                HorizontalOptions = LayoutOptions.End
            };
            store_image.SetBinding(Image.IsVisibleProperty, "place.store_image_url", converter: new VisibilityConverter());
            store_image.SetBinding(Image.SourceProperty, "place.store_image_url");

            var store_info = new CustomLabel
            {
                Style = UI.Styles.LabelCondensedSmall,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.PlaceholderGrey,
                Text = "{info_accent_text}"
            };
            // StoreContext gives null here when there is no place or no preferred action, and the
            // same value drives IsVisible through the converter; StackLayout.IsVisibleProperty is
            // the inherited VisualElement property, so it applies to this label as well.
            store_info.SetBinding(Label.TextProperty, "info_accent_text");
            store_info.SetBinding(Label.TextColorProperty, "info_accent_text_color");
            store_info.SetBinding(StackLayout.IsVisibleProperty, "info_accent_text", converter: new VisibilityConverter());

            var store_info_header = new CustomLabel
            {
                Style = UI.Styles.LabelCondensedMedium,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "{info_text}"
            };
            // This label follows the accent label's pattern: text, color and visibility all come
            // from info_text.
            store_info_header.SetBinding(Label.TextProperty, "info_text");
            store_info_header.SetBinding(Label.TextColorProperty, "info_text_color");
            store_info_header.SetBinding(StackLayout.IsVisibleProperty, "info_text", converter: new VisibilityConverter());

            var store_info_layout = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    store_info,
                    store_info_header
                }
            };

            // has_info is constantly false in StoreContext, so this column and its vertical border
            // stay hidden, and start_action_layout has the row to itself.
            store_info_layout.SetBinding(StackLayout.IsVisibleProperty, "has_info");
            var store_info_border = new BoxView { Style = UI.Styles.BorderLightV };
            store_info_border.SetBinding(StackLayout.IsVisibleProperty, "has_info");

            var title = new CustomLabel
            {
                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "{title}"
            };
            // action_color is the highlight color when the preferred action is selectable and grey
            // otherwise, so the title and subtitle dim together.
            title.SetBinding(Label.TextColorProperty, "action_color");
            title.SetBinding(Label.TextProperty, "action_title");
            title.SetBinding(StackLayout.IsVisibleProperty, "action_title", converter: new VisibilityConverter());

            var disclosure_arrow =
                new Image { Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 12, WidthRequest = 12, Aspect = Aspect.AspectFit };
            // The arrow appears only for selectable actions, which matches the IsEnabled binding
            // on start_action_layout.
            disclosure_arrow.SetBinding(StackLayout.IsVisibleProperty, "has_selectable_action");

            var subtitle = new CustomLabel
            {
                Style = UI.Styles.LabelCondensedSmall,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "{subtitle}"
            };
            subtitle.SetBinding(Label.TextColorProperty, "action_color");
            subtitle.SetBinding(Label.TextProperty, "action_subtitle");
            subtitle.SetBinding(StackLayout.IsVisibleProperty, "action_subtitle", converter: new VisibilityConverter());

            // The block is centered: the title and arrow share one line, and the subtitle below
            // them is truncated at the tail when it is too long.
            var start_action_layout = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(20,15),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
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
                            title, disclosure_arrow
                        }
                    },
                    subtitle
                }
            };

            // has_action is false when no action is available or place is null, and that hides the
            // whole block; an action that is available but not selectable still shows its text but
            // is disabled.
            start_action_layout.SetBinding(StackLayout.IsVisibleProperty, "has_action");
            start_action_layout.SetBinding(StackLayout.IsEnabledProperty, "has_selectable_action");
            // Despite its name, this view becomes the left vertical border of the card, not a
            // border next to the action block.
            var start_action_border = new BoxView { Style = UI.Styles.BorderLightV };

            // The card body runs top to bottom: a border, the header row, the detail block (job
            // count, address, note, distance), another border, the info/action row, and a 2-unit
            // bottom border.
            var store_cell = new StackLayout
            {
                BackgroundColor = UI.White,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    new BoxView { Style = UI.Styles.BorderLightH },
                    cell,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new StackLayout
                            {
                                Spacing = 0,
                                Padding = new Thickness(10, 0),
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    job_count,
                                    address,
                                    note,
                                    distance
                                }
                            }
                        }
                    },
                    new BoxView { Style = UI.Styles.BorderLightH },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            store_info_layout,
                            store_info_border,
                            start_action_layout
                        }
                    },
                    new BoxView { Style = UI.Styles.BorderLightH, HeightRequest = 2 }
                }
            };

            // This is the right vertical border, and start_action_border serves as the left one.
            var border = new BoxView { Style = UI.Styles.BorderLightV };

            // Both branches build the same frame of left border, card and right border, with 10
            // units of padding on each side and 20 below, which spaces consecutive cells.
            if (App.IsAndroid)
            {
                store_cell.HorizontalOptions = LayoutOptions.FillAndExpand;
                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    Spacing = 0,
                    Children =
                    {
                        start_action_border,
                        store_cell,
                        border
                    }
                };
                View = layout;
            }
            else
            {
                // start_action_border is added without coordinates, so it lands in column 0, row
                // 0. Both borders get 1-unit columns, so on a 360-wide row the card's star column
                // gets 360 − 20 padding − 2 = 338.
                var layout = new Grid
                {
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(10, 0, 10, 20),
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                    },
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) }
                    },
                    Children =
                    {
                        start_action_border,
                        { store_cell, 1, 0 },
                        { border, 2, 0 }
                    }
                };
                View = layout;
            }
        }
    }
}
