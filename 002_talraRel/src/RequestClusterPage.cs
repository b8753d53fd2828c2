/*
 * Shows one batch of assignment offers (a route offer) that the user can request or claim in a
 * single action, or decline. GetAssignments loads the batch into offerBatch and, for two or more
 * offers, asks the Google helper for a route through their places. The header, reward, map toolbar
 * and both buttons all read offerBatch. The confirm button leads to RequestAllAvailable, which
 * submits the batch, reports each result and updates assignment statuses. The decline button
 * removes the batch through the API and from the cached clusters in App.Surveys.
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
    public class RequestClusterPage : ConfirmationPage<RequestClusterContext>
    {
        /// <summary>
        /// Null until GetAssignments finishes loading; while null the header shows a wait message,
        /// the reward is 0 and the map toolbar is kept off the page.
        /// </summary>
        private AssignmentOfferBatchModel offerBatch;
        /// <summary>
        /// Created once in the constructor; UpdateUi and RequestAllAvailable add or remove it
        /// depending on whether the batch has offers to map.
        /// </summary>
        private ToolbarItem mapToolbar;
        /// <summary>
        /// Starts from the constructor argument and is replaced by the batch's own is_claim_cluster
        /// on every UpdateUi after loading, which switches the titles and button texts between
        /// request and claim wording.
        /// </summary>
        private bool is_claim_cluster = false;

        protected override string pageTitle
        {
            get
            {
                return "Route Offers";
            }
        }

        protected override string headerTitle
        {
            get
            {
                if (is_claim_cluster)
                {
                    return "Claiming Route";
                }

                return "Requesting Route";
            }
        }

        protected override FormattedString headerMessage
        {
            get
            {
                // Built from two spans: the regular explanatory text, then an optional bold block
                // of time estimates.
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
                        headerMessage.AppendLine("The following visits have been grouped together to help maximize your earnings.\n");
                    }

                    string action = is_claim_cluster ? "Claim All" : "Request All";
                    string offer = is_claim_cluster ? "claim" : "request";

                    headerMessage.Append($"You may tap the \"{action}\" button at the bottom of the page to {offer} all assignments in this offer. \n");
                    headerMessage.AppendLine($"If you are not interested in this offer you can tap the \"No Thanks\" button to remove it. \n");

                    // The blank line that separates the estimates from the text is added only when
                    // the estimate reports any_valid; each of the three estimate strings below is
                    // then checked on its own, so a missing one is simply skipped.
                    if (offerBatch.estimate != null && offerBatch.estimate.any_valid)
                    {
                        estimated_duration.AppendLine();
                    }

                    // The null-conditional plus "== true" makes a null estimate count the same as
                    // an invalid string.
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
                    headerMessage.AppendLine("Please wait while your route offer loads... \n");
                }

                message.Spans.Add(new Span { Text = headerMessage.ToString(), FontFamily = UI.FontRegular, FontSize = 14 });

                // The bold span is added only if at least one line, including the separating blank
                // line, was appended.
                if (!string.IsNullOrEmpty(estimated_duration.ToString()))
                {
                    message.Spans.Add(new Span { Text = estimated_duration.ToString(), FontFamily = UI.FontRegularBold, FontSize = 14, FontAttributes = FontAttributes.Bold });
                }

                return message;
            }
        }

        protected override string dividerTitle
        {
            get
            {
                // With no assignment contexts the count is left out, so the title reads just
                // "ASSIGNMENTS" rather than "ASSIGNMENTS (0)".
                if (!assignmentContexts.HasItems())
                {
                    return "ASSIGNMENTS";
                }

                return $"ASSIGNMENTS ({assignmentContexts.Count})";
            }
        }

        protected override bool isAlternateEnabled
        {
            get
            {
                // Declining is only possible while there are assignments listed; the confirm
                // button follows the same rule below.
                return assignmentContexts.HasItems();
            }
        }

        protected override bool isConfirmEnabled
        {
            get
            {
                return assignmentContexts.HasItems();
            }
        }

        protected override bool isConfirmVisible
        {
            get
            {
                return true;
            }
        }

        protected override string confirmText
        {
            get
            {
                if (!is_claim_cluster)
                {
                    return "REQUEST ALL";
                }

                return "CLAIM ALL";
            }
        }

        protected override CustomButton alternateButton
        {
            get
            {
                // A new button is built on each read of this property, created disabled.
                return new CustomButton()
                {
                    Text = "NO THANKS",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsEnabled = false,
                    IsBanner = true,
                    IsVisible = true,
                    Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
                    Command = new Xamarin.Forms.Command(async delegate ()
                    {
                        // After the user agrees, the UI is disabled for the API call; EnableUi at
                        // the end runs on both the success and the failure path.
                        if (await this.DisplayAlert("Remove Route Offer", "Are you sure that you want to remove this special route offer?", "Yes", "No"))
                        {
                            DisableUi();

                            if (await App.Api.RemoveRequestCluster(this.batchId))
                            {
                                // The cached cluster list is rebuilt without this batch only when
                                // its active clusters contain this batch id, so a removed offer no
                                // longer shows there.
                                if (App.Surveys?.ActiveRequestClusters?.Any(x => x._id == offerBatch?._id) == true)
                                {
                                    App.Surveys.request_clusters = App.Surveys.request_clusters.Where(x => x._id != offerBatch._id).ToList();
                                }

                                await this.PopAsync();
                            }
                            else
                            {
                                // On failure the page stays open and a toast explains the error
                                // for 20 seconds.
                                DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Error, "Error Removing Route", $"There was an issue removing this special route offer. Please check your connection and try again.", TimeSpan.FromSeconds(20));
                            }

                            EnableUi();
                        }
                    })
                };
            }
        }

        protected override CustomButton confirmButton
        {
            get
            {
                return new CustomButton()
                {
                    Text = is_claim_cluster ? "CLAIM ALL" : "REQUEST ALL",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsEnabled = false,
                    IsBanner = true,
                    Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
                    Command = new Xamarin.Forms.Command(async delegate ()
                    {
                        // The wording comes from is_claim_cluster; the title-cased action (for
                        // example "Claim") labels the accept button of the prompt.
                        string header = is_claim_cluster ? "Claim Route?" : "Request Route?";
                        string action = is_claim_cluster ? "claim" : "request";
                        string description = $"This will {action} each of the assignments in this route for you. You can manage individual {action}s from the Projects page.";

                        if (await Compare.DisplayAlert(this, header, description, action.ToTitleCase(), "Cancel"))
                        {
                            await RequestAllAvailable();
                        }
                    })
                };
            }
        }

        protected override double rewardAmount
        {
            get
            {
                if (offerBatch != null)
                {
                    return offerBatch.amount;
                }

                return 0;
            }
        }

        /// <summary>
        /// Rebuilt on every read: null offers are skipped, and a missing batch or offer list yields
        /// an empty list instead of null.
        /// </summary>
        private List<PlaceModel> MapBatch
        {
            get
            {
                return offerBatch?.offers?.Where(x => x != null)?.Select(x => x.ToPlaceModel()).ToList() ?? new List<PlaceModel>();
            }
        }

        public RequestClusterPage(string batch_id, bool is_claim_cluster = false) : base(batch_id)
        {
            this.is_claim_cluster = is_claim_cluster;

            // Opens a map with this batch's places combined with the user's assigned places that
            // have an active map status, plus route distance and time when waypoints exist.
            mapToolbar = new ToolbarItem("Map", "globe_toolbar.png", async () =>
            {

                if (MapBatch.HasItems())
                {
                    var places = App.Surveys?.assigned_places.Where(x => x.HasActiveAssignedMapStatus).ToList().AsNotNull().ToList();
                    var result = MapPage.GetPlaceStatuses(MapBatch.Concat(places).ToList());
                    var roundTrip = offerBatch?.waypoints?.is_roundtrip == true ? " (Round-Trip)" : "";
                    var waypointText = offerBatch?.waypoints != null ? string.Format("\n[{0} miles{1}]", (offerBatch.waypoints.DistanceMeters / PlaceModel.MilesToMeters).ToString("N1"), roundTrip) : "";
                    // Example: DurationSeconds 1850 gives 1850 / 60 = 30.83, formatted with "N0"
                    // as "31", so with a round trip the notice gets "\n[~31 minutes
                    // (Round-Trip)]".
                    var travelTime = offerBatch?.waypoints != null ? string.Format("\n[~{0} minutes{1}]", (offerBatch.waypoints.DurationSeconds / 60d).ToString("N0"), roundTrip) : "";

                    await Navigation.PushAsync(new MapPage(result, offerBatch?.waypoints)
                    {
                        NoticeText = $"Displaying {MapBatch.Count} assignments from this request offer to you (blue pins).{waypointText}{travelTime}",
                        NoticeBackgroundColor = Color.FromHex("5790ca")
                    }, App.ShouldAnimate);
                }
            }, ToolbarItemOrder.Default, 0);
        }

        protected override async Task<List<AssignmentModel>> GetAssignments(string batchId)
        {
            // UpdateUi runs right after the batch loads, so the header, empty label and toolbar
            // reflect it before the slower route lookup.
            offerBatch = await App.Api.GetRequestCluster(batchId);
            UpdateUi();

            // A route is only requested for two or more offers; a null offer list makes the
            // nullable comparison false.
            if (offerBatch?.offers?.Count >= 2)
            {
                // Any failure of the route lookup is swallowed, leaving waypoints as they were;
                // the offers are still returned.
                try
                {
                    // Coordinates left at 0 mean no start or end point is given to the route
                    // lookup.
                    double current_lat = 0, current_lng = 0, destination_lat = 0, destination_lng = 0;
                    List<PlaceModel> waypoints = offerBatch.Places;

                    if (App.Position.IsValid())
                    {
                        // With a valid device position the places are sent in ascending order of
                        // their distance value.
                        waypoints = offerBatch.Places.OrderBy(x => x.distance)?.ToList();
                        // When the distance of the first entry of offerBatch.Places is below
                        // 50000, the device position becomes both start and end of the route.
                        double beforePlaces = offerBatch.Places.First().distance;

                        if (beforePlaces < 50000)
                        {
                            current_lat = destination_lat = App.Position.Latitude;
                            current_lng = destination_lng = App.Position.Longitude;
                        }
                    }

                    // The two string options are passed to the Google helper exactly as written
                    // here.
                    offerBatch.waypoints = await App.Api.Google.WaypointsAsync(waypoints, current_lat, current_lng, destination_lat, destination_lng, "pessimistic", "ferries");
                }
                catch (Exception) { }
            }

            // If loading failed, an empty list is returned so the page shows no assignments
            // instead of failing.
            return offerBatch?.offers ?? new List<AssignmentModel>();
        }

        protected override void UpdateUi()
        {
            if (emptyLabel != null)
            {
                // An expired batch takes precedence over an error message for the empty label
                // text.
                if (offerBatch != null && offerBatch.IsExpired)
                {
                    emptyLabel.Text = $"This request offer expired on {offerBatch.ExpirationDateString}";
                }

                else if (offerBatch?.message_type == AssignmentOfferBatchModel.MessageType.error)
                {
                    emptyLabel.Text = offerBatch.message;
                }
            }

            if (ToolbarItems != null && mapToolbar != null)
            {
                if (offerBatch != null && MapBatch.HasItems())
                {
                    // The Contains check keeps repeated UpdateUi calls from adding the map item
                    // more than once.
                    if (!ToolbarItems.Contains(mapToolbar))
                    {
                        ToolbarItems.Add(mapToolbar);
                    }
                }
                else
                {
                    ToolbarItems.Remove(mapToolbar);
                }
            }

            if (offerBatch != null)
            {
                // The flag is taken from the batch before base.UpdateUi runs.
                is_claim_cluster = offerBatch.is_claim_cluster;
            }

            base.UpdateUi();
        }

        private async Task RequestAllAvailable()
        {
            bool success = false;

            // Returns before DisableUi, so there is nothing to re-enable.
            if (!assignmentContexts.HasItems())
            {
                return;
            }

            DisableUi();

            // Only contexts whose assignment is currently available take part in the request.
            List<RequestClusterContext> availableAssignments = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && x.assignment.is_available).ToList();

            if (availableAssignments.HasItems() && offerBatch?.offers != null)
            {
                // The whole batch is sent to the API; each offer's is_requesting flag, matched by
                // survey_id and place_id, marks which offers are actually asked for.
                offerBatch.offers.ForEach(x => { x.is_requesting = availableAssignments.Any(y => x.survey_id == y.assignment.survey_id && x.place_id == y.assignment.place_id); });
                string action = is_claim_cluster ? "claim" : "request";

                // The tracked count is the number of offers flagged for request.
                App.GAHelper?.TrackEvent("SurveyPlace", $"{action.ToTitleCase()}ClusterAll", this?.GetType().Name, offerBatch.offers.AsNotNull().Where(x => x.is_requesting).Count());

                AssignmentOfferResponseModel response = await App.Api.ProcessRequestClusterOffer(offerBatch, this.GetType().Name);

                IToastNotificator toastNotification = DependencyService.Get<IToastNotificator>();

                // A result counts as a success when it carries a valid assignment_id; a null
                // response counts as zero successes.
                int successCount = response == null ? 0 : response.results.AsNotNull().Where(x => x != null && Utilities.IsValid(x.assignment_id)).Count();
                // Failures are counted against every offer in the batch, not only the flagged
                // ones. Example: 5 offers, 3 available, all 3 succeed: successCount 3, failedCount
                // 2.
                int failedCount = offerBatch.offers.Count - successCount;

                // The success toast appears only when nothing failed; otherwise the alert below
                // lists the counts and reasons.
                if (successCount > 0 && failedCount <= 0)
                {
                    toastNotification.Notify(ToastNotificationType.Success, $"Offer Successfully {action.ToTitleCase()}ed", $"Check your assignment list for changes.", TimeSpan.FromSeconds(20));
                }

                else
                {
                    string message = "\n";
                    message += successCount == 0 ? "" : $"{successCount} Successfully {action.ToTitleCase()}ed.\n\n";
                    // For the example above the message becomes "\n3 Successfully Requested.\n\n2
                    // Requests Were Unsuccessful.\n\n".
                    message += failedCount == 0 ? "" : $"{failedCount} {action.ToTitleCase()}{(failedCount > 1 ? "s" : "")} {(failedCount > 1 ? "Were" : "Was")} Unsuccessful.\n\n";

                    if (response != null && response.results.HasItems())
                    {
                        foreach (var item in response.results)
                        {
                            if (!Utilities.IsValid(item.assignment_id))
                            {
                                // The offer for a declined result is found by place_id alone; if
                                // none matches, the line starts with an empty name before the
                                // decline message.
                                AssignmentModel offer = offerBatch.offers.Find(x => x.place_id == item.place_id);

                                message += $"{offer?.place?.name}: {item.declined_message}\n\n";
                            }
                        }
                    }

                    await this.DisplayAlert($"{action.ToTitleCase()}s Response", message, "Okay");
                }

                // successCount above 0 implies a non-null response, so its results can be iterated
                // here.
                if (successCount > 0)
                {
                    success = true;

                    // Each result is applied to the assignment it matches by survey_id and
                    // place_id, then the list keeps only contexts whose assignment is still marked
                    // available.
                    foreach (var result in response.results)
                    {
                        // FirstOrDefault can return null here, so .assignment is read through a
                        // null-conditional access.
                        AssignmentModel offer_assignment = assignmentContexts.AsNotNull().FirstOrDefault(x => x?.assignment != null && x.assignment.survey_id == result.survey_id && x.assignment.place_id == result.place_id)?.assignment;

                        if (offer_assignment != null)
                        {
                            await PlaceClickUtilities.ProcessAssignmentStatus(result, offer_assignment);
                        }
                    }

                    var remainingAssignments = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && x.assignment.is_available).ToList();
                    SetAssignmentContexts(remainingAssignments);
                }
            }


            // Re-enables the UI whether or not the request was sent.
            EnableUi();

            // The map item is dropped once no offers are left to map.
            if (ToolbarItems != null && !MapBatch.HasItems())
            {
                ToolbarItems.Remove(mapToolbar);
            }

            // When a successful request leaves no assignments, the batch leaves the cached
            // clusters and the user is offered to close the page; "Claim" or "Request" plus "ed"
            // forms the alert title.
            if (success && !assignmentContexts.HasItems())
            {
                if (App.Surveys?.ActiveRequestClusters?.Any(x => x._id == offerBatch?._id) == true)
                {
                    App.Surveys.request_clusters = App.Surveys.request_clusters.Where(x => x._id != offerBatch._id).ToList();
                }

                var action = is_claim_cluster ? "Claim" : "Request";

                if (await this.DisplayAlert($"Route Offer {action}ed!", $"Would you like to close this page?", "Okay", "No Thanks"))
                {
                    await PopPage();
                }
            }
        }
    }
}
