/*
 * Builds a popup tab that shows a bound list of actions as a two-column grid of card buttons,
 * followed by an optional separator and Close button. The OtherActions bindable property is bound
 * to the context's other_actions path. Every change, whether through the binding or the setter,
 * runs UpdateLayout, which creates the container, grid and close stack once and then clears and
 * refills the grid rows. GetButton keeps one button per action so each tap handler is attached
 * once. A tap calls OnActionSelected with the action and the BindingContext cast to TModel, while
 * Close goes through the page's DismissPopup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;
namespace talraRel 
{ 
    public class BindablePopupTab<TAction, TModel> : SimplePopupTab where TAction : class, ISimpleAction
    {
        /// <summary>
        /// Changes to this property, including those that arrive through the other_actions binding,
        /// call OnOtherActionsChanged, which rebuilds the grid.
        /// </summary>
        public static readonly BindableProperty OtherActionsProperty = BindableProperty.Create("OtherActions", typeof(List<TAction>), typeof(BindablePopupTab<TAction,TModel>), default(List<TAction>), BindingMode.OneWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnOtherActionsChanged), null, null, null);

        /// <summary>
        /// The column count is fixed and does not shrink for a short list, so a single action fills
        /// only the left column.
        /// </summary>
        private const int buttonsPerRow = 2;
        /// <summary>
        /// Cache keyed by action, so an action seen in an earlier layout pass reuses its button
        /// instead of gaining a second tap handler.
        /// </summary>
        private Dictionary<TAction, CardButton> buttons;
        private Grid buttonGrid;

        /// <summary>
        /// Must be set before any action button is tapped, because the tap handler awaits it with
        /// the tapped action and the current BindingContext.
        /// </summary>
        public Func<TAction, TModel, Task> OnActionSelected { get; set; }

        public BindablePopupTab(CustomPage page, string title = null, bool include_close_action = true) : base(page, title, include_close_action)
        {
            buttons = new Dictionary<TAction, CardButton>();

            // The filter turns a null or empty other_actions value into an empty list, so the
            // property receives an empty list rather than null.
            SetBinding(OtherActionsProperty, new Binding("other_actions", BindingMode.OneWay, new FilterConverter<List<TAction>>((x) => x.HasItems() ? x : new List<TAction>())));
        }

        public List<TAction> OtherActions
        {
            get { return (List<TAction>)GetValue(OtherActionsProperty); }
            set
            {
                // Skips the update when the new list is the same instance or holds the same items
                // in the same order, so an equal list does not rebuild the grid.
                if (OtherActions != value && (OtherActions == null || value == null || !OtherActions.SequenceEqual(value)))
                {
                    SetValue(OtherActionsProperty, value);
                    UpdateLayout();
                }

            }
        }

        /// <summary>
        /// Returns the cached button for a known action and otherwise builds one. A null action
        /// gets a plain new button that is neither cached nor given a tap handler.
        /// </summary>
        private CardButton GetButton(TAction action)
        {
            CardButton button = null;
            if (action != null && buttons.ContainsKey(action))
            {
                button = buttons[action];
            }
            else
            {
                button = new CardButton();
                if(action != null)
                {
                    buttons[action] = button;
                    button.Text = action.title;
                    // Destructive actions get red text and a red border to set them apart from
                    // ordinary actions.
                    if (action.is_destructive)
                    {
                        button.TextColor = button.BorderColor = UI.Red;
                    }
                    button.FontSize = 14;
                    button.BorderThickness = 1;
                    button.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = new Command(async () =>
                        {
                            // The BindingContext must be a TModel here, or the cast throws when
                            // the button is tapped.
                            await OnActionSelected.Invoke(action, (TModel)this.BindingContext);
                        })
                    });
                }

            }

            return button;
        }

        /// <summary>
        /// Replaces the base layout rather than extending it. It builds the container, the grid and
        /// the close stack itself, adding the grid before the close stack. It can run repeatedly,
        /// because containers are built only once and the grid is cleared before it is refilled.
        /// </summary>
        protected override void UpdateLayout()
        {
            if(buttonContainer == null)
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

            if(buttonGrid == null)
            {
                buttonGrid = new Grid()
                {
                    Padding = new Thickness(10d,0d),
                    RowSpacing = 0,
                    ColumnSpacing = 10,
                    ColumnDefinitions = new ColumnDefinitionCollection()
                };

                // Each column gets an equal star share. With two per row each column is 0.5*, so
                // the buttons split the width evenly.
                double columnWidth = 1d / buttonsPerRow;
                for (int i = 0; i < buttonsPerRow; i++)
                {
                    buttonGrid.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(columnWidth, GridUnitType.Star)
                        });
                }

                buttonContainer.Children.Add(buttonGrid);
                // The grid hides itself whenever other_actions is null or empty.
                buttonGrid.SetBinding(IsVisibleProperty, new Binding("other_actions", BindingMode.OneWay, new TemplateConverter<List<TAction>, bool>((x) => x.HasItems())));
            }

            int index = 0;
            // With no actions the grid is left as it was and is only hidden through the visibility
            // binding above.
            if(OtherActions.HasItems())
            {
                buttonGrid.Children.Clear();
                buttonGrid.RowDefinitions = new RowDefinitionCollection();
                foreach(TAction action in OtherActions)
                {
                    var button = GetButton(action);
                    // Row and column come from the position in the list. With two per row, index 3
                    // gives row 1, column 1 and index 4 gives row 2, column 0.
                    int row = index == 0 ? 0 : index / buttonsPerRow;
                    int column = index % buttonsPerRow;


                    button.Padding = new Thickness(0, 4);

                    // A new auto-height row is added only when a row starts, so five actions make
                    // three rows.
                    if(column == 0)
                    {
                        buttonGrid.RowDefinitions.Add(new RowDefinition()
                            {
                                Height = new GridLength(1, GridUnitType.Auto)
                            });
                    }

                    buttonGrid.Children.Add(button, column, row);

                    index++;
                }
            }

            // The separator and Close button are built once and appended after the grid, so they
            // stay below it in the container.
            if(destructionButton == null)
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
                // Visibility is set once from the constructor argument and is not re-evaluated
                // later.
                destructionStack.IsVisible = include_close_action;

                buttonContainer.Children.Add(destructionStack);
            }
        }

        /// <summary>
        /// Property-changed callback for OtherActionsProperty that passes every value change to the
        /// instance's UpdateLayout.
        /// </summary>
        public static void OnOtherActionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var popupTab = (BindablePopupTab<TAction, TModel>)bindable;
            if(popupTab != null)
            {
                popupTab.UpdateLayout();
            }
        }


    }
}
