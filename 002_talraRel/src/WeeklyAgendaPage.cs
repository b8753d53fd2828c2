/*
 * Builds a one-week calendar view: a date-range header above a two-column grid of seven day tiles
 * and one weekly summary tile. The constructor first shifts UTC dates in the supplied agendas to
 * local time. It then picks, for each of the seven days from start, the agenda whose day falls on
 * that calendar date, and uses an empty agenda when none does. Each day tile shows assignment
 * counts and, when tapped, opens DailyAssignmentsPage with a callback that toggles the tile's
 * "Availability Set" label and shows a toast. The summary tile totals assignments and uploaded
 * earnings across every agenda passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;
using Plugin.Toasts;

namespace talraRel
{
    public class WeeklyAgendaPage : ContentView
    {
        /// <summary>
        /// First day shown; end is six days later and, in this class, only feeds the header text.
        /// Neither field is updated after construction.
        /// </summary>
        public DateTime start;
        public DateTime end;

        /// <summary>
        /// dailyAgendas may be null; every lookup below falls back to an empty AgendaModel. Tiles
        /// are placed by offset from start, so the grid reads row by row, left to right: start+0
        /// and start+1 share row 1, and start+6 sits beside the summary in row 4.
        /// </summary>
        public WeeklyAgendaPage(List<AgendaModel> dailyAgendas, DateTime start)
        {
            this.start = start;
            this.end = start.AddDays(6);

            Grid grid = new Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        // Row 0 has zero star weight, so it takes no height and stays empty. The
                        // four rows of equal weight split the grid's height, which is why tiles
                        // are placed from row 1 down.
                        Height = new GridLength(0, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(25, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(25, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(25, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(25, GridUnitType.Star)
                    }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                       // Two equal columns. The 1-unit column and row spacing lets the grid's grey
                       // background show between tiles as thin divider lines.
                       Width = new GridLength(50, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                       Width = new GridLength(50, GridUnitType.Star)
                    },
                },
                ColumnSpacing = 1,
                RowSpacing = 1,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.EntryBorderGrey
            };

            //Changed time zone for app
            foreach (var item in dailyAgendas ?? new List<AgendaModel>())
            {
                // Only values marked UTC are converted, so Local and Unspecified values are left
                // as they are. A converted value becomes Local, so a second pass over the same
                // objects does not shift it again. The caller's AgendaModel objects are changed in
                // place.
                if (item.day.Kind == DateTimeKind.Utc)
                {
                    item.day = item.day.ToLocalTime();
                }
                if (item.daily_availability != null)
                {
                    // The availability date gets the same UTC-only conversion; agendas with no
                    // availability are skipped.
                    if (item.daily_availability.date.Kind == DateTimeKind.Utc)
                    {
                        item.daily_availability.date = item.daily_availability.date.ToLocalTime();
                    }
                }
            }

            // Matching compares only the .Date parts, so time of day is ignored. If several
            // agendas share a date, the first one wins. The explicit date passed as the second
            // argument drives today/past colouring, while agenda.day drives the label text.
            var monday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.Date) ?? new AgendaModel { day = start };
            grid.Children.Add(new DailyGridLayout(monday, start), 0, 1);

            var tuesday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(2).Date) ?? new AgendaModel { day = start.AddDays(2) };
            grid.Children.Add(new DailyGridLayout(tuesday, start.AddDays(2)), 0, 2);

            var thursday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(4).Date) ?? new AgendaModel { day = start.AddDays(4) };
            grid.Children.Add(new DailyGridLayout(thursday, start.AddDays(4)), 0, 3);

            var saturday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(6).Date) ?? new AgendaModel { day = start.AddDays(6) };
            grid.Children.Add(new DailyGridLayout(saturday, start.AddDays(6)), 0, 4);

            var wednesday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(1).Date) ?? new AgendaModel { day = start.AddDays(1) };
            grid.Children.Add(new DailyGridLayout(wednesday, start.AddDays(1)), 1, 1);

            var friday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(3).Date) ?? new AgendaModel { day = start.AddDays(3) };
            grid.Children.Add(new DailyGridLayout(friday, start.AddDays(3)), 1, 2);

            var sunday = dailyAgendas?.FirstOrDefault(x => x.day.Date == start.AddDays(5).Date) ?? new AgendaModel { day = start.AddDays(5) };
            grid.Children.Add(new DailyGridLayout(sunday, start.AddDays(5)), 1, 3);

            // The list constructor builds the summary tile from the whole input list, including
            // agendas outside this week, and places it in the bottom-right cell.
            grid.Children.Add(new DailyGridLayout(dailyAgendas), 1, 4);

            StackLayout stackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Spacing = 0,
                Children =
                {
                    new ContentView
                    {
                        // "M" is the culture's month-day pattern, and only the end date adds a
                        // year. A week that crosses into a new year therefore shows just the later
                        // year.
                        BackgroundColor = UI.BackgroundGrey,
                        Padding = new Thickness(6,4),
                        Content =
                            new CustomLabel(UI.Styles.LabelBoldMedium)
                            {
                                Text = start.ToString("M") + " - " + end.ToString("MMMMM d, yyyy"),
                                HorizontalTextAlignment = TextAlignment.Center
                            }
                    },
                    grid
                }
            };

            Content = stackLayout;
        }

        /// <summary>
        /// One grid cell. The constructor taking a single agenda builds a tappable day tile, and
        /// the constructor taking a list builds the non-interactive weekly summary.
        /// </summary>
        public class DailyGridLayout : AbsoluteLayout
        {
            /// <summary>
            /// Handed to DailyAssignmentsPage on tap. It is reset before each use so repeated taps
            /// never stack handlers.
            /// </summary>
            private Action<Boolean> AvailabilityUpdated;
            /// <summary>
            /// Kept as a field so AvailabilityUpdate can show or hide it after navigation. Only the
            /// day constructor assigns it.
            /// </summary>
            private CustomLabel availabilityLabel;

            /// <summary>
            /// agenda must be non-null because its members are read without checks. If day is
            /// omitted it defaults to year 1, which counts as a past date and gets the grey
            /// background.
            /// </summary>
            public DailyGridLayout(AgendaModel agenda, DateTime day = default(DateTime))
            {
                // Compared with the clock once, at construction, so colours do not change if the
                // view stays open past midnight.
                var iscurrentdate = day.Date == DateTime.Now.Date;
                var isoldblockdate = day.Date < DateTime.Now.Date;

                var stackLayout = new StackLayout();

                if (iscurrentdate)
                {
                    BackgroundColor = UI.Green;
                    stackLayout.BackgroundColor = UI.White;
                }
                else
                {
                    // Past days are grey and future days white. The inner stack has no colour of
                    // its own here, so this colour fills the whole tile.
                    BackgroundColor = isoldblockdate ? UI.BorderGrey : UI.White;
                }

                // Shown when an availability record exists and at least one of its morning, noon
                // or night slots is not unknown. A null record hides it.
                availabilityLabel = new CustomLabel(UI.Styles.LabelDefault)
                {
                    FontSize = 10,
                    Text = "Availability Set",
                    IsVisible = agenda.daily_availability != null && (agenda.daily_availability.morning_availability != DailyAvailabilityModel.AvailabilityStatus.unknown || agenda.daily_availability.noon_availability != DailyAvailabilityModel.AvailabilityStatus.unknown || agenda.daily_availability.night_availability != DailyAvailabilityModel.AvailabilityStatus.unknown)
                };

                stackLayout.Children.Add(new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 4),
                    Spacing = 0,
                    Children =
                {
                    new StackLayout
                    {
                        Spacing = 0,
                        Children =
                        {
                                new CustomLabel(UI.Styles.LabelBoldMedium)
                                {
                                    // "ddd d" gives the abbreviated day name and day number,
                                    // uppercased, e.g. "MON 3" in an English culture.
                                    FontSize = 12,
                                    Text = agenda.day.ToString("ddd d").ToUpper()
                                },
                                availabilityLabel
                        }
                    },
                    new CustomLabel(UI.Styles.LabelSmallHighlight)
                    {
                        FontSize = 12,
                        Text = agenda.pay_period_text,
                        IsVisible = Utilities.IsValid(agenda.pay_period_text),
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        HorizontalTextAlignment = TextAlignment.End,
                        FontFamily = UI.FontRegularBold
                    }
                }
                });

                // The section is added only when HasItems reports items. The plural suffix is
                // empty only for a count of 1: 1 gives "1 Active Assignment", 3 gives "3 Active
                // Assignments".
                if (agenda.active_assignments.HasItems())
                {
                    stackLayout.Children.Add(new ContentView
                    {
                        Padding = new Thickness(5, 0, 0, 0),
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Content = new CustomLabel(UI.Styles.LabelSmallHighlight)
                        {
                            FontSize = 15,
                            Text = string.Format("{0} Active Assignment{1}", agenda.active_assignments.Count, agenda.active_assignments.Count == 1 ? "" : "s"),
                        }
                    });
                }


                // Collects the icon rows for new, deadline and completed assignments, stacked at
                // the bottom of the tile.
                var stackLayout2 = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                // Each indicator row is an icon, an empty ContentView that acts as a small spacer,
                // and a count label using the same singular/plural rule.
                if (agenda.new_assignments.HasItems())
                    stackLayout2.Children.Add(new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            new Image
                            {
                                // ImageSource.FromFile loads from the platform's bundled
                                // resources, so this file name must exist in each platform
                                // project.
                                Source = ImageSource.FromFile("icon_agenda_add.png"),
                                HeightRequest = 20,
                                WidthRequest = 20
                            },
                            new ContentView
                            {
                                Padding = new Thickness(1.0,0.0)
                            },
                            new CustomLabel(UI.Styles.LabelSmallHighlight)
                            {
                                FontSize = 13,
                                Text = string.Format("{0} New Assignment{1}", agenda.new_assignments.Count, agenda.new_assignments.Count == 1 ? "" : "s"),
                            }
                        }
                    });

                // Deadline counts use a red text colour to stand out from the other rows.
                if (agenda.deadline_assignments.HasItems())
                    stackLayout2.Children.Add(new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            new Image
                            {
                                Source = ImageSource.FromFile("icon_agenda_alert.png"),
                                HeightRequest = 20,
                                WidthRequest = 20
                            },
                            new ContentView
                            {
                                Padding = new Thickness(1.0,0.0)
                            },
                            new CustomLabel(UI.Styles.LabelSmallHighlight)
                            {
                                FontSize = 13,
                                TextColor = Color.FromHex("db2c25"),
                                Text = string.Format("{0} Deadline{1}", agenda.deadline_assignments.Count, agenda.deadline_assignments.Count == 1 ? "" : "s"),
                            }
                        }
                    });

                // The completed count comes from uploaded_assignments, the same list the weekly
                // summary sums for earnings.
                if (agenda.uploaded_assignments.HasItems())
                    stackLayout2.Children.Add(new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            new Image
                            {
                                Source = ImageSource.FromFile("icon_agenda_upload.png"),
                                HeightRequest = 20,
                                WidthRequest = 20
                            },
                            new ContentView
                            {
                                Padding = new Thickness(1.0,0.0)
                            },
                            new CustomLabel(UI.Styles.LabelSmallHighlight)
                            {
                                FontSize = 13,
                                TextColor = Color.FromHex("515151"),
                                Text = string.Format("{0} Completed Assignment{1}", agenda.uploaded_assignments.Count, agenda.uploaded_assignments.Count == 1 ? "" : "s"),
                            }
                        }
                    });


                // EndAndExpand plus 16 units of bottom padding push the indicator rows to the
                // bottom of the tile.
                stackLayout.Children.Add(new ContentView
                {
                    Padding = new Thickness(0, 0, 0, 16),
                    Content = stackLayout2,
                    VerticalOptions = LayoutOptions.EndAndExpand
                });

                // Attached to the inner stack, which covers almost the whole tile. Setting the
                // delegate to null before += means only one AvailabilityUpdate handler is
                // attached, however many times the tile is tapped.
                stackLayout.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        AvailabilityUpdated = null;
                        AvailabilityUpdated += AvailabilityUpdate;

                        // The page receives the same agenda object this tile displays, together
                        // with the callback.
                        await Navigation.PushAsync(new DailyAssignmentsPage(agenda, AvailabilityUpdated), App.ShouldAnimate);
                    })
                });

                // Proportional bounds: centred at (.5, .5) and 98% of the width and height. This
                // leaves a 1% margin on each side where the tile's own background colour shows.
                Children.Add(stackLayout, new Rectangle(.5, .5, .98, .98), AbsoluteLayoutFlags.All);
            }

            /// <summary>
            /// Runs when the delegate passed to DailyAssignmentsPage is invoked. result sets the
            /// label's visibility, and the success toast is then shown whatever the value of
            /// result.
            /// </summary>
            void AvailabilityUpdate(Boolean result)
            {
                // Resolved on every call through DependencyService, so a platform implementation
                // of IToastNotificator must be registered.
                var notify = Xamarin.Forms.DependencyService.Get<IToastNotificator>();

                availabilityLabel.IsVisible = result;

                notify.Notify(ToastNotificationType.Success, "Success", "Availability is saved successfully.", TimeSpan.FromSeconds(3));
            }

            /// <summary>
            /// The summary tile has no tap handler and leaves availabilityLabel null, so
            /// AvailabilityUpdate is never wired up for it.
            /// </summary>
            public DailyGridLayout(List<AgendaModel> dailyAgendas)
            {
                BackgroundColor = UI.BackgroundGrey;

                // Flattens each category across all days of the list. Uploaded assignments are
                // kept separate and are not deduplicated.
                var allactiveassignments = dailyAgendas.AsNotNull().SelectMany(x => x.active_assignments).ToList();
                var allnewassignments = dailyAgendas.AsNotNull().SelectMany(x => x.new_assignments).ToList();
                var alluploadedassignments = dailyAgendas.AsNotNull().SelectMany(x=>x.uploaded_assignments).ToList();

                // Union with the comparer drops assignments that it treats as equal, both between
                // the active and new lists and within each. Example: active {A,B}, new {B,C},
                // uploaded {D,E} gives all = {A,B,C}, so totalAssignments = 3 + 2 = 5.
                var all = allactiveassignments.Union(allnewassignments, new AssignmentModel.Comparer()).ToList();

                var totalAssignments = all.Count() + alluploadedassignments.Count;
                // Earnings are the sum of amount over uploaded assignments only. The label is
                // hidden when the total is exactly zero, and "C" formats it as currency in the
                // current culture.
                var weeklyearnings = alluploadedassignments.Sum(x => x.amount);

                var stackLayout = new StackLayout
                {
                    Padding = new Thickness(5, 3),
                    Children =
                    {
                        new CustomLabel(UI.Styles.LabelBoldMedium)
                        {
                            FontSize = 12,
                            Text = "Weekly Summary"
                        },
                        new StackLayout
                        {
                            Padding = new Thickness(5,0),
                            Children =
                            {
                                new CustomLabel(UI.Styles.LabelSmallHighlight)
                                {
                                    FontSize = 12,
                                    Text = string.Format("{0} Assignment(s) this Week", totalAssignments)
                                },
                                new CustomLabel(UI.Styles.LabelSmallHighlight)
                                {
                                    FontSize = 12,
                                    Text = string.Format("{0} Uploaded Assignments", alluploadedassignments.Count)
                                },
                                new CustomLabel(UI.Styles.LabelSmallHighlight)
                                {
                                    FontSize = 12,
                                    IsVisible = weeklyearnings != 0,
                                    Text = string.Format("Weekly Earnings: {0}", weeklyearnings.ToString("C"))
                                }
                            }
                        }
                    }
                };

                // Added without bounds, so the stack sits at the layout's origin and is sized to
                // its content rather than filling the cell.
                Children.Add(stackLayout);

            }
        }
    }
}
