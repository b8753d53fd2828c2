/*
 * Claims an available assignment for a survey place by taking the user through a chain of prompts
 * and then sending the request with App.Api.Request. Users on probation are first asked whether to
 * request instead. The user then picks a deadline or confirms the deadline notice, repeating
 * projects pick a free shift, and client shipments with a hold location show a warning. The
 * returned status goes to PlaceClickUtilities.ProcessAssignmentStatus and the surveys are saved.
 * Every cancel path returns false; once the request is sent, the method returns true whatever the
 * status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Plugin.Toasts;

using Survey.Helper;

namespace talraRel.Helpers.SurveyPlaceActions
{
	public class ActionClaim : SurveyPlaceAction
	{
		public override Type tab_type => null;

		public ActionClaim()
		{
			action = "Claim";
			action_subtitle = App.User?.is_on_probation == true ? "(Restricted, on probation)" : "";
		}

		public override bool IsActionAvailable(ISurveyPlace surveyPlace)
		{
			return surveyPlace.response == null && surveyPlace.assignment.is_available &&
				!surveyPlace.assignment.has_line && surveyPlace.survey.is_claim_required &&
				!surveyPlace.survey.is_request_required && !surveyPlace.is_parent && !surveyPlace.is_auto_generated_offer;
		}

		public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
		{
			//filter out claiming projects for "on probation" users, give the option to Request instead
			if (App.User?.is_on_probation == true && page != null)
			{
				if (!await page.DisplayAlert("Claiming Restricted", "You are currently on probation, and are restricted from claiming projects. You may request assignment for this project instead. Would you like to continue to request?", "Yes", "No Thanks"))
				{
					return false;
				}
			}

			TimeSpan deadline_span = default(TimeSpan);
			var notificator = DependencyService.Get<IToastNotificator>();

			string prompt = "When will you be able to complete this assignment?";
			// Each configured deadline becomes the label "Within " plus its ToDHMString form, kept
			// in the order of request_deadlines, so the chosen index maps straight back to its
			// TimeSpan.
			var timeStrings = surveyPlace.survey.request_deadlines?.Select((t) => { return "Within " + Compare.ToDHMString(t); })?.ToArray();
			string result;
			if (timeStrings != null && timeStrings.Count() > 0)
			{
				result = await page.DisplayActionSheet(prompt, "Cancel", null, timeStrings);
				// Cancel or dismissal returns text that is not in the array, so IndexOf gives -1
				// and the claim stops.
				int index = Array.IndexOf(timeStrings, result);
				if (index != -1 )
				{
					deadline_span = surveyPlace.survey.request_deadlines[index];
				}
				else
				{
					return false;
				}
			}
			else if (App.User?.is_on_probation != true)
			{
				// With no deadlines, users not on probation confirm a notice, which is the
				// survey's pre-assignment notice if one is set and is extended when any attachment
				// needs printing. Users on probation who already agreed skip this second prompt.
				string message = "Once you claim this store you will need to complete this assignment by the assigned deadline.";
				if (!string.IsNullOrEmpty(surveyPlace.survey.pre_assignment_notice))
				{
					message = surveyPlace.survey.pre_assignment_notice;
				}
				if (surveyPlace.survey != null && surveyPlace.survey.attachments != null)
				{
					if (surveyPlace.survey.attachments.Any(x => x.printing_required))
					{
						message += "\n\nIn addition, this project requires printing of one or more attachments before going to the store.";
					}
				}

				if (!await page.DisplayAlert(action + "?", message, action, "No Thanks"))
				{
					return false;
				}
			}

			AssignmentSlotModel slot = surveyPlace?.assignment_slot;
			// A repeating project with no slot yet must have a shift picked. Without a page no
			// choice can be made, so slot stays null and the claim returns false.
			if (slot == null && surveyPlace.survey.has_assignment_slots && surveyPlace.place != null && surveyPlace.place.assignment_slots.HasItems())
			{
				// this is a repeating project

				if (page != null)
				{
					// Only slots that are neither assigned nor requested are offered; each
					// context_option pairs a slot id (Item1) with its display label (Item2).
					var slotOptions = surveyPlace.place.assignment_slots.Where(x => x != null && !x.is_assigned && !x.is_requested).Select(x => x.context_option).ToList();

					if (slotOptions.HasItems())
					{
						var locationString = surveyPlace.place.location_name.OnNullOrWhiteSpace("this location");

						var slotChoice = await page.DisplayActionSheet($"{locationString} - Which shift would you like to request?", "Cancel", null, slotOptions.Select((x) => x.Item2).ToArray());

						// The tapped label is matched back to its option and then to its slot by
						// id. Cancel matches no label and leaves slot null; if two options share a
						// label, the first one wins.
						var chosenSlot = slotOptions.FirstOrDefault((x) => x.Item2 == slotChoice);
						if (chosenSlot != null)
						{
							slot = surveyPlace.place.assignment_slots.FirstOrDefault((x) => x._id == chosenSlot.Item1);
						}
					}
					else
					{
						await page.DisplayAlert("All shifts filled.", "It looks like you've already requested all available shifts for this place.", "Okay");
					}
				}

				if (slot == null)
				{
					return false;
				}
			}

			// From here the page is busy, and the hold-location decline path clears that state
			// before it returns.
			page?.Busy();

			if (surveyPlace.survey.shipment_required && surveyPlace.survey.shipment_client)
			{
				// The hold warning applies on every visit, or only on the first visit
				// (visit_number 0 or 1) when the survey ships for the first visit only.
				if (!surveyPlace.survey.ship_first_visit_only || surveyPlace.place.visit_number <= 1)
				{
					if (surveyPlace.survey.shipments.AsNotNull().Any(x => x.place_id == surveyPlace.place._id && x.should_hold_at_location))
					{
						// warn users of a hold location for this place's shipment
						var holdLocation = surveyPlace.survey.shipments.AsNotNull().FirstOrDefault(x => x.place_id == surveyPlace.place._id && x.should_hold_at_location)?.fedex_hal_place;
						if (holdLocation != null) {
							if (!await page.DisplayAlert("Shipping to Hold Location", $"This assignment requires picking up shipped materials from a holding location prior to completing:\n\n {holdLocation.location_name}\n{holdLocation.address_and_location}\n\n Would you like to continue?", "Yes", "No, Thanks")) 
							{
								page.NotBusy();
								return false;
							}
						}
					}
				}
			}

			var fromWhere = !string.IsNullOrEmpty(page?.GetType().Name) ? page?.GetType().Name : "action_claim";
			var status = await App.Api.Request(surveyPlace.survey, surveyPlace.place, deadline_span, fromWhere, true, slot);

			await PlaceClickUtilities.ProcessAssignmentStatus(page, status, surveyPlace.survey, surveyPlace.place, surveyPlace.assignment, slot);

			page?.NotBusy();

			await App.Surveys?.Save(task_identifier: "action_claim");

			// After a successful claim outside PlaceDetailPage and LandingPage, and when the
			// setting allows and nearby jobs exist, the user is offered those jobs. The choice is
			// tracked in two event forms before the place may be opened with nearby stores
			// included.
			if (status.is_success && page != null && !(page is PlaceDetailPage) && !(page is LandingPage) && Settings.ShowSameStoreNoticeAtClaimTime && SurveyListModel.NearbyJobsAvailable(surveyPlace.place))
			{
				var viewSameStoreAssignments = await page.DisplayAlert(action, "There are a few other visits you can do in the area.", "Show", "No Thanks");
				TrackingHelper.TrackEvent("Same Store Available Message Shown", new System.Collections.Generic.Dictionary<string, string>
				 {
					 { "shown_at", "claim_time" },
					 { "viewed_projects", viewSameStoreAssignments.ToString() }
				 });
				TrackingHelper.TrackEvent("NearbyMessage", "ClaimTime", viewSameStoreAssignments.ToString());

				if (viewSameStoreAssignments)
				{
					await page.Navigation.PushAsync(new PlaceDetailPage(surveyPlace.place, include_nearby_stores: true));
				}
			}

			return true;
		}
	}
}
