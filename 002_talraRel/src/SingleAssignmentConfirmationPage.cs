/*
 * Shows the places whose assignments await confirmation and adds two buttons that send all of
 * their assignment ids to ConfirmAssignments in one call. Both buttons use the same toast notifier
 * and show the returned text as info, or a generic warning when that text is not valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NControl.Abstractions;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class SingleAssignmentConfirmationPage : SurveyPlacePage
	{
		public SingleAssignmentConfirmationPage (List<SurveyPlace> surveyPlaces) : base("Confirmation", "Confirmation Requested", "The following assignments are pending confirmation. You can tap the confirm button on the bottom of the page to confirm all of the stores, or you can confirm each one individually from the pop-up menu. If you wish to be contacted about the assignments, either tap the \"Contact Me\" button at the bottom of the page or on the pop-up menu.", "Tap A Store to Show the Menu", surveyPlaces)
		{
			var notificator = DependencyService.Get<IToastNotificator> ();

			var contactMeButton = new CustomButton { Text = "CONTACT ME", HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command (async () => {
				// Each place's assignment_non_null id is collected; the false flag marks this as a
				// contact request, while the confirm button passes true.
				var ids = surveyPlaces.Select (x => x.place.assignment_non_null._id).ToList ();
				var res = await App.Api.ConfirmAssignments (ids, false);
				if (Utilities.IsValid (res))
					notificator.Notify (ToastNotificationType.Info, "Assignment Confirmation", res, TimeSpan.FromSeconds (8));
				else
					notificator.Notify (ToastNotificationType.Warning, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds (8));
			}
			)};

			// Same request as Contact Me, sending true for the same ids.
			var confirmButton = new CustomButton { Text = "CONFIRM", HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command (async () => {
				var ids = surveyPlaces.Select (x => x.place.assignment_non_null._id).ToList ();
				var res = await App.Api.ConfirmAssignments (ids, true);
				if (Utilities.IsValid (res))
					notificator.Notify (ToastNotificationType.Info, "Assignment Confirmation", res, TimeSpan.FromSeconds (8));
				else
					notificator.Notify (ToastNotificationType.Warning, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds (8));
			}
			)};

			// The buttons sit side by side at the bottom of the page; with spacing 1, the dark
			// green background shows as a thin line between them, except on Android, where the
			// background is transparent.
			contentStack.Children.Add (new StackLayout {
				Padding = 0,
				BackgroundColor = App.IsAndroid ? Color.Transparent : UI.DarkGreen,
				Spacing = 1,
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = {
					contactMeButton,
					confirmButton
				}
			});
		}
	}
}
