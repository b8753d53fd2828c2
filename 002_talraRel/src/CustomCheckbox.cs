/*
 * Wraps a platform CheckBox so its state is a bindable, two-way Checked property. A tap sets
 * Checked through the inner box's handler; a change from code or a binding pushes the value into
 * the box and raises CheckedChanged.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// A checkbox whose Checked state binds two-way; CheckedChanged reports every change, whether
    /// it came from a tap, code or a binding.
    /// </summary>
    public class CustomCheckbox : ContentView
    {
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(
            nameof(Checked), typeof(bool), typeof(CustomCheckbox), false, BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var checkbox = (CustomCheckbox)bindable;
                checkbox.box.IsChecked = (bool)newValue;
                checkbox.CheckedChanged?.Invoke(checkbox, new EventArgs<bool>((bool)newValue));
            });

        public event EventHandler<EventArgs<bool>> CheckedChanged;

        private readonly CheckBox box;

        public bool Checked
        {
            get { return (bool)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        public CustomCheckbox()
        {
            box = new CheckBox
            {
                Color = UI.Highlight,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Writing back the value the box already holds does not run propertyChanged again,
            // because the bindable property only reports real changes, so the two handlers don't
            // loop.
            box.CheckedChanged += (sender, e) => Checked = e.Value;
            Content = box;
        }
    }
}
