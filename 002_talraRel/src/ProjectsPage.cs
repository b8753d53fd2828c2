/*
 * Builds the Available tab, which shows the user's surveys in one of three overlaid lists (grouped
 * projects, stores or route offers), with an empty-state view and a clear-filters button.
 * GetContextGroups turns App.Surveys into all three data sets. Filter then picks one set, narrows
 * it by a ProjectFilterModel, and either swaps the visible list or only reports a match count to
 * the filter page. UpdateSurveyDisplay reruns that path on the main thread whenever surveys
 * change, a sync finishes, the app returns to the foreground, or a group header is collapsed or
 * re-sorted. Collapse state lives in the filters list and sort order lives in
 * App.Surveys.projects_sorts, and both are read back on each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Survey.TransitionLogic;
using Xamarin.Forms;

namespace talraRel
{
    public class ProjectsPage : TabPage
	{
		private const string routes = "routes";
		private const string claim = "claim";
		private const string all = "all";
		private const string all_projects = "all_projects";
		private const string messages = "messages";

		/// <summary>
		/// Compared against lower-cased group titles when the CLAIMS filter is active, so it must
		/// stay all lower case to match anything.
		/// </summary>
		private const string claimNGoHeader = "* instantly claim and go *";
		
		AbsoluteLayout layoutMain;
		Button floatingButton;
		private const string filterIcon = "filter.png";
		ProjectFilterPage filterPage;
		/// <summary>
		/// Set when Filter consumes the special-offers flag; while true, UpdateSurveyDisplay calls
		/// Filter without updating the view, so the routes list stays on screen across survey
		/// refreshes.
		/// </summary>
		bool showingRoutes = false;

		
		/// <summary>
		/// Main grouped project list. Each HomeCell it creates is recorded in homeCells so update
		/// notices can be toggled later.
		/// </summary>
		public CustomListView listView = new CustomListView(typeof(HomeCell), true)
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			DisableLongClick = false
		};

		public CustomListView storesListView = new CustomListView(typeof(StoreCell))
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			DisableLongClick = true,
			IsVisible = false
		};

		public CustomListView routesListView = new CustomListView(typeof(AssignmentOfferSummaryCell), true)
		{
			VerticalOptions = LayoutOptions.FillAndExpand,
			DisableLongClick = true,
			IsVisible = false
		};

		/// <summary>
		/// Shown only when none of the three lists is visible. Filter swaps its text between this
		/// default and a "no match" message.
		/// </summary>
		EmptyHeaderView empty = new EmptyHeaderView()
		{
			Title = "NO PROJECTS AVAILABLE",
			Description = "If you should have projects available, please make sure you have a good signal and tap the refresh icon.",
			IsVisible = false
		};

		CustomButton clearFilters = new CustomButton()
		{
			Text = "Clear Filters",
			IsVisible = false
		};

		/// <summary>
		/// Cells created by the list templates. They are kept so OnSurveysUpdatingStart can reach
		/// live cells, and are cleared before each rebuild and on Disappearing, because the list
		/// view creates fresh cells after that.
		/// </summary>
		List<HomeCell> homeCells = new List<HomeCell>();
		List<GroupHeaderCell> headerCells = new List<GroupHeaderCell>();
		/// <summary>
		/// Headers the user has collapsed. ApplyFilters and Filter empty the matching groups, and
		/// membership is tested with Contains, so it relies on the header objects' equality.
		/// </summary>
		List<ProjectsHeaderModel> filters = new List<ProjectsHeaderModel>();

		TimeTrackingHelper trackingHelper = new TimeTrackingHelper();
		
		public ProjectsPage()
		{
			Title = "Available";
			Icon = "allprojects.png";

			// The sort-tap handler indexes projects_sorts directly, so the dictionary is created
			// up front when surveys are already loaded.
			if (App.Surveys != null && App.Surveys.projects_sorts == null)
			{
				App.Surveys.projects_sorts = new Dictionary<string, ProjectsListSort>();
			}

			// Shared by all three lists and the empty view. The IsRefreshing guard stops a second
			// tap from starting an overlapping refresh.
			Command refreshCommand = new Command(async () =>
			{
				if (IsRefreshing) return;
				await DoRefresh();
			});

			var toolbarItem = new ToolbarItem("Map", "globe_toolbar.png", () => { }, 0, 0);
			toolbarItem.Command = new CustomCommand(async () =>
			{
				await Navigation.PushModalAsync(new NavigationPage(new MapPage())
				{
					BarTextColor = UI.White,
					BarBackgroundColor = UI.Highlight,
					BackgroundColor = UI.White
				}, App.ShouldAnimate);
			});
			ToolbarItems.Add(toolbarItem);

			listView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new HomeCell(true);
				// The info button routes to OnCellSelected with showStores true, which runs the
				// survey's info_action instead of its preferred action.
				cell.OnInfoTapped += async item =>
				{
					if (item != null)
					{
						await OnCellSelected(item, true);
					}
				};
				cell.OnCellTapped += async item =>
				{
					if (item != null)
					{
						await OnCellSelected(item);
					}
				};
				homeCells.Add(cell);
				return cell;
			});

			storesListView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new StoreCell();
				return cell;
			});

			routesListView.ItemTemplate = new DataTemplate(() =>
			{
				var cell = new AssignmentOfferSummaryCell(this);
				return cell;
			});

			routesListView.GroupHeaderTemplate = new DataTemplate(() =>
			{
				var cell = new GroupHeaderCell(false, false);
				return cell;
			});


			listView.ItemSelected += async (sender, e) =>
			{
				// Clearing the selection first lets the same row be tapped again, since
				// ItemSelected only fires when the selection changes.
				listView.SelectedItem = null;
				if (e.SelectedItem != null)
				{
					await OnCellSelected(e.SelectedItem as HomeContext);
				}
			};

			// Store rows ignore taps while a refresh is running. Otherwise they run the place's
			// preferred action when the row has one.
			storesListView.ItemSelected += async (sender, e) =>
			{
				storesListView.SelectedItem = null;
				if (IsRefreshing)
				{
					return;
				}

				listView.IsEnabled = false;
				if (e.SelectedItem != null)
				{
					var storeContext = e.SelectedItem as StoreContext;
					if (storeContext != null && storeContext.has_action)
					{
						await storeContext.preferred_action.OnActionSelected(storeContext.place, this);
					}
				}
				listView.IsEnabled = true;
			};

			routesListView.ItemTapped += async (sender, o) =>
			{
				routesListView.SelectedItem = null;
				// Items that are not AssignmentOfferSummaryModel would throw on this cast; the
				// catch below absorbs that, together with any navigation failure.
				var assignmentOfferSummaryModel = (AssignmentOfferSummaryModel)o?.Item;
				if (!string.IsNullOrEmpty(assignmentOfferSummaryModel?._id))
				{
					try
					{
						// Request clusters open their own page and carry the claim-cluster flag.
						// Plain offers open an AssignmentOfferPage that reports back when its
						// offers change.
						if (assignmentOfferSummaryModel.is_request_cluster)
						{
							await Navigation?.PushAsync(new RequestClusterPage(assignmentOfferSummaryModel._id, assignmentOfferSummaryModel.is_claim_cluster), App.ShouldAnimate);
						}
						else
						{
							AssignmentOfferPage assignmentOfferPage = new AssignmentOfferPage(assignmentOfferSummaryModel._id);
							// After an offer changes, route groups are rebuilt. If none remain,
							// the page falls back to the default filter, which shows the project
							// list instead of an empty routes list.
							assignmentOfferPage.OffersUpdated += () =>
							{
								var contextGroups = GetContextGroups();
								var offerGroups = contextGroups?.Item3;
								if (!offerGroups.HasItems())
								{
									Filter(new ProjectFilterModel(), true);
								}
								else
								{
									routesListView.ItemsSource = offerGroups;
								}
							};
							await Navigation?.PushAsync(assignmentOfferPage, App.ShouldAnimate);
						}
					}
					catch
					{
						// ignored
					}
				}
			};

			listView.GroupHeaderTemplate = new DataTemplate(() =>
			{
				var cell = new GroupHeaderCell(true, true);
				// Tapping a header toggles its key in filters and flips the group's collapsed
				// flag. The rebuild then drops that group's rows while keeping the header.
				cell.OnCollapseTapGesture += context =>
					{
						var groupContext = context as Model.Grouping<ProjectsHeaderModel, HomeContext>;
						if (groupContext != null)
						{
							if (filters.Contains(groupContext.Key))
							{
								filters.Remove(groupContext.Key);
							}
							else
							{
								filters.Add(groupContext.Key);
							}
							groupContext.collapsed = !groupContext.collapsed;
							UpdateSurveyDisplay();
						}
					};
				cell.OnSortTapGesture += context =>
					{
						var groupContext = context as Model.Grouping<ProjectsHeaderModel, HomeContext>;
						if (groupContext != null)
						{
							// Sort order is stored per header title and cycles name →
							// places_available → reward → name. For example, a group currently
							// sorted by reward goes back to name on the next tap.
							if (App.Surveys.projects_sorts.ContainsKey(groupContext.Key.title))
							{
								ProjectsListSort sort = ProjectsListSort.name;
								switch (App.Surveys.projects_sorts[groupContext.Key.title])
								{
									case ProjectsListSort.name:
										sort = ProjectsListSort.places_available;
										break;
									case ProjectsListSort.places_available:
										sort = ProjectsListSort.reward;
										break;
									case ProjectsListSort.reward:
										sort = ProjectsListSort.name;
										break;
								}
								App.Surveys.projects_sorts[groupContext.Key.title] = sort;
							}
							else
							{
								// With no stored entry the first tap records places_available, the
								// step after name in the cycle.
								groupContext.Key.sort = ProjectsListSort.places_available;
								App.Surveys.projects_sorts.Add(groupContext.Key.title, groupContext.Key.sort);
							}
							UpdateSurveyDisplay();
						}
					};

				headerCells.Add(cell);
				return cell;
			});

			// Pull-to-refresh starts off on every list; Enable later turns it on for the project
			// and store lists.
			listView.IsPullToRefreshEnabled = false;
			listView.RefreshCommand = refreshCommand;

			storesListView.IsPullToRefreshEnabled = false;
			storesListView.RefreshCommand = refreshCommand;

			routesListView.IsPullToRefreshEnabled = false;
			routesListView.RefreshCommand = refreshCommand;

			if (!App.IsAndroid)
			{
				// Hide this on android to keep refreshing rate the same // 
				empty.GestureRecognizers.Add(new TapGestureRecognizer() { Command = refreshCommand});
			}
			
			layoutMain = new AbsoluteLayout { VerticalOptions = LayoutOptions.FillAndExpand };
		    // Floating filter button. Corner radius 25 on a 50×50 box makes it round.
		    floatingButton = new Button
		    {
		        Padding = new Thickness(10, 0, 10, 0),
                BackgroundColor = UI.Highlight,
                TranslationX = -16,
                TranslationY = -16,
                CornerRadius = 25,
		        Image = filterIcon
		    };

		    // On Android devices that report a version below Lollipop, a different background
		    // colour is used.
		    if (App.IsAndroid)
		    {
		        var deviceOSVersion = DependencyService.Get<IDeviceOSVersion>();
		        if (deviceOSVersion != null && deviceOSVersion.BelowLollipop())
		        {
		            floatingButton.BackgroundColor = UI.DarkGreen;
		        }
		    }

            ViewEffects.SetHasShadow(floatingButton, true);
            ViewEffects.SetShadowSize(floatingButton, 2.0);
            ViewEffects.SetShadowOpacity(floatingButton, 0.5);
            ViewEffects.SetShadowColor(floatingButton, Color.Black);

		    // One filter page instance is reused for every open, so its state survives between
		    // visits. Its FiltersUpdated event feeds straight into Filter.
		    filterPage = new ProjectFilterPage();
            filterPage.FiltersUpdated += Filter;

		    floatingButton.Command = new Command(async () =>
		    {
                await Navigation.PushModalAsync(new NavigationPage(filterPage));
            });

		    // Proportional X and Y of 1 pin the 50×50 button to the bottom-right corner, and the
		    // −16 translations above pull it 16 units in from both edges.
		    AbsoluteLayout.SetLayoutFlags(floatingButton, (AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional));
		    AbsoluteLayout.SetLayoutBounds(floatingButton, new Rectangle(1, 1, 50, 50));

            // The empty view and all three lists fill the whole layout and sit on top of each
            // other; visibility decides which one shows. The button is added last so it draws
            // above them.
            AbsoluteLayout.SetLayoutFlags(empty, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(empty, new Rectangle(0, 0, 1, 1));

			AbsoluteLayout.SetLayoutFlags(listView, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(listView, new Rectangle(0, 0, 1, 1));

			AbsoluteLayout.SetLayoutFlags(storesListView, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(storesListView, new Rectangle(0, 0, 1, 1));

			AbsoluteLayout.SetLayoutFlags(routesListView, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(routesListView, new Rectangle(0, 0, 1, 1));

			layoutMain.Children.Add(empty);
			layoutMain.Children.Add(listView);
			layoutMain.Children.Add(storesListView);
			layoutMain.Children.Add(routesListView);
		    layoutMain.Children.Add(floatingButton);

			tabContent.Children.Add(layoutMain);
			tabContent.Children.Add(clearFilters);

            Appearing += (sender, e) =>
			{
				// Called once with the updates already in progress so notices are correct as soon
				// as the page shows. Then it subscribes for later ones; Disappearing removes the
				// same handlers, so repeated appearances do not stack subscriptions.
				OnSurveysUpdatingStart(API.ActiveSurveyUpdatesIds);
				API.OnSurveyUpdatesStartedEvent += OnSurveysUpdatingStart;
				SurveyListModel.OnSurveysSyncedEvent += OnSurveysUpdatingEnd;
				trackingHelper.Start(this);
			};

			Disappearing += (sender, e) =>
			{
				API.OnSurveyUpdatesStartedEvent -= OnSurveysUpdatingStart;
				SurveyListModel.OnSurveysSyncedEvent -= OnSurveysUpdatingEnd;
				
				if (homeCells != null)
				{
					homeCells.Clear();
				}

				if (headerCells != null)
				{
					headerCells.Clear();
				}
				
				trackingHelper.Stop();
			};

			// Resets to a default ProjectFilterModel, redraws the view, and rebinds the filter
			// page so its controls show the cleared values.
			clearFilters.Command = new Command(() =>
			{
				Filter(new ProjectFilterModel(), true);
				filterPage.SetViewsBindingContext();
			});
		}

		/// <summary>
		/// Applies one filter set. With updateView true it switches the visible list, saves the
		/// filters to settings and updates the empty state. With false it only computes how many
		/// items match and sends that count to the filter page. A null filter does nothing, and any
		/// exception is logged as critical instead of being thrown.
		/// </summary>
		private void Filter(ProjectFilterModel projectFilters, bool updateView = false)
		{
			try
			{
				if (projectFilters != null)
				{
					int count = 0;
					var contextGroups = GetContextGroups();
					var groups = contextGroups?.Item1;
					var stores = contextGroups?.Item2;
					// Routes mode. The count is the total number of offers across all route
					// groups; for example, 2 offered plus 1 claiming plus 2 requesting gives 5.
					if (projectFilters.show_only == ProjectFilterModel.SHOW_ONLY.ROUTES)
					{
						var offerGroups = contextGroups?.Item3;
						if (offerGroups == null) return;
						count = offerGroups.Sum(x => x.Count);
						if (updateView)
						{
							listView.IsVisible = false;
							storesListView.IsVisible = false;
							routesListView.IsVisible = true;
							// An empty routes view is never left showing: Filter reruns itself
							// with default filters and returns before the settings are saved.
							if (!offerGroups.HasItems())
							{
								Filter(new ProjectFilterModel(), true);
								return;
							}
							else
							{
								routesListView.ItemsSource = offerGroups;
							}
						}
						// The special-offers flag is consumed once. The saved filter gets
						// show_only NONE, and showingRoutes keeps later refreshes from replacing
						// the routes list.
						if (Helpers.Settings.ShowingSpecialOffers)
						{
							projectFilters.show_only = ProjectFilterModel.SHOW_ONLY.NONE;
							showingRoutes = true;
							Helpers.Settings.ShowingSpecialOffers = false;
						}
					}
					else
					{
						if (projectFilters.show_only == ProjectFilterModel.SHOW_ONLY.MESSAGES)
						{
							// Messages mode keeps only the welcome, messages, FAQ and surveys
							// groups. The match on their titles ignores case.
							groups = GetMessagesGroup(contextGroups);
							if (groups == null) return;
							// Collapsed groups were emptied by ApplyFilters, so their header's
							// stored count is used in place of the zero item count.
							count = groups.Sum(x => x.collapsed ? x.Key.count : x.Count);
							if (updateView)
							{
								listView.IsVisible = true;
								storesListView.IsVisible = false;
								routesListView.IsVisible = false;
								listView.ItemsSource = groups;
							}
						}
						else if (projectFilters.view == ProjectFilterModel.VIEW_TYPE.STORE)
						{
							// CLAIMS in store view keeps the places from GetContextGroups, which
							// are only those with an assignment that is not waitlisted, not lined
							// and not assigned. Other modes start from every combined place.
							if (projectFilters.show_only == ProjectFilterModel.SHOW_ONLY.CLAIMS)
							{
								if (stores == null) return;
							}
							else
							{
								stores = App.Surveys.GetCombinedPlaces().Select(x => new StoreContext() { place = x });
								if (stores == null) return;

							}
							// Each flag adds one condition, and an unset flag passes every store.
							// The zip code is only compared when it is a valid US zip, so a
							// partial entry filters nothing.
							if (projectFilters.demo_work || projectFilters.resets_work || projectFilters.sellins_work
							    || projectFilters.exclude_shipping || projectFilters.exclude_printing || projectFilters.exclude_sellins
							    || Utilities.IsValidUSZip(projectFilters.zip_code) || projectFilters.show_favorites)
							{
								stores = stores.Where(x =>
									(projectFilters.demo_work ? x.place.survey.is_demo : true) &&
									(projectFilters.resets_work ? x.place.survey.is_reset : true) &&
									(projectFilters.sellins_work ? x.place.survey.is_selling : true) &&
									(projectFilters.exclude_shipping ? !x.place.survey.shipment_required : true) &&
									(projectFilters.exclude_printing ? !x.place.survey.is_printing_required : true) &&
									(projectFilters.exclude_sellins ? !x.place.survey.is_selling : true) &&
									(Utilities.IsValidUSZip(projectFilters.zip_code) ? x.place.place.zip == projectFilters.zip_code : true) &&
									(projectFilters.show_favorites ? x.place.place != null && x.place.place.is_user_favorite : true)
								);
							}
							// Stores with no available jobs stay in the list but are not counted.
							// A list of only such stores therefore counts as zero and shows the
							// empty state.
							count = stores.Count(x => x.place != null && x.place.available_jobs > 0);

							if (updateView)
							{
								storesListView.ItemsSource = stores;
								listView.IsVisible = false;
								routesListView.IsVisible = false;
								storesListView.IsVisible = true;
							}
						}
						else
						{
							// Project view. When any work-type flag is set, groups are rebuilt
							// straight from the survey data instead of using the GetContextGroups
							// result; zip and favourites filters do not apply here.
							if (projectFilters.demo_work || projectFilters.resets_work || projectFilters.sellins_work || projectFilters.exclude_shipping || projectFilters.exclude_printing || projectFilters.exclude_sellins)
							{
								List<Model.Grouping<ProjectsHeaderModel, HomeContext>> newGroups = App.Surveys.GetCombinedSurveyGroups(App.Surveys.projects_sorts).Select(x =>
									new Model.Grouping<ProjectsHeaderModel, HomeContext>(x.Key, x.AsNotNull().Where(z => 
									(projectFilters.demo_work ? z.is_demo : true) &&
									(projectFilters.resets_work ? z.is_reset : true) &&
									(projectFilters.sellins_work ? z.is_selling : true) &&
									(projectFilters.exclude_shipping ? !z.shipment_required : true) &&
									(projectFilters.exclude_printing ? !z.is_printing_required : true) &&
									(projectFilters.exclude_sellins ? !z.is_selling : true)).Select(y => new HomeContext()
										{survey = y})) {collapsed = x.collapsed, description = x.collapsed ? "" : x.description})
									.ToList();
									// Groups left with no matching surveys are dropped. Each
									// remaining header's count is set to its filtered size so
									// collapsed groups still report the right number.
									newGroups.RemoveAll(x => x.Count == 0);
									foreach(var group in newGroups)
									{
										if (group.Count == 0)
										{
											newGroups.Remove(group);
										}
										else
										{
											group.Key.count = group.Count;
										}
									}
								groups = newGroups;
								// The rebuild above starts with every group expanded, so groups
								// the user had collapsed are emptied again here.
								if (filters.HasItems())
								{
									foreach (var filter in filters)
									{
										var project = groups.FirstOrDefault(x => x.Key.title == filter.title);
										if (project != null)
										{
											project.collapsed = true;
											project.Clear();
										}
									}
								}
							}

							if (projectFilters.show_only == ProjectFilterModel.SHOW_ONLY.CLAIMS)
							{
								// Claims mode keeps only the instantly-claim-and-go group, matched
								// case-insensitively against the lower-case constant.
								groups = groups.Where(x => x.Key.title.ToLower() == claimNGoHeader);
							}

							if (groups == null) return;
							count = groups.Sum(x => x.collapsed ? x.Key.count : x.Count);

							if (updateView)
							{
								listView.IsVisible = true;
								storesListView.IsVisible = false;
								routesListView.IsVisible = false;
								listView.ItemsSource = groups;
							}
						}
					}
					if (updateView)
					{
						// Persisted so UpdateSurveyDisplay reapplies the same filters on the next
						// rebuild.
						Helpers.Settings.ProjectFilters = projectFilters;
						if (count == 0)
						{
							listView.IsVisible = false;
							storesListView.IsVisible = false;
							routesListView.IsVisible = false;
							empty.Title = "NO PROJECTS MATCH FILTERS";
							empty.DescriptionHorizontalAlignment = LayoutOptions.Center;
							empty.Description = "Try changing filters to view projects.";
							empty.IsVisible = true;
							
							// The clear button is offered only when a non-default filter caused
							// the empty result; with default filters there is nothing to clear.
							if (!Helpers.Settings.ProjectFilters.IsDefault())
							{
								clearFilters.IsVisible = true;
							}
						}
						else
						{
							// With matches present the empty view gets its default text back. Its
							// visibility is set afterwards by UpdateSurveyDisplay, which checks
							// whether any list is showing.
							empty.DescriptionHorizontalAlignment = LayoutOptions.Fill;
							empty.Title = "NO PROJECTS AVAILABLE";
							empty.Description = "If you should have projects available, please make sure you have a good signal and tap the refresh icon.";
							clearFilters.IsVisible = false;
						}
					}
					else
					{
						// Preview path: the filter page shows how many items its current choices
						// would match, without the list changing.
						filterPage.UpdateCount(count);
					}
				}
			}
			catch (Exception ex)
			{
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.CRITICAL);
            }
		}

		/// <summary>
		/// Runs a cell's action while the project list is disabled, which blocks further taps until
		/// it finishes. The info path needs an info_action, the normal path uses preferred_action,
		/// and both paths need has_action.
		/// </summary>
		private async Task OnCellSelected(HomeContext selectedItem, bool showStores = false)
		{
			if (IsRefreshing) return;

			if (listView != null)
			{
				listView.IsEnabled = false;

				if (selectedItem != null && selectedItem.has_action)
				{
					if (showStores)
					{
						if (selectedItem.info_action != null)
						{
							await selectedItem.info_action.OnActionSelected(selectedItem.survey, this);
						}
					}
					else
					{
						await selectedItem.preferred_action.OnActionSelected(selectedItem.survey, this);
					}
				}

				listView.IsEnabled = true;
			}
		}

		/// <summary>
		/// Runs the context's preferred action with the project list disabled. A null context or
		/// one without a preferred action does nothing.
		/// </summary>
		public async Task OnActionTapped(HomeContext homeContext)
		{
			var preferredAction = homeContext?.preferred_action;
			if(preferredAction != null)
			{
				if (listView != null)
				{
					listView.IsEnabled = false;
				}

				await preferredAction.OnActionSelected(homeContext.survey, this);
				
				if (listView != null)
				{
					listView.IsEnabled = true;
				}
			}
		}

		protected override void OnSurveysUpdated()
		{
			UpdateSurveyDisplay();
		}

		/// <summary>
		/// Rebuilds on the main thread, so it can be called from background events. It does nothing
		/// until App.Surveys exists.
		/// </summary>
		private void UpdateSurveyDisplay()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (App.Surveys != null)
				{
					if (homeCells != null)
					{
						homeCells.Clear();
					}

					if (headerCells != null)
					{
						headerCells.Clear();
					}

					// On Android every list is detached from its source before new data is bound.
					if (App.IsAndroid)
					{
						listView.ItemsSource = null;
						storesListView.ItemsSource = null;
						routesListView.ItemsSource = null;
					}

					var contextGroups = GetContextGroups();

					// The unfiltered groups are bound first; Filter then replaces them when it
					// updates the view. The second argument is false while the routes view set by
					// the special-offers path is showing.
					listView.ItemsSource = contextGroups.Item1;

					Filter(Helpers.Settings.ProjectFilters, !showingRoutes);


					empty.IsVisible = !listView.IsVisible && !storesListView.IsVisible &&
					                  !routesListView.IsVisible;
				}
			});
		}

		/// <summary>
		/// Produces, in order, the grouped projects, the claimable stores and the route groups.
		/// App.Surveys must not be null here. The route group list may be null, which Filter treats
		/// as "nothing to show" in routes mode.
		/// </summary>
		private Tuple<IEnumerable<Model.Grouping<ProjectsHeaderModel, HomeContext>>, IEnumerable<StoreContext>, IEnumerable<Model.Grouping<string, AssignmentOfferSummaryModel>>> GetContextGroups()
		{
			var surveys = App.Surveys.GetCombinedSurveyGroups(App.Surveys.projects_sorts);
			// This mutates the survey groups, emptying collapsed ones before they are wrapped, so
			// collapsed groups reach the list as headers with no rows and a blank description.
			ApplyFilters(surveys, filters);
			var groups = surveys.Select(x =>
				new Model.Grouping<ProjectsHeaderModel, HomeContext>(x.Key, x.AsNotNull().Select(y => new HomeContext()
					{survey = y})) {collapsed = x.collapsed, description = x.collapsed ? "" : x.description}).ToList();
			
			// A store qualifies when at least one of its assignments is open to claim: not
			// waitlisted, not lined and not assigned.
			var stores = App.Surveys.GetCombinedPlaces(true).Where(y => y.place.assignments_non_null.Any(z => !z.is_waitlisted && !z.has_line && !z.is_assigned)).Select(x => new StoreContext(){place = x});
			
			List<Model.Grouping<string, AssignmentOfferSummaryModel>> offerGroups = GetOfferCategories();
			
			return new Tuple<IEnumerable<Model.Grouping<ProjectsHeaderModel, HomeContext>>, IEnumerable<StoreContext>, IEnumerable<Model.Grouping<string, AssignmentOfferSummaryModel>>>(groups, stores, offerGroups);
		}

		private IEnumerable<Model.Grouping<ProjectsHeaderModel, HomeContext>> GetMessagesGroup(Tuple<IEnumerable<Model.Grouping<ProjectsHeaderModel, HomeContext>>, IEnumerable<StoreContext>, IEnumerable<Model.Grouping<string, AssignmentOfferSummaryModel>>> contextGroups)
		{
			// The same tuple shape as GetContextGroups. A null tuple gives null, which makes
			// Filter return early.
			if (contextGroups == null) return null;
			return contextGroups.Item1.Where(x => x.Key.title.ToLower() == "welcome" || x.Key.title.ToLower() == messages 
			                                                                          || x.Key.title.ToLower() == "faq" || x.Key.title.ToLower() == messages
			                                                                          || x.Key.title.ToLower() == "surveys");
		}

		private void HideFloatingButton()
		{
		    floatingButton.IsVisible = false;
		}

        private void ShowFloatingButton()
		{
		    floatingButton.IsVisible = true;
		}

		/// <summary>
		/// Shows the "updating" notice on each live project cell whose survey is in the given list
		/// and hides it on the others. A null list hides every notice.
		/// </summary>
		private void OnSurveysUpdatingStart(List<string> survey_ids)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (!homeCells.HasItems())
				{
					return;
				}
				survey_ids = survey_ids ?? new List<string>();
				foreach (var cell in homeCells)
				{
					var survey = (cell?.BindingContext as HomeContext)?.survey;
					if (survey != null)
					{
						cell.updatingNotice.IsVisible =survey_ids.Contains(survey._id);
					}
				}
			});
		}

		/// <summary>
		/// Sync-finished handler. It only rebuilds, and ignores the arguments it receives.
		/// </summary>
		private void OnSurveysUpdatingEnd(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				UpdateSurveyDisplay();
			});
		}

	    protected override void OnEnterForeground(App sender)
	    {
	        base.OnEnterForeground(sender);
	        UpdateSurveyDisplay();
	    }

		/// <summary>
		/// Greys out all three lists and the empty view at half opacity, makes them non-interactive
		/// and hides the filter button. On Android it also stops pull-to-refresh.
		/// </summary>
		protected override void Disable()
		{
			base.Disable();

			Device.BeginInvokeOnMainThread(() =>
			{
				HideFloatingButton();

				if (listView != null)
				{
					listView.IsEnabled = false;

					if (App.IsAndroid)
					{
						listView.IsPullToRefreshEnabled = false;
						listView.IsRefreshing = false;
					}

					listView.Opacity = 0.5;
				}

				if (storesListView != null)
				{
					storesListView.IsEnabled = false;

					if (App.IsAndroid)
					{
						storesListView.IsPullToRefreshEnabled = false;
						storesListView.IsRefreshing = false;
					}
					storesListView.Opacity = 0.5;
				}

				if (routesListView != null)
				{
					routesListView.IsEnabled = false;

					if (App.IsAndroid)
					{
						routesListView.IsPullToRefreshEnabled = false;
						routesListView.IsRefreshing = false;
					}
					routesListView.Opacity = 0.5;
				}

				if (empty != null)
				{
					empty.IsEnabled = false;
					empty.Opacity = 0.5;
				}
			});
		}

		/// <summary>
		/// Undoes Disable. It also clears every refreshing flag, so a spinner left running is
		/// stopped, and turns pull-to-refresh on for the project and store lists.
		/// </summary>
		protected override void Enable()
		{
			base.Enable();

			Device.BeginInvokeOnMainThread(() =>
			{
				ShowFloatingButton();

				IsRefreshing = false;

				listView.IsRefreshing = false;
				listView.IsEnabled = true;
				listView.Opacity = 1.0;
				storesListView.IsRefreshing = false;
				storesListView.IsEnabled = true;
				storesListView.Opacity = 1.0;
				routesListView.IsRefreshing = false;
				routesListView.IsEnabled = true;
				routesListView.Opacity = 1.0;

				empty.IsEnabled = true;
				empty.Opacity = 1.0;

				listView.IsPullToRefreshEnabled = true;
				storesListView.IsPullToRefreshEnabled = true;
			});
		}

	    /// <summary>
	    /// Marks each group as collapsed exactly when its header is in the filters list and removes
	    /// that group's surveys. A header removed from filters is expanded again.
	    /// </summary>
	    private void ApplyFilters(ObservableCollection<Model.Grouping<ProjectsHeaderModel, SurveyModel>> surveys, List<ProjectsHeaderModel> filters)
	    {
		    foreach (var survey in surveys)
		    {
			    survey.collapsed = filters.Contains(survey.Key);
			    if (survey.collapsed)
			    {
				    survey.Clear();
			    }
		    }
	    }

		private void ApplySorting(ObservableCollection<Model.Grouping<ProjectsHeaderModel, SurveyModel>> surveys, Dictionary<ProjectsHeaderModel, ProjectsListSort> sorts)
		{
			foreach (var survey in surveys)
			{
				survey.Key.sort = sorts.ContainsKey(survey.Key) ? sorts[survey.Key] : ProjectsListSort.name;
			}
		}

		/// <summary>
		/// Builds up to three route groups in a fixed order: direct offers, request clusters that
		/// are claim clusters, and the remaining request clusters. For example, 2 offers and 3
		/// clusters of which 1 is a claim cluster give groups of 2, 1 and 2 items. Empty categories
		/// are skipped.
		/// </summary>
		private List<Model.Grouping<string, AssignmentOfferSummaryModel>> GetOfferCategories()
		{
			var offers = App.Surveys?.ActiveOffers;
			var requestGroups = App.Surveys?.ActiveRequestClusters;
			var claimClusterGroups = requestGroups?.Where(x => x.is_claim_cluster);
			// The claim clusters are removed so a cluster never appears in both the claiming and
			// the requesting group.
			requestGroups = requestGroups?.Except(claimClusterGroups.AsNotNull()).ToList();
			
			List<Model.Grouping<string, AssignmentOfferSummaryModel>> offerGroups = null;
			if (offers != null && offers.HasItems())
			{
				if (offerGroups == null)
				{
					offerGroups = new List<Model.Grouping<string, AssignmentOfferSummaryModel>>();
				}
				offerGroups.Add(new Model.Grouping<string, AssignmentOfferSummaryModel>("OFFERED ROUTES", offers, "These routes were offered to you."));
			}

			if (claimClusterGroups != null && claimClusterGroups.HasItems())
			{
				if (offerGroups == null)
				{
					offerGroups = new List<Model.Grouping<string, AssignmentOfferSummaryModel>>();
				}
				offerGroups.Add(new Model.Grouping<string, AssignmentOfferSummaryModel>("CLAIMING ROUTES", claimClusterGroups, "Do this work today!"));
			}
			
			if (requestGroups != null && requestGroups.HasItems())
			{
				if (offerGroups == null)
				{
					offerGroups = new List<Model.Grouping<string, AssignmentOfferSummaryModel>>();
				}
				offerGroups.Add(new Model.Grouping<string, AssignmentOfferSummaryModel>("REQUESTING ROUTES", requestGroups, "These routes can be requested and we will let you know if you have been selected."));
			}

			// When both sources exist but are empty, an empty list is returned; if either source
			// is null and no group was built, the result stays null.
			if (offerGroups == null && offers != null && requestGroups != null)
			{
				offerGroups = new List<Model.Grouping<string, AssignmentOfferSummaryModel>>();
			}

			return offerGroups;
		}
	}
}
