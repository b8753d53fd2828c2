/*
 * Defines a static catalogue of actions on a message. Each action pairs a title with an
 * availability test and an async handler that receives the current page and the message. The first
 * five open something named by a payload key on the message: an offer, a confirmation, new
 * assignments, a downloaded project or an outside link. Reply and Cancel Reply act only when the
 * page is a MessagesPage, and their tests exclude each other through is_replying, so at most one
 * of them is offered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// One action on a message. Actions flagged always_show_if_available appear under the chat
    /// bubble; every available one is listed in the message's popup.
    /// </summary>
    public class UserNoteAction : ISimpleAction
    {
        /// <summary>
        /// Decides from the message alone whether the action is offered.
        /// </summary>
        public delegate bool IsAvailableDelegate(UserNoteModel note);

        /// <summary>
        /// Runs the action; the page is passed so that handlers can navigate or call page-specific
        /// methods.
        /// </summary>
        public delegate Task OnSelectedDelegate(CustomPage page, UserNoteModel note);

        public IsAvailableDelegate isAvailable { get; set; }
        public OnSelectedDelegate onSelected { get; set; }

        public string title { get; set; }
        public bool is_destructive { get; set; }
        public bool always_show_if_available { get; set; }

        public static readonly List<UserNoteAction> Actions = new List<UserNoteAction>()
        {
            new UserNoteAction()
            {
                title = "View Offer",
                always_show_if_available = true,
                isAvailable = new IsAvailableDelegate((note) => note.HasPayload(UserNoteModel.PayloadKey.OFFER_BATCH_ID)),
                onSelected = new OnSelectedDelegate(async (page, note) =>
                {
                    // The batch id from the payload goes to the offer page, and the push follows
                    // App.ShouldAnimate.
                    await page.Navigation.PushAsync(new AssignmentOfferPage(note.GetPayload(UserNoteModel.PayloadKey.OFFER_BATCH_ID)), App.ShouldAnimate);
                })
            },

            new UserNoteAction()
            {
                title = "Confirm Assignments",
                always_show_if_available = true,
                isAvailable = new IsAvailableDelegate((note) => note.HasPayload(UserNoteModel.PayloadKey.CONFIRMATION_BATCH_ID)),
                onSelected = new OnSelectedDelegate(async (page, note) =>
                {
                    await page.Navigation.PushAsync(new AssignmentConfirmationPage(note.GetPayload(UserNoteModel.PayloadKey.CONFIRMATION_BATCH_ID)), App.ShouldAnimate);
                })
            },

            new UserNoteAction()
            {
                title = "View New Assignments",
                always_show_if_available = true,
                isAvailable = new IsAvailableDelegate((note) => note.HasPayload(UserNoteModel.PayloadKey.NEW_ASSIGNMENTS_BATCH_ID)),
                onSelected = new OnSelectedDelegate(async (page, note) =>
                {
                    await page.Navigation.PushAsync(new NewAssignmentsPage(note.GetPayload(UserNoteModel.PayloadKey.NEW_ASSIGNMENTS_BATCH_ID)), App.ShouldAnimate);
                })
            },

            new UserNoteAction()
            {
                title = "View Project",
                always_show_if_available = true,
                // Only projects already downloaded can be opened.
                isAvailable = new IsAvailableDelegate((note) => note.HasPayload(UserNoteModel.PayloadKey.SURVEY_ID) && App.Surveys?.Contains(note.GetPayload(UserNoteModel.PayloadKey.SURVEY_ID)) == true),
                onSelected = new OnSelectedDelegate(async (page, note) =>
                {
                    // The project is looked up again when the action is selected; if it is gone by
                    // then, nothing happens.
                    var survey = App.Surveys?.Get(note.GetPayload(UserNoteModel.PayloadKey.SURVEY_ID));
                    if (survey != null)
                    {
                        await page.Navigation.PushAsync(new SurveyPage(survey, false, false), App.ShouldAnimate);
                    }
                })
            },

            new UserNoteAction()
            {
                title = "Open Link",
                always_show_if_available = true,
                isAvailable = new IsAvailableDelegate((note) => Uri.IsWellFormedUriString(note.GetPayload(UserNoteModel.PayloadKey.EXTERNAL_URL), UriKind.Absolute)),
                onSelected = new OnSelectedDelegate((page, note) =>
                {
                    // Availability already required a well-formed absolute URI, so the same
                    // payload text is turned into the Uri here.
                    Device.OpenUri(new Uri(note.GetPayload(UserNoteModel.PayloadKey.EXTERNAL_URL)));
                    // Opening the link is not awaited, so a completed task is returned.
                    return Task.CompletedTask;
                })
            },

            new UserNoteAction()
            {
                title = "Reply",
                // Only messages from the team can be replied to; the reply is written on the
                // messages page.
                isAvailable = new IsAvailableDelegate((note) => !note.is_user_message && !note.is_replying && !string.IsNullOrEmpty(note._id)),
                onSelected = new OnSelectedDelegate(async (page, note) =>
                {
                    // On any other page, selecting Reply does nothing.
                    if (page is MessagesPage messagesPage)
                    {
                        await messagesPage.ReplyMessage(note);
                    }
                })
            },

            new UserNoteAction()
            {
                title = "Cancel Reply",
                isAvailable = new IsAvailableDelegate((note) => note.is_replying),
                onSelected = new OnSelectedDelegate((page, note) =>
                {
                    (page as MessagesPage)?.DeselectReply(note);
                    // This is also a no-op outside a MessagesPage.
                    return Task.CompletedTask;
                })
            },
        };
    }
}
