/*
 * Defines a popup base that hosts one tab, plus many small subclasses that each pair a fixed or
 * caller-given title with a specific tab type. The base stores the tab, adds it and selects it, so
 * a subclass only passes a title, an optional subtitle and its tab to the base constructor.
 * Subclasses that have actions cast the stored tab back to its concrete type and point its
 * OnActionSelected delegate at their own handler. That handler ignores null input and any
 * selection made while a previous action is still running. FirstTimeNoticePopup also clears stored
 * first-time flags once its tab is built.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Plugin.Connectivity;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
    public class SingleTabPopUp : TabbedPopup
    {
        /// <summary>
        /// The PopUPTab attached to this popup.
        /// </summary>
        protected SimplePopupTab tab { get; set; }

        /// <summary>
        /// Constructor for SingleTabPopUp
        /// </summary>
        /// <param name="page"></param>
        /// <param name="title"></param>
        /// <param name="subtitle"></param>
        /// <param name="tab"></param>
        /// <param name="include_thumbnail"></param>
        public SingleTabPopUp(CustomPage page, string title, string subtitle, SimplePopupTab tab, bool include_thumbnail = false) : base(page, include_thumbnail)
        {
            Title = title;
            Subtitle = subtitle;

            // Stored before AddTab, so subclasses can reach the concrete tab as soon as the base
            // constructor returns.
            this.tab = tab;
            AddTab(tab);

            // Called only after the tab has been added, with null rather than a specific tab.
            SelectTab(null);
        }
    }

    public class MapLegendPopup : SingleTabPopUp
    {
        public MapLegendPopup(CustomPage page) : base(page, "Map Legend", null, new MapLegendPopupTab(page), false)
        {

        }
    }

    public class SettingsInfoPopup : SingleTabPopUp
    {
        public SettingsInfoPopup(CustomPage page) : base(page, "Notification Settings Info", null, new SettingsInfoPopupTab(page), false)
        {

        }
    }

    public class AvailabilityInfoPopup : SingleTabPopUp
    {
        public AvailabilityInfoPopup(CustomPage page) : base(page, "Daily Availability", null, new AvailabilityInfoPopupTab(page), false)
        {

        }
    }

    public class MessageLegendPopup : SingleTabPopUp
    {
        public MessageLegendPopup(CustomPage page) : base(page, "Messages Info", null, new MessagesLegendPopupTab(page), false)
        {

        }
    }

    public class OSVersionNoticePopup : SingleTabPopUp
    {
        public OSVersionNoticePopup(CustomPage page, string supported) : base(page, "Notice", null, new OSVersionNoticePopupTab(page, supported), false)
        {

        }
    }

    public class FirstTimeNoticePopup : SingleTabPopUp
    {
        /// <summary>
        /// Each bool goes to the tab and also clears the matching stored flag in the body below.
        /// </summary>
        public FirstTimeNoticePopup(
            CustomPage page,
            bool first_claiming,
            bool first_recurring,
            bool first_requesting,
            bool first_shipping,
            bool first_printing,
            bool first_assignment_timer,
            int hourly_reward_cents) :
            base(page, "Notice", null, new FirstTimeNoticePopupTab(
                page,
                first_claiming,
                first_recurring,
                first_requesting,
                first_shipping,
                first_printing,
                first_assignment_timer,
                hourly_reward_cents),
            false)
        {
            // The base constructor, and so the tab, is built from the arguments before this body
            // runs. The tab therefore sees the flags as passed in, and the stored settings are
            // cleared afterwards. Only flags passed as true are touched; false ones leave their
            // setting as it is.
            if (first_claiming)
            {
                Helpers.Settings.FirstTimeClaiming = false;
            }

            if (first_recurring)
            {
                Helpers.Settings.FirstTimeRecurring = false;
            }

            if (first_requesting)
            {
                Helpers.Settings.FirstTimeRequesting = false;
            }

            if (first_shipping)
            {
                Helpers.Settings.FirstTimeShipping = false;
            }

            if (first_printing)
            {
                Helpers.Settings.FirstTimePrinting = false;
            }

            if (first_assignment_timer)
            {
                Helpers.Settings.FirstTimeAssignmentTimer = false;
            }
            // Cents rather than a bool decide the hourly flag: 150 clears
            // FirstTimeHourlyAssignment, while 0 or a negative value leaves it unchanged.
            if (hourly_reward_cents > 0)
            {
                Helpers.Settings.FirstTimeHourlyAssignment = false;
            }
        }
    }

    public class MessageInfoPopup : SingleTabPopUp
    {
        /// <summary>
        /// Set while an action is awaited, so a second tap during that time returns at once instead
        /// of running the action twice.
        /// </summary>
        bool actionInProgress { get; set; }
        /// <summary>
        /// The title falls back to "Message" when the note or its header is null or empty. The
        /// subtitle is the note's local timestamp in the "g" pattern, or null when there is no
        /// note.
        /// </summary>
        public MessageInfoPopup(CustomPage page, UserNoteModel note) : base(page, string.IsNullOrEmpty(note?.message_popup_header) ? "Message" : note.message_popup_header, (note != null) ? note.local_timestamp.ToString("g") : null, new MessagePopupTab(page, note), false)
        {
            (tab as MessagePopupTab).OnActionSelected = OnActionSelected;
        }

        private async Task OnActionSelected(UserNoteAction action, UserNoteModel note)
        {
            // A null note or action, or a still-running action, ends the call without doing
            // anything.
            if ((note == null) || (action == null) || actionInProgress)
            {
                return;
            }

            actionInProgress = true;
            // Any exception from the action is caught and dropped, so the line after the block
            // always runs and the flag is reset.
            try
            {
                await action.onSelected(page, note);
            }
            catch (Exception)
            {
            }
            actionInProgress = false;
        }
    }
    
    public class PayoutRequestPopup : SingleTabPopUp
    {
        bool actionInProgress { get; set; }
        public PayoutRequestPopup(CustomPage page, PayoutRequestModel request) : base(page, "Payment Request", null, new PayoutRequestPopupTab(page, request), false)
        {
            (tab as PayoutRequestPopupTab).OnActionSelected = OnActionSelected;
        }

        private async Task OnActionSelected(PayoutRequestAction action, PayoutRequestModel request)
        {
            if ((request == null) || (action == null) || actionInProgress)
            {
                return;
            }

            // The popup is closed before the action starts, unlike in MessageInfoPopup, so the
            // action runs with the popup already gone.
            page.DismissPopup();
            actionInProgress = true;

            // A null handler is skipped; the popup still closes and the flag is still reset.
            if(action.onSelected != null)
            {
                try
                {
                    await action.onSelected(page, request);
                }
                catch (Exception)
                {
                }
            }
            
            actionInProgress = false;
        }
    }

    public class UploadInfoPopup : SingleTabPopUp
    {
        bool actionInProgress { get; set; }
        /// <summary>
        /// Title and subtitle come straight from the survey's response_title and start_text.
        /// </summary>
        public UploadInfoPopup(CustomPage page, SurveyModel survey) : base(page, (survey.response_title), (survey.start_text), new UploadInfoPopupTab(page, survey), false)
        {
            (tab as UploadInfoPopupTab).OnActionSelected = OnActionSelected;
        }

        private async Task OnActionSelected(ResponseAction action, SurveyModel survey)
        {
            if ((survey == null) || (action == null) || actionInProgress)
            {
                return;
            }

            actionInProgress = true;

            // Only an action titled exactly "Delete" closes the popup first; any other title
            // leaves it open while the action runs.
            if(action.title == "Delete")
            {
                page.DismissPopup();
            }

            await action.onSelected(page, survey);
            actionInProgress = false;
        }
    }

    public class PrintPopup : SingleTabPopUp
    {
        public PrintPopup(CustomPage page, AttachmentModel attachment, string survey_id) : base(page, "Print", null, new PrintPopupTab(page, attachment, survey_id), false)
        {

        }
    }

    public class ScannedBarcodesPopup : SingleTabPopUp
    {
        public ScannedBarcodesPopup(CustomPage page, QuestionModel question) : base(page, "Scanned Barcodes", null, new ScannedBarcodesPopupTab(page, question), false)
        {

        }
    }

    public class AnotherTimePopup : SingleTabPopUp
    {
        bool actionInProgress { get; set; }

        public AnotherTimePopup(CustomPage page, AssignmentOfferBatchModel offer) : base(page, "Another Time", null, new AnotherTimePopupTab(page, offer), false)
        {
            (tab as AnotherTimePopupTab).OnActionSelected = OnActionSelected;
        }

        private async Task OnActionSelected(OfferBatchAction action, AssignmentOfferBatchModel offer)
        {
            if((offer == null) || (action == null) || actionInProgress)
            {
                return;
            }

            // Only "Continue" is validated; other titles go straight to dismissal and the action.
            if(action.title == "Continue")
            {
                // Rejects the suggested window in three cases: either bound is missing or
                // DateTime.MinValue, the start is not after the current UTC time, or the start is
                // not strictly before the end. Example: a start of tomorrow 10:00 and an end of
                // tomorrow 09:00 fails the last test, shows the alert and returns.
                if ((offer.user_suggested_completion_window?.startDateTime == null) ||
                    (offer.user_suggested_completion_window?.endDateTime == null) ||
                    (offer.user_suggested_completion_window?.startDateTime == DateTime.MinValue) ||
                    (offer.user_suggested_completion_window?.endDateTime == DateTime.MinValue) ||
                    (offer.user_suggested_completion_window?.startDateTime.Value.ToUniversalTime() <= DateTime.UtcNow) ||
                    ((offer.user_suggested_completion_window?.startDateTime) >= offer.user_suggested_completion_window?.endDateTime))
                {
                    if(page != null)
                    {

                        await page.DisplayAlert("Dates", "\nPlease enter valid dates to Continue.", "Okay");
                    }

                    // Returns before actionInProgress is set, so the user can correct the dates
                    // and press Continue again.
                    return;
                }
            }

            actionInProgress = true;

            // A failure to dismiss is reported with ERROR severity but does not stop the action
            // from running.
            try
            {
                page.DismissPopup();
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.ERROR);
            }

            await action.onSelected(page, offer);
            actionInProgress = false;
        }
    }

    public class ShipmentTrackingDetailsPopup : SingleTabPopUp
    {
        public ShipmentTrackingDetailsPopup(CustomPage page, ShippingModel shipping) : base(page, "Tracking Details", null, new ShipmentTrackingDetailsPopupTab(page, shipping), false)
        {

        }
    }
    
    public class MerchTransitionPopup : SingleTabPopUp
    {
        public MerchTransitionPopup(CustomPage page) : base(page, "App Deprecated", null, new MerchTransitionPopupTab(page), false) {}
    }

    public class LocationOverrideStartPopup : SingleTabPopUp
    {
        public LocationOverrideStartPopup(CustomPage page, AssignmentModel assignment, ISurveyPlace surveyPlace, ILocationOverrideCallback callback) : base(page, "Inaccurate Location", null, new LocationOverrideStartPopupTab(page, assignment, surveyPlace, callback), false) {}
    }

    public class OverrideReasonPopup : SingleTabPopUp
    {
        /// <summary>
        /// Unlike most subclasses here, the title comes from the caller.
        /// </summary>
        public OverrideReasonPopup(CustomPage page, string title, string message, OverrideCallback callback) : base(page, title, null, new OverrideReasonPopupTab(page, message, callback), false) 
        {}
    }

    public class BonusesPopup : SingleTabPopUp
    {
        public BonusesPopup(CustomPage page) : base(page, "Bonus Details", null, new BonusesPopupTab(page), false) {}
    }

    public class AddFavoritePlacesPopup : SingleTabPopUp
    {
        public AddFavoritePlacesPopup(CustomPage page, List<PlaceModel> places) : base(page, "Favorite Stores", null, new AddFavoritePlacesPopupTab(page, places), false) 
        {}
    }

    public class GoldStatusPopup : SingleTabPopUp
    {
        public GoldStatusPopup(CustomPage page, DateTime status_gold_date_promote) : base(page, "Gold Status", null, new GoldStatusPopupTab(page, status_gold_date_promote), false) {}
    }
    
    public class GenericMessagePopup : SingleTabPopUp
    {
        /// <summary>
        /// The caller supplies both the title and the message text; the subtitle is always null.
        /// </summary>
        public GenericMessagePopup(CustomPage page, string title, string message) : base(page, title, null, new GenericMessagePopupTab(page, message), false) {}
    }
}
