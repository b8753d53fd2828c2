using Toasts.Forms.Plugin.Droid;

namespace talraRel.Android
{
	/// <summary>
	/// The app's look for toasts, handed to the toast plugin at start.
	/// </summary>
	public class ToastRenderer : IToastLayoutCustomRenderer
	{
	}
}
