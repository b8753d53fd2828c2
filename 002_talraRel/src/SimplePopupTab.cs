/*
 * Provides the shared layout for popup tabs: a container stack holding a separator line and a red
 * Close button that dismisses the popup through the page. The constructor only stores the page,
 * title and close flag. Nothing is built until UpdateLayout runs, and it creates the container and
 * the Close stack once each. PrintPopupTab adds its own children first and then calls it, while
 * BindablePopupTab overrides it to add an action grid.
 */
using Survey.Helper;
using Xamarin.Forms;
namespace talraRel 
{ 
    public class SimplePopupTab : BasePopupTab
    {
        protected StackLayout buttonContainer;
        /// <summary>
        /// Used by the Close button; a null page makes Close do nothing.
        /// </summary>
        protected CustomPage page;
        protected CardButton destructionButton;
        protected StackLayout destructionStack;
        /// <summary>
        /// Read only when the Close stack is first built, to set its visibility.
        /// </summary>
        protected bool include_close_action { get; set; }

        public SimplePopupTab(CustomPage page, string title = null, bool include_close_action=true)
        {
            Title = title;
            this.page = page;
            this.include_close_action = include_close_action;
            VerticalOptions = LayoutOptions.Fill;

        }

        /// <summary>
        /// Both parts are guarded by null checks, so repeated calls add nothing new.
        /// </summary>
        protected virtual void UpdateLayout()
        {
            if (buttonContainer == null)
            {
                buttonContainer = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0, 0, 0, 5),
                    Spacing = 0
                };

                Children.Add(buttonContainer);
            }

            if (destructionButton == null)
            {
                destructionButton = new CardButton();
                destructionButton.Padding = new Thickness(10, 5, 10, 0);
                destructionButton.TextColor = destructionButton.BorderColor = UI.Red;
                destructionButton.Text = "Close";
                destructionButton.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => { page?.DismissPopup(); })
                });

                destructionStack = new StackLayout()
                {
                    Padding = 0,
                    Spacing = 0,
                    Children =
                        {
                            new ContentView()
                            {
                                Padding = new Thickness(20,5),
                                Content = new BoxView()
                                {
                                    Style = UI.Styles.BorderLightH
                                }
                            },
                            destructionButton
                        }
                };
                // When include_close_action is false, the separator and Close button are built but
                // hidden.
                destructionStack.IsVisible = include_close_action;

                buttonContainer.Children.Add(destructionStack);
            }
        }

 
    }
}
