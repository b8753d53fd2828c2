/*
 * A slider that snaps its value to the nearest multiple of StepValue, which defaults to 1.0,
 * whenever the value changes.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class CustomSlider : Slider
	{
		public double StepValue
		{
			get { return (double)GetValue(CurrentStepValueProperty); }
			set { SetValue(CurrentStepValueProperty, value); }
		}
		public static readonly BindableProperty CurrentStepValueProperty = BindableProperty.Create("StepValue", typeof(double), typeof(CustomSlider), 1.0);
		public CustomSlider()
		{
			ValueChanged += OnSliderValueChanged;
		}

		void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
		{
			// Example: with a step of 0.5 and a new value of 1.3, 1.3/0.5 = 2.6 rounds to 3, so
			// the value becomes 1.5.
			var newStep = Math.Round(e.NewValue / StepValue);
			Value = (newStep * StepValue);
		}
	}
}
