// Stand-in for the Toasts.Forms.Plugin package (shared part): the notificator interface and toast kinds.
// Its Android part, ToastNotificatorImplementation, belongs to the Android stand-in.
using System;
using System.Threading.Tasks;

namespace Plugin.Toasts
{
	public enum ToastNotificationType
	{
		Info,
		Success,
		Warning,
		Error
	}

	public interface IToastNotificator
	{
		/// <summary>Shows a toast for the given time; the task answers whether it was tapped.</summary>
		Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration, object context = null, bool clickable = true);

		/// <summary>Hides every toast still shown.</summary>
		void HideAll();
	}
}
