/*
 * Builds a list-view group header row that shows the group's Key as a title, an optional "sort by"
 * line, an optional expand/collapse icon and an optional description panel, all bound to the row's
 * binding context. Taps raise one of two events, each passing the current BindingContext to
 * subscribers. Without sorting, a tap anywhere on the header raises the collapse event; with
 * sorting, only the icon area does, and a tap on the title area raises the sort event. On
 * platforms other than Android the row height is set explicitly: a base height plus the measured
 * description height plus 16, recomputed at construction and whenever the binding context changes.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class GroupHeaderCell : ViewCell
    {
        /// <summary>
        /// Subscribers receive the header's BindingContext, normally the group object whose Key and
        /// description are shown.
        /// </summary>
        public delegate void ContextDelegate(object context);
		public event ContextDelegate OnCollapseTapGesture;

		public event ContextDelegate OnSortTapGesture;

        StackLayout descriptionStack;
        CustomLabel description;
        const int DESCRIPTION_PADDING = 15;
        /// <summary>
        /// Bound to "Key" through StringConverter in the constructor; tail truncation keeps long
        /// keys on one line.
        /// </summary>
        public CustomLabel title = new CustomLabel(UI.Styles.TableSection) { LineBreakMode = LineBreakMode.TailTruncation, FontSize = 14 };


        /// <summary>
        /// Without collapse or sort, no icon or sort line is shown and no tap recognizers are
        /// attached.
        /// </summary>
        public GroupHeaderCell() : this(false, false) { }

        /// <summary>
        /// Base row height on non-Android platforms; raised to 55 when the sort line adds a second
        /// text row.
        /// </summary>
        private int IOS_HEIGHT = 40;

        public GroupHeaderCell(bool allowCollapse, bool allowSort = false)
        {
            if (!App.IsAndroid)
            {
                // Provisional height; it is replaced once the layout is built and the final
                // IOS_HEIGHT is known.
                Height = IOS_HEIGHT;
            }

            title.SetBinding(Label.TextProperty, new Binding("Key", BindingMode.Default, new StringConverter(), null, null, null));
            StackLayout sortStack = new StackLayout()
            {
                IsVisible = allowSort,
                Spacing = 5,
                Padding = 0,
                Orientation = StackOrientation.Horizontal,
            };

            if (allowSort)
            {
                // Must change before the height calculations below, so sort headers get room for
                // the extra line.
                IOS_HEIGHT = 55;
                CustomLabel sortByText = new CustomLabel(UI.Styles.TableSection) { Text = "SORT BY...", FontSize = 11 };
                CustomLabel sortByValue = new CustomLabel(UI.Styles.TableSection) { FontSize = 11, TextColor = UI.LightBlack };
                // The path reads sort_string from the Key object, so Key must expose that property
                // for the value to show.
                sortByValue.SetBinding(Label.TextProperty, new Binding("Key.sort_string", BindingMode.Default, null, null, null, null));

                sortStack.Children.Add(sortByText);
                sortStack.Children.Add(sortByValue);
            }

            StackLayout titleStack = new StackLayout()
            {
                Padding = new Thickness(DESCRIPTION_PADDING, 10, DESCRIPTION_PADDING, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
				{
					title,
					sortStack,
				}
            };

            Image expansionButton = new Xamarin.Forms.Image
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 20,
                WidthRequest = 20,
                Aspect = Aspect.AspectFit,
            };
            expansionButton.SetBinding(Image.SourceProperty, "expandCollapsePath");
			
            StackLayout expansionStack = new StackLayout()
            {
                Padding = new Thickness(10, 8, 10, 4),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = allowCollapse,
                Children =
				{
                    expansionButton
				}
            };

            description = new CustomLabel(Xamarin.Forms.NamedSize.Medium, default(Color))
            {
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            description.SetBinding(Label.TextProperty, "description");

            descriptionStack = new StackLayout()
            {
                BackgroundColor = UI.White,
                Padding = new Thickness(DESCRIPTION_PADDING, 10),
                Children =
                {
                    description
                }
            };
            // Panel visibility follows the description value through VisibilityConverter, and the
            // height code adds measured text only while the panel is visible.
            descriptionStack.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, "description", BindingMode.Default, new VisibilityConverter());

            var container = new StackLayout
            {
                BackgroundColor = UI.White,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(0, 0, 0, 10),
                Spacing = 0,
                Children =
                {
                    new BoxView
                    {
                       Style = UI.Styles.BorderH 
                    },
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = UI.BackgroundGrey, 
                        Padding = 0,
                        Spacing = 0,
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        { 
                            titleStack, 
                            expansionStack
                        }
                    },
                    descriptionStack,
                    new BoxView
                    {
                       Style = UI.Styles.BorderH 
                    },
                }
            };

            if (allowCollapse)
            {
                // Without sorting, the whole container takes the collapse tap; with sorting it is
                // limited to the icon area, so that title taps can mean sort.
                if (!allowSort)
                {
                    // A tap is ignored when nobody subscribes or no context is bound yet.
                    container.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((object view) => { if (OnCollapseTapGesture != null && BindingContext != null) { OnCollapseTapGesture.Invoke(BindingContext); } }) });
                }
                else
                {
                    expansionStack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((object view) => { if (OnCollapseTapGesture != null && BindingContext != null) { OnCollapseTapGesture.Invoke(BindingContext); } }) });
                }
            }

            if (allowSort)
            {
                // The sort tap covers the title and the sort line beneath it.
                titleStack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((object view) => { if (OnSortTapGesture != null && BindingContext != null) { OnSortTapGesture.Invoke(BindingContext); } }) });
            }

            View = container;

            if (!App.IsAndroid)
            {
                // Example: with sorting, 55 plus 30 of measured text plus 16 gives 101; a hidden
                // description leaves 55.
                int _val1 = IOS_HEIGHT;
                if (descriptionStack.IsVisible)
                {
                    _val1 = _val1 + ((int)(App.DeviceInfo?.MeasureTextSize(description.Text, description.Width, description.FontSize, description.FontFamily)).Value + 16);
                }

                Height = _val1;
            }
            // Runs when the label receives a new inherited context, so the height follows the new
            // description text.
            description.BindingContextChanged += (sender, e) =>
            {
                if (!App.IsAndroid)
                {
                    int _val1 = IOS_HEIGHT;
                    if (descriptionStack.IsVisible)
                    {
                        _val1 = _val1 + ((int)(App.DeviceInfo?.MeasureTextSize(description.Text, description.Width, description.FontSize, description.FontFamily)).Value + 16);
                    }

                    Height = _val1;
                }

            };
        }

        protected override void OnBindingContextChanged()
        {
            // Calling base first passes the new context down to the child views, so description
            // text and panel visibility are current before measuring.
            base.OnBindingContextChanged();
            if (!App.IsAndroid)
            {
                int _val1 = IOS_HEIGHT;
				if (descriptionStack.IsVisible)
				{
                    _val1 = _val1 + ((int)(App.DeviceInfo?.MeasureTextSize(description.Text, description.Width, description.FontSize, description.FontFamily)).Value + 16);
				}

				Height = _val1;
            }
        }

        /// <summary>
        /// Clears the collapse subscribers and the recognizers on the root container; recognizers
        /// added to expansionStack or titleStack stay on those child views.
        /// </summary>
        public void Dispose()
        {
            OnCollapseTapGesture = null;
			// View can be null here, hence the null-conditional check before clearing.
			if(View?.GestureRecognizers != null)
			{
				View.GestureRecognizers.Clear();
			}
        }
    }
}
