/*
 * Shows a list of survey places, either grouped under headers or flat, with each place wrapped in
 * a SurveyPlaceContext. The constructor builds a card header from the title, description and an
 * optional divider. It sets up templates that record every created cell and subscribe to its
 * action and info events, then binds the data through SetItems. Row, action and info taps disable
 * the list while the awaited action or action sheet runs. When that action reports a change,
 * SetItems detaches the recorded cells and rebinds the same source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using Survey;
using Survey.Helper;

namespace talraRel
{
	public class SurveyPlacePage : CustomPage
	{
		public CustomListView listView;
		public StackLayout contentStack;
		/// <summary>
		/// Every cell the item template creates is kept here so ClearCells can unsubscribe its
		/// handlers before the list is rebound.
		/// </summary>
		List<SurveyPlaceCell> cells = new List<SurveyPlaceCell>();
		List<GroupHeaderCell> headerCells = new List<GroupHeaderCell>();
		/// <summary>
		/// When the constructor gets groupings it fills only this field and leaves places null, so
		/// groupings take priority over the flat list.
		/// </summary>
		List<Model.Grouping<string, SurveyPlaceContext>> placeGroups;
		List<SurveyPlaceContext> places;

		protected CustomLabel headerDescriptionLabel = new CustomLabel(UI.Styles.LabelMedium);

		/// <summary>
		/// Uses the cached App.Surveys, or loads and caches the list. Only when a list exists does
		/// it replace the detail with a new navigation stack rooted at HomePage and push
		/// RecommendedSurveysPage on top.
		/// </summary>
		public static async Task RestoreRecommendedPage ()
		{
			var surveys = App.Surveys ?? await Model.Load<SurveyListModel> (false);
			App.Surveys = surveys;

			if (surveys != null)
			{
				App.RootPage.Detail = new NavigationPage (new HomePage ());
				await App.RootPage.Detail.Navigation.PushAsync (new RecommendedSurveysPage (), App.ShouldAnimate);
			}
		}

		public SurveyPlacePage (string title, string headerText, string headerDescription, string dividerText
		, List<SurveyPlace> surveyPlaces = null, List<Model.Grouping<string, SurveyPlace>> surveyPlaceGroupings = null)
		{
			listView = new CustomListView (typeof (SurveyPlaceCell), false, false) { VerticalOptions = LayoutOptions.FillAndExpand };
			contentStack = new StackLayout { Padding = 0, Spacing = 0 };

			Title = title;

			var headerLabel = new CustomLabel (UI.Styles.LabelBoldLarge)
			{
				TextColor = UI.Highlight,
				LineBreakMode = LineBreakMode.TailTruncation,
				Text = headerText
			};

			headerDescriptionLabel.Text = headerDescription;

			var headerDescriptionContent = new ContentView
			{
				Padding = new Thickness (4, 3, 4, 5),
				Content = headerDescriptionLabel
			};

			var dividerLabel = new CustomDivider (dividerText)
			{
				IsVisible = Utilities.IsValid (dividerText)
			};

			var headerLayout = new StackLayout { Padding = 0, Spacing = 0,
				Children =
				{
					new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.StartAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(10, 3, 10, 6), Spacing = 4,
						Children =
						{
							headerLabel, headerDescriptionContent
						}
					}
					, dividerLabel
				}
			};

			listView.ItemTemplate = new DataTemplate (() =>
			{
				var cell = new SurveyPlaceCell ();
				cell.OnActionTapped += OnPlaceActionTapped;
				cell.OnInfoTapped += OnPlaceInfoTapped;

				cells.Add (cell);

				return cell;
			});

			listView.ItemTapped += async (sender, e) =>
			{
				var context = (SurveyPlaceContext)e.Item;
				var surveyPlace = context?.survey_place;

				// Clearing the selection removes the row highlight, so the same row can be tapped
				// again.
				if (listView != null)
					listView.SelectedItem = null;

				// IsEnabled also guards against a second tap while an earlier one is still being
				// awaited.
				if (!listView.IsEnabled || surveyPlace?.survey == null || surveyPlace?.place == null) return;
				listView.IsEnabled = false;

				// The update prompt is considered only for places that are available and not yet
				// started; other places go straight to the action sheet.
				if (surveyPlace.place.IsAvailableAndNotStarted (surveyPlace.survey, App.Responses))
				{
					UI.Busy (this);

					if (surveyPlace.survey.update_available && await App.Api.IsConnected ())
					{
						UI.NotBusy (this);

						// Update project first
						if (await this.DisplayAlert ("Project Update Available", "Please update this project before starting a new store.", "Update Now", "Continue Anyways"
							, true, true, $"Please update this project before starting a new store. survey id: {surveyPlace?.survey?._id}"))
						{
							API.RefreshSurveys (true, true);

							// Navigate to Assignments page if page is still open
							if (Parent != null && Navigation.NavigationStack?.LastOrDefault () == this)
							{
								try
								{
									if (HomePage.INSTANCE != null)
										HomePage.INSTANCE.queueTab = HomePage.HomeTab.ASSIGNMENTS;

									await Navigation.PopAsync (App.ShouldAnimate);
								}
								catch (Exception e1)
								{
									TrackingHelper.TrackHandledException (e1, TrackingHelper.ExceptionSeverity.WARNING);
								}
							}

							return;
						}
					}
					else
						UI.NotBusy (this);
				}

				var eventDidOccur = await PlaceClickUtilities.ShowActionSheet (this, surveyPlace.survey, surveyPlace.place, "Recommended Projects Page", isParent: surveyPlace.is_parent);

				listView.IsEnabled = true;

				if (eventDidOccur)
					SetItems ();
			};

			// A non-null groupings list wins, and surveyPlaces is then ignored. If neither list
			// has items, no source is stored.
			if (surveyPlaceGroupings != null)
			{
				listView.IsGroupingEnabled = true;

				listView.GroupHeaderTemplate = new DataTemplate (() =>
				{
					var cell = new GroupHeaderCell ();
					headerCells.Add (cell);

					return cell;
				});

				// Each grouping becomes a group of contexts that keeps its key and description.
				var surveyPlaceContextGroupings = surveyPlaceGroupings.Select (x => new Model.Grouping<string, SurveyPlaceContext> (x.Key, x.AsNotNull ().Select (y => new SurveyPlaceContext (y)), x.description)).ToList ();

				placeGroups = surveyPlaceContextGroupings;
			}
			else if (surveyPlaces.HasItems ())
			{
				var surveyPlaceContexts = surveyPlaces.Select (x => new SurveyPlaceContext (x)).ToList ();

				places = surveyPlaceContexts;
			}

			listView.Header = new CardView<StackLayout> (headerLayout);

			contentStack.Children.Add (listView);
			Content = contentStack;

			SetItems ();
		}

		/// <summary>
		/// Returns at once unless the context has a selectable action. It runs the preferred action
		/// and rebinds the list only if the action returns true.
		/// </summary>
		public async Task OnPlaceActionTapped (SurveyPlaceContext context)
		{
			if (context?.has_selectable_action != true) return;

			if (listView != null)
				listView.IsEnabled = false;

			if (await context.preferred_action.OnActionSelected (context.survey_place, this))
			{
				SetItems ();
			}

			if (listView != null)
				listView.IsEnabled = true;
		}

		public async Task OnPlaceInfoTapped (SurveyPlaceContext placeContext)
		{
			var place = placeContext?.survey_place?.place;
			var survey = placeContext?.survey_place?.survey;

			if (listView != null)
				listView.SelectedItem = null;

			// A tap is ignored while the list is disabled by another running action.
			if (listView == null || !listView.IsEnabled) return;

			listView.IsEnabled = false;

			var isParent = placeContext?.survey_place?.is_parent == true;

			// open place action sheet
			if (await PlaceClickUtilities.ShowActionSheet (this, survey, place, "Survey Page", isParent: isParent))
				SetItems ();

			listView.IsEnabled = true;
		}
		
		/// <summary>
		/// Sets the item source for list view. Checks in most-specific to least-specific nullity order.
		/// </summary>
		void SetItems ()
		{
			// ClearCells sets the source to null. If neither stored list has items, the list stays
			// empty.
			ClearCells ();

			if (placeGroups.HasItems ())
			{
				listView.ItemsSource = placeGroups;
				return;
			}

			if (places.HasItems ())
			{
				listView.ItemsSource = places;
				return;
			}
		}

		void ClearCells ()
		{
			foreach (var cell in cells)
			{
				// Unsubscribing prevents discarded cells from still calling into this page after
				// the rebind.
				if (cell != null)
				{
					cell.OnActionTapped -= OnPlaceActionTapped;
					cell.OnInfoTapped -= OnPlaceInfoTapped;
				}
			}

			cells.Clear ();
			headerCells.Clear ();

			listView.ItemsSource = null;
		}
	}
}
