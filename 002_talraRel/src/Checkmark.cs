/*
 * Shows a 32 by 32 toggle icon: a green check image and a grey cancel image lie in the same spot,
 * and exactly one is visible, chosen by the bindable isChecked value. Setting isChecked runs
 * CheckedProperty's change callback, which calls setCheckmark to flip visibility and raise
 * OnCheckmarkChanged.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class Checkmark : AbsoluteLayout
	{
		public delegate void CheckmarkChangedDelegae(bool isChecked);
		public event CheckmarkChangedDelegae OnCheckmarkChanged;

		Image check, noCheck;

		public bool isChecked
		{
			get { return (bool)GetValue(CheckedProperty); }
			set { SetValue(CheckedProperty, value); }
		}

		/// <summary>
		/// Binds two-way by default. The change callback runs only when the value actually differs,
		/// so setting the same value again raises no event.
		/// </summary>
		public static readonly BindableProperty CheckedProperty = BindableProperty.Create("isChecked", typeof(bool), typeof(Checkmark), false, BindingMode.TwoWay, null, (bindable, oldVal, newVal) =>
		{
			Checkmark box = (Checkmark)bindable;
			if(box != null)
			{
				box.setCheckmark((bool)newVal);
			}
		});

		public Checkmark()
		{
			WidthRequest = 32;
			HeightRequest = 32;

			check = new Image
			{
				Source = ImageSource.FromFile("ic_check_circle_green_36dp.png"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			noCheck = new Image
			{
				Source = ImageSource.FromFile("ic_cancel_grey_36dp.png"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			Children.Add(check, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.SizeProportional);
			Children.Add(noCheck, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.SizeProportional);

			setCheckmark(false);
		}

		void setCheckmark(bool isChecked)
		{
			check.IsVisible = isChecked;
			noCheck.IsVisible = !isChecked;

			if(OnCheckmarkChanged != null)
			{
				OnCheckmarkChanged(isChecked);
			}
		}

	}
}
