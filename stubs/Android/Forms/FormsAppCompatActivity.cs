// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: the activity that hosts a Forms application.
using Android.OS;
using Android.Support.V7.App;

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// Loads a Forms application into the activity and follows the activity's life: the first
	/// start starts the application, a stop puts it to sleep, a later start resumes it; the
	/// window comes up on the first resume (pages appear) and goes with the activity; the shown
	/// pages disappear when it pauses and appear again when it resumes.
	/// </summary>
	public class FormsAppCompatActivity : AppCompatActivity
	{
		Application application;
		bool started;

		public static int ToolbarResource { get; set; }

		public static int TabLayoutResource { get; set; }

		public void LoadApplication(Application application)
		{
			this.application = application;
			// The platform's view: the native views of the shown pages' renderers go in it.
			var platform = new global::Android.Widget.FrameLayout(this);
			SetContentView(platform);
			FormsScreen.Load(application, platform);
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (application == null)
				return;
			if (!started)
				application.SendStart();
			else
				application.SendResume();
			started = true;
		}

		protected override void OnResume()
		{
			base.OnResume();
			FormsScreen.SetWindowShown(true);
			if (application != null && PlatformConfiguration.AndroidSpecific.AppCompat.Application.GetSendAppearingEventOnResume(application))
				FormsScreen.SendLifecycle(true);
		}

		protected override void OnPause()
		{
			base.OnPause();
			if (application != null && PlatformConfiguration.AndroidSpecific.AppCompat.Application.GetSendDisappearingEventOnPause(application))
				FormsScreen.SendLifecycle(false);
		}

		protected override void OnStop()
		{
			base.OnStop();
			application?.SendSleep();
		}

		protected override void OnDestroy()
		{
			FormsScreen.SetWindowShown(false);
			base.OnDestroy();
		}

		public override void OnBackPressed()
		{
			if (FormsScreen.Back())
				return;
			base.OnBackPressed();
		}
	}
}
