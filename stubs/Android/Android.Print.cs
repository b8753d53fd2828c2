// Stands in for Android.Print.
namespace Android.Print
{
	public class PrintManager : Java.Lang.Object { }
}
