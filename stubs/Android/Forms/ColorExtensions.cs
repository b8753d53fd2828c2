// Stand-in for Xamarin.Forms.Platform.Android's ColorExtensions: a Forms colour as an Android colour.
namespace Xamarin.Forms.Platform.Android
{
	public static class ColorExtensions
	{
		public static global::Android.Graphics.Color ToAndroid(this Color self)
		{
			return new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
		}
	}
}
