/*
 * Shows the user's assigned survey places in a list grouped by shift, rebuilding the groups from
 * App.Surveys after a sync, on return to the foreground, or after a shift header is tapped. Header
 * taps change collapse state, kept in filters, and sort order, kept in
 * App.Surveys.assignments_sorts. Both are passed to SurveyPlace.GatherAllAssignmentCategories on
 * each rebuild. Row and button taps disable the list while an action sheet or action runs.
 * Appearing subscribes to survey update events and starts a one-second timer that refreshes cell
 * times, and Disappearing undoes both and detaches every tracked cell's handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Point = Xamarin.Forms.Point;
using talraRel.Helpers;
using Survey.Helper;
using Xamarin.Forms.Maps;
using static talraRel.MapPage;
using static talraRel.Model;
using static talraRel.GoogleModels;

using Rectangle = Xamarin.Forms.Rectangle;

namespace talraRel
{
	public class AssignmentsPage: TabPage
	{
		/// <summary>
		/// The timer callback returns this flag, so setting it false ends the repeating timer at
		/// its next tick.
		/// </summary>
		private bool activeTimer;
		/// <summary>
		/// Records a StartTimer call made while a timer is already running; the next tick clears it
		/// and keeps the existing timer going instead of starting a second one.
		/// </summary>
		private bool waitingForTimer;

		/// <summary>
		/// When set, the next rebuild that finds an assignment with this id scrolls to it and opens
		/// it. It is cleared after any rebuild that has groups, whether or not a match was found.
		/// </summary>
		public string pending_assignment_id;
		public bool show_tab;

		public CustomListView listView = new CustomListView (typeof (SurveyPlaceCell), true, false) { VerticalOptions = LayoutOptions.FillAndExpand };
		/// <summary>
		/// Shown in place of the list when there are no shift groups; tapping it runs the same
		/// refresh command as the list.
		/// </summary>
		EmptyHeaderView empty = new EmptyHeaderView () { Title = "NO ASSIGNMENTS AVAILABLE", Description = "If you are looking for projects to request, " +
			"tap the \"Available Projects\" tab to view all available projects. If you should have assignments available, please make sure you " +
			"have a good signal and tap anywhere to refresh.", IsVisible = false };

		/// <summary>
		/// Every cell the item template creates is added here so the timer, the updating notices
		/// and ClearCells can reach it.
		/// </summary>
		List<SurveyPlaceCell> assignmentCells = new List<SurveyPlaceCell> ();
		List<ShiftHeaderCell> headerCells = new List<ShiftHeaderCell> ();
		/// <summary>
		/// Holds one ShiftModel per shift title whose header has been collapse-toggled; entries are
		/// matched by title, not by reference.
		/// </summary>
		List<ShiftModel> filters = new List<ShiftModel> ();

		bool redirectCharge = true;
		TimeTrackingHelper trackingHelper = new TimeTrackingHelper ();

		public AssignmentsPage ()
		{
			Title = "Assigned";
			Icon = "myprojects.png";

			if (App.Surveys != null && App.Surveys.assignments_sorts == null)
			{
				App.Surveys.assignments_sorts = new Dictionary<string, SurveyPlaceSort> ();
			}

			// Shared by the list's refresh command and the empty view's tap, and skipped while a
			// refresh is already running.
			var refreshCommand = new Command (async () => { 
				if (IsRefreshing == false)
				{
					await DoRefresh (false);
				}
			});

			// Navigation happens through the Command, which opens a MapPage for the assignments
			// tab modally inside its own navigation bar.
			var mapButton = new ToolbarItem ("Map", "globe_toolbar.png", () => {
				
			}) { Command = new CustomCommand (async () => {
			var nav = new NavigationPage (new MapPage (null, true, HomePage.HomeTab.ASSIGNMENTS)) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White };
				await Navigation.PushModalAsync (nav, App.ShouldAnimate);
				}) };
			ToolbarItems.Add (mapButton);

			listView.GroupHeaderTemplate = new DataTemplate (() => {
				// The group header's binding context is the grouping, so its Key gives the
				// ShiftModel the header represents.
				var cell = new ShiftHeaderCell { contextFromBinding = (bindingContext) => { return ((SimpleGrouping<ShiftModel, SurveyPlaceContext>)bindingContext)?.Key; } };
				cell.OnCollapseTapGesture += (ShiftModel shift) => {
					if (shift != null)
					{
						// The first tap on a shift flips the passed model and stores it; later
						// taps flip the stored copy. For example, tapping "Morning" twice
						// collapses it and then expands it again.
						var filter = filters.FirstOrDefault (x => x != null && x.title == shift.title);
						if (filter != null)
						{
							filter.collapsed = !filter.collapsed;
						}
						else
						{
							shift.collapsed = !shift.collapsed;
							filters.Add (shift);
						}

						UpdateSurveyDisplay ();
					}
				};
				cell.OnSortTapGesture += (ShiftModel shift) => {
					if (shift != null)
					{
						// Sort alternates between due_date and distance. A shift with no stored
						// entry and sort due_date gets distance stored, and the next tap flips the
						// stored value back to due_date.
						if (App.Surveys.assignments_sorts.ContainsKey (shift.title))
						{
							App.Surveys.assignments_sorts [shift.title] = App.Surveys.assignments_sorts [shift.title] == SurveyPlaceSort.due_date 
																? SurveyPlaceSort.distance 
																: SurveyPlaceSort.due_date;
						}
						else
						{
							shift.sort = shift.sort == SurveyPlaceSort.due_date ? SurveyPlaceSort.distance : SurveyPlaceSort.due_date;
							App.Surveys.assignments_sorts.Add (shift.title, shift.sort);
						}

						UpdateSurveyDisplay ();
					}
				};
				headerCells.Add (cell);
				return cell;
			});

			listView.ItemSelected += async (sender, e) => {
				var selectedSurveyPlace = (e.SelectedItem as SurveyPlaceContext)?.survey_place;
				if (selectedSurveyPlace != null)
				{
					await OnAssignmentSelected (selectedSurveyPlace);
				}
			};

			listView.ItemTemplate = new DataTemplate (() => {
				var cell = new SurveyPlaceCell ();
				cell.OnActionTapped += OnActionTapped;
				cell.OnInfoTapped += OnInfoTapped;

				assignmentCells.Add (cell);
				return cell;
			});
			listView.IsPullToRefreshEnabled = false;


			listView.RefreshCommand = refreshCommand;
			empty.GestureRecognizers.Add (new TapGestureRecognizer () { Command = refreshCommand });

			tabContent.Children.Add (empty);
			tabContent.Children.Add (listView);

			Disappearing += (sender, e) => {
				ClearCells ();
				API.OnSurveyUpdatesStartedEvent -= OnSurveysUpdatingStart;
				SurveyListModel.OnSurveysSyncedEvent -= OnSurveysUpdatingEnd;

				StopTimer ();
				trackingHelper.Stop ();
			};

			Appearing += (sender, e) => {
				OnSurveysUpdatingStart (API.ActiveSurveyUpdatesIds);
				API.OnSurveyUpdatesStartedEvent += OnSurveysUpdatingStart;
				SurveyListModel.OnSurveysSyncedEvent += OnSurveysUpdatingEnd;

				StartTimer ();
				trackingHelper.Start (this);
			};

			StartTimer ();
		}

		private async Task OnAssignmentSelected (SurveyPlace surveyPlace)
		{
			if (listView != null)
			{
				// Clearing the selection lets the same row fire ItemSelected again on its next
				// tap.
				listView.SelectedItem = null;
			}

			// The disabled list doubles as a guard against a second tap starting while this one is
			// in progress.
			if (listView.IsEnabled == false) { return; }
			listView.IsEnabled = false;

			if (IsRefreshing == true)
			{
				return;
			}

			if (surveyPlace == null || surveyPlace.place == null || surveyPlace.survey == null)
			{
				listView.IsEnabled = true;
				return;
			}

			// The update check is made only for places that are available and not yet started. It
			// prompts only when an update exists and the API reports a connection.
			if (surveyPlace.place.IsAvailableAndNotStarted(surveyPlace.survey, App.Responses))
			{
				UI.Busy (this);
				var shouldUpdate = surveyPlace.survey.update_available;
				if (shouldUpdate) { shouldUpdate = await App.Api.IsConnected (); }

				if (shouldUpdate)
				{
					UI.NotBusy (this);

					if (await DisplayAlert ("Project Update Available", "Please update this project before starting a new store.", "Update Now", "Continue Anyways"))
					{
						await DoRefresh (true);
						listView.IsEnabled = true;
						return;
					}
					listView.IsEnabled = true;
				}
				else
				{
					UI.NotBusy (this);
				}
			}

			// A true result from the action sheet means the places changed, so the list is
			// rebuilt.
			if (await PlaceClickUtilities.ShowActionSheet (this, surveyPlace.survey, surveyPlace.place, "My Assignments Page", false, surveyPlace.is_parent))
			{
				UpdateSurveyDisplay ();
			}
			listView.IsEnabled = true;
		}

		/// <summary>
		/// Runs the row's preferred action, if it has one, with the list disabled until the action
		/// completes; a true result rebuilds the list.
		/// </summary>
		public async Task OnActionTapped(SurveyPlaceContext surveyPlaceContext)
		{
			var action = surveyPlaceContext?.preferred_action;
			if (action != null)
			{
				if (listView != null)
				{
					listView.IsEnabled = false;
				}

				var shouldRefreshList = await action.OnActionSelected(surveyPlaceContext.survey_place, this);

				if (shouldRefreshList) { UpdateSurveyDisplay (); }

				if (listView != null)
				{
					listView.IsEnabled = true;
				}
			}
		}

		/// <summary>
		/// Opens the same action sheet as a row tap, labelled as the survey page. It skips the
		/// project update check and the refreshing guard.
		/// </summary>
		public async Task OnInfoTapped(SurveyPlaceContext placeContext)
		{
			var place = placeContext?.survey_place?.place;
			var survey = placeContext?.survey_place?.survey;
			if (listView != null)
			{
				listView.SelectedItem = null;
			}

			if (listView == null || listView.IsEnabled == false) { return; }
			listView.IsEnabled = false;
			var is_parent = placeContext?.survey_place != null && placeContext.survey_place.is_parent;
			if (await PlaceClickUtilities.ShowActionSheet (this, survey, place, "Survey Page", false, is_parent))
			{
				UpdateSurveyDisplay ();
			}
			listView.IsEnabled = true;
		}

		private void ClearCells ()
		{
			// Handlers are detached so cells dropped from the list no longer call back into this
			// page.
			var cells = assignmentCells.AsNotNull ();
			foreach (var cell in cells)
			{
				cell.OnActionTapped -= OnActionTapped;
				cell.OnInfoTapped -= OnInfoTapped;
			}

			// Emptying both lists means the timer and the updating notices only touch cells
			// created after the next rebuild.
			assignmentCells?.Clear ();

			headerCells?.Clear ();
		}

		void OnSurveysUpdatingStart (List<string> survey_ids)
		{
			Device.BeginInvokeOnMainThread (() => {
				if (!assignmentCells.HasItems ()) { return; }

				// A null list is treated as empty, which hides every cell's updating notice.
				survey_ids = survey_ids ?? new List<string> ();
				foreach (var cell in assignmentCells)
				{
					var place = ((SurveyPlaceContext)cell?.BindingContext)?.survey_place;
					if (place != null && place.survey != null)
					{
						// A cell shows its notice only while its survey's id is among the surveys
						// currently updating.
						cell.updatingNotice.IsVisible = survey_ids.Contains (place.survey._id);
					}
				}
			});
		}

		void OnSurveysUpdatingEnd (List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null)
		{
			// Rebuilds are skipped while the app is in the background; a missing DeviceInfo is
			// treated as foreground.
			if (App.DeviceInfo == null || !App.DeviceInfo.IsInBackground ())
			{
				UpdateSurveyDisplay ();
			}
		}

		protected override void OnSurveysUpdated ()
		{
			if (App.DeviceInfo == null || !App.DeviceInfo.IsInBackground ())
			{
				UpdateSurveyDisplay ();
			}
		}

		private void UpdateSurveyDisplay ()
		{
			// The rebuild is queued on the main thread, so it can be called from sync callbacks on
			// other threads.
			Device.BeginInvokeOnMainThread (async () => {

				if (App.Surveys != null)
				{
					if (!App.Surveys.has_assignments)
					{
						listView.IsVisible = false;
						empty.IsVisible = true;
					}

					if (App.Responses == null)
					{
						// Responses are loaded on demand because selecting a place checks its
						// availability against them.
						App.Responses = await Model.Load<ResponseListModel> (true);
					}

					var assignmentCategories = SurveyPlace.GatherAllAssignmentCategories (filters, App.Surveys.assignments_sorts);
					var shiftCount = assignmentCategories.Count;

					if (listView != null)
					{						
						if (App.IsAndroid)
						{
							listView.ItemsSource = null;
						}
						// Old cells are cleared before the new source is assigned, because the
						// templates add freshly created cells to the tracking lists.
						ClearCells ();

						// Each category becomes one group keyed by its ShiftModel, with each
						// survey place wrapped in a SurveyPlaceContext for binding.
						var assignments = assignmentCategories.Select (x => new SimpleGrouping<ShiftModel, SurveyPlaceContext> (x.Key, x.AsNotNull ().Select (y => new SurveyPlaceContext(y)).ToList ())).ToList ();

						listView.ItemsSource = assignments;
						OnSurveysUpdatingStart (API.ActiveSurveyUpdatesIds);
						App.Api = App.Api ?? new API ();

						// Visibility follows the group count: zero groups hides the list and shows
						// the empty view.
						var isVisible = shiftCount > 0;
						listView.IsVisible = isVisible;
						empty.IsVisible = !listView.IsVisible;
						listView.Header = null;

						//check for and launch a pending requested assignment
						if (assignments.HasItems () && !string.IsNullOrEmpty (pending_assignment_id))
						{
							var assignmentGroup = assignments.FirstOrDefault (x => x.Any (y => y.survey_place?.assignment?._id == pending_assignment_id));
							if (assignmentGroup != null)
							{
								var assignment = assignmentGroup.FirstOrDefault (y => y.survey_place?.assignment?._id == pending_assignment_id);
								if (assignment != null)
								{
									// The scroll is queued separately on the main thread and
									// animates only on iOS, and the assignment is then opened as
									// if it had been tapped.
									Device.BeginInvokeOnMainThread (() => {
										listView.ScrollTo(assignment, assignmentGroup, ScrollToPosition.Center, App.IsIos);
									});
									await OnAssignmentSelected (assignment?.survey_place);
								}
							}
							pending_assignment_id = null;
						}
					}
				}
			});
		}

		/// <summary>
		/// Returns true only when a stored filter with that title exists and is collapsed.
		/// </summary>
		bool IsFiltered(string categoryTitle)
		{
			var filter = filters.FirstOrDefault (x => x != null && x.title == categoryTitle);
			if (filter != null && filter.collapsed == true)
			{
				return true;
			}
			return false;
		}

		protected override void OnEnterForeground(App sender)
		{
			base.OnEnterForeground (sender);
			UpdateSurveyDisplay ();
		}

		protected override void Disable ()
		{
			base.Disable ();
			// Greys out and disables both the list and the empty view; on Android pull-to-refresh
			// is also switched off and any refresh spinner is stopped.
			Device.BeginInvokeOnMainThread (() => {
				listView.IsEnabled = false;

				if (App.IsAndroid)
				{
					listView.IsPullToRefreshEnabled = false;
					listView.IsRefreshing = false;
				}

				listView.Opacity = 0.5;

				empty.IsEnabled = false;
				empty.Opacity = 0.5;
			});
		}

		protected override void Enable ()
		{
			base.Enable ();
			// Clears both refreshing flags and restores full opacity. Pull-to-refresh is turned on
			// here on every platform.
			Device.BeginInvokeOnMainThread (() => {
				IsRefreshing = false;
				listView.IsRefreshing = false;

				listView.IsEnabled = true;
				listView.Opacity = 1;

				empty.IsEnabled = true;
				empty.Opacity = 1;

				listView.IsPullToRefreshEnabled = true;
			});
		}

		private void StartTimer()
		{
			if (!activeTimer) {
				activeTimer = true;
				waitingForTimer = false;

				// Device.StartTimer repeats while the callback returns true. Each one-second tick
				// updates the time shown on every tracked row and header cell.
				Device.StartTimer (TimeSpan.FromSeconds (1), () => {

					if (assignmentCells != null && listView != null) {
						foreach (var cell in assignmentCells) {
							cell.UpdateTime ();
						}
					}
					if (headerCells != null && listView != null) {
						foreach (var cell in headerCells) {
							cell.UpdateTime ();
						}
					}
					if (waitingForTimer) {
						activeTimer = true;
						waitingForTimer = false;
					}

					return activeTimer;

				});
			} else
				waitingForTimer = true;
		}

		/// <summary>
		/// Only clears the flag; the running timer stops when its next tick returns false.
		/// </summary>
		private void StopTimer()
		{
			activeTimer = false;
		}
	}
}
