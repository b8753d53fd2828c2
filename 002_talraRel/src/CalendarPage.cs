/*
 * Shows a user's assignments as a swipeable carousel of week pages, each running Monday to Sunday.
 * The constructor sets up a loading placeholder and back and forward toolbar buttons. On the first
 * appearance the page fetches monthly assignments, finds the first and last dates, snaps both to
 * Mondays and builds one week page per seven days between them. It then swaps the placeholder for
 * the carousel, opened at the current week. The startUp flag keeps the buttons inert and stops the
 * load from repeating, and after loading the assignments go to a calendar sync that asks once
 * whether to sync to a device calendar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;


using Xamarin.Forms;

using Plugin.Settings;
using Plugin.Connectivity;
using Plugin.Toasts;

using PCLStorage;

using NGraphics;
using HtmlAgilityPack;
using CarouselView.FormsPlugin.Abstractions;
using Microsoft.AppCenter.Crashes;

using Image = Xamarin.Forms.Image;

namespace talraRel
{
    /// <summary>
    /// All state lives in instance fields, so each new instance of the page fetches the data and
    /// builds its weeks again.
    /// </summary>
    public class CalendarPage : CustomPage
    {
        WeeklyAgendaPage previousPage;
		bool pageChangedFromNext = false;

        /// <summary>
        /// Any value given to the constructor is replaced by the fetch on first appearance, and
        /// null gives every week an empty agenda list.
        /// </summary>
        AgendaListModel agendaList = null;

		/// <summary>
		/// These hold until the first appearance, when they are replaced by the computed first and
		/// last dates.
		/// </summary>
		DateTime firstAssignmentDate = DateTime.MinValue.Date;
		DateTime lastAssignmentDate = DateTime.MaxValue.Date;

		/// <summary>
		/// True until the first load finishes; it blocks the toolbar buttons and makes the load run
		/// only once per page instance.
		/// </summary>
		bool startUp = true;
		/// <summary>
		/// Set while a toolbar tap changes the carousel position, so an overlapping tap is ignored.
		/// </summary>
		bool navigating = false;

		/// <summary>
		/// Started on each appearance and stopped on each disappearance.
		/// </summary>
		TimeTrackingHelper trackingHelper = new TimeTrackingHelper();
		IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

		/// <summary>
		/// Holds the loading label first and, after the load, only the carousel.
		/// </summary>
		StackLayout mainStack = new StackLayout();
		CarouselViewControl carousel = null;

		public CalendarPage() : this(null)
        {
        }

		public CalendarPage(AgendaListModel agendaList)
		{
            Title = "Weekly Agenda";
			Padding = 0;

            this.agendaList = agendaList;

			Content = mainStack;

			// Created here but added to the layout only after the week pages exist.
			carousel = new CarouselViewControl()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				IsSwipeEnabled = true
			};

			mainStack.Children.Add(new ContentView
			{
				Content = new StackLayout
				{
					VerticalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(10),
					Children = {
						new CustomLabel(NamedSize.Large, UI.Highlight)
						{
							Text = "Loading assignments...",
							HorizontalTextAlignment = TextAlignment.Center,
							VerticalOptions = LayoutOptions.CenterAndExpand,
							VerticalTextAlignment = TextAlignment.Center
						}
					}
				}
			});

			ToolbarItems.Add(new ToolbarItem("back", "back.png", () =>
			{
				if (!navigating && !startUp)
				{
					navigating = true;

					// At the first week the position stays put and a toast explains why.
					if (carousel.Position > 0)
					{
						carousel.Position -= 1;
					}
					else
					{
						notificator?.Notify(ToastNotificationType.Warning, "Calendar", "Your weekly agenda only includes current assignments and assignments that were completed recently. There are no more assignments to show before this week.", TimeSpan.FromSeconds(8));
					}

					navigating = false;
				}
			}, ToolbarItemOrder.Default, 0));

			ToolbarItems.Add(new ToolbarItem("forward", "forward.png", () =>
			{
				if (!navigating && !startUp)
				{
					navigating = true;

					// The last valid index is the count minus one; at that index a toast is shown
					// instead of moving.
					if (carousel.Position < carousel.ItemsSource.GetCount() - 1)
					{
						carousel.Position += 1;
					}
					else
					{
						notificator?.Notify(ToastNotificationType.Warning, "Calendar", "Your weekly agenda only includes current assignments and assignments that were completed recently. There are no more assignments to show after this week.", TimeSpan.FromSeconds(8));
					}

					navigating = false;
				}
			}, ToolbarItemOrder.Default, 0));

			Appearing += async (sender, e) =>
			{
                App.GAHelper?.TrackScreen(this.GetType().ToString());

				if (startUp)
				{
					UI.Busy(this);

					this.agendaList = await App.Api.GetMonthlyAssignments();

					firstAssignmentDate = GetFirstAssignmentDate();
                    lastAssignmentDate = GetLastAssignmentDate();

					// DayOfWeek runs from Sunday as 0 to Saturday as 6, so subtracting one gives
					// the days since Monday, except that Sunday gives -1 and is mapped to 6. For
					// example, a Wednesday gives 2 and moves back to Monday, and a Sunday moves
					// back six days.
					var earliestStart = (int)firstAssignmentDate.DayOfWeek - 1;
					if (earliestStart == -1)
					{
						earliestStart = 6;
					}
					var earliest = firstAssignmentDate.AddDays(-earliestStart);

					// Keeps at least 90 days of weeks after today: if the last date is 30 days
					// away, 60 days are added so it lands 90 days out.
					if ((lastAssignmentDate - DateTime.Today.Date).TotalDays < 90)
					{
						lastAssignmentDate = lastAssignmentDate.AddDays(90 - (lastAssignmentDate - DateTime.Today.Date).TotalDays);
					}

					// The same Monday snapping, so the loop below lands exactly on this week's
					// start.
					var latestStart = (int)lastAssignmentDate.DayOfWeek - 1;
					if (latestStart == -1)
					{
						latestStart = 6;
					}
					var latest = lastAssignmentDate.AddDays(-latestStart);


					var weeklyAgendaPageList = new List<WeeklyAgendaPage>();
					// The bound is inclusive, so the week holding the last date gets a page; each
					// page receives only the agendas dated inside its seven days.
					for (var date = earliest; date <= latest; date = date.AddDays(7))
					{
						weeklyAgendaPageList.Add(new WeeklyAgendaPage(GetWeeklyAgendasFromStart(date), date));
					}

					// Index 0 is the loading placeholder added in the constructor.
					mainStack.Children.RemoveAt(0);
					mainStack.Children.Add(carousel);

					// FindIndex gives -1 if no week contains today, and the position is set before
					// the items source is assigned.
					carousel.Position = weeklyAgendaPageList.FindIndex((x) => x.start.Date <= DateTime.Today.Date && x.end.Date >= DateTime.Today.Date);
					carousel.ItemsSource = weeklyAgendaPageList;
					// previousPage starts as the first week page, not as the one shown.
					previousPage = carousel.ItemsSource.GetItem(0) as WeeklyAgendaPage;

					UI.NotBusy(this);

					// Cleared only after the carousel is filled, so the buttons stay inert until
					// then and later appearances skip the load.
					startUp = false;

                    // Not awaited, so the page finishes appearing while the sync runs; the sync
                    // catches its own exceptions.
                    CalSyncTask(this.agendaList?.assignments);
                }

                // Runs on every appearance, not just the first, and is paired with Stop on
                // disappearing.
                trackingHelper.Start(this);
			};

			Disappearing += (sender, e) =>
			{
			    trackingHelper.Stop();
			};
		}
        List<AgendaModel> GetWeeklyAgendasFromStart(DateTime start)
        {
            if (agendaList != null && agendaList.daily_agendas != null)
            {
                // A day is placed by its availability date, converted to local time, when one
                // exists. Otherwise its `day` is used. The window runs from `start` up to, but not
                // including, the start plus seven days.
                return agendaList.daily_agendas.Where((x) => 
                     (x.daily_availability == null ? x.day : x.daily_availability.date.ToLocalTime()).CompareTo(start) >= 0 && (x.daily_availability == null ? x.day : x.daily_availability.date.ToLocalTime()).CompareTo(start.AddDays(7)) < 0
                ).ToList();
            }
            else
            {
                // With no data the week page still builds, just with no agendas.
                return new List<AgendaModel>();
            }
        }
        DateTime GetFirstAssignmentDate()
        {
            if (agendaList != null && agendaList.daily_agendas != null && agendaList.daily_agendas.Any())
            {
                // Takes the earliest day; a date a year or more back is clamped to one year before
                // today, which caps how many past weeks are built.
                var date = agendaList.daily_agendas.OrderBy((x) => x.day).FirstOrDefault().day;
                if (date <= DateTime.UtcNow.AddYears(-1))
                {
                    date = DateTime.UtcNow.ToLocalTime().AddYears(-1).Date;
                }
                return date.ToLocalTime();
            }
            else
            {
                // With no agendas, the range starts one year before today.
                return DateTime.UtcNow.ToLocalTime().AddYears(-1).Date;
            }
        }
        DateTime GetLastAssignmentDate()
        {
            // Only days at or before AssignmentModel.MAX_DATE minus two days count toward the end
            // of the range; later days are left out.
            if (agendaList != null && agendaList.daily_agendas != null && agendaList.daily_agendas.Any(x => x.day <= AssignmentModel.MAX_DATE.AddDays(-2)))
            {
                var date = agendaList.daily_agendas.Where(x => x.day <= AssignmentModel.MAX_DATE.AddDays(-2)).OrderBy((x) => x.day).LastOrDefault().day;
                // Clamped to one year ahead, which caps how many future weeks are built.
                if (date >= DateTime.UtcNow.AddYears(1))
                {
                    date = DateTime.UtcNow.ToLocalTime().AddYears(1).Date;
                }
                return date.ToLocalTime();
            }
            else
            {
                // With no qualifying day, the range ends one year from today.
                return DateTime.UtcNow.ToLocalTime().AddYears(1).Date;
            }
        }

        async Task CalSyncTask(List<AssignmentModel> assignments)
        {
            // A null list means nothing is synced and the user is not asked.
            if(assignments != null)
            {
                try
                {
                    // Uses the app-wide lookup if one is set, and otherwise loads the saved one.
                    var calLookup = App.CalendarLookup ?? await Model.Load<CalendarEventLookupModel>();

                    var notificator = DependencyService.Get<IToastNotificator>();

                    // This text is appended only to the error toasts.
                    var extraMessage = App.IsIos ? " Also please check that you have not removed the Apple Calendar app from your device." : "";

                    // The flag is set before the dialog is shown, so the question is tied to the
                    // first load that reaches this point.
                    if (!calLookup.prompted_for_sync)
                    {
                        calLookup.prompted_for_sync = true;

                        if (await DisplayAlert("Assignment Calendar", "Would you like to create a calendar on your device to sync your assignments to?\n\nThis calendar will sync with your assignment every time you open the Weekly Agenda in the app!", "Yes", "No"))
                        {
                            calLookup.calendar_sync_enabled = true;

                            await App.Api.LogStateChange(UserStateEnum.calendar_sync_enabled);

                            calLookup.last_sync_date = DateTime.UtcNow;

                            // Only assignments flagged should_sync_calendar are sent, and a false
                            // result shows the error toast.
                            if (await calLookup.SyncCalendarEvents(assignments.Where(x => x.should_sync_calendar).ToList()))
                            {
                                notificator.Notify(ToastNotificationType.Success, "Calendar Created",
                                    "A calendar was created on your device and synced with your assignments! Go to the Calendars app on your device to view the calendar!",
                                    TimeSpan.FromSeconds(6));
                            }
                            else
                            {
                                notificator.Notify(ToastNotificationType.Error, "Calendar Create Error",
                                    "There was an issue creating the calendar on your device or syncing your assignments. Please check that you have allowed Calendar access for this app and try reloading the page to attempt calendar sync again." + extraMessage,
                                    TimeSpan.FromSeconds(10));
                            }
                        }
                        else
                        {
                            calLookup.calendar_sync_enabled = false;

                            await App.Api.LogStateChange(UserStateEnum.calendar_sync_disabled);

                            // The refusal path saves the lookup, passing the name of
                            // CancelSyncCalendarEvents.
                            await calLookup.Save(true, false, null, nameof(CalendarEventLookupModel.CancelSyncCalendarEvents));
                        }
                    }
                    else if (calLookup.calendar_sync_enabled)
                    {
                        // Already prompted and enabled, so the sync runs again on this load; when
                        // the user was prompted but sync is disabled, neither branch runs.
                        calLookup.last_sync_date = DateTime.UtcNow;

                        if (await calLookup.SyncCalendarEvents(assignments.Where(x => x.should_sync_calendar).ToList()))
                        {
                            notificator.Notify(ToastNotificationType.Success, "Calendar Synched", "Successfully synced your assignments to the Calendars app on your device!", TimeSpan.FromSeconds(6));
                        }
                        else
                        {
                            notificator.Notify(ToastNotificationType.Error, "Calendar Sync Error",
                                "There was an issue syncing your assignments to the Calendars app. Please check that you have allowed Calendar access for this app and try reloading the page to attempt calendar sync again." + extraMessage,
                                TimeSpan.FromSeconds(10));
                        }
                    }
                }
                catch(Exception e)
                {
                    // Errors are logged and tracked as a warning and not rethrown, since the
                    // caller does not await this task.
                    Log.DebugWrite("Exception occurred while trying to sync assignments calendar, exception: {0}", e);
                    TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                }
            }
        }
    }
}
