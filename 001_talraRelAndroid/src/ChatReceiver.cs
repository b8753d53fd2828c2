/*
 * Handles the inline reply typed into a chat notification on API 24 and later. OnReceive reads the
 * reply and note id from the intent, SendText logs the reply as a user note through App.Api, and
 * NotificationUtils.Reply then re-posts the notification, seeded with the earlier message that
 * GetPreviousMessages rebuilds from intent extras.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Java.Lang;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;
using Android.Text;

namespace talraRel.Android
{
    [BroadcastReceiver(Name = "com.survey.android.ChatReceiver")]
    public class ChatReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Extras are read only under these keys, so the intent that carries a reply must use the
        /// same names.
        /// </summary>
        public static string DATA_NOTE_ID = "NoteId";
        public static string DATA_TEXT_REPLY = "dataTextReply";

        public static string DATA_LAST_MESSAGE = "dataLastMessage";
        public static string DATA_LAST_AUTHOR = "dataLastAuthor";
        public static string DATA_LAST_TIME = "dataLastTime";

        const int foregroundId = 3;

        /// <summary>
        /// Falls back to "Unknown" when no user is loaded or the name is empty; it serves both as
        /// the note author and as the name on the re-posted reply.
        /// </summary>
        string AuthorName { get { return !string.IsNullOrEmpty(App.User?.full_name) ? App.User.full_name : "Unknown"; } }

        /// <summary>
        /// Being async void, this returns to the system at the first await; GoAsync keeps the
        /// broadcast alive until Finish in the finally block, which runs whether sending succeeded,
        /// returned false or threw.
        /// </summary>
        public async override void OnReceive(Context context, Intent intent)
        {
            if ((int)Build.VERSION.SdkInt >= 24)
            {
                string noteId = intent?.GetStringExtra(DATA_NOTE_ID);
                noteId.IsValid();

                //Retrieve the reply from the notification
                Bundle remoteInput = RemoteInput.GetResultsFromIntent(intent);
                string replyText = string.Empty;

                if (remoteInput != null)
                    replyText = remoteInput.GetCharSequence(DATA_TEXT_REPLY);

                // A reply that fails IsValid is neither sent nor re-posted.
                if (replyText.IsValid())
                {
                    var pendingResult = GoAsync();
                    bool success = false;
                    try
                    {
                        success = await SendText(replyText, noteId);
                    }
                    catch (System.Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex);
                    }
                    finally
                    {
                        //Reply to the notification - this will allow another reply
                        NotificationUtils.Reply(context, AuthorName, replyText, success, GetPreviousMessages(intent));
                        pendingResult.Finish();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null unless author, message and a nonzero time are all present; an intent
        /// without DATA_LAST_TIME reads the default 0 and yields null.
        /// </summary>
        List<Notification.MessagingStyle.Message> GetPreviousMessages(Intent intent)
        {
            if (intent == null)
                return null;

            string last_author = intent.GetStringExtra(DATA_LAST_AUTHOR);
            string last_msg = intent.GetStringExtra(DATA_LAST_MESSAGE);
            long last_time = intent.GetLongExtra(DATA_LAST_TIME, 0);

            if (!last_author.IsValid() || !last_msg.IsValid() || last_time == 0)
                return null;

            List<Notification.MessagingStyle.Message> messages = new List<Notification.MessagingStyle.Message>();
            messages.Add(new Notification.MessagingStyle.Message(last_msg, last_time, last_author));

            return messages;
        }

        /// <summary>
        /// Loads the user when App.User is unset and stores it back; returns false without sending
        /// when the user lacks a valid id.
        /// </summary>
        async Task<bool> SendText(string text, string referenceNoteId = null)
        {
            UserModel currentUser = App.User;
            if (currentUser == null)
                currentUser = await Model.Load<UserModel>(false);

            App.User = currentUser;
            if (!App.User._id.IsValid())
                return false;

            UserNoteModel newMessage = new UserNoteModel
            {
                note_type = "push_inbound",
                timestamp = System.DateTime.UtcNow,
                text = text,
                user_id = App.User?._id,
                author = AuthorName,
                referenced_note_id = referenceNoteId,
            };

            bool success = await App.Api.LogLocalNotification(newMessage);


            return success;
        }
    }
}
