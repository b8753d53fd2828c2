/*
 * Static helpers that react to a survey place being tapped and to the server's reply about a
 * reservation. ShowActionSheet wraps the survey and place in a SurveyPlace and waits on a popup
 * for the user's outcome. The ProcessAssignmentStatus overloads copy a status reply into the
 * in-memory assignment, slot and place held under App.Surveys. When the reply has no place in
 * line, they instead show a decline alert that can send the user to a recommended map.
 * ProcessAssignmentUnreserve clears a reservation in both the passed objects and the copies
 * App.Surveys finds by id, and ProcessBulkAssignmentUnreserve runs it for each pair and saves the
 * survey list once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Helpers;
using talraRel.Helpers.SurveyPlaceActions;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public static class PlaceClickUtilities
	{
		private static readonly TimeSpan STALE_TIME_SPAN = TimeSpan.FromMinutes(5);
		private static readonly int RESOLVE_POSITION_TIMEOUT_MS = 5000;

		#region actions
		private static readonly List<SurveyPlaceAction> Actions = new List<SurveyPlaceAction>
		{
            new ActionExtendDeadline(),
			new ActionExtendDeadlineDisabled(),
			new ActionPreview(),
			new ActionViewExampleResponses(),
			new ActionEnroute(),
			new ActionStart(),
			new ActionStartShipping(),
			new ActionStartShippingClient(),
			new ActionStartShippingHold(),
			new ActionStartDisabledTimeWindow(),
            new ActionStartDisabledUpcoming(),
            new ActionStartDisabledNotInRadius(),
			new ActionRequestDisabledPending(),
			new ActionRequestDisabledInLine(),
			new ActionStartDisabledNotAssigned(),
			new ActionContinue(),
			new ActionContinueDisabledUpload(),
			new ActionUpload(),
			new ActionRequest(),
			new ActionRequestWaitList(),
			new ActionClaim(),
			new ActionConfirm(),
			new ActionShowShipmentTracking(),
			new ActionShowMap(),
			new ActionDrivingDirections(),
			new ActionAddCalendar(false),
			new ActionShowCalendarEvent()
		};
		#endregion
		public static event RecentVisitDelegate OnRecentVisitDownloadStarted;
		public static event RecentVisitDelegate OnRecentVisitDownloadFinished;

		/// <summary>
		/// Returns false without showing anything when survey, page, place or App.Responses is
		/// null. Otherwise the result is whatever the popup reports once its Task completes, so
		/// callers wait until the user closes it.
		/// </summary>
		public static async Task<bool> ShowActionSheet(ContentPage page, SurveyModel survey, PlaceModel place, string pageTitle, bool showProjectInfo = false, bool isParent = false)
		{
			if (survey == null || page == null)
			{
				// Survey is checked first, so when both are null the log names only survey.
				Log.DebugWrite("PlaceClickUtilities.ShowActionSheet()-> ShowActionSheet Error, null reference with {0}", (survey == null ? "survey" : "page"));
				return false;
			}

			if (place == null || App.Responses == null)
			{
				var nullReference = new System.Text.StringBuilder();
				if (place == null)
					nullReference.Append($"Place, page was {page.GetType().ToString()}");
				else if (App.Responses == null)
					nullReference.Append($"Responses, page was {page.GetType().ToString()}");
				Log.DebugWrite("PlaceClickUtilities.ShowActionSheet()-> ShowActionSheet Error, null reference with {0}", nullReference.ToString());
				return false;
			}
			var status = new SurveyPlace
			{
				survey = survey,
				place = place,
				is_parent = isParent
			};

			// A page that is not a CustomPage gives null here, so the method returns false.
			var customPage = page as CustomPage;
			if (customPage != null)
			{
				var popup = new SurveyPlacePopup(customPage, new PopupContext(status));
				customPage.ShowPopup(popup);
				await popup.Task;
				return popup.IsPopupSuccess;
			}

			return false;
		}

		/// <summary>
		/// Looks up the cached survey and place by id. When App.Surveys or the pair is missing,
		/// nothing is updated and a completed task is returned.
		/// </summary>
		public static Task ProcessAssignmentStatus(AssignmentStatusModel status)
		{
			var surveyPlace = App.Surveys?.GetSurveyPlace(status.survey_id, status.place_id);
			if (surveyPlace == null)
				return Task.FromResult(false);
			return ProcessAssignmentStatus(null, status, surveyPlace.survey, surveyPlace.place, null, null);
		}

		/// <summary>
		/// Runs twice: first against the passed assignment with no survey or place, then against
		/// the cached survey place, whose assignment is then taken from place.assignment_non_null.
		/// </summary>
		public static async Task ProcessAssignmentStatus(AssignmentStatusModel status, AssignmentModel assignment, ContentPage page = null)
		{
			await ProcessAssignmentStatus(page, status, null, null, assignment, null);
			await ProcessAssignmentStatus(status);
		}

		public static async Task ProcessAssignmentStatus(ContentPage page, AssignmentStatusModel status, SurveyModel survey,
			PlaceModel place, AssignmentModel assignment = null, AssignmentSlotModel assignment_slot = null)
		{
			// Without an assignment, or a place to take one from, there is nothing to update.
			if (assignment == null && place == null)
				return;

			if (assignment == null)
				assignment = place.assignment_non_null;

			IToastNotificator toaster = DependencyService.Get<IToastNotificator>();

			// A positive place in line means the request went through; zero or less is handled as
			// a decline further down.
			if (status.place_in_line > 0)
			{
				if (survey != null)
				{
					survey.is_claim_required = status.is_claim_required;
					survey.is_request_required = status.is_request_required;
				}
				if (status.assignment != null)
				{
					assignment.start_time = status.assignment.start_time;
					assignment.end_time = status.assignment.end_time;
					assignment.soft_end_time = status.assignment.soft_end_time;
					assignment.recurring_message = status.assignment.recurring_message;
				}
				assignment.is_waitlisted = status.is_waitlisted;
				assignment.line_count = status.place_in_line;
				assignment._id = status.assignment_id;
				status.Notify(page);

				// A requested or assigned status sent by the server wins; otherwise the status is
				// derived. For example, with a request required and place_in_line 3, the
				// assignment becomes requested and waitlisted. With no request required,
				// place_in_line 1 gives assigned and 2 gives requested.
				if (status.assignment != null && Utilities.IsValid(status.assignment.status) &&
				    (status.assignment.status == AssignmentStatus.requested.ToString() ||
				     status.assignment.status == AssignmentStatus.assigned.ToString()))
				{
					assignment.status = status.assignment.status;
				}
				else if (status.is_request_required)
				{
					if (status.place_in_line == 1)
						assignment.status = AssignmentStatus.requested.ToString();
					else
					{
						assignment.status = AssignmentStatus.requested.ToString();
						assignment.is_waitlisted = true;
					}
				}
				else if (status.place_in_line == 1)
					assignment.status = AssignmentStatus.assigned.ToString();
				else
					assignment.status = AssignmentStatus.requested.ToString();

				// The slot comes from the place when none is passed, and its status, waitlist flag
				// and assignment id are then synced from the assignment.
				if (assignment_slot == null)
					assignment_slot = place?.assignment_slot;

				if (assignment_slot != null)
				{
					assignment_slot.status = assignment.place_availability;
					assignment_slot.is_waitlisted = assignment.is_requested && assignment.is_waitlisted;
					assignment_slot.assignment_id = assignment._id;
					if (App.Surveys != null)
					{
						// When the cached place has no assignment for this slot yet, the
						// assignment is appended to a new list that is assigned back to the place,
						// so it shows up in the cache.
						var s = App.Surveys.surveys?.FirstOrDefault(x => x._id == survey._id);
						var p = s?.places?.FirstOrDefault(x => x._id == place._id);
						var a = p?.assignments?.FirstOrDefault(x => x.assignment_slot_id == assignment_slot._id);
						if (a == null && p != null)
						{
							List<AssignmentModel> list = p.assignments.AsNotNull().Concat(new[] {assignment}).ToList();
							p.assignments = list;
						}
					}
				}
				else if (place != null && place.active_assignment != assignment)
				{
					place.active_assignment = assignment;
				}
			}
			else if (page != null)
			{
				// Clears the busy state before the alert so the user can answer it; a blank
				// declined_message falls back to a generic text.
				UI.NotBusy(page);
				var declinedMessage = string.IsNullOrEmpty(status.declined_message)
					? "The request was not successful, please try again."
					: status.declined_message;
				var warningHeadline = "Request";
				var warningQuestion = "Would you like to see other stores in your area?";
				var didAnswerPositively = await Utilities.AlertFromWarnings(
					page,
					$"{warningHeadline} Unsuccessful",
					new List<WarningNotice> {new WarningNotice {message = declinedMessage}},
					warningQuestion,
					"Okay",
					"No Thanks");

				if (!didAnswerPositively)
					return;

				// Only a yes answer gets here. The map filter is switched before navigating so the
				// map opens with recommended stores.
				Settings.MapFilterPreference = "Recommended";
				if (page.Parent != null)
				{
					// Three navigation cases are tried in turn, each ending the method. If the
					// page is on top of its stack, the home page is asked for the recommended map
					// and the page is popped. If it is a LandingPage, it is closed. If the top
					// page is the home page, that page is asked directly. Errors from popping or
					// closing are tracked as warnings and not rethrown.
					Page lastPage = page.Navigation.NavigationStack?.LastOrDefault();
					if (lastPage != null && lastPage == page)
					{
						try
						{
							if (HomePage.INSTANCE != null)
								HomePage.INSTANCE.RequestRecommendedMapsPage();
							await page.Navigation.PopAsync(App.ShouldAnimate);
							return;
						}
						catch (Exception e)
						{
							TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
							return;
						}
					}

					if (page is LandingPage)
					{
						try
						{
							await ((page as LandingPage)?.Close());
							return;
						}
						catch (Exception e)
						{
							TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
							return;
						}
					}

					if (lastPage == HomePage.INSTANCE)
					{
						HomePage.INSTANCE.RequestRecommendedMapsPage();
						return;
					}
				}
			}
		}

		/// <summary>
		/// Succeeds only for a non-null assignment and a count of zero or more. Anything else shows
		/// an error toast when a page is given and returns false.
		/// </summary>
		public static async Task<bool> ProcessAssignmentUnreserve(ContentPage page, AssignmentModel assignment,
			PlaceModel place, AssignmentSlotModel assignment_slot, int? remainingPeopleForPlace, bool saveSurveyList = true)
		{
			if (assignment != null && remainingPeopleForPlace != null && remainingPeopleForPlace >= 0)
			{
				// new DateTime() is DateTime.MinValue, used here as the cleared value for each
				// time field.
				assignment.status = string.Empty;
				assignment.line_count = remainingPeopleForPlace.Value;
				assignment.recurring_message = string.Empty;
				assignment.end_time = new DateTime();
				assignment.start_time = new DateTime();
				assignment.soft_end_time = new DateTime();

				if (place != null)
				{
					place.new_timestamp = new DateTime();
				}

				if (assignment_slot == null && place != null)
					assignment_slot = place.assignment_slot;

				if (App.Surveys != null)
				{
					// The id is read before it is cleared because the cache lookup needs it.
					var id = assignment._id;
					SurveyPlace surveyPlace = App.Surveys.GetAssignmentSurveyPlace(id);
					assignment._id = string.Empty;

					if (surveyPlace != null)
					{
						// A different object in the cache with the same old id gets the cleared
						// fields copied over. Its _id becomes empty as well, since assignment._id
						// was just cleared.
						if (surveyPlace.assignment != null &&
						    !ReferenceEquals(assignment, surveyPlace.assignment) &&
						    surveyPlace.assignment._id == id)
						{
							surveyPlace.assignment.is_waitlisted = assignment.is_waitlisted;
							surveyPlace.assignment.status = assignment.status;
							surveyPlace.assignment.line_count = assignment.line_count;
							surveyPlace.assignment._id = assignment._id;
							surveyPlace.assignment.recurring_message = assignment.recurring_message;
						}

						if (surveyPlace.place != null)
						{
							surveyPlace.place.new_timestamp = new DateTime();
							if (surveyPlace.survey != null)
							{
								// Records the survey and place pair as manually revoked, creating
								// the list on first use.
								if (App.Surveys.manually_revoked_assignments == null)
									App.Surveys.manually_revoked_assignments = new List<AssignmentSummaryModel>();
								App.Surveys.manually_revoked_assignments.Add(new AssignmentSummaryModel
								{
									survey_id = surveyPlace.survey._id,
									place_id = surveyPlace.place._id
								});
							}
						}

						// A cached slot that is a separate object but shares the passed slot's id
						// is freed too, so both copies show the place's availability.
						if (surveyPlace.assignment_slot != null &&
						    !ReferenceEquals(assignment_slot, surveyPlace.assignment_slot))
						{
							if (surveyPlace.assignment_slot._id == assignment_slot?._id)
							{
								surveyPlace.assignment_slot.status = assignment.place_availability;
								surveyPlace.assignment_slot.assignment_id = string.Empty;
							}
						}
					}

					if (assignment_slot != null)
					{
						assignment_slot.status = assignment.place_availability;
						assignment_slot.assignment_id = string.Empty;
					}

					// The bulk path passes false here and saves once after all items.
					if (saveSurveyList)
						await App.Surveys.Save(true, false, null, "action_remove");
				}

				if (page != null)
				{
					IToastNotificator toaster = DependencyService.Get<IToastNotificator>();
					UI.NotBusy(page);
					toaster.Notify(ToastNotificationType.Info, "Success",
						"You have successfully removed your reservation for this visit.", TimeSpan.FromSeconds(6));
				}

				return true;
			}

			if (page != null)
			{
				IToastNotificator toaster = DependencyService.Get<IToastNotificator>();
				UI.NotBusy(page);
				toaster.Notify(ToastNotificationType.Error, "Oops",
					"There was a problem removing your reservation for this visit, please try again.", TimeSpan.FromSeconds(6));
			}

			return false;
		}

		/// <summary>
		/// Items are paired by index and only up to the shorter list, so three assignments with two
		/// counts process two. Each call skips saving; the list is saved once if any item
		/// succeeded, and the returned flags line up with the processed items.
		/// </summary>
		public static async Task<List<bool>> ProcessBulkAssignmentUnreserve(List<AssignmentModel> assignments, List<int?> remainingPeopleForPlaces)
		{
			if (!assignments.HasItems() || !remainingPeopleForPlaces.HasItems())
				return new List<bool>();

			var results = new List<bool>();

			for (int i = 0; i < assignments.Count && i < remainingPeopleForPlaces.Count; i++)
				results.Add(await ProcessAssignmentUnreserve(null, assignments[i], null, null, remainingPeopleForPlaces[i], false));

			if (App.Surveys != null)
			{
				if (results.Any(x => x))
					await App.Surveys.Save(true, false, null, "action_remove_all");
			}

			return results;
		}

		public delegate void RecentVisitDelegate(SurveyModel recentVisit);
	}
}
