/*
 * A base page that wraps any content it is given inside a popup layer and ties its lifetime to
 * app-level events. On Appearing it logs, reports the screen for tracking (except MenuPage),
 * subscribes to the app hooks and tells the device helper the page appeared, with its data and
 * priority. Disappearing closes any popup, unsubscribes and reports the page gone. Subclasses
 * override the virtual hooks to supply restore data or to react to background, foreground and
 * assignment events.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace talraRel
{
	public class CustomPage : ContentPage
	{
		PopUpLayout popUpLayout;
		public new View Content
		{
			get { return base.Content; }
			set {
				// The popup layer is created once and reused, so later assignments only swap its
				// inner view.
				popUpLayout = popUpLayout ?? new PopUpLayout();
				popUpLayout.Content = value;
				base.Content = popUpLayout;
			}
		}

		public CustomPage()
		{
			On<iOS>().SetUseSafeArea(true);
			BackgroundColor = UI.White;

			Disappearing += (sender, e) => 
			{
				DismissPopup();
				RemoveApplicationListeners();
				OnRemoveRestoreState();
			};

			Appearing += (sender, e) => 
			{
				Log.DebugWrite("[Page {0} Appearing]", GetType().ToString());
				if (GetType() != typeof(MenuPage)) App.GAHelper?.TrackScreen(GetType().ToString());
				AddApplicationListeners();
				OnSetRestoreState();
			};
		}

		protected virtual void OnSetRestoreState()
		{
			// The device helper is fetched lazily here. OnRemoveRestoreState uses App.DeviceInfo
			// without a null check, so it depends on this having run first.
			App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
			App.DeviceInfo.NotifyOS(OSNotificationType.PAGE_APPEAR, new PageInfo 
			{
				page = this,
				pageType = GetType(),
				data = GetPageData(),
				priority = GetRestorePriority()
			});
		}

		protected virtual void OnRemoveRestoreState()
		{
			App.DeviceInfo.NotifyOS(OSNotificationType.PAGE_DISAPPEAR, new PageInfo 
			{
				page = this,
				pageType = GetType()
			});
		}

		protected virtual PageData GetPageData()
		{
			return new PageData();
		}

		protected virtual int GetRestorePriority()
		{
			return 0;
		}

		protected virtual void OnEnterBackground(App sender){ }
		protected virtual void OnEnterForeground(App sender) { }
		protected virtual void OnAssignmentNotification(string pushMsg) { }

		protected override bool OnBackButtonPressed()
		{
			// Back closes an open popup and reports the press as handled, so the page stays.
			if(popUpLayout != null && popUpLayout.IsPopupActive)
			{
				popUpLayout.DismissPopup();
				return true;
			}
			return base.OnBackButtonPressed();
		}

		void AddApplicationListeners()
		{
			if(App.Instance != null)
			{
				// These are added on each Appearing and removed on each Disappearing, so a page is
				// subscribed only while it is shown. The static assignment event is hooked even
				// when App.Instance is null.
				App.Instance.EnterBackground += OnEnterBackground;
				App.Instance.EnterForeground += OnEnterForeground;
			}

			App.OnAssignmentNotification += OnAssignmentNotification;
		}

		void RemoveApplicationListeners()
		{
			if (App.Instance != null)
			{
				App.Instance.EnterBackground -= OnEnterBackground;
				App.Instance.EnterForeground -= OnEnterForeground;
			}

			App.OnAssignmentNotification -= OnAssignmentNotification;
		}

		public void ShowPopup(View view)
		{
			DismissPopup();
			popUpLayout?.ShowPopup(view);
		}

		public void ShowPopupTask(View view)
		{
			DismissPopup();
			popUpLayout?.ShowPopup(view);
		}

		public void DismissPopup()
		{
			popUpLayout?.DismissPopup();
		}

		public Task Close() => Navigation.PopModalAsync(App.ShouldAnimate);

		public async Task PopAsync()
		{
			try
			{
				// The pop is skipped when the page is no longer attached. Failures are logged as
				// warnings, not thrown.
				if (Parent != null) await Navigation.PopAsync(App.ShouldAnimate);
			}
			catch (System.Exception ex)
			{
				TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
			}
		}
	}
}
