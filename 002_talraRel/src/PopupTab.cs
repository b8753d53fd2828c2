/*
 * Builds a popup tab whose action buttons come from the context's other_actions list, keeping only
 * actions whose tab_type equals this tab's runtime type. It also shows a destructive action button
 * bound to destructive_action. A change to OtherActions, through the binding or the setter, runs
 * UpdateLayout. That method builds the container once, builds the grid once on the first non-empty
 * list, clears and refills the grid, and builds the separator and destructive button once. Every
 * tap, including the destructive one, goes to OnActionSelected with the PopupContext taken from
 * the BindingContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using talraRel.Helpers;
using Xamarin.Forms;
namespace talraRel 
{ 
    public class PopupTab : BasePopupTab
    {
        /// <summary>
        /// Its change callback rebuilds the layout, so the filtered binding set in the constructor
        /// drives the buttons.
        /// </summary>
        public static readonly BindableProperty OtherActionsProperty = BindableProperty.Create("OtherActions", typeof(List<SurveyPlaceAction>), typeof(PopupTab), default(List<SurveyPlaceAction>), BindingMode.OneWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnOtherActionsChanged), null, null, null);

        protected StackLayout buttonContainer;
        /// <summary>
        /// Starts at 2 and drops to 1 when the first non-empty list has a single action; later
        /// lists do not change it.
        /// </summary>
        private int buttonsPerRow = 2;
        private CustomPage page;
        private Grid buttonGrid;
        private CardButton destructionButton;
        /// <summary>
        /// One button per action, so an action that reappears in a later list keeps its button and
        /// its single tap handler.
        /// </summary>
        private Dictionary<SurveyPlaceAction, CardButton> buttons = new Dictionary<SurveyPlaceAction, CardButton>();
        private StackLayout destructionStack;

        public List<SurveyPlaceAction> OtherActions
        {
            get { return (List<SurveyPlaceAction>)GetValue(OtherActionsProperty); }
            set
            {
                // Only a change of instance or of the items triggers SetValue and a relayout.
                if (OtherActions != value && (OtherActions == null || value == null || !OtherActions.SequenceEqual(value)))
                {
                    SetValue(OtherActionsProperty, value);
                    UpdateLayout();
                }

            }
        }

        /// <summary>
        /// Receives the popup context and the tapped action; the returned bool is awaited but not
        /// inspected here.
        /// </summary>
        public Func<PopupContext, SurveyPlaceAction, Task<bool>> OnActionSelected { get; set; }

        public PopupTab(CustomPage page, string title)
        {
            Title = title;
            this.page = page;

            VerticalOptions = LayoutOptions.Fill;

            // GetType() returns the runtime type, so a subclass shows only actions whose tab_type
            // names that subclass. A null or empty other_actions gives an empty list.
            SetBinding(OtherActionsProperty, new Binding("other_actions", BindingMode.OneWay, new FilterConverter<List<SurveyPlaceAction>>((x) => x.HasItems() ? x.Where(y => y.tab_type == GetType()).ToList() : new List<SurveyPlaceAction>())));
        }

        /// <summary>
        /// Returns the cached button for a known action and otherwise creates one. A null action
        /// gives a bare button that is not cached and has no tap handler, which is how the
        /// destructive button starts out.
        /// </summary>
        private CardButton GetButton(SurveyPlaceAction action)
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
                    button.Text = action.action_title;
                    button.FontSize = 14;
                    button.BorderThickness = 1;
                    button.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = new Command(async () => {
                            // The BindingContext must be a PopupContext, or the cast fails when
                            // the button is tapped.
                            await OnActionSelected.Invoke((PopupContext)this.BindingContext, action);
                        })
                    });
                }

            }

            return button;
        }

        /// <summary>
        /// The container comes first because the grid and the destructive stack are both appended
        /// to it. If the first call sees an empty list, the destructive stack is added first, and
        /// the grid, created on a later call, lands below it.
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

            // The grid is created only once a non-empty list arrives, and its column count is
            // fixed at that moment. A first list of one action gives one full-width column; any
            // larger list gives two.
            if (buttonGrid == null && OtherActions.HasItems())
            {
                if(OtherActions.Count <= 2)
                {
                    buttonsPerRow = OtherActions.Count;
                }

                buttonGrid = new Grid()
                {
                    Padding = new Thickness(10d,0d,10d,10),
                    RowSpacing = 0,
                    ColumnSpacing = 10,
                    ColumnDefinitions = new ColumnDefinitionCollection()
                };

                // With one column the width is 1*; with two columns each gets 0.5*.
                var columnWidth = 1d / this.buttonsPerRow;
                for (var i = 0; i < this.buttonsPerRow; i++)
                {
                    this.buttonGrid.ColumnDefinitions.Add(new ColumnDefinition()
                    {
                        Width = new GridLength(columnWidth, GridUnitType.Star)
                    });
                }

                this.buttonContainer.Children.Add(this.buttonGrid);
                // Visibility is bound to the context's unfiltered other_actions, not to the
                // filtered OtherActions.
                this.buttonGrid.SetBinding(IsVisibleProperty, new Binding("other_actions", BindingMode.OneWay, new TemplateConverter<List<SurveyPlaceAction>, bool>((x) => x.HasItems())));
            }

            int index = 0;
            if (OtherActions.HasItems())
            {
                this.buttonGrid.Children.Clear();
                this.buttonGrid.RowDefinitions = new RowDefinitionCollection();
                foreach (var action in OtherActions)
                {
                    var button = GetButton(action);
                    // With two per row, index 2 goes to row 1, column 0. With one per row, index 2
                    // goes to row 2, column 0.
                    int row = index == 0 ? 0 : index / this.buttonsPerRow;
                    int column = index % this.buttonsPerRow;


                    button.Padding = new Thickness(0, 4);

                    // Rows are added only when a row starts, giving one auto-height row per
                    // buttonsPerRow buttons, rounded up.
                    if (column == 0)
                    {
                        this.buttonGrid.RowDefinitions.Add(new RowDefinition()
                        {
                            Height = new GridLength(1, GridUnitType.Auto)
                        });
                    }

                    this.buttonGrid.Children.Add(button, column, row);

                    index++;
                }
            }

            if (destructionButton == null)
            {
                // Built through GetButton(null), so it is a fresh uncached button whose own tap
                // handler is added below.
                destructionButton = GetButton(null);
                destructionButton.Padding = new Thickness(10, 5, 10, 0);
                destructionButton.TextColor = destructionButton.BorderColor = UI.Red;

                // The label text follows the destructive action's title and becomes null when
                // there is no destructive action.
                destructionButton.Label.SetBinding(Label.TextProperty, new Binding("destructive_action", BindingMode.OneWay, new TemplateConverter<SurveyPlaceAction, string>((x) => x?.action_title)));

                destructionButton.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () => {
                        var context = (PopupContext)this.BindingContext;
                        // A null context passes null for both arguments; otherwise the handler
                        // receives whatever destructive action the context holds at tap time.
                        await OnActionSelected.Invoke(context, context?.destructive_action);
                    })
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
                // Shown only when a destructive action exists and its tab_type is this tab's
                // runtime type, matching the filter used for the ordinary actions.
                destructionStack.SetBinding(IsVisibleProperty, "destructive_action", BindingMode.OneWay, new TemplateConverter<SurveyPlaceAction, bool>((x) => x != null && x.tab_type == GetType()), null);

                buttonContainer.Children.Add(destructionStack);
            }
        }

        /// <summary>
        /// Static callback for OtherActionsProperty that forwards each change to UpdateLayout on
        /// the owning tab.
        /// </summary>
        public static void OnOtherActionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var popupTab = (PopupTab)bindable;
            if (popupTab != null)
            {
                popupTab.UpdateLayout();
            }
        }


    }
}
