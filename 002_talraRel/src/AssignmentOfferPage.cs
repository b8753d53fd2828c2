/*
 * Shows one assignment offer batch. GetAssignments fetches it by id, keeps it in offerBatch, shows
 * its bonuses and expiry timer, and returns its offers as rows. The header, reward amount and
 * button rules all read offerBatch, so before it loads the header shows a waiting text and both
 * buttons stay off. Accept All marks the available visits on the batch, sends the whole batch,
 * reports successes and failures, applies each result to its row and saves. No Thanks cancels the
 * batch. Both paths can drop the batch from App.Surveys.active_offers and raise OffersUpdated and
 * OnSpecialOffersUpdated.
 */
using Plugin.Toasts;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Confirmation page for one assignment offer (a batch of offered visits): the worker accepts
    /// single visits from their rows, accepts every available visit at once, or declines the whole
    /// offer.
    /// </summary>
    public class AssignmentOfferPage : ConfirmationPage<AssignmentOfferContext>
    {
        /// <summary>
        /// Null until GetAssignments returns, and stays null if the fetch fails; the null checks
        /// below cover both cases.
        /// </summary>
        private AssignmentOfferBatchModel offerBatch;

        /// <summary>
        /// Raised when this offer's visits were accepted or the offer was declined.
        /// </summary>
        public event App.EmptyHandler OffersUpdated;

        /// <summary>
        /// Raised when the list of pending special offers may have changed.
        /// </summary>
        public static event App.EmptyHandler OnSpecialOffersUpdated;

        protected override string pageTitle => "Special Offer";

        protected override string headerTitle => "Special Offer";

        /// <summary>
        /// Rebuilt on each read. It holds a regular span with the explanation and, only when an
        /// estimate line exists, a bold span with the durations.
        /// </summary>
        protected override FormattedString headerMessage
        {
            get
            {
                FormattedString message = new FormattedString();
                StringBuilder headerMessage = new StringBuilder();
                StringBuilder estimated_duration = new StringBuilder();

                if (offerBatch != null)
                {
                    if (Utilities.IsValid(offerBatch.message))
                    {
                        headerMessage.AppendLine($"{offerBatch.message} \n");
                    }
                    else
                    {
                        headerMessage.AppendLine("The following assignments are being offered just to you.\n");
                    }

                    headerMessage.Append("You may tap the \"Accept All\" button at the bottom of the page to accept all assignments in this offer, or tap an assignment to accept it alone. \n");
                    headerMessage.AppendLine("If you are not interested in this offer you can tap the \"No Thanks\" button to decline it. \n");

                    // any_valid adds a leading blank line before the estimates. Example: with only
                    // a visit time and a total time, the bold span is an empty line followed by
                    // those two lines.
                    if (offerBatch.estimate != null && offerBatch.estimate.any_valid)
                    {
                        estimated_duration.AppendLine();
                    }

                    if (offerBatch.estimate?.estimated_visit_time_string.IsValid() == true)
                    {
                        estimated_duration.AppendLine(offerBatch.estimate.estimated_visit_time_string);
                    }

                    if (offerBatch.estimate?.estimated_driving_time_string.IsValid() == true)
                    {
                        estimated_duration.AppendLine(offerBatch.estimate.estimated_driving_time_string);
                    }

                    if (offerBatch.estimate?.estimated_total_time_string.IsValid() == true)
                    {
                        estimated_duration.AppendLine(offerBatch.estimate.estimated_total_time_string);
                    }
                }
                else
                {
                    headerMessage.AppendLine("Please wait while your offer loads... \n");
                }

                message.Spans.Add(new Span { Text = headerMessage.ToString(), FontFamily = UI.FontRegular, FontSize = 14 });

                // Nothing was appended to estimated_duration when no estimate applies, so the bold
                // span is skipped.
                if (!string.IsNullOrEmpty(estimated_duration.ToString()))
                {
                    message.Spans.Add(new Span { Text = estimated_duration.ToString(), FontFamily = UI.FontRegularBold, FontSize = 14, FontAttributes = FontAttributes.Bold });
                }

                return message;
            }
        }

        protected override string dividerTitle => $"ASSIGNMENTS{(assignmentContexts.HasItems() ? $" ({assignmentContexts.Count})" : String.Empty)}";

        /// <summary>
        /// Declining needs only a loaded offer that has not expired, even after every visit was
        /// taken.
        /// </summary>
        protected override bool isAlternateEnabled => offerBatch != null && !offerBatch.IsExpired;

        /// <summary>
        /// Accept All also needs at least one row whose visit is still available.
        /// </summary>
        protected override bool isConfirmEnabled => offerBatch != null && !offerBatch.IsExpired && assignmentContexts.AsNotNull().Any(x => x?.assignment != null && x.assignment.is_available);

        protected override bool isConfirmVisible => true;

        protected override string confirmText => "ACCEPT ALL";

        protected override CustomButton alternateButton => new CustomButton()
        {
            Text = "NO THANKS",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsEnabled = false,
            IsBanner = true,
            Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
            Command = new Command(async () =>
            {
                if (await DisplayAlert("Decline Offer", "Are you sure that you want to decline this special offer?", "Yes", "No"))
                {
                    await DeclineOffer();
                }
            })
        };

        protected override CustomButton confirmButton => new CustomButton()
        {
            Text = "ACCEPT ALL",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsEnabled = false,
            IsBanner = true,
            Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
            Command = new Command(async () =>
            {
                if (await DisplayAlert("Accept Offer?", "This will accept each of the available assignments in this offer for you. You will need to complete them by their deadlines.", "Accept", "Cancel"))
                {
                    await AcceptAllAvailable();
                }
            })
        };

        /// <summary>
        /// Before the batch loads, or when the fetch fails, the reward shows as 0.
        /// </summary>
        protected override double rewardAmount => offerBatch?.amount ?? 0;

        /// <summary>
        /// The base keeps the id as batchId. RemoveFromActiveOffers matches that id against
        /// active_offers.
        /// </summary>
        public AssignmentOfferPage(string batch_id) : base(batch_id)
        {
            // A visit accepted from its own row changes the offer too.
            AssignmentContextChanged += () => NotifyOffersUpdated();
        }

        protected override async Task<List<AssignmentModel>> GetAssignments(string batchId)
        {
            // A failed fetch leaves offerBatch null. The page then keeps its loading header and
            // gets an empty list of rows.
            offerBatch = await App.Api.GetAssignmentOfferBatch(batchId);

            if (offerBatch != null)
            {
                offerBatch.AddBonusesToSurveyList();
                ShowBonuses(offerBatch.bonuses);

                // A default end_time means the batch carries no expiry, so no timer is started.
                if (offerBatch.end_time != default(DateTime))
                {
                    ShowExpiryTimer(offerBatch.end_time);
                }
            }

            // Runs before the rows are returned, so the empty label already shows an expiry or
            // error message from the fresh batch.
            UpdateUi();

            return offerBatch?.offers ?? new List<AssignmentModel>();
        }

        protected override void UpdateUi()
        {
            if (emptyLabel != null)
            {
                // Expiry takes precedence over an error message. Otherwise the label keeps the
                // text the base gave it.
                if (offerBatch != null && offerBatch.IsExpired)
                {
                    emptyLabel.Text = $"This offer expired on {offerBatch.ExpirationDateString}";
                }
                else if (offerBatch?.message_type == AssignmentOfferBatchModel.MessageType.error)
                {
                    emptyLabel.Text = offerBatch.message;
                }
            }

            base.UpdateUi();
        }

        private async Task AcceptAllAvailable()
        {
            // This snapshot of available rows is the count that failures are measured against.
            var available = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && x.assignment.is_available).ToList();
            if (!available.HasItems() || offerBatch?.offers == null)
            {
                return;
            }

            DisableUi();

            // The whole batch is sent; is_accepted tells the server which visits to take.
            offerBatch.offers.ForEach(x => { x.is_accepted = available.Any(y => y.assignment._id == x._id); });

            // The event value is the number of visits being accepted.
            App.GAHelper?.TrackEvent("SurveyPlace", "AcceptOfferAll", GetType().Name, available.Count);

            AssignmentOfferResponseModel response = await App.Api.ProcessAssignmentOffer(offerBatch);

            // A result counts as a success only when it carries an assignment id. Example: 4
            // available and 3 results with ids give successCount 3 and failedCount 1. A null
            // response gives 0 and 4.
            int successCount = response?.results.AsNotNull().Count(x => x != null && Utilities.IsValid(x.assignment_id)) ?? 0;
            int failedCount = available.Count - successCount;

            // Only a fully successful accept shows a toast. A partial or total failure opens an
            // alert listing the counts and each declined message.
            if (successCount > 0 && failedCount <= 0)
            {
                DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Success, "Offer Accepted", "Check your assignment list for your new assignments.", TimeSpan.FromSeconds(8));
            }
            else
            {
                string message = "\n";
                message += successCount == 0 ? "" : $"{successCount} Successfully Accepted.\n\n";
                message += failedCount <= 0 ? "" : $"{failedCount} Could Not Be Accepted.\n\n";

                foreach (var item in response?.results.AsNotNull().Where(x => x != null && !Utilities.IsValid(x.assignment_id)) ?? Enumerable.Empty<AssignmentStatusModel>())
                {
                    // Failed results are matched back to their offer by place_id alone, to name
                    // the store in the message.
                    AssignmentModel offer = offerBatch.offers.Find(x => x.place_id == item.place_id);
                    message += $"{offer?.place?.name}: {item.declined_message}\n\n";
                }

                if (response == null)
                {
                    message += "There was an issue accepting this offer. Please check your connection and try again.";
                }

                await DisplayAlert("Offer Response", message, "Okay");
            }

            // successCount above zero implies a non-null response, so response.results is read
            // here without a null check.
            if (successCount > 0)
            {
                foreach (var result in response.results.AsNotNull().Where(x => x != null))
                {
                    // Each result is matched to its row by survey and place.
                    // ProcessAssignmentStatus then applies the server's status to that row's
                    // assignment.
                    var offer_assignment = assignmentContexts.AsNotNull().FirstOrDefault(x => x?.assignment != null && x.assignment.survey_id == result.survey_id && x.assignment.place_id == result.place_id)?.assignment;
                    if (offer_assignment != null)
                    {
                        await PlaceClickUtilities.ProcessAssignmentStatus(result, offer_assignment);
                    }
                }

                SetAssignmentContexts(assignmentContexts);

                // The batch leaves active_offers only when no visit is available anymore; a partly
                // accepted offer stays listed.
                if (!assignmentContexts.AsNotNull().Any(x => x?.assignment != null && x.assignment.is_available))
                {
                    RemoveFromActiveOffers();
                }

                if (App.Surveys != null)
                {
                    await App.Surveys.Save(true, false, null, "action_accept_all");
                }
                NotifyOffersUpdated();
            }

            EnableUi();

            // Offers to close the page only when something was accepted and no visit is left to
            // accept.
            if (successCount > 0 && !assignmentContexts.AsNotNull().Any(x => x?.assignment != null && x.assignment.is_available))
            {
                if (await DisplayAlert("Offer Accepted!", "Would you like to close this page?", "Okay", "No Thanks"))
                {
                    await PopPage();
                }
            }
        }

        private async Task DeclineOffer()
        {
            DisableUi();

            // CancelOfferBatch is called only for a loaded batch. On success the UI is re-enabled
            // before the page is popped.
            if (offerBatch != null && await App.Api.CancelOfferBatch(offerBatch))
            {
                RemoveFromActiveOffers();
                NotifyOffersUpdated();
                EnableUi();
                await PopPage();
                return;
            }

            // Shown when the batch never loaded or cancelling failed; the page stays open so the
            // worker can retry.
            DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Error, "Error Declining Offer", "There was an issue declining this special offer. Please check your connection and try again.", TimeSpan.FromSeconds(20));
            EnableUi();
        }

        private void RemoveFromActiveOffers()
        {
            if (App.Surveys?.active_offers != null)
            {
                // Also drops null entries while keeping every other batch.
                App.Surveys.active_offers = App.Surveys.active_offers.Where(x => x != null && x._id != batchId).ToList();
            }
        }

        /// <summary>
        /// The instance event reaches listeners of this page, and the static one reaches any
        /// listener for special offers.
        /// </summary>
        private void NotifyOffersUpdated()
        {
            OffersUpdated?.Invoke();
            OnSpecialOffersUpdated?.Invoke();
        }
    }
}
