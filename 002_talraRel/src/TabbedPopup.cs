/*
 * Provides a popup with a green header and switchable tabs: a Close bar that asks the owning page
 * to dismiss the popup, a title and subtitle, an optional thumbnail beside a row of tab titles,
 * and a content area that shows the selected tab. Subclasses register tabs with AddTab, which
 * pairs each BasePopupTab with a TabTitleView keyed by the tab's runtime type. They then call
 * SelectTab, which marks one title as selected and runs UpdateLayout to rebuild the title row and
 * swap the content. The selected tab is not stored separately; it is whichever entry's title view
 * shows its selection bar.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using System;
namespace talraRel
{
    public class TabbedPopup : PopupTaskView 
    {
        /// <summary>
        /// Side length, in layout units, requested for the thumbnail image.
        /// </summary>
        public static int THUMBNAIL_SIZE = 80;
        protected CustomPage page;

        //components
        StackLayout topStack; //holds title & subtitle
        StackLayout navigationContainer; //holds tabs for navigation
        ContentView tabContainer;
        StackLayout middleContainer; //holds navigation and thumbnail
        CustomLabel titleLabel;
        CustomLabel subtitleLabel;
        CustomImage thumbnailImage;
        AbsoluteLayout thumbnailLayout;
        /// <summary>
        /// Set once in the constructor; when false, ThumbnailSource ignores every value and the
        /// thumbnail stays hidden.
        /// </summary>
        bool include_thumbnail;
        public string Title { set { if (titleLabel != null) titleLabel.Text = value; } }
        public string Subtitle { set { if (subtitleLabel != null) subtitleLabel.Text = value; } }
        /// <summary>
        /// A non-null source shows the image and its AbsoluteLayout, and null hides both;
        /// middleContainer only reflects this after the next UpdateLayout call, which this setter
        /// does not make.
        /// </summary>
        public ImageSource ThumbnailSource { 
            set { 
                if (thumbnailImage != null && include_thumbnail) 
                {
                    if(value != null)
                    {
                        thumbnailImage.Source = value;
                        thumbnailImage.IsVisible = true;
                    } else {
                        thumbnailImage.IsVisible = false;
                    }
                    if(thumbnailLayout != null) 
                        thumbnailLayout.IsVisible = thumbnailImage.IsVisible;
                }
            } 
        }

        // Tab handling
        public BasePopupTab SelectedTab {
            // FirstOrDefault over a dictionary yields a default KeyValuePair with a null Value
            // when no title view is selected, so the null-conditional returns null instead of
            // throwing; for example, after AddTab and before any SelectTab this returns null.
            get {
                if (tabs != null)
                    //return the tab's content
                    return tabs?.FirstOrDefault(x => x.Value.Item1.IsSelected).Value?.Item2;
                return null;
            }
        }
        /// <summary>
        /// Keyed by the tab's runtime type, so at most one tab of each class is held; each tuple
        /// pairs the tab's header view with its content.
        /// </summary>
        Dictionary<Type, Tuple<TabTitleView, BasePopupTab>> tabs = new Dictionary<Type, Tuple<TabTitleView, BasePopupTab>>();

        public TabbedPopup (CustomPage page, bool include_thumbnail = true)  
        {
            this.page = page;
            Padding = 0;
            Spacing = 0;
            BackgroundColor = UI.White;
            this.include_thumbnail = include_thumbnail;
            //Close button
            Image close_button = new Image{
                Source = ImageSource.FromFile("ic_clear_white_24dp.png"),
                HeightRequest = 24,
                WidthRequest = 24,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            // The whole green bar, not just the icon, is the tap target for closing.
            StackLayout close_wrapper = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                HeightRequest = 24,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.Green,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    new CustomLabel{
                        Text = "Close",
                        FontAttributes = FontAttributes.Bold,
                        FontFamily = UI.FontRegularBold,
                        TextColor = UI.White,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    },
                    close_button
                }
            };
            // Uses the page passed to the constructor; with a null page the tap does nothing.
            close_wrapper.GestureRecognizers.Add(new TapGestureRecognizer{Command = new Command(()=>{
                if(page != null) 
                    page.DismissPopup();
            })});
            Children.Add(close_wrapper);

            // topStack
            titleLabel = new CustomLabel{
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = UI.Styles.LabelExtraLarge,
                TextColor = UI.White, 
                LineBreakMode = LineBreakMode.MiddleTruncation
            };
            subtitleLabel = new CustomLabel{
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Style = UI.Styles.LabelCondensedMedium,
                TextColor = UI.White, 
                LineBreakMode = LineBreakMode.TailTruncation
            };
            thumbnailImage = new CustomImage {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = THUMBNAIL_SIZE,
                WidthRequest = THUMBNAIL_SIZE,
                BorderColor = UI.White,
                BorderWidth = 3,
                IsVisible = false
            };
            // Absolute bounds place the 80-square image 10 units from the left and at the top of a
            // 40-tall, 90-wide layout, so it reaches 40 units below that layout.
            AbsoluteLayout.SetLayoutFlags(thumbnailImage, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(thumbnailImage, new Rectangle(10, 0, 80, 80));

            topStack = new StackLayout {
                BackgroundColor = UI.Green,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new StackLayout {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(12, 0, 12, 18),
                        Spacing = 1,
                        Children = { titleLabel, subtitleLabel }
                    }
                }
            };
            Children.Add(topStack);

            // Navigation Stack
            navigationContainer = new StackLayout{
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10, 8, 10, 0),
                Spacing = 10,
                Orientation = StackOrientation.Horizontal
            };

            // Holds the thumbnail and tab titles side by side on green; its 40-unit bottom margin
            // when thumbnails are included matches the image's 40-unit overhang.
            middleContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = UI.Green,
                Margin = include_thumbnail ? new Thickness(0,0,0,40) : 0,
                Children = 
                {
                    // Thumbnail Image
                    (thumbnailLayout = new AbsoluteLayout
                    {
                        HeightRequest = 40,
                        WidthRequest = 90,
                        VerticalOptions = LayoutOptions.End,
                        IsVisible = false,
                        Children = { thumbnailImage }
                    }),
                    navigationContainer
                }
            };
            Children.Add(middleContainer);

            // Tab Container
            tabContainer = new ContentView();
            // Its content is set by UpdateLayout and stays empty until a tab is selected.
            Children.Add(tabContainer);
        }

        /// <summary>
        /// Adding a second tab of the same class replaces the earlier entry and its title view. The
        /// new title is only shown after UpdateLayout runs, and its tap handler skips SelectTab
        /// when this tab is already selected.
        /// </summary>
        protected void AddTab(BasePopupTab tab)
        {
            tabs[tab.GetType()] = new Tuple<TabTitleView, BasePopupTab>(new TabTitleView(title: tab.Title), tab);
            tabs[tab.GetType()].Item1.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(()=> {
                if(SelectedTab != tab)
                    SelectTab(tab.GetType());
            })});
        }

        /// <summary>
        /// With no type given, the first key the dictionary enumerates becomes the selection. Each
        /// title view is then marked by comparing its key, so exactly one is selected when the type
        /// is registered and none when it is not.
        /// </summary>
        public void SelectTab(Type tabType = null)
        {
            foreach(KeyValuePair<Type, Tuple<TabTitleView, BasePopupTab>> entry in tabs)
            {
                if(tabType == null)
                {
                    tabType = entry.Key;
                }
                entry.Value.Item1.IsSelected = (tabType == entry.Key);
                //track context type selection
                if(tabType == typeof(PlacePopupTab) || tabType == typeof(ProjectPopupTab)) {
                    // Selecting the place or project context tab is reported to tracking with the
                    // type name.
                    TrackingHelper.TrackEvent("ContextPopup", tabType.ToString(), "Selected");
                }
            }

            // Must follow the selection change so the content area switches to the newly selected
            // tab.
            UpdateLayout();
        }

        protected void UpdateLayout()
        {
            if (navigationContainer != null)
            {
                // Title views are cleared and re-added in dictionary order on every call, so the
                // row matches the current tabs.
                navigationContainer.Children.Clear();
                foreach(KeyValuePair<Type, Tuple<TabTitleView, BasePopupTab>> entry in tabs)
                {
                    navigationContainer.Children.Add(entry.Value.Item1);
                }

                // Untitled tabs are hidden, so when no tab has a title the navigation row is
                // hidden and middleContainer stays only if the thumbnail is showing.
                navigationContainer.IsVisible = tabs.Count > 0 && tabs.Any(x => x.Value.Item1.IsVisible);

                if (middleContainer != null)
                {
                    middleContainer.IsVisible = (navigationContainer.IsVisible || thumbnailLayout.IsVisible);
                }
            }
            if(tabContainer != null)
            {
                // The as cast yields null when nothing is selected or the tab is not a View, which
                // leaves the content area empty.
                tabContainer.Content = SelectedTab as View;
            }
        }

        class TabTitleView : StackLayout {
            CustomLabel label;
            BoxView selectionBox;

            /// <summary>
            /// Selection is read back from the bar's visibility; unselected titles are dimmed to 65
            /// percent opacity.
            /// </summary>
            public bool IsSelected {
                get { return selectionBox != null && selectionBox.IsVisible; }
                set {
                    if(label != null)
                        label.Opacity = value ? 1 : 0.65f;
                    if(selectionBox != null)
                        selectionBox.IsVisible = value;
                }
            }

            double LabelFontSize {
                get {
                    // On iOS, a width of 0 (not yet laid out) or under 350 gives 13, so 320 yields
                    // 13 and 414 yields 19; a missing page compares as false and gives 19. Other
                    // platforms always use 16.
                    if (App.IsIos)
                    {
                        if (Xamarin.Forms.Application.Current?.MainPage?.Width == 0 || Xamarin.Forms.Application.Current?.MainPage?.Width < 350)
                        {
                            return 13;
                        }
                        return 19;
                    }
                    return 16;
                }
            }


            public TabTitleView(string title) {
                Spacing = 0;
                Padding = 0;
                label = new CustomLabel {
                    Style = UI.Styles.LabelCondensedLarge,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = UI.White,
                    FontSize = LabelFontSize,
                    Text = title,
                    IsVisible = !String.IsNullOrEmpty(title)
                };
                // This 4-high white bar marks the selected tab; it is added only for titled tabs,
                // though IsSelected still toggles it.
                selectionBox = new BoxView {
                    HeightRequest = 4,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Color = UI.White,
                    IsVisible = false
                };
                Children.Add(new ContentView {
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(5,5),
                    Content = label,
                    IsVisible = !String.IsNullOrEmpty(title)
                });
                if(!String.IsNullOrEmpty(title))
                    Children.Add(selectionBox);

                // An empty title hides the whole title view, and UpdateLayout counts that when
                // deciding whether to show the navigation row.
                IsVisible = !String.IsNullOrEmpty(title);
            }

        }
    }

}
