/*
 * Shows one day's agenda: an availability grid at the top, then a grouped list of that day's
 * assignments. The grid has one checkbox per status and range pair, and the checkboxes write
 * straight into agenda.daily_availability. When the page disappears, that model is compared with a
 * snapshot taken by SetOriginalStatuses and posted only if it changed. Group headers toggle a key
 * in the filters list, and UpdateDisplay then calls ApplyFilters to collapse and empty the
 * matching groups before rebinding the list. Item and action taps open an action sheet or run the
 * assignment's preferred action, but only after the survey and place ids pass validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CarouselView.FormsPlugin.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Toasts;

namespace talraRel
{
    /// <summary>
    /// Holds the agenda for one day and edits its daily availability in place, so the caller's
    /// AgendaModel sees every checkbox change.
    /// </summary>
    public class DailyAssignmentsPage : CustomPage
    {
        #region Attributes
        private AgendaModel agenda;
        /// <summary>
        /// Snapshot of the three slots, indexed 0 morning, 1 noon, 2 night, as filled by
        /// SetOriginalStatuses. The Disappearing handler compares against it.
        /// </summary>
        private List<DailyAvailabilityModel.AvailabilityStatus> originalStatuses; 
        private CustomListView list;
        /// <summary>
        /// One entry per status and range pair built in the constructor, so 3 statuses times 2
        /// ranges gives 6 boxes. GetCheckboxFromRangeAndStatus searches this list.
        /// </summary>
        private List<AvailabilityCheckBox> checkboxes = new List<AvailabilityCheckBox>();
        private IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
        /// <summary>
        /// Optional callback run after a successful post. It receives false when all three slots
        /// are unknown and true otherwise.
        /// </summary>
        private Action<bool> AvailabilityUpdated;
        /// <summary>
        /// The order here sets the grid column: index s goes to column s + 1, so available,
        /// not_available and unknown fill columns 1 to 3 under the matching header labels.
        /// </summary>
        private List<DailyAvailabilityModel.AvailabilityStatus> statuses = new List<DailyAvailabilityModel.AvailabilityStatus> { DailyAvailabilityModel.AvailabilityStatus.available, DailyAvailabilityModel.AvailabilityStatus.not_available, DailyAvailabilityModel.AvailabilityStatus.unknown };
        /// <summary>
        /// The order here sets the grid row: index r goes to row r + 1. Only morning and night get
        /// checkboxes, so the noon slot is never edited from this page.
        /// </summary>
        private List<AvailabilityRange> ranges = new List<AvailabilityRange> { AvailabilityRange.morning, AvailabilityRange.night };
        /// <summary>
        /// Keys of the groups the user has collapsed. ApplyFilters reads it to decide which groups
        /// to collapse and clear.
        /// </summary>
        private List<string> filters = new List<string>();
        #endregion
        #region Subclasses
        /// <summary>
        /// A checkbox that carries the status and range it stands for, so one shared handler can
        /// tell which model slot to update.
        /// </summary>
        private class AvailabilityCheckBox : CustomCheckbox
        {
            public DailyAvailabilityModel.AvailabilityStatus status { get; set; }

            public AvailabilityRange range { get; set; }
        }
        /// <summary>
        /// Maps to the three slots of DailyAvailabilityModel. Unknown matches no slot and makes
        /// IsActiveStatusRange return false.
        /// </summary>
        private enum AvailabilityRange
        {
            unknown = 0,
            morning = 1,
            noon = 2,
            night = 3
        }
        #endregion

        /// <summary>
        /// Builds the whole page at once. The callback is stored and only runs from the
        /// Disappearing handler.
        /// </summary>
        public DailyAssignmentsPage(AgendaModel agenda, Action<bool> availabilityUpdated = null)
        {
            this.agenda = agenda;
            AvailabilityUpdated = availabilityUpdated;

            // The "D" format string gives the long date pattern of the current culture.
            Title = agenda.day.ToString("D");

            // Makes sure an availability model exists before any code below reads its slots. A
            // missing one is created with its date set to the agenda's day.
            agenda.daily_availability = agenda.daily_availability ?? new DailyAvailabilityModel { date = agenda.day };
            SetOriginalStatuses();

            // Saves only when at least one of the three slots differs from the snapshot. For
            // example, moving morning from unknown to available makes originalStatuses[0] differ,
            // so a single-item list is posted.
            Disappearing += async (sender, e) => 
            {
                if (agenda.daily_availability.morning_availability != originalStatuses[0] ||
                    agenda.daily_availability.noon_availability != originalStatuses[1] ||
                    agenda.daily_availability.night_availability != originalStatuses[2])
                {
                    await notificator.Notify(ToastNotificationType.Success, "Saving...", "Your Availability will be updated shortly.", TimeSpan.FromSeconds(3));
                    if (await App.Api.PostDailyAvailability(new List<DailyAvailabilityModel> { agenda.daily_availability }))
                    {
                        // The callback's flag is true when any slot is set, and false only when
                        // every slot is unknown.
                        if (agenda.daily_availability.morning_availability == DailyAvailabilityModel.AvailabilityStatus.unknown &&
                            agenda.daily_availability.noon_availability == DailyAvailabilityModel.AvailabilityStatus.unknown &&
                            agenda.daily_availability.night_availability == DailyAvailabilityModel.AvailabilityStatus.unknown)
                        {
                            AvailabilityUpdated?.Invoke(false);
                        }
                        else
                        {
                            AvailabilityUpdated?.Invoke(true);
                        }
                    }
                    // Takes a new snapshot whether or not the post succeeded, so the next
                    // disappearance compares against the current values.
                    SetOriginalStatuses();
                }
            };
            CustomLabel availabilityHeaderLabel = new CustomLabel(NamedSize.Medium) { Text = "My Availability", Style = UI.Styles.PaymentEarningsLabel, FontSize = 20 };
            Image infoIcon = new Image
            {
                Source = ImageSource.FromFile("ic_help_outline_black_36dp.png"),
                HeightRequest = 20,
                WidthRequest = 20
            };
            ContentView availabilityInfoView = new ContentView
            {
                Padding = new Thickness(5, 14, 5, 0),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        availabilityHeaderLabel,
                        infoIcon
                    }
                }
            };
            // Tapping the header area shows the availability help popup and waits on its Task
            // until the popup completes.
            availabilityInfoView.GestureRecognizers.Add( new TapGestureRecognizer 
            {
                Command = new Command(async () => 
                {
                    AvailabilityInfoPopup p = new AvailabilityInfoPopup(this);

                    ShowPopup(p);

                    await p.Task;
                } )
            });
            Grid grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(25, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(25, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(25, GridUnitType.Star) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(25, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(25, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(25, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(25, GridUnitType.Star) }
                },
                ColumnSpacing = 1,
                RowSpacing = 1,
                Padding = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.EntryBorderGrey
            };

            // Row 0 holds the column headers and column 0 holds the row headers. The blank label
            // fills the top-left corner cell.
            grid.Children.Add(CreateGridLabel("Available"), 1, 0);
            grid.Children.Add(CreateGridLabel("Not Available"), 2, 0);
            grid.Children.Add(CreateGridLabel("Not Sure"), 3, 0);
            grid.Children.Add(CreateGridLabel(""), 0, 0);
            grid.Children.Add(CreateGridLabel("Morning"), 0, 1);
            grid.Children.Add(CreateGridLabel("Afternoon"), 0, 2);

            // Places each checkbox at column s + 1, row r + 1. For example, s = 0 (available) and
            // r = 1 (night) lands in column 1, row 2, which is the row labelled "Afternoon".
            for (int s = 0; s < statuses.Count; s++)
            {
                for (int r = 0; r < ranges.Count; r++)
                {
                    AvailabilityCheckBox check = new AvailabilityCheckBox
                    {
                        status = statuses[s],
                        range = ranges[r],
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        WidthRequest = 30,
                        HeightRequest = 30,
                        Checked = IsActiveStatusRange(statuses[s], ranges[r])
                    };

                    grid.Children.Add(new ContentView
                    {
                        Padding = 3,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = UI.White,
                        Content = check
                    }, s + 1, r + 1);

                    // A box being checked becomes that range's active status. A box being
                    // unchecked is forced back on if it is still the active status. This works
                    // because ToggleAvailablity updates the model before it clears the other
                    // boxes: their handlers then see an inactive status and stay cleared.
                    check.CheckedChanged += (sender, e) => 
                    {
                        AvailabilityCheckBox cb = (AvailabilityCheckBox)sender;

                        if (cb != null)
                        {
                            if (e.Value)
                            {
                                ActivateCheckbox(cb);
                            }
                            else
                            {
                                // Don't allow users to deselect check boxes, they have to select another one to remove the previously checked box.
                                if (IsActiveStatusRange(cb.status, cb.range))
                                {
                                    check.Checked = true;
                                }
                            }
                        }
                    };

                    checkboxes.Add(check);
                }
            }

            StackLayout header = new StackLayout
            {
                BackgroundColor = UI.White,
                Children = 
                {
                    availabilityInfoView,
                    new ContentView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Padding = 10,
                        Content = grid
                    },
                    new CustomLabel(NamedSize.Medium)
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = agenda.pay_period_text_full,
                        IsVisible = Utilities.IsValid(agenda.pay_period_text_full),
                        TextColor = UI.Highlight,
                        Margin = new Thickness(10, 5),
                        FontFamily = UI.FontRegularBold
                    }
                }
            };

            // Each cell forwards its action button to OnActionTapped, and each group header
            // toggles its group's collapsed state.
            list = new CustomListView(null, true) 
            {
                ItemsSource = agenda.assignment_groupings,
                ItemTemplate = new DataTemplate(() => 
                { 
                    DailyAssignmentCell cell = new DailyAssignmentCell();
                    cell.OnActionTapped += OnActionTapped;
                    return cell; 
                }),
                Header = header,
                BackgroundColor = UI.White,
                GroupHeaderTemplate = new DataTemplate(() => 
                {
                    GroupHeaderCell groupHeader = new GroupHeaderCell(true);
                    // Adding or removing the key in filters must happen before UpdateDisplay,
                    // because ApplyFilters recomputes collapsed from that list and would otherwise
                    // undo the flip.
                    groupHeader.OnCollapseTapGesture += (context) => 
                    {
                        Model.Grouping<string, DailyAssignmentContext> grouping = (Model.Grouping<string, DailyAssignmentContext>)context;
                        if (grouping != null)
                        {
                            // Enable or Disable the collapsed state...
                            if (filters.Contains(grouping.Key)) 
                            {
                                filters.Remove(grouping.Key);
                            }
                            else
                            {
                                filters.Add(grouping.Key);
                            }
                            grouping.collapsed = !grouping.collapsed;
                            UpdateDisplay();
                        }
                    };
                    return groupHeader;
                })
            };

            // Clears the selection so the same row can be tapped again. The action sheet opens
            // only for an assignment without a response whose survey and place ids are both valid.
            list.ItemTapped += async (sender, e) =>
            {
                DailyAssignmentContext context = (DailyAssignmentContext)e?.Item;
                list.SelectedItem = null;
                if (context?.survey_place?.assignment != null &&
                    !context.survey_place.assignment.has_response &&
                    Utilities.IsValid(context.survey_place.survey._id) &&
                    Utilities.IsValid(context.survey_place.place._id))
                {
                    await ShowActionSheet(context?.survey_place);
                }
            };

            Content = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    list
                }
            };
        }
        /// <summary>
        /// Disables the list while the action runs so that other taps are ignored, and refreshes
        /// the groups only when the action reports true. When the context has no preferred action
        /// or fails validation, the user gets an alert offering to go to the projects tab instead.
        /// </summary>
        public async Task OnActionTapped(DailyAssignmentContext context)
        {
            Helpers.SurveyPlaceAction action = context?.preferred_action;
            if (action != null && context.survey_place.IsValid() && Utilities.IsValid(context.survey_place.place._id) && Utilities.IsValid(context.survey_place.survey._id))
            {
                if (list != null)
                {
                    list.IsEnabled = false;
                }
                if (await action.OnActionSelected(context.survey_place, this))
                {
                    UpdateDisplay();
                }
                if (list != null)
                {
                    list.IsEnabled = true;
                }
            }
            else if (await DisplayAlert("Error", "Cannot complete the selected action because the project is not loaded into the app. Please refresh the projects list from the Projects page and try again.", "Take me there", "Cancel"))
            {
                App.RootPage?.NavigateToPage(new HomePage { queueTab = HomePage.HomeTab.PROJECTS });
            }
        }
        #region Helpers
        /// <summary>
        /// Ignores a null checkbox. Otherwise it hands the box's status and range to
        /// ToggleAvailablity.
        /// </summary>
        private void ActivateCheckbox(AvailabilityCheckBox checkbox)
        {
            if (checkbox == null)
            {
                return;
            }
            ToggleAvailablity(checkbox.status, checkbox.range);
        }

        /// <summary>
        /// First writes the status into the range's model slot, then unchecks the range's other
        /// status boxes, which keeps one box per row checked. For example, checking morning "Not
        /// Available" sets morning_availability to not_available and then clears morning
        /// "Available" and "Not Sure".
        /// </summary>
        private void ToggleAvailablity(DailyAvailabilityModel.AvailabilityStatus activeStatus, AvailabilityRange range)
        {
            switch (range)
            {
                case AvailabilityRange.morning:
                    agenda.daily_availability.morning_availability = activeStatus;
                    break;
                case AvailabilityRange.noon:
                    agenda.daily_availability.noon_availability = activeStatus;
                    break;
                case AvailabilityRange.night:
                    agenda.daily_availability.night_availability = activeStatus;
                    break;
            }
            for (int i = 0; i < statuses.Count; i++)
            {
                if (statuses[i] != activeStatus)
                {
                    // The lookup is expected to find a box here because every status and range
                    // pair in the two lists got one in the constructor.
                    GetCheckboxFromRangeAndStatus(statuses[i], range).Checked = false;
                }
            }
        }

        /// <summary>
        /// Returns the first box whose status and range both match, or null when no box was built
        /// for that pair.
        /// </summary>
        private AvailabilityCheckBox GetCheckboxFromRangeAndStatus(DailyAvailabilityModel.AvailabilityStatus status, AvailabilityRange range)
        {
            return checkboxes.FirstOrDefault(x => x.status == status && x.range == range);
        }
        /// <summary>
        /// Each cell gets a white background over the grid's grey background, and the grid's 1-unit
        /// spacing leaves the grey showing as border lines.
        /// </summary>
        private ContentView CreateGridLabel(string text)
        {
            return new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Content = new CustomLabel(UI.Styles.LabelBoldMedium)
                {
                    FontSize = 12,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = text
                }
            };
        }
        /// <summary>
        /// Reports whether the model slot for the range currently holds this status. It is used for
        /// the initial checked state and to block unchecking the active box.
        /// </summary>
        private bool IsActiveStatusRange(DailyAvailabilityModel.AvailabilityStatus status, AvailabilityRange range)
        {
            switch (range)
            {
                case AvailabilityRange.morning:
                    return agenda.daily_availability.morning_availability == status;
                case AvailabilityRange.noon:
                    return agenda.daily_availability.noon_availability == status;
                case AvailabilityRange.night:
                    return agenda.daily_availability.night_availability == status;
            }
            return false;
        }
        /// <summary>
        /// Copies the three current slot values into a new list in the order morning, noon, night,
        /// matching the indexes the Disappearing handler reads.
        /// </summary>
        private void SetOriginalStatuses()
        {
            originalStatuses = new List<DailyAvailabilityModel.AvailabilityStatus> { agenda.daily_availability.morning_availability, agenda.daily_availability.noon_availability, agenda.daily_availability.night_availability };
        }
        /// <summary>
        /// Passes the survey and place to the shared action sheet helper, and does nothing when the
        /// survey place fails its own validity check.
        /// </summary>
        private async Task ShowActionSheet(SurveyPlace surveyPlace)
        {
            if (surveyPlace.IsValid())
            {
                await PlaceClickUtilities.ShowActionSheet(this, surveyPlace.survey, surveyPlace.place, "Daily Assignments Page", false, false);
            }
        }
        /// <summary>
        /// Rebinds the list on the main thread after ApplyFilters has run. On Android the source is
        /// set to null first, because assigning the same collection instance again would not count
        /// as a change and the list would not refresh.
        /// </summary>
        private void UpdateDisplay()
        {
            Device.BeginInvokeOnMainThread(() => 
            {
                if (App.IsAndroid)
                {
                    list.ItemsSource = null;
                }
                var groupings = agenda.assignment_groupings;
                ApplyFilters(groupings, filters);
                list.ItemsSource = groupings;
            });
        }
        /// <summary>
        /// Sets each group's collapsed flag from the filters list. Collapsed groups are emptied in
        /// place, and since these are the same grouping objects the agenda and the list share,
        /// their items are removed from them too.
        /// </summary>
        private void ApplyFilters(System.Collections.ObjectModel.ObservableCollection<Model.Grouping<string, DailyAssignmentContext>> assignmentGroups, List<string> filters)
        {
            foreach (var group in assignmentGroups)
            {
                group.collapsed = filters.Contains(group.Key);
                if (group.collapsed)
                {
                    group.Clear();
                }
            }
        }
        #endregion
    }
}
