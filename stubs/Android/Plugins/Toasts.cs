// Stand-in for the Android part of Toasts.Forms.Plugin (ToastNotificatorImplementation): toasts shown on the device's screen, kept for the host to read and tap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.OS;
using Toasts.Forms.Plugin.Droid;

namespace Plugin.Toasts
{
	/// <summary>
	/// Shows toasts on the device's screen: each stays in Open for its duration, then answers
	/// false; a tap on a clickable one (Tap) answers true at once. Every toast shown is in Shown.
	/// </summary>
	public class ToastNotificatorImplementation : IToastNotificator
	{
		static readonly List<ShownToast> shown = new List<ShownToast>();
		static readonly List<ShownToast> open = new List<ShownToast>();

		internal static Activity Activity { get; private set; }

		internal static IToastLayoutCustomRenderer Renderer { get; private set; }

		/// <summary>Raised when a toast comes on screen or leaves it.</summary>
		public static event EventHandler Changed;

		/// <summary>Every toast shown, oldest first.</summary>
		public static IReadOnlyList<ShownToast> Shown
		{
			get
			{
				lock (shown)
					return shown.ToList();
			}
		}

		/// <summary>The toasts on screen now, oldest first.</summary>
		public static IReadOnlyList<ShownToast> Open
		{
			get
			{
				lock (shown)
					return open.ToList();
			}
		}

		public static void Init(Activity activity, IToastLayoutCustomRenderer customRenderer)
		{
			Activity = activity;
			Renderer = customRenderer;
		}

		public Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration, object context = null, bool clickable = true)
		{
			var toast = new ShownToast(type, title, description, duration, clickable);
			lock (shown)
			{
				shown.Add(toast);
				open.Add(toast);
			}
			Host.Record($"toast {type}: {title}" + (string.IsNullOrEmpty(description) ? "" : " - " + description));
			new Handler(Looper.MainLooper).PostDelayed(() => Close(toast, false), (long)duration.TotalMilliseconds);
			Changed?.Invoke(null, EventArgs.Empty);
			return toast.Answer.Task;
		}

		public void HideAll()
		{
			foreach (ShownToast toast in Open)
				Close(toast, false);
		}

		/// <summary>A tap on a toast on screen: a clickable one closes and answers true.</summary>
		public static bool Tap(ShownToast toast)
		{
			if (toast == null || !toast.Clickable)
				return false;
			return Close(toast, true);
		}

		static bool Close(ShownToast toast, bool tapped)
		{
			lock (shown)
			{
				if (!open.Remove(toast))
					return false;
			}
			toast.Answer.TrySetResult(tapped);
			Changed?.Invoke(null, EventArgs.Empty);
			return true;
		}
	}

	public class ShownToast
	{
		internal ShownToast(ToastNotificationType type, string title, string description, TimeSpan duration, bool clickable)
		{
			Type = type;
			Title = title;
			Description = description;
			Duration = duration;
			Clickable = clickable;
			ShownAt = DateTime.Now;
		}

		internal TaskCompletionSource<bool> Answer { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		public ToastNotificationType Type { get; }
		public string Title { get; }
		public string Description { get; }
		public TimeSpan Duration { get; }
		public bool Clickable { get; }
		public DateTime ShownAt { get; }

		public override string ToString() => $"{Type}: {Title}" + (string.IsNullOrEmpty(Description) ? "" : " - " + Description);
	}
}

namespace Toasts.Forms.Plugin.Droid
{
	/// <summary>Draws the layout of a toast in the app's own look.</summary>
	public interface IToastLayoutCustomRenderer
	{
	}
}
