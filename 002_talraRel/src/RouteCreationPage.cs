using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;
using Plugin.Toasts;
using System.Windows.Input;
using talraRel.Standard;

namespace talraRel
{
	public class RouteCreationPage : CustomPage
	{
		CustomListView listView;
        RegistrationPicker moneyPicker;
        RegistrationPicker distancePicker;
        RegistrationPicker datePicker;

        CustomButton createButton;

        IToastNotificator notificator;

        List<Tuple<string, double>> moneyValues;
        List<Tuple<string, double>> distanceValues;
        List<Tuple<string, DateTime>> dateValues;

        List<RegistrationPicker> pickers;

        public RouteCreationPage()
		{
            listView = new CustomListView(typeof(AssignmentOfferSummaryCell));

            notificator = DependencyService.Get<IToastNotificator>();

            moneyValues = new List<Tuple<string, double>>
            {
                new Tuple<string, double>("$25", 25),
                new Tuple<string, double>("$50", 50),
                new Tuple<string, double>("$100", 100)
            };

            distanceValues = new List<Tuple<string, double>>
            {
                new Tuple<string, double>("10 miles radius", 10),
                new Tuple<string, double>("25 miles radius", 25),
                new Tuple<string, double>("50 miles radius", 50),
                new Tuple<string, double>("Any Distance", 100),
            };

            // These dates are captured once when the page is built. If the page stays open past
            // midnight UTC, "Today" keeps the old date.
            dateValues = new List<Tuple<string, DateTime>>
            {
                new Tuple<string, DateTime>("Today", DateTime.UtcNow),
                new Tuple<string, DateTime>("Tomorrow", DateTime.UtcNow.AddDays(1)),
            };

            Title = "Search Routes";

            CardView<StackLayout> stackContainer = new CardView<StackLayout>(null);

            if(App.IsAndroid)
            {
                stackContainer.View.HorizontalOptions = LayoutOptions.FillAndExpand;
            }

            stackContainer.Padding = 10;

            ContentView locationView = new ContentView
            {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Padding = new Thickness(10, 5, 10, 0),
                    Content = new CustomLabel(UI.Styles.LabelSurveyTitle)
                    {
                        Text = "Search for Routes Using the Settings Below"
                    }
            };

            stackContainer.View.Children.Add(locationView);

            moneyPicker = new RegistrationPicker("I want to make...", moneyValues.Select(x => x.Item1).ToList(), "*", arg => arg != -1);
            stackContainer.View.Children.Add(moneyPicker);

            distancePicker = new RegistrationPicker("I'm willing to travel within...", distanceValues.Select(x => x.Item1).ToList(), "*", arg => arg != -1);
            stackContainer.View.Children.Add(distancePicker);

            datePicker = new RegistrationPicker("I want to complete these...", dateValues.Select(x => x.Item1).ToList(), "*", arg => arg != -1);
            stackContainer.View.Children.Add(datePicker);

            pickers = new List<RegistrationPicker>
            {
                moneyPicker, distancePicker, datePicker
            };

            createButton = new CustomButton
            {
                Text = "Search Routes",
                Command = new Command(() =>
                {
                    GenerateRoutes();
                }),
            };

            stackContainer.View.Children.Add(createButton);

            StackLayout g = new StackLayout { Padding = 0, Spacing = 0, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.StartAndExpand };
            g.Children.Add(stackContainer);

            listView.Header = g;

            listView.IsPullToRefreshEnabled = false;

            listView.ItemTemplate = new DataTemplate(() =>
            {
                return new AssignmentOfferSummaryCell(null);
            });

            listView.GroupHeaderTemplate = new DataTemplate(() =>
            {
                return new GroupHeaderCell(false, false);
            });

            listView.ItemTapped += async (sender, e) => {
                listView.SelectedItem = null; // de-select
                AssignmentOfferSummaryModel tappedModel = (AssignmentOfferSummaryModel)e?.Item;

                // Only rows built by GenerateRoutes carry generated_survey_places, so other rows
                // ignore the tap.
                if(tappedModel.generated_survey_places.HasItems())
                {
                    await Navigation.PushAsync(new GeneratedRouteDetailsPage(tappedModel));
                }
            };

            if (!App.IsAndroid)
            {
                StackLayout s = new StackLayout { Padding = 0, Spacing = 0 };
                s.Children.Add(new ContentView
                {
                    Content = listView,
                    Padding = 0
                });
                Content = s;
            }
            else
            {
                listView.VerticalOptions = LayoutOptions.FillAndExpand;
                StackLayout s = new StackLayout { Padding = 0, Spacing = 0 };
                s.Children.Add(new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = 0,
                    Content = listView

                });
                Content = s;
            }

            listView.ItemsSource = new List<AssignmentOfferSummaryModel>();

            Appearing += async (sender, e) =>
            {
                // Reappearing, for example after returning from route details, reruns the search
                // only once every picker holds a value. This rebuilds the routes from current
                // data.
                if(pickers != null && !pickers.Select(x => (IValidation)x).ToList().Any(x => !x.IsValid()))
                {
                    GenerateRoutes();
                }
            };
        }

        /// <summary>
        /// Helper for above usage. Easier to code
        /// </summary>
        private class DistanceTracker
        {
            public string place_id { get; set; }
            public double distance { get; set; }
        }

        void GenerateRoutes()
        {
            // The controls are disabled first, and every exit path below calls EnableUI before
            // returning.
            DisableUI();

            if(pickers.Select(x => (IValidation)x).ToList().Any(x => !x.IsValid()))
            {
                notificator.Notify(ToastNotificationType.Error, "Error", "Please select an option for each dropdown.", TimeSpan.FromSeconds(6));
                listView.ItemsSource = null;
                EnableUI();
                return;
            }

            double selected_radius = distanceValues[distancePicker.picker.SelectedIndex].Item2; // miles
            double money_desired = moneyValues[moneyPicker.picker.SelectedIndex].Item2; // dollars
            DateTime one_at = dateValues[datePicker.picker.SelectedIndex].Item2; // start the route at
            // Index 1 is "Tomorrow", which is the only choice that sets enabled_at on the
            // generated routes.
            bool is_tomorrow = datePicker.picker.SelectedIndex == 1;

            IEnumerable<SurveyPlace> eligiblePlaces = new List<SurveyPlace>();

            // get our eligible places ahead of time
            Dictionary<string, int> claim_counts = new Dictionary<string, int>();
            // AsNotNull lets a missing survey list fall through as empty, which leads to the "not
            // enough stores" toast.
            foreach(SurveyModel model in (App.Surveys?.surveys).AsNotNull())
            {
                // start simple, only generate places for surveys that are claims
                if (model.is_claim_required && !model.is_request_required && !model.has_assignment_slots
                    && model.survey_places.HasItems())
                {
                    // let's build our counts now
                    // NOTE: The key here is that we DO include counts for surveys that cannot be assigned
                    // It doesn't make sense (in my opinion) to make routes for surveys where is_assigned = true
                    int active_limit = Math.Min(model.active_claim_limit, model.total_claim_limit);
                    int total_limit = Math.Max(model.active_claim_limit, model.total_claim_limit);

                    if (active_limit > 0) // first we check for > 0, meaning there's a limit set
                    {
                        // Add throws on a duplicate _id, so each survey is expected to appear once
                        // in App.Surveys.
                        claim_counts.Add(model._id, active_limit - model.survey_places.Count(x => x.place.is_assigned));
                    }
                    else if (active_limit == 0 && total_limit != 0) // else if the limit is set to 0 (but the total isn't)
                    {
                        claim_counts.Add(model._id, total_limit - model.survey_places.Count(x => x.place.is_assigned));
                    }
                    else // else... no limit.. can do as many as we want
                    {
                        claim_counts.Add(model._id, int.MaxValue);
                    }
                    eligiblePlaces = eligiblePlaces.Concat(model.survey_places);
                }
            }

            if (eligiblePlaces.HasItems())
            {
                // Only unassigned places with at least one assignment that is neither waitlisted
                // nor has a line can be routed.
                eligiblePlaces = eligiblePlaces.Where(y => y.place != null && !y.place.is_assigned && y.place.assignments_non_null.Any(z => !z.is_waitlisted && !z.has_line));
                // place.distance is in meters, so the radius in miles is converted before
                // comparing.
                eligiblePlaces = eligiblePlaces.Where(x => x.place.distance < Utilities.MilesToMeters(selected_radius));
                // A default of DateTime.MinValue marks a survey with no set start time. Surveys
                // that have one are skipped.
                eligiblePlaces = eligiblePlaces.Where(x => x.survey.start_default_datetime == DateTime.MinValue); // only display non time constrained offers

                // this is a scope limiter. It represents the entire pool of locations only for less slow queries. You can't query many hundreds of locations...of course there is a lot of places that are 10 say from one and 1000 miles away from another...but in this case we're just gonna trust there's enough in the 50 mile radius to make a group which makes practical sense for our use case
                eligiblePlaces = eligiblePlaces.OrderBy(x => x.place.distance).Take(50);

                // Do we want to do better? Yes we do. Here's an expensive way....

                List<Tuple<string, List<DistanceTracker>>> distanceTracking = new List<Tuple<string, List<DistanceTracker>>>();

                List<SurveyPlace> remainingPlaces = eligiblePlaces.ToList();

                // A route needs at least two places. A single eligible place yields the "no
                // routes" toast instead.
                if (remainingPlaces.Count > 1)
                {
                    for (int i = 0; i < remainingPlaces.Count; i++)
                    {
                        var sp = remainingPlaces[i];
                        for (int j = 0; j < remainingPlaces.Count; j++)
                        {
                            var by = remainingPlaces[j];
                            if(sp != by) // don't do the same one
                            {
                                // first we add our outer parameter place as needed
                                if (!distanceTracking.Any(x => x.Item1 == sp.place._id))
                                {
                                    distanceTracking.Add(new Tuple<string, List<DistanceTracker>>(sp.place._id, new List<DistanceTracker>()));
                                }

                                // now we add our inner
                                distanceTracking.First(x => x.Item1 == sp.place._id).Item2.Add(new DistanceTracker
                                {
                                    place_id = by.place._id,
                                    distance = PlaceModel.FlatEarth(sp.place.latitude, sp.place.longitude, by.place.latitude, by.place.longitude)
                                });
                            }
                        }
                    }

                    // Now we know all the places from one place (and has more efficient search path encoded)
                    // Now we can outer loop by the distance we're willing to travel and see the results
                    // But, we want to start from the closest and work to the outside...

                    // NOTE: Key to efficiency here is which direction this runs in. It's a bit confusing to me ATM, but it makes because of how the performance is impacted
                    // NOTE: The extra loop gives us the opportunity to get different "search origins" so we encounter more potential combinations (since there's hundreds of possible origin start points)
                    // NOTE: Consider the artificial example of 2 survey places, 0.25 miles apart. We would want to start with the start, if we are able to start with those queries
                    List<AssignmentOfferSummaryModel> models = new List<AssignmentOfferSummaryModel>();

                    // Each 5-mile step widens the cluster around every origin. With a 25-mile
                    // radius the passes are 5, 10, 15, 20 and 25. "Any Distance" is stored as 100,
                    // so it runs 20 passes, but places beyond 100 miles from the user were already
                    // dropped.
                    for (double distSeek = 5; distSeek <= selected_radius; distSeek += 5) // Increasing increments of 5 miles, starting from 5, to the desired distance radius
                    {
                        // Here we start iterating only the origins list
                        for (int j = 0; j < remainingPlaces.Count; j++)
                        {
                            var start = remainingPlaces[j];

                            if (claim_counts[start.survey._id] <= 0)
                            {
                                continue;
                            }

                            // Next, we go into our big tracker we just made and find the surveys that we care about, ordered in ascending distance (search space is reduced already to 50 in query above)
                            Tuple<string, List<DistanceTracker>> distanceTracker = distanceTracking.First(x => x.Item1 == start.place._id);

                            // Now, we filter out only the pins close to our start
                            var close = distanceTracker.Item2.Where(x => x.distance < Utilities.MilesToMeters(distSeek));

                            // And we build a list of places that only contains the close ones by .place._id
                            var closePlaces = remainingPlaces.Where(x => close.Any(y => y.place_id == x.place._id));
                            // Order by distance, efficient because we got them at O(n_min_squared) already to get the data
                            closePlaces = closePlaces.OrderBy(x => distanceTracker.Item2.First(y => y.place_id == x.place._id).distance);

                            // Now THIS is the part we need a defined pool of potential locations for, and why we just filtered to the closest 50 locations first
                            // Using our search space of our 50 closest locations, the slow inner loop is minimized somewhat
                            foreach(var survey_id in closePlaces.Select(x => x.survey._id).Distinct())
                            {
                                // if we have more space, take the closest places
                                if (claim_counts[survey_id] < int.MaxValue)
                                {
                                    int remaining = claim_counts[survey_id] - (survey_id == start.survey._id ? 1 : 0);
                                    var thisSurveyCloseSurveyPlaces = closePlaces.Where(x => x.survey._id == survey_id);

                                    // closePlaces is already ordered by distance from start, so
                                    // Take keeps the nearest allowed places for this survey. The
                                    // rest are removed from the pool.
                                    var surveyPlaces = thisSurveyCloseSurveyPlaces.Take(Math.Max(0, remaining));
                                    var excluded = thisSurveyCloseSurveyPlaces.Except(surveyPlaces);
                                    closePlaces = closePlaces.Except(excluded);
                                }
                                // otherwise continue forever until we have enough
                            }

                            // Now, we see how far we've got, keeping in mind we have to get back from our farthest place (nowhere that would be worth it for a driver, so fair game)
                            if (closePlaces.Sum(x => x.survey.reward_cents) / 100.0 + start.survey.reward_cents / 100.0 > money_desired)
                            {
                                // We have enough, to bring up our route list...!
                                // But our number of stops is our inner loop, so we need to make sure to bring it to the single place where it's doable
                                while(closePlaces.Any() && closePlaces.Take(closePlaces.Count() - 1).Sum(x => x.survey.reward_cents) / 100.0 + start.survey.reward_cents / 100.0 > money_desired)
                                {
                                    closePlaces = closePlaces.Take(closePlaces.Count() - 1);
                                }

                                var genPlaces = new List<SurveyPlace> { start }.Concat(closePlaces);

                                // This marks the shared SurveyPlace objects themselves, so the
                                // flag stays on them after this page is left.
                                genPlaces.ForEach(x => x.is_auto_generated_offer = true);
                                models.Add(new AssignmentOfferSummaryModel
                                 {
                                     generated_survey_places = genPlaces.ToList(),
                                     survey_places = genPlaces.Select(x => new OfferSummarySurveyPlace
                                     {
                                         survey_id = x.survey?._id,
                                         place_id = x.place?._id,
                                         assignment_slot_id = x.assignment_slot?._id,
                                     }).ToList(),
                                     amount = genPlaces.Sum(x => x.survey.reward_cents / 100.0),
                                     available_count = genPlaces.Count(),
                                     latitude = genPlaces.Average(x => x.place.latitude),
                                     longitude = genPlaces.Average(x => x.place.longitude),
                                     message = "Generated Route",
                                     enabled_at = is_tomorrow ? (DateTime?)one_at : null,
                                     estimate = new OfferEstimate
                                     {
                                         estimated_visit_time = TimeSpan.FromMinutes(genPlaces.Sum(x => x.survey.survey_time)),
                                     },
                                     hide_distance = true
                                 });

                                foreach (var gp in genPlaces)
                                {
                                    claim_counts[gp.survey._id]--;
                                }

                                // We remove the places we use that we no longer need
                                remainingPlaces = remainingPlaces.Except(genPlaces).ToList();

                                // Now let's start this loop over with a new start point
                                // This allows all locations to have possibility now, as opposed to just creating ones from the same point
                                // (NOTE: We infinitely decrease the search space with this, so this loop is finite!)
                                j = -1;
                            }
                        }
                    }

                    TrackingHelper.TrackEvent("RouteCreation", "Routes", "Created", extras: null, number: models.Count);

                    if (models.Count == 0)
                    {
                        notificator.Notify(ToastNotificationType.Warning, "Route Generation", "There were no routes found with the given constraints. Please adjust the search parameters and try again.", TimeSpan.FromSeconds(6));
                    }

                    // Generated models never set distance, so this ordering relies on whatever
                    // that property yields for them.
                    models = models.OrderBy(x => x.distance).ToList();

                    listView.ItemsSource = models;
                }
                else
                {
                    notificator.Notify(ToastNotificationType.Warning, "Route Generation", "There were no routes found with the given constraints. Please adjust the search parameters and try again.", TimeSpan.FromSeconds(6));
                    listView.ItemsSource = null;
                }

                EnableUI();
                return;
            }

            notificator.Notify(ToastNotificationType.Warning, "Route Generation", "It appears there are not enough available stores to generate routes.", TimeSpan.FromSeconds(6));
            listView.ItemsSource = null;
            EnableUI();
        }

        void DisableUI()
        {
            createButton.IsEnabled = false;
            datePicker.IsEnabled = false;
            moneyPicker.IsEnabled = false;
            distancePicker.IsEnabled = false;
            listView.IsRefreshing = true;
            listView.IsEnabled = false;
        }

        void EnableUI()
        {
            createButton.IsEnabled = true;
            datePicker.IsEnabled = true;
            moneyPicker.IsEnabled = true;
            distancePicker.IsEnabled = true;
            listView.IsRefreshing = false;
            listView.IsEnabled = true;
        }
    }
}
