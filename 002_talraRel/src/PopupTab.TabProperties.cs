/*
 * A StackLayout used as one tab of a popup, carrying a title, a loosely typed selected item and
 * two bindable properties. AdjustMaxHeight defaults to true and ActionTapCommand defaults to null,
 * so both can be set from bindings or styles.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class PopupTab : StackLayout
    {
        // Properties
        public string TabTitle { get; set; }


        /// <summary>
        /// Typed as dynamic, so member access on it is resolved at run time and mistakes surface
        /// only when that code runs.
        /// </summary>
        public dynamic SelectedItem { get; set; }


        // Bindable Properties
        public static readonly BindableProperty AdjustMaxHeightProperty =
            BindableProperty.Create(nameof(AdjustMaxHeight), typeof(bool), typeof(PopupTab), true);

        // Properties
        public bool AdjustMaxHeight
        {
            get => (bool)GetValue(AdjustMaxHeightProperty);
            set => SetValue(AdjustMaxHeightProperty, value);
        }


        // Bindable Properties
        public static readonly BindableProperty ActionTapCommandProperty =
            BindableProperty.Create(nameof(ActionTapCommand), typeof(Command), typeof(PopupTab), null);

        // Properties
        public Command ActionTapCommand
        {
            get => (Command)GetValue(ActionTapCommandProperty);
            set => SetValue(ActionTapCommandProperty, value);
        }


        /// <summary>
        /// Every tab starts transparent and opaque, with no gap between children.
        /// </summary>
        public PopupTab()
        {
            IsOpaque = true;
            BackgroundColor = UI.Transparent;

            Spacing = 0;
        }
    }
}
