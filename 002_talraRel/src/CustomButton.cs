/*
 * Button whose padding, and on Android also its font size, depend on IsBanner; the constructor
 * applies the non-banner values and then the default button style.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CustomButton : Button
	{
		public const double BannerVerticalPadding = 50;
		public const double DefaultVerticalPadding = 20;
		public const double DefaultHorizontalPadding = 60;

		public Thickness Padding;

		private bool _isBanner;
		public bool IsBanner
		{
			get { return _isBanner; }
			set
			{
				if (App.IsAndroid) {
					// Android banner gives 60 horizontal by 50 vertical and a Medium font;
					// otherwise 60 by 20 and Small.
					Padding = new Thickness(DefaultHorizontalPadding, value ? BannerVerticalPadding : DefaultVerticalPadding);
					FontSize = Device.GetNamedSize(value ? NamedSize.Medium : NamedSize.Small, typeof(Button));
				} else {
					Padding = new Thickness(DefaultHorizontalPadding, DefaultVerticalPadding);
				}
				_isBanner = value;
			}
		}

		public CustomButton()
		{
			IsBanner = false;
			Style = UI.Styles.ButtonDefault;
		}
	}
}
