// Stand-in for the Android renderer packages of the Forms plugins the app uses (NControl, CarouselView, SegmentedControl): their Init calls, which keep their renderers in the app.
namespace NControl.Droid
{
	public class NControlViewRenderer
	{
		public static void Init()
		{
		}
	}
}

namespace CarouselView.FormsPlugin.Android
{
	public class CarouselViewRenderer
	{
		public static void Init()
		{
		}
	}
}

namespace SegmentedControl.FormsPlugin.Android
{
	public class SegmentedControlRenderer
	{
		public static void Init()
		{
		}
	}
}
