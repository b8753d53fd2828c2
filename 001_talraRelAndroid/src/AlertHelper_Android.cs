/*
 * Shows native Android dialogs for alert payloads and reports the user's choice as a Task<bool>.
 * PresentAlert picks a dialog by the payload's runtime type. Each dialog method finds a host
 * activity from MainActivity.CONTEXT, or else AlertTestActivity.CONTEXT, binds a custom view to
 * the payload, and completes a TaskCompletionSource from its button and cancel callbacks. A
 * positive choice in the shipping dialog goes on to ContinueShippingRequest. The recommendation
 * dialog swaps its positive button's listener after Show, so it can stay open while a request
 * runs.
 */
using System;
using talraRel.Helpers;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Content;
using Android.App;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using Survey.Helper;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.AlertHelper_Android))]
namespace talraRel.Android
{
	public class AlertHelper_Android : IDeviceAlertHandler
	{
		/// <summary>
		/// Matching uses exact GetType equality, so a subclass of one of these payload types is not
		/// matched, and the call returns false without showing anything.
		/// </summary>
		public async Task<bool> PresentAlert<AlertPayload>(AlertPayload payload)
		{
			if (payload.GetType() == typeof(ShippingRequestPayload))
			{
				return await ShippingRequestAlert(payload as ShippingRequestPayload);
			}
			else if (payload.GetType() == typeof(BadgeRequestPayload))
			{
				return await BadgeAlert(payload as BadgeRequestPayload);
			}
			else if (payload.GetType() == typeof(RecommendationPayload))
			{
				return await RecommendationAlert(payload as RecommendationPayload);
			}
			return await Task.FromResult(false);
		}
#region Alerts
		public Task<bool> ShippingRequestAlert(ShippingRequestPayload request_payload)
		{
			// Whichever callback fires first sets the answer; TrySetResult ignores any later
			// result.
			var alertResult = new TaskCompletionSource<bool>();
			var activity = MainActivity.CONTEXT ?? AlertTestActivity.CONTEXT;
			// With no activity, or one that is finishing, no dialog is shown and the returned task
			// is already false.
			if (!IsValidDialogContext(activity))
			{
				return Task.FromResult(false);
			}
			var view = new ShippingRequestView(activity);
			view.Bind(request_payload);
			request_payload.view = view;
			new AlertDialog.Builder(activity)
				.SetNegativeButton("Cancel", (sender, e) =>
				{
					alertResult.TrySetResult(false);
				})
				.SetPositiveButton("Continue", async (sender, e) =>
				{
					// The button closes the dialog at once, but the task completes only after
					// ContinueShippingRequest finishes, and it takes that method's result.
					alertResult.TrySetResult(await ContinueShippingRequest(request_payload));
				})
				.SetOnCancelListener(new AlertCancelListener(() =>
				{
					// Cancel fires on back press or an outside touch, not on the buttons, so it
					// covers the case where neither button is chosen.
					alertResult.TrySetResult(false);
				}))
				.SetView(view)
				.Create()
				.Show();
			return alertResult.Task;
		}
		public Task<bool> BadgeAlert(BadgeRequestPayload request_payload)
		{
			var alertResult = new TaskCompletionSource<bool>();
			var activity = MainActivity.CONTEXT ?? AlertTestActivity.CONTEXT;
			if (!IsValidDialogContext(activity))
			{
				return Task.FromResult(false);
			}
			var view = new BadgeView(activity);
			view.Bind(request_payload);

			new AlertDialog.Builder(activity)
				.SetNegativeButton("Dismiss", (sender, e) =>
				{
					alertResult.TrySetResult(false);
				})
				.SetPositiveButton("Share", (sender, e) =>
				{
					view.ShareBadge();
					alertResult.TrySetResult(true);
				})
				.SetOnCancelListener(new AlertCancelListener(() =>
				{
					alertResult.TrySetResult(false);
				}))
				.SetView(view)
				.Create()
				.Show();
			return alertResult.Task;
		}
#endregion
		/// <summary>
		/// When there is no valid shipping address, it shows a notice and returns false. Otherwise
		/// it runs UpdateProfile first when required, stores Request's outcome in result and
		/// returns true whatever that outcome is.
		/// </summary>
		private async Task<bool> ContinueShippingRequest(ShippingRequestPayload request_payload)
		{
			if (!request_payload.has_valid_shipping_address)
			{
				var activity = MainActivity.CONTEXT ?? AlertTestActivity.CONTEXT;

				if (!IsValidDialogContext(activity))
				{
					return await Task.FromResult(false);
				}

				new AlertDialog.Builder(activity)
					.SetTitle("Shipment Required")
					.SetMessage("Please provide your shipping information before requesting this project.")
					.SetPositiveButton("OK", (sender, e) => { return; })
					.Create()
					.Show();
				return await Task.FromResult(false);
			}

			if (request_payload.requires_profile_update)
			{
				await request_payload.UpdateProfile();
			}

			request_payload.result = await request_payload.Request();
			return await Task.FromResult(true);
		}
		public Task<bool> RecommendationAlert(RecommendationPayload recommend_payload)
		{
			var alertResult = new TaskCompletionSource<bool>();
			var activity = MainActivity.CONTEXT ?? AlertTestActivity.CONTEXT;
			if (!IsValidDialogContext(activity))
			{
				return Task.FromResult(false);
			}
			var view = new BulkRequestView(activity);
			view.Bind(recommend_payload);

			// The builder's positive handler only returns. The real handler is attached after
			// Show, because GetButton gives null before the dialog is shown, and a builder handler
			// would close the dialog on every tap.
			var dialog = new AlertDialog.Builder(activity)
				.SetNegativeButton("No Thanks", (sender, e) =>
				{
					alertResult.TrySetResult(false);
				})
				.SetPositiveButton("Request", (sender, e) =>
				{
					return;
				})
				.SetOnCancelListener(new AlertCancelListener(() =>
				{
					alertResult.TrySetResult(false);
				}))
				.SetView(view)
				.Create();
			dialog.Show();
			var positiveButton = dialog.GetButton((int)DialogButtonType.Positive);
			var negativeButton = dialog.GetButton((int)DialogButtonType.Negative);
			if (positiveButton != null)
			{
				// A tap with No Thanks still visible and nothing active is ignored. A tap with
				// nothing active after No Thanks is hidden completes the task with true and closes
				// the dialog. Otherwise the dialog is made uncancelable and both buttons are
				// disabled while RequestActiveRecommendations runs; then the view shows
				// payload.result and the button reads Continue.
				positiveButton.SetOnClickListener(new GenericClickListener(async (sender) =>
				{
					if (negativeButton.Visibility != ViewStates.Gone && !view.active_recommendations.HasItems())
					{
						return;
					}

					if (!view.active_recommendations.HasItems())
					{
						alertResult.TrySetResult(true);
						if (dialog.IsShowing)
						{
							dialog.Dismiss();
						}
						return;
					}

					if (dialog != null)
					{
						dialog.SetCancelable(false);
					}

					if (positiveButton != null)
					{
						positiveButton.Text = "Requesting...";
						positiveButton.Enabled = false;
					}

					if (negativeButton != null)
					{
						negativeButton.Enabled = false;
						// Hiding No Thanks also marks that a request has run, which the first
						// check in this handler reads.
						negativeButton.SetOnClickListener(null);
						negativeButton.Visibility = ViewStates.Gone;
					}
					
					if (view != null)
					{
						view.StartRequest();
					}
					
					await recommend_payload.RequestActiveRecommendations();

					if (view != null)
					{
						view.EndRequest(recommend_payload.result);
					}

					if (positiveButton != null)
					{
						positiveButton.Enabled = true;
						positiveButton.Text = "Continue";
					}
					return;
				}));
			}
			return alertResult.Task;
		}

		/// <summary>
		/// A dialog needs a live activity, so a null context or a finishing activity yields false.
		/// </summary>
		private bool IsValidDialogContext(Context context)
		{
			if (context == null)
			{
				return false;
			}
			var activity = (Activity)context;
			if (activity == null)
			{
				return false;
			}
			return !activity.IsFinishing;
		}
		/// <summary>
		/// It derives from Java.Lang.Object so Android can take it as a Java listener; a null
		/// callback makes OnCancel do nothing.
		/// </summary>
		public class AlertCancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
		{
			Action callback;
			public AlertCancelListener(Action callback)
			{
				this.callback = callback;
			}

			public void OnCancel(IDialogInterface dialog)
			{
				if (callback != null)
				{
					callback();
				}
			}
		}
		/// <summary>
		/// It wraps a C# action as a Java click listener, and a null action makes OnClick do
		/// nothing.
		/// </summary>
		private class GenericClickListener : Java.Lang.Object, View.IOnClickListener
		{
			private Action<View> onClickAction;

			public GenericClickListener(Action<View> onClickAction)
			{
				this.onClickAction = onClickAction;
			}

			public void OnClick(View v)
			{
				onClickAction?.Invoke(v);
			}
		}
	}
}
