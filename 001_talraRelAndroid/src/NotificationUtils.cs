/*
 * Builds and posts the app's Android notifications. CreateNotification assembles a builder from
 * GetBuilder, which on API 26+ first registers the channel through CreateChannel. It adds a tap
 * intent to MainActivity, optional reply and share actions, a group key, a messaging or big-text
 * style and the default sound. Notify and Reply post the result under a fixed id, so a later post
 * with the same id replaces the earlier one. ShowAssignmentConfirmNotification and
 * CreateActionNotification build a separate notification with custom buttons, whose confirm button
 * starts NotificationActionService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Media;
using AndroidApp = Android.App.Application;

using Survey;
using Survey.Helper;
using Java.Util;
using Android.Icu.Text;

using System.ComponentModel;
using Android.Content.Res;
using Android.Views.InputMethods;
using Xamarin.Forms;
using Android.Locations;
using Android.Support.Design.Widget;

using Android.Views.Animations;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Maps;

namespace talraRel.Android
{
	public static class NotificationUtils
	{
		public const string DEFAULT_NOTIFICATION_TITLE = "Northwind Co";

		//notifications
		public const int notificationStandardCode = 51;
		public const string notificationDefaultChannel = "isurvey_android_default_channel";

		public const int notificationSurveyCode = 52;

		public const int notificationChatCode = 53;
		public const string notificationChatGroup = "notificationChatGroup";
		public const string notificationChatChannel = "isurvey_android_chat_channel";

		public const int notificationSummaryCode = 54;
		public const int notificationNoticeCode = 55;
		public const int notificationResponseCode = 56;
		public const int notificationAssignmentCode = 57;

		public const string confirmationTitle = "Upcoming Assignment";

		/// <summary>
		/// Posts one notification and, when asked, a group summary; the summary always uses
		/// notificationSummaryCode, so only one summary is shown at a time across all groups.
		/// </summary>
		public static void Notify(Context context, string title, string desc = null, Intent intent = null, int notificationId = notificationStandardCode, string groupName = null, string channelID = NotificationUtils.notificationDefaultChannel, bool allowReply = false, string share_text="", bool addSummaryNotification = false)
		{
			Notification notification = CreateNotification(context, title, desc, intent, notificationId, groupName, channelID, allowReply, null, share_text);

			NotificationManager notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;
			notificationManager.Notify(notificationId, notification);

			// The summary heads the group, so the group's notifications stack under it.
			if (addSummaryNotification && groupName != null && (int)global::Android.OS.Build.VERSION.SdkInt >= 24)
			{
				Notification summary = GetBuilder(context, channelID)
					.SetContentTitle(title)
					.SetSmallIcon(Resource.Drawable.ic_notify)
					.SetGroup(groupName)
					.SetGroupSummary(true)
					.SetAutoCancel(true)
					.Build();
				notificationManager.Notify(notificationSummaryCode, summary);
			}
		}

		/// <summary>
		/// Returns a built but unposted notification that callers post themselves. A null context
		/// falls back to MainActivity.CONTEXT, and the method throws only when both are missing. On
		/// API 24+ the messaging style is applied even when allowReply is false, so desc is shown
		/// there as a message from title.
		/// </summary>
		public static Notification CreateNotification(Context context, string title, string desc = null, Intent intent = null, int notificationCode = notificationStandardCode, string groupIdentifier = null, string channelIdentifier = notificationDefaultChannel, bool allowReply=false, List<Notification.MessagingStyle.Message> previousMessages=null, string shareText = "", bool enableSound=true)
		{
			//debug
			if (App.LogHelper != null)
            {
				Log.DebugWrite(string.Format("NotificationUtils.CreateNotification()-> Displaying push {0} - {1} ({2})", title, desc, notificationCode));
			}

			context = context ?? MainActivity.CONTEXT;
			if (context == null)
			{
				throw new ArgumentException("A context must be provided when MainActivity is not available");
			}

			Notification.Builder builder = GetBuilder(context, channelIdentifier);

			NotificationManager notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;
			intent = intent ?? new Intent(context, typeof(MainActivity));
			// Caller-supplied intents are changed in place, so every tap intent carries the
			// FromNotification launch mode.
			intent.PutExtra("dataLaunchMethod", (int)dataLaunchMode.FromNotification);

			int pending_intent_id = 0;
			// Request code 0 with UpdateCurrent means intents that differ only in extras share one
			// PendingIntent, so the newest extras replace those of earlier notifications still on
			// screen.
			PendingIntent pendingIntent = PendingIntent.GetActivity(context, pending_intent_id, intent, PendingIntentFlags.UpdateCurrent);

			builder.SetContentIntent(pendingIntent)
				.SetContentTitle(title)
				.SetSmallIcon(Resource.Drawable.ic_notify)
				.SetAutoCancel(true);

			// Badge types and channel ids exist only from API 26.
			if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
			{
				builder.SetBadgeIconType(NotificationBadgeIconType.Small);
				builder.SetChannelId(channelIdentifier);
			}

			if (!string.IsNullOrEmpty(desc))
			{
				builder.SetContentText(desc);
			}

            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 24)
            {
				if (allowReply)
				{
					// The reply broadcast carries the sender name, the message text and the
					// current time in milliseconds for ChatReceiver; the typed text arrives
					// separately under ChatReceiver.DATA_TEXT_REPLY through the RemoteInput.
					Intent replyChatIntent = new Intent(context, typeof(ChatReceiver));
					replyChatIntent.PutExtra(ChatReceiver.DATA_LAST_AUTHOR, title);
					replyChatIntent.PutExtra(ChatReceiver.DATA_LAST_MESSAGE, desc);
					replyChatIntent.PutExtra(ChatReceiver.DATA_LAST_TIME, AndroidUtilities.ToJavaDateLocal(DateTime.UtcNow).Time);

                    //build intent to track notification "reply" actions
                    PendingIntent replyChatPendingIntent = PendingIntent.GetBroadcast(context, MainActivity.PendingServiceId.NOTIFICATION_REPLY, replyChatIntent, PendingIntentFlags.UpdateCurrent);

					RemoteInput remoteInput = new RemoteInput.Builder(ChatReceiver.DATA_TEXT_REPLY)
						.SetLabel("Reply")
						.Build();

					Notification.Action replyAction = new Notification.Action.Builder(Resource.Drawable.btn_notification_reply, "Reply", replyChatPendingIntent)
						.AddRemoteInput(remoteInput)
						.Build();

					builder.AddAction(replyAction);
				}

				//share actions
				if (Utilities.IsValid(shareText))
				{
					Intent sendIntent = new Intent(Intent.ActionSend);
					sendIntent.SetType("text/plain");
					sendIntent.PutExtra(Intent.ExtraText, shareText);

					// Wrapping the send intent in a chooser makes the system show the app picker
					// each time instead of a remembered default.
					PendingIntent sendPendingIntent = PendingIntent.GetActivity(context, 0, Intent.CreateChooser(sendIntent, "Share via"), PendingIntentFlags.UpdateCurrent);

					Notification.Action shareAction = new Notification.Action.Builder(Resource.Drawable.ic_share, "Share", sendPendingIntent).Build();
					builder.AddAction(shareAction);
				}
			}

            
			if (groupIdentifier != null && (int)global::Android.OS.Build.VERSION.SdkInt >= 24)
            {
				builder.SetGroup(groupIdentifier);
			}

			Notification notification = null;
			// Below API 16 the older Notification property is used because Builder.Build() is only
			// available from API 16.
			if ((int)global::Android.OS.Build.VERSION.SdkInt < 16)
			{
				notification = builder.Notification;
			}
			else
			{
				if ((int)global::Android.OS.Build.VERSION.SdkInt >= 24)
				{
					// The conversation is labelled with the signed-in user's full name, or the
					// default title when no name is known.
					Notification.MessagingStyle messagingStyle = new Notification.MessagingStyle(!string.IsNullOrEmpty(App.User?.full_name) ? App.User?.full_name : "Northwind Co");

					if (previousMessages.HasItems())
                    {
						// Earlier messages are added first so the current one, added below,
						// appears last in the conversation.
						foreach (Notification.MessagingStyle.Message message in previousMessages)
						{
							messagingStyle.AddMessage(message);
						}
					}

					messagingStyle.AddMessage(desc, AndroidUtilities.ToJavaDateLocal(DateTime.UtcNow).Time, title);

					builder.SetStyle(messagingStyle);
				}
				else
				{
					builder.SetStyle(new Notification.BigTextStyle().BigText(desc));
				}

				notification = builder.Build();
			}

			// Reply passes false here; a failed ringtone lookup is swallowed so the notification
			// is still returned.
			if (enableSound)
			{
				try
				{
					notification.Sound = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
				}
				catch { }
			}

			return notification;
		}

		/// <summary>
		/// The channel is registered on every call; creating a channel whose id already exists only
		/// updates its name and description, so repeating it does not change the user's settings.
		/// </summary>
		static Notification.Builder GetBuilder(Context context, string channelId = notificationDefaultChannel)
		{
			if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
			{
				CreateChannel(context, channelId);
				return new Notification.Builder(context, channelId);
			}

			return new Notification.Builder(context);
		}

		public static void CreateChannel(Context context, string channelId)
		{
			string channelName = string.Format("{0} Notifications", NotificationUtils.DEFAULT_NOTIFICATION_TITLE);
			string channelDescription = "Notifications from Northwind Co";
			bool enableLights = true;
			bool enableVibration = false;
			NotificationImportance importance = NotificationImportance.Default;

			// Only the chat channel gets High importance; every other id, including unknown ones,
			// gets the default name, description and importance.
			if (channelId == notificationChatChannel)
			{
				channelName = string.Format("{0} Messages", NotificationUtils.DEFAULT_NOTIFICATION_TITLE);
				channelDescription = "Direct messages from Northwind Co";

				importance = NotificationImportance.High;
			}

			NotificationChannel notificationChannel = new NotificationChannel(channelId, channelName, importance);
			NotificationManager notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;

			notificationChannel.Description = channelDescription;
			notificationChannel.EnableLights(enableLights);
			notificationChannel.EnableVibration(enableVibration);
			notificationChannel.SetShowBadge(true);

			notificationManager.CreateNotificationChannel(notificationChannel);
		}

		/// <summary>
		/// Reposts the chat notification under notificationChatCode with sound off and the reply
		/// action on; when success is false the text is prefixed, e.g. "hi" becomes "(Not Sent -
		/// Please Check Connection and Try Again from the Messages Page) hi".
		/// </summary>
		public static void Reply(Context context, string author, string message, bool success=false, List<Notification.MessagingStyle.Message> previousMessages = null)
        {
			Intent intent = new Intent(context, typeof(MainActivity));
			intent.PutExtra("type", "OpenMessages");

			string title = string.Format("{0}{1}", success ? "" : "(Not Sent - Please Check Connection and Try Again from the Messages Page) ", message);

			Notification notification = CreateNotification(context, author, title, intent, notificationChatCode, notificationChatGroup, notificationChatChannel, true, previousMessages, "", false);

			NotificationManager notificationManager = NotificationManager.FromContext(context);
			notificationManager.Notify(notificationChatCode, notification);
		}

		/// <summary>
		/// With an assignment id, posts an action notification; otherwise, with a batch id, posts a
		/// plain one; with neither, nothing is posted. The value of confirmation_type is used as
		/// the key of a true extra.
		/// </summary>
		public static void ShowAssignmentConfirmNotification(Context context, string assignment_id, string message, string batch_id=null, string confirmation_type = "ShowConfirmations")
		{
			Intent intent = new Intent(context, typeof(MainActivity));
			intent.PutExtra(confirmation_type, true);
			intent.PutExtra("confirmation_batch_id", batch_id);
			intent.PutExtra("dataLaunchMethod", (int)dataLaunchMode.FromNotification);

			PendingIntent pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.UpdateCurrent);


			//assignment level
			if (Utilities.IsValid(assignment_id))
			{
				Intent replyIntent = new Intent(context, typeof(NotificationActionService));
				replyIntent.PutExtra("dataAction", NotificationActionService.ACTION_CONFIRM_ASSIGNMENT);
				replyIntent.PutExtra("dataAssignmentId", assignment_id);
				replyIntent.PutExtra("dataLaunchMethod", (int)dataLaunchMode.FromNotification);
				
                // The confirm button starts NotificationActionService with
                // ACTION_CONFIRM_ASSIGNMENT and the assignment id, which that service reads back.
                PendingIntent replyPendingIntent = PendingIntent.GetService(context, MainActivity.PendingServiceId.NOTIFICATION_ACTION, replyIntent, PendingIntentFlags.UpdateCurrent);

				Intent showConfirmationsIntent = new Intent(context, typeof(MainActivity));
				showConfirmationsIntent.PutExtra("dataLaunchMethod", (int)dataLaunchMode.FromNotification);

				// Request code 1 keeps this PendingIntent apart from the request-code-0 one above;
				// "Contact Me" opens MainActivity without the confirmation extras.
				PendingIntent notYetPendingIntent = PendingIntent.GetActivity(context, 1, showConfirmationsIntent, PendingIntentFlags.UpdateCurrent);

				CreateActionNotification(context, NotificationUtils.confirmationTitle, message, notificationAssignmentCode, pendingIntent, new NotificationAction(global::Android.Resource.Drawable.IcMenuAdd, "On my way!", replyPendingIntent), new NotificationAction(global::Android.Resource.Drawable.IcMenuCloseClearCancel, "Contact Me", notYetPendingIntent));

				return;
            }

			//batch level
			if (Utilities.IsValid(batch_id))
			{
				NotificationUtils.Notify(context, "Upcoming Assignments", message, intent, notificationAssignmentCode);
			}
		}

		/// <summary>
		/// Posts at once on the default channel. On API 20+ the content intent is null, so tapping
		/// the body does nothing and only the buttons act; below API 20 the buttons are not added
		/// and defaultIntent handles the tap.
		/// </summary>
		public static void CreateActionNotification(Context context, string title, string desc, int notificationId = notificationStandardCode, PendingIntent defaultIntent = null, params NotificationAction[] actionButtons)
		{
            context = context ?? MainActivity.CONTEXT;
            if (context == null)
            {
                throw new ArgumentException("A context must be provided when MainActivity is not available");
            }

            NotificationManager notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;

			Notification.Builder builder = GetBuilder(context);

			PendingIntent defaultAssignmentIntent = null;
			if ((int)global::Android.OS.Build.VERSION.SdkInt < 20)
			{
				defaultAssignmentIntent = defaultIntent;
			}

			builder.SetContentIntent(defaultAssignmentIntent)
				.SetContentTitle(title)
				.SetSmallIcon(Resource.Drawable.ic_notify)
				.SetAutoCancel(true);


			if (!string.IsNullOrEmpty(desc))
			{
				builder.SetContentText(desc);
			}

			if ((int)global::Android.OS.Build.VERSION.SdkInt >= 20 && actionButtons.HasItems())
			{
				foreach (NotificationAction actionButton in actionButtons)
				{
					builder.AddAction(new Notification.Action.Builder(actionButton.icon, actionButton.title, actionButton.intent).Build());
				}
			}

            Notification notification = null;
            if ((int)global::Android.OS.Build.VERSION.SdkInt < 16)
            {
                notification = builder.Notification;
            }
            else
            {
				// BigTextStyle lets a long desc expand beyond one line.
				builder.SetStyle(new Notification.BigTextStyle().BigText(desc));
                notification = builder.Build();
            }

            notificationManager.Notify(notificationId, notification);
        }

		/// <summary>
		/// Holds the icon resource id, label and PendingIntent of one button for
		/// CreateActionNotification.
		/// </summary>
		public class NotificationAction
        {
			public int icon { get; set; }
			public string title { get; set; }
			public PendingIntent intent { get; set; }

			public NotificationAction(int icon, string title, PendingIntent intent)
            {
				this.icon = icon;
				this.title = title;
				this.intent = intent;
            }
        }
	}
}
