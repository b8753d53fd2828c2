// Stand-in for the Android platform's Xamarin.Forms.Forms class: Init wires Xamarin.Forms to the device.
using System;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static Context Context { get; private set; }

		public static bool IsInitialized { get; private set; }

		/// <summary>Raised for a native view made for a Forms view; no view is drawn here, so none is made.</summary>
		public static event EventHandler<ViewInitializedEventArgs> ViewInitialized;

		/// <summary>
		/// Gives Xamarin.Forms its platform: services on the device's main loop, the screen, the
		/// system styles, the exported renderers and dependencies, and the alerts and action sheets
		/// pages ask for (kept in FormsScreen for the one who answers them).
		/// </summary>
		public static void Init(Context activity, Bundle bundle)
		{
			Context = activity;
			Device.PlatformServices = new AndroidPlatformServices(activity);
			Device.Info = new AndroidDeviceInfo(activity);
			Device.SetIdiom(TargetIdiom.Phone);
			Device.SetFlowDirection(FlowDirection.LeftToRight);
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			if (!IsInitialized)
				Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			FormsScreen.ListenForDialogs();
			IsInitialized = true;
		}
	}

	public class ViewInitializedEventArgs : EventArgs
	{
		public global::Android.Views.View NativeView { get; internal set; }

		public VisualElement View { get; internal set; }
	}
}
