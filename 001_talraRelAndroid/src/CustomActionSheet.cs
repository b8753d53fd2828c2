/*
 * Shows an Android dialog listing button texts and returns a task that completes with the chosen
 * text or with the cancel text. The type is registered with the Xamarin.Forms DependencyService as
 * the IActionSheet implementation. DisplayActionSheet builds and shows the dialog through
 * CreateDialog. lv_ItemClick and OnItemSelect then complete the shared TaskCompletionSource and
 * dismiss the shared dialog. Only one request is tracked at a time.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Android.Support.V4.Content;
using talraRel.Controls;
using View = Android.Views.View;
using ListView = Android.Widget.ListView;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.CustomActionSheet))]
namespace talraRel.Android
{
	public class CustomActionSheet : IActionSheet
	{
		TaskCompletionSource<string> tcs;
		string strCancel;
		AlertDialog dlg;

		/// <summary>
		/// The task completes with the cancel text if no context is available or dialog creation
		/// fails.
		/// </summary>
		public Task<string> DisplayActionSheet (Page p, string title, string cancel, params string[] buttons)
		{
			// A still-pending earlier task is completed with its own cancel text, so its awaiters
			// are released. TrySetResult does nothing if that task already completed.
			if (tcs != null) {
				tcs.TrySetResult (strCancel);
			}

			if (dlg != null) {
				dlg = null;
			}

			tcs = new TaskCompletionSource<string>();
			strCancel = cancel;

			try
			{
				if (MainActivity.CONTEXT != null)
				{
					CreateDialog(title, cancel, buttons);

					if (dlg != null)
					{
						dlg.Show();
					}
				}
				else
				{
					tcs.TrySetResult (cancel);
				}
			}
			catch (Exception ex)
			{
				tcs.TrySetResult (cancel);
				p.DisplayAlert ("Error", ex.Message, "OK");
			}

			return tcs.Task;
		}

		void CreateDialog(string title, string cancel, params string[] buttons)
		{
			AlertDialog.Builder goToDialog = new AlertDialog.Builder (MainActivity.CONTEXT);
			View goToDialogView = LayoutInflater.FromContext (MainActivity.CONTEXT).Inflate (Resource.Layout.answer_content_dialog, null);

			TextView tv = goToDialogView.FindViewById<TextView> (Resource.Id.txtDialogTitle);

			if (tv != null)
			{
				tv.Text = title;
			}

			ListView lv = goToDialogView.FindViewById<ListView>(Resource.Id.listSelection);

			if (lv != null)
			{
				var adapter = new ArrayAdapter(Xamarin.Forms.Forms.Context.ApplicationContext,
					Resource.Layout.listview_detail,
					buttons);
				lv.Adapter = adapter;
				lv.ItemClick += lv_ItemClick; 
			}

			goToDialog.SetView (goToDialogView);
			goToDialog.SetNegativeButton (cancel, OnItemSelect);
			// Back presses and outside taps cannot close the dialog, so the task completes only
			// through a list item or the cancel button.
			goToDialog.SetCancelable (false);
			dlg = goToDialog.Create ();
		}

		void lv_ItemClick (object sender, AdapterView.ItemClickEventArgs e)
		{
			var lv = sender as ListView;

			if (lv != null)
			{
				var item = lv.GetItemAtPosition(e.Position);
				var answer = item.ToString();

				// An empty item text is ignored, which leaves the dialog open and the task
				// pending.
				if (!string.IsNullOrEmpty (answer))
				{
					tcs.TrySetResult (answer);
					dlg.Dismiss ();
				}
			}
		}
		void OnItemSelect(object sender, DialogClickEventArgs e)
		{
			tcs.TrySetResult(strCancel);
			dlg.Dismiss();
		}
	}
}
