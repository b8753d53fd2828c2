/*
 * Shows a store's detail page: a header with the store's name, address and either a photo or
 * travel estimates, above a list of projects that can be worked at that store. The constructor
 * wires up list taps, the cell template and the Appearing and Disappearing events. Each time the
 * page appears, SetListView rebuilds the rows from the cached survey list, nearby stores and
 * active responses. When the page starts from ids only, place and placeSurvey are filled in lazily
 * from an API lookup, and the header is rebuilt once at first appearance. Both tap handlers
 * disable the list while an action sheet is open and reload the rows when the action reports a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using Plugin.Toasts;
using Survey.Helper;
using Survey.TransitionLogic;
using static talraRel.GoogleModels;
using Plugin.Connectivity;
using Newtonsoft.Json;
using PCLStorage;
using HtmlAgilityPack;
using NControl;

namespace talraRel
{
    public class PlaceDetailPage : CustomPage
    {
        /// <summary>
        /// The store being shown. It can be null when the page is restored from ids; SetListView
        /// then fills it from loadedSurveyPlace.
        /// </summary>
        PlaceModel place = null;
        /// <summary>
        /// When set, the list shows only this survey for the place. When null, every listed survey
        /// containing the place is searched.
        /// </summary>
        SurveyModel placeSurvey = null;
        SurveyListModel surveyList = null;
        CustomListView listView = new CustomListView();
        /// <summary>
        /// Tracks every cell the ItemTemplate creates, so ClearCells can unhook their handlers
        /// before the rows are rebuilt.
        /// </summary>
        List<SurveyPlaceCell> placeCells = new List<SurveyPlaceCell>();
        TimeTrackingHelper trackingHelper = new TimeTrackingHelper();

        /// <summary>
        /// Each SetHeader call recreates this image; GetPlaceBackground may fill it asynchronously
        /// afterwards.
        /// </summary>
        CustomImage photo;
        /// <summary>
        /// The travel fields are created only in the card-style header (no store_image_url);
        /// otherwise they keep whatever value they already had.
        /// </summary>
        StackLayout travelTimeLayout;
        CustomLabel travelTimeCalculatedLabel;
        StackLayout travelDistanceLayout;
        CustomLabel travelDistanceCalculatedLabel;
        /// <summary>
        /// Ids used to fetch the survey place from the API when no place model was supplied.
        /// </summary>
        SurveyPlaceIdModel surveyPlaceToLoad;
        /// <summary>
        /// Cached API result. Another fetch happens only while both this and place are still null.
        /// </summary>
        SurveyPlace loadedSurveyPlace;
        /// <summary>
        /// Guards the one-time header rebuild and photo fetch on the first Appearing.
        /// </summary>
        bool isInit = false;
        /// <summary>
        /// When true and no survey at this store can be claimed, up to three claimable nearby
        /// stores replace the list.
        /// </summary>
        bool include_nearby_stores = false;

        /// <summary>
        /// surveyList falls back to App.Surveys, so callers normally pass only the place and,
        /// optionally, a single survey.
        /// </summary>
        public PlaceDetailPage(PlaceModel place, SurveyModel placeSurvey = null, SurveyListModel surveyList = null, SurveyPlaceIdModel surveyPlaceToLoad = null, bool include_nearby_stores = false)
        {
            this.Title = "Select Project";
            this.place = place;
            this.placeSurvey = placeSurvey;
            this.surveyList = surveyList ?? App.Surveys;
            this.surveyPlaceToLoad = surveyPlaceToLoad;
            this.include_nearby_stores = include_nearby_stores;

            Padding = 0;
            // Builds the header with whatever place is known now. If place is null, the title
            // reads "Loading..." until the first Appearing rebuilds it.
            SetHeader();

            Content = listView;

            // Row taps may prompt for a pending project update before showing the place's action
            // sheet.
            listView.ItemTapped += async (sender, e) =>
            {
                var surveyPlace = e.Item as SurveyPlaceContext;
                SurveyModel survey = surveyPlace?.survey_place?.survey;
                PlaceModel tappedPlace = surveyPlace?.survey_place?.place;
                if (listView != null)
                {
                    // Clearing the selection removes the highlight and lets the same row be tapped
                    // again.
                    listView.SelectedItem = null;
                }

                // IsEnabled doubles as a re-entry guard: it stays false while another tap's prompt
                // or action sheet is in progress.
                if (!listView.IsEnabled) return;
                if (survey == null || tappedPlace == null) return;

                listView.IsEnabled = false;

                // The update prompt is considered only for places that are available and have no
                // started response in App.Responses.
                if (tappedPlace.IsAvailableAndNotStarted(survey, App.Responses))
                {
                    UI.Busy(this);
                    // The user is asked to update only when the survey is flagged and a connection
                    // check succeeds; otherwise the busy indicator is just cleared.
                    if(survey.update_available && await App.Api.IsConnected())
                    {
                        UI.NotBusy(this);
                        var response = await this.DisplayAlert("Project Update Available", "Please update this project before starting a new store.", "Update Now", "Continue Anyways", true, true, "Please update this project before starting a new store. survey id: " + survey?._id);
                        
                        if (response)
                        {
                            // A true response requests a survey refresh, then leaves this page
                            // with the assignments tab queued on HomePage.
                            API.RefreshSurveys(true, true);

                            // Pops only while the page is attached and on top of the stack, so
                            // another page is not removed by mistake.
                            if (Parent != null && Navigation.NavigationStack?.LastOrDefault() == this)
                            {
                                try
                                {
                                    if (HomePage.INSTANCE != null) HomePage.INSTANCE.queueTab = HomePage.HomeTab.ASSIGNMENTS;
                                    await Navigation.PopAsync(App.ShouldAnimate);
                                }
                                catch (Exception ex)
                                {
                                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                                }
                            }
                            // Once the user chose to update, the action sheet is skipped.
                            return;
                        }
                    }
                    else UI.NotBusy(this);
                }

                // A true result from the action sheet means something changed, so the rows are
                // rebuilt.
                if (await PlaceClickUtilities.ShowActionSheet(this, survey, tappedPlace, "Place Detail Page", false, surveyPlace.survey_place.is_parent))
                    await SetListView();

                listView.IsEnabled = true;
            };

            // Every cell the list creates is recorded in placeCells and subscribed to both button
            // events; ClearCells later undoes both.
            listView.ItemTemplate = new DataTemplate(() =>
            {
                SurveyPlaceCell cell = new SurveyPlaceCell();

                placeCells?.Add(cell);

                cell.OnActionTapped += OnActionTapped;
                cell.OnInfoTapped += OnInfoTapped;

                return cell;
            });

            // The list reloads on every appearance so changes made on other pages show up. The
            // header is rebuilt only the first time, after SetListView may have filled in place
            // from the API.
            Appearing += async (sender, e) =>
            {
                await SetListView();

                if (!isInit)
                {
                    SetHeader();
                    isInit = true;

                    // Runs without being awaited, so appearing is not delayed by the photo
                    // download.
                    GetPlaceBackground();
                }

                trackingHelper.Start(this);
            };

            // The time tracker runs only while the page is visible.
            Disappearing += (sender, e) =>
            {
                trackingHelper.Stop();
            };
        }

        /// <summary>
        /// Fetches a place photo only when a place is known and it has no valid store_image_url.
        /// The image is set on the main thread because it changes a view.
        /// </summary>
        async void GetPlaceBackground()
        {
            if (place == null || place.store_image_url.IsValid()) return;

            PlaceResult.PhotoDetail placeImage = await place.GetGooglePlacePhoto();

            if (placeImage?.ImageSource != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (photo != null) photo.Source = placeImage.ImageSource;
                });
            }
        }

        /// <summary>
        /// Finds the place by id in the first survey whose places contain it, then pushes a detail
        /// page. If App.Surveys is empty, the survey list is loaded from storage and cached back
        /// into App.Surveys.
        /// </summary>
        public static async Task RestorePage(string place_id, string survey_id = null)
        {
            SurveyListModel surveyList = App.Surveys ?? await Model.Load<SurveyListModel>();
            App.Surveys = surveyList;

            PlaceModel place = surveyList?.surveys?.AsNotNull().Where(survey => survey.places.HasItems())?.FirstOrDefault(survey => survey.places.Exists(p => p._id == place_id))?.places?.FirstOrDefault(p => p._id == place_id);

            // With neither a cached place nor a valid survey id, there is nothing SetListView
            // could load, so the request is only logged.
            if (place == null && !survey_id.IsValidObjectId())
            {
                Log.Write($"PlaceDetailPage.RestorePage()-> Couldn't find place, survey_id not provided");
                return;
            }

            // The ids are always passed. When place is null, SetListView fetches the survey place
            // from the API using them.
            PlaceDetailPage detailPage = new PlaceDetailPage(place, surveyPlaceToLoad: new SurveyPlaceIdModel
            {
                place_id = place_id,
                survey_id = survey_id,
            });

            // Outside Android the existing navigation stack is popped to its root. On Android the
            // detail page is replaced with a fresh HomePage stack before the push.
            if (!App.IsAndroid)
            {
                await App.RootPage.Detail?.Navigation?.PopToRootAsync(App.ShouldAnimate);
            }
            else
            {
                App.RootPage.Detail = new NavigationPage(new HomePage());
            }

            await App.RootPage.Detail?.Navigation?.PushAsync(detailPage, App.ShouldAnimate);
        }

        /// <summary>
        /// Handles click event for places.
        /// </summary>
        /// <param name="surveyPlaceContext">Context for the place from the cell.</param>
        public async Task OnActionTapped(SurveyPlaceContext surveyPlaceContext)
        {
            // preferred_action comes from the cell's context. Without one the tap does nothing.
            talraRel.Helpers.SurveyPlaceAction action = surveyPlaceContext?.preferred_action;
            if (action == null) return;
            if (listView != null) listView.IsEnabled = false;
            // The list stays disabled while the action runs, and is reloaded only when the action
            // returns true.
            if (await action.OnActionSelected(surveyPlaceContext.survey_place, this))
                await SetListView();
            if (listView != null) listView.IsEnabled = true;
        }

        /// <summary>
        /// Same flow as a row tap but without the update prompt; it passes "Survey Page" as the
        /// source label.
        /// </summary>
        public async Task OnInfoTapped(SurveyPlaceContext placeContext)
        {
            PlaceModel place = placeContext?.survey_place?.place;
            SurveyModel survey = placeContext?.survey_place?.survey;

            if (listView != null) listView.SelectedItem = null;
            if (listView == null || !listView.IsEnabled) return;

            listView.IsEnabled = false;

            // is_parent is false when the context or its survey place is missing.
            bool is_parent = placeContext?.survey_place != null && placeContext.survey_place.is_parent;
            if (await PlaceClickUtilities.ShowActionSheet(this, survey, place, "Survey Page", false, is_parent))
                await SetListView();

            listView.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds the rows in stages: it resolves place and survey, gathers SurveyPlace entries,
        /// adds one row per extra assignment, sorts, then wraps each entry in a SurveyPlaceContext.
        /// </summary>
        async Task SetListView()
        {
            // On Android the old source is detached before the cells are released and the rows
            // rebuilt.
            if (App.IsAndroid)
            {
                listView.ItemsSource = null;
            }

            // Unhooks the previous cells. The template registers new ones as the list renders the
            // new source.
            ClearCells();

            List<SurveyPlace> surveysForPlace = new List<SurveyPlace>();

            surveyList = surveyList ?? App.Surveys;

            // Only a page restored from ids with no cached place reaches the API here.
            if (surveyPlaceToLoad != null && loadedSurveyPlace == null && place == null)
            {
                loadedSurveyPlace = await App.Api.GetSurveyPlaceForPlaceNotification(surveyPlaceToLoad);
            }

            if (loadedSurveyPlace != null)
            {
                // Only missing values are filled from the loaded result; a supplied place or
                // survey is kept.
                if (place == null || placeSurvey == null)
                {
                    place = place ?? loadedSurveyPlace.place;
                    placeSurvey = placeSurvey ?? loadedSurveyPlace.survey;
                }
            }

            // With no specific survey, every non-geo-hidden survey containing this place yields
            // one entry. Example: survey A contains the place, B does not, and C contains it but
            // is geo-hidden, so only A is listed. is_parent is true when the place has assignment
            // slots.
            if (placeSurvey == null && place != null)
            {
                surveysForPlace = surveyList.surveys
                    .AsNotNull()
                    .Where(x => !x.is_geo_hidden && x.places.HasItems() && x.places.FirstOrDefault(y => y._id == place._id) != null)
                    .Select(x => new SurveyPlace {
                        survey = x,
                        place = x.places.First(y => y._id == place._id),
                        is_parent = x.places.First(y => y._id == place._id).assignment_slots.HasItems(),
                    })
                    .ToList();

                // Nearby stores are considered only when none of the entries can be claimed.
                if (surveysForPlace == null || surveysForPlace.Count(x => SurveyPlace.IsAvailableForClaim(x)) == 0)
                {
                    if (include_nearby_stores)
                    {
                        // For each survey, this picks the first other place within
                        // App.Surveys.msa_radius_miles, measured with FlatEarth in meters and
                        // converted to miles. Only claimable results are kept, and at most three.
                        // Example: with a 10-mile radius, a store 3 miles away in survey D
                        // qualifies.
                        List<SurveyPlace> nearby_surveysForPlace = surveyList.surveys
                            .AsNotNull()
                            .Where(x => !x.is_geo_hidden && x.places.HasItems() && x.places.FirstOrDefault(y => y._id != place._id && Utilities.MetersToMiles(PlaceModel.FlatEarth(place.latitude, place.longitude, y.latitude, y.longitude)) <= App.Surveys.msa_radius_miles) != null)
                            .Select(x => new SurveyPlace
                            {
                                survey = x,
                                place = x.places.First(y => y._id != place._id && Utilities.MetersToMiles(PlaceModel.FlatEarth(place.latitude, place.longitude, y.latitude, y.longitude)) <= App.Surveys.msa_radius_miles),
                                is_parent = x.places.First(y => y._id != place._id && Utilities.MetersToMiles(PlaceModel.FlatEarth(place.latitude, place.longitude, y.latitude, y.longitude)) <= App.Surveys.msa_radius_miles).assignment_slots.HasItems(),
                            })
                            .Where(x => SurveyPlace.IsAvailableForClaim(x))
                            .Take(3)
                            .ToList();

                        // The nearby list replaces the original only when it is non-empty;
                        // otherwise the unclaimable entries stay.
                        if (nearby_surveysForPlace != null && nearby_surveysForPlace.Count > 0)
                        {
                            surveysForPlace = nearby_surveysForPlace;
                        }
                    }
                }

                if (App.Responses != null)
                {
                    // Adds active responses at this place whose survey id is not in the survey
                    // list, so work already started still appears.
                    surveysForPlace = surveysForPlace.Concat(App.Responses.active_responses.AsNotNull().Where(x => x.place?._id == place._id && !surveyList.surveys.AsNotNull().Any(y => y._id == x._id)).Select(x => new SurveyPlace
                    {
                        survey = x,
                        place = x.place,
                        is_parent = x.place != null && x.place.assignment_slots.HasItems(),
                    })).ToList();

                    // Also adds revision responses whose survey is listed but does not include
                    // this place.
                    surveysForPlace = surveysForPlace.Concat(App.Responses.active_responses.AsNotNull().Where(x => x.place?._id == place._id && x.is_revision && surveyList.surveys.AsNotNull().Any(y => y._id == x._id) && !surveyList.surveys.AsNotNull().Any(y => y._id == x._id && y.places.Any(p => p._id == place._id))).Select(x => new SurveyPlace
                    {
                        survey = x,
                        place = x.place,
                        is_parent = x.place != null && x.place.assignment_slots.HasItems(),
                    })).ToList();
                }
            }
            else if (place != null)
            {
                // With a specific survey, the list starts with exactly that survey and place.
                surveysForPlace.Add(new SurveyPlace
                {
                    survey = placeSurvey,
                    place = place,
                    is_parent = place != null && place.assignment_slots.HasItems(),
                });

                if (App.Responses != null)
                {
                    // Responses at this place are added only when placeSurvey's id is not found in
                    // the survey list.
                    surveysForPlace = surveysForPlace.Concat(App.Responses.active_responses.AsNotNull().Where(x => x.place?._id == place._id && !surveyList.surveys.AsNotNull().Any(y => y._id == placeSurvey._id)).Select(x => new SurveyPlace
                    {
                        survey = x,
                        place = x.place,
                        is_parent = x.place != null && x.place.assignment_slots.HasItems(),
                    })).ToList();
                }
            }

            // Collects the assignment id each entry already represents. This set keeps every
            // assignment to at most one row, across all surveys.
            List<string> existingAssignmentIds = surveysForPlace.Where(x => x != null && !string.IsNullOrEmpty(x.place?.assignment_non_null._id))
                                                                .Select(x => x.place?.assignment_non_null._id).ToList();

            List<SurveyPlace> duplicates = new List<SurveyPlace>();

            // Non-parent entries get one extra row for each of their assignments not yet
            // represented. Example: an entry showing assignment a1 whose place has assignments a1
            // and a2 gains one row for a2. The extra rows are collected separately because
            // surveysForPlace cannot change while it is being enumerated.
            foreach (SurveyPlace place in surveysForPlace)
            {
                if (!place.is_parent)
                {
                    foreach (AssignmentModel assignment in place.place.assignments.AsNotNull())
                    {
                        if (!string.IsNullOrEmpty(assignment._id) && !existingAssignmentIds.Contains(assignment._id))
                        {
                            // The place is cloned so that setting active_assignment does not
                            // change the place shared with the original entry.
                            PlaceModel assignedPlace = Utilities.Clone(place.place);
                            assignedPlace.active_assignment = assignment;
                            existingAssignmentIds.Add(assignment._id);
                            duplicates.Add(new SurveyPlace
                            {
                                survey = place.survey,
                                place = assignedPlace,
                            });
                        }
                    }
                }
            }

            // The added rows leave is_parent at its default of false.
            surveysForPlace.AddRange(duplicates);

            // Each key is a boolean, and false sorts before true. A plain unassigned row (false,
            // false, false) comes first. A requested row with a line (false, false, true) follows,
            // then a requested row without one (false, true, false). Assigned rows come last.
            listView.ItemsSource = surveysForPlace.OrderBy(x => x.place.assignment_non_null.is_assigned)
                                                  .ThenBy(x => x.place.assignment_non_null.is_requested && !x.place.assignment_non_null.has_line)
                                                  .ThenBy(x => x.place.assignment_non_null.is_requested && x.place.assignment_non_null.has_line)
                                                  .Select(x => new SurveyPlaceContext(x));

            // Checks the page's place after the rebuild. An eight-second error toast is shown when
            // the place is still unknown or no rows were produced.
            if (place == null || !surveysForPlace.HasItems())
            {
                DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Error,
                                "Error",
                                "There was an issue loading the projects for this store. The stores or surveys may no longer be available to you or you may have a bad connection. Please check your connection and try again.",
                                TimeSpan.FromSeconds(8),
                                null,
                                true);
            }
        }

        /// <summary>
        /// Builds the header from scratch on each call. With a store_image_url, it is a 200-high
        /// photo with a translucent dark panel at the bottom. Otherwise it is a card with the name,
        /// address and hidden travel rows. The result is set as the list header.
        /// </summary>
        void SetHeader()
        {
            CustomLabel header_text = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = place?.location_name ?? "Loading...",
            };

            // If place is null, concatenating the null parts gives just ", ".
            CustomLabel address_label = new CustomLabel(UI.Styles.LabelMedium)
            {
                Text = place?.address + ", " + place?.location,
            };

            StackLayout placeDetailLayout = new StackLayout();

            CustomLabel place_name = new CustomLabel(UI.Styles.PlaceDetailTitle)
            {
                Text = place?.location_name,
            };

            CustomLabel place_location = new CustomLabel(UI.Styles.PlaceDetailAddressWhite)
            {
                Text = place?.address + ", " + place?.location,
            };

            photo = new CustomImage
            {
                Aspect = Aspect.AspectFill,
            };
            // Proportional bounds (0, 0, 1, 1) make the photo fill the whole header.
            AbsoluteLayout.SetLayoutFlags(photo, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(photo, new Rectangle(0, 0, 1, 1));

            Image plusImage = new Image()
            {
                Aspect = Aspect.AspectFit,
            };
            plusImage.Source = ImageSource.FromFile("plus.png");
            plusImage.HeightRequest = 12;
            plusImage.WidthRequest = 12;

            CustomLabel readMoreLabel = new CustomLabel(UI.Styles.LabelSmallHighlight)
            {
                Text = "More Info",
            };

            StackLayout readMoreDoc = new StackLayout() { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.CenterAndExpand };
            readMoreDoc.Children.Add(readMoreLabel);
            readMoreDoc.Children.Add(plusImage);

            StackLayout readMoreShadow = readMoreDoc;
            AbsoluteLayout.SetLayoutFlags(readMoreShadow, AbsoluteLayoutFlags.PositionProportional);
            // Proportional position (1, .5) puts "More Info" at the right edge, centred
            // vertically.
            AbsoluteLayout.SetLayoutBounds(readMoreShadow, new Rectangle(1, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // Shown only when the place has notes, a valid phone number or business hours; the tap
            // handler checks the same visibility.
            AbsoluteLayout readMoreLayout = new AbsoluteLayout { Padding = new Thickness(0, 0, 0, 0), IsVisible = !String.IsNullOrEmpty(place?.notes) || (place?.phone_number_valid ?? false) || place?.business_hours != null };
            readMoreLayout.Children.Add(readMoreShadow);

            // Black at 0.6 alpha keeps the white name and address readable over the photo.
            StackLayout placeDetail = new StackLayout { Padding = new Thickness(10, 10, 10, 0), Spacing = 0, Orientation = StackOrientation.Vertical, BackgroundColor = new Color(0, 0, 0, 0.6) };
            placeDetail.Children.Add(place_name);
            placeDetail.Children.Add(place_location);
            placeDetail.Children.Add(readMoreLayout);

            StackLayout shadow = placeDetail;
            // Proportional Y of 1 pins the panel to the bottom of the header at full width, with
            // its height taken from its content.
            AbsoluteLayout.SetLayoutFlags(shadow, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.WidthProportional);
            AbsoluteLayout.SetLayoutBounds(shadow, new Rectangle(0, 1, 1, AbsoluteLayout.AutoSize));

            AbsoluteLayout header = new AbsoluteLayout { BackgroundColor = UI.Green, HeightRequest = 200 };
            header.Children.Add(photo);
            header.Children.Add(shadow);

            CustomDivider divider = new CustomDivider("SELECT A PROJECT BELOW");

            StackLayout detailLayout = new StackLayout { Padding = new Thickness(0, 0, 0, 0), Spacing = 0 };

            StackLayout storeDetails = new StackLayout { VerticalOptions = LayoutOptions.StartAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 0, 0, 0), Spacing = 0, Orientation = StackOrientation.Vertical };
            storeDetails.Children.Add(detailLayout);
            storeDetails.Children.Add(placeDetailLayout);

            StackLayout layout = new StackLayout { Padding = new Thickness(0, 0, 0, 0), Spacing = 0 };

            StackLayout header_container = null;

            // A non-empty store_image_url selects the photo layout, even when the URL is not
            // valid.
            if (place != null && !string.IsNullOrEmpty(place.store_image_url))
            {
                header_container = storeDetails;

                // An invalid URL leaves the photo empty here; GetPlaceBackground may fill it
                // later.
                if (place.store_image_url.IsValid())
                    photo.Source = ImageSource.FromUri(new Uri(place.store_image_url));

                detailLayout.Children.Add(header);
                layout.Padding = new Thickness(0, 0, 0, 10);
                placeDetailLayout.Spacing = 0;
                placeDetailLayout.Padding = new Thickness(0, 0, 0, 0);
                readMoreShadow.Padding = new Thickness(0, 3, 0, 3);
                storeDetails.Padding = new Thickness(0, 0, 0, 0);
            }
            else
            {
                // Without a store image, the details sit in a card and the travel rows are added.
                header_container = new CardView<StackLayout>(storeDetails);
                detailLayout.Children.Add(header_text);
                placeDetailLayout.Children.Add(address_label);
                placeDetailLayout.Children.Add(readMoreLayout);
                detailLayout.Children.Add(placeDetailLayout);

                travelTimeCalculatedLabel = new CustomLabel
                {
                    Style = UI.Styles.LabelCondensedExtraLarge,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    TextColor = UI.Black,
                    FontSize = 14,
                    Text = "{distance_miles_string}",
                };

                travelTimeLayout = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };
                travelTimeLayout.Children.Add(new CustomLabel
                {
                    Style = UI.Styles.LabelCondensedMedium,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    TextColor = UI.LightBlack,
                    Text = "Estimated Travel Time:",
                });
                travelTimeLayout.Children.Add(travelTimeCalculatedLabel);

                travelTimeLayout.IsVisible = false;

                travelDistanceCalculatedLabel = new CustomLabel
                {
                    Style = UI.Styles.LabelCondensedExtraLarge,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    TextColor = UI.Black,
                    FontSize = 14,
                };

                travelDistanceLayout = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand };
                travelDistanceLayout.Children.Add(new CustomLabel
                {
                    Style = UI.Styles.LabelCondensedMedium,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    TextColor = UI.LightBlack,
                    Text = "Estimated Driving Distance:",
                });
                travelDistanceLayout.Children.Add(travelDistanceCalculatedLabel);

                travelDistanceLayout.IsVisible = false;

                detailLayout.Children.Add(travelTimeLayout);
                detailLayout.Children.Add(travelDistanceLayout);

                layout.Padding = new Thickness(0, 10, 0, 10);
                placeDetailLayout.Spacing = 4;
                placeDetailLayout.Padding = new Thickness(4, 3, 4, 5);
                readMoreShadow.Padding = new Thickness(0, 3, 0, 0);
                storeDetails.Padding = new Thickness(10, 3, 10, 6);

                // Travel estimates are requested only in this layout, because only it contains the
                // travel rows.
                if (place != null)
                    CalculateTravelTime(place);
            }

            // Opens the store's DescriptionPage modally, inside its own navigation bar.
            readMoreLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new CustomCommand(async () =>
                {
                    if (readMoreLayout.IsVisible)
                        await Navigation.PushModalAsync(new NavigationPage(new DescriptionPage(place))
                        {
                            BarTextColor = UI.White,
                            BarBackgroundColor = UI.Highlight,
                            BackgroundColor = UI.White
                        }, App.ShouldAnimate);
                })
            });

            layout.Children.Add(header_container);
            layout.Children.Add(divider);

            // The header replaces any header built by an earlier call.
            if (listView != null)
                listView.Header = layout;
        }

        /// <summary>
        /// Without this, old cells would keep calling back into the page and placeCells would keep
        /// growing on every reload.
        /// </summary>
        void ClearCells()
        {
            foreach (SurveyPlaceCell cell in placeCells.AsNotNull())
            {
                cell.OnActionTapped -= OnActionTapped;
                cell.OnInfoTapped -= OnInfoTapped;
            }

            placeCells?.Clear();
        }

        /// <summary>
        /// Needs a device position with non-zero coordinates, a place and DeviceInfo; a zero
        /// coordinate counts as unknown. Each estimate shows only when it is positive, and labels
        /// are updated on the main thread.
        /// </summary>
        async void CalculateTravelTime(PlaceModel place)
        {
            if (App.Position != null && App.Position.Latitude != 0 && App.Position.Longitude != 0 && place != null && App.DeviceInfo != null)
            {
                TravelEstimateModel travelEstimate = await App.DeviceInfo.CalculateTravelTime(new List<Position> { App.Position, place.ToXLabsPosition() });

                if (travelEstimate.expected_time > 0)
                {
                    // expected_time is treated as seconds and shown as whole minutes. Example: 720
                    // seconds becomes "~12 minutes".
                    TimeSpan ts = TimeSpan.FromSeconds(travelEstimate.expected_time);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (travelTimeCalculatedLabel != null && travelTimeLayout != null)
                        {
                            travelTimeCalculatedLabel.Text = $"~{ts.TotalMinutes.ToString("N0")} minutes";
                            travelTimeLayout.IsVisible = true;
                        }
                    });
                }

                if (travelEstimate.distance > 0)
                {
                    // Example: 2.46 miles shows "2.5 mi" and 0.05 shows "< 0.1 mi". N1 adds group
                    // separators for the current culture, so 1234.5 shows as "1,234.5 mi" in
                    // en-US.
                    double miles = Utilities.MetersToMiles(travelEstimate.distance);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (travelDistanceCalculatedLabel != null && travelDistanceLayout != null)
                        {
                            travelDistanceCalculatedLabel.Text = (miles < 0.1)
                                ? "< 0.1 mi"
                                : $"{miles.ToString("N1")} mi";
                            travelDistanceLayout.IsVisible = true;
                        }
                    });
                }
            }
        }
    }
}
