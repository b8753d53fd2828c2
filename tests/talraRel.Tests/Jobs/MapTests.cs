using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Finding work on the map and in the store lists: the app's map renderer draws the stores'
    /// pins, a moved map discovers the projects there, recommended and requested stores.
    /// </summary>
    [Collection("Backend")]
    public class MapTests
    {
        readonly BackendFixture backend;

        public MapTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>A phone logged in on the Projects tab, the seed's expired-assignments notice closed.</summary>
        AppFixture Home()
        {
            var app = AppFixture.Launch(backend);
            app.LogIn();
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            app.WaitFor(s => !s.Contains("alert \"Expired Assignments\"") && s.Contains("row: Store Front Photos"));
            return app;
        }

        [Fact]
        public void MapShowsTheStorePinsAndDiscoversProjectsWhereItIsMoved()
        {
            using var app = Home();
            app.Do("tap Map");
            string map = app.WaitFor("pin: Bolt Hardware #31 | 600 N Michigan Ave, Chicago, IL 60611");
            Assert.Contains("pin: Lakeview Pharmacy #9", map);
            Assert.DoesNotContain("Harbor Foods #57", map);
            app.Do("pan 43.04 -87.906");
            app.Do("tap Search this area");
            app.WaitFor("pin: Harbor Foods #57 | 400 N Water St, Milwaukee, WI 53202");
            app.Do("tap my location");
            app.WaitFor("map (41.8781,-87.6298) zoom 11.5");
            app.Do("tap Harbor Foods #57");
            app.WaitFor("row: Seasonal Aisle Reset | $25.00 | Harbor Foods #57");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void MapOffersNoSearchCloseToTheLoadedArea()
        {
            using var app = Home();
            app.Do("tap Map");
            app.WaitFor("pin: Bolt Hardware #31");
            app.Do("pan 41.95 -87.65");
            string map = app.WaitFor("label It doesn't appear that anything is currently available in this area.");
            Assert.DoesNotContain("Search this area", map);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void DiscoveryFindingNothingKeepsThePinsShown()
        {
            using var app = Home();
            app.Do("tap Map");
            app.WaitFor("pin: Bolt Hardware #31");
            app.Do("pan 44.9778 -93.265");
            app.Do("tap Search this area");
            string map = app.WaitFor(s => !s.Contains("Searching..."));
            Assert.Contains("pin: Bolt Hardware #31", map);
            Assert.Empty(app.Crashes);
        }

        /// <summary>
        /// The Projects tab's "Recommended Jobs" opens the recommended stores; a request of one
        /// offers the other recommended stores nearby, requested together; "Requested Jobs" then
        /// lists both. A user of its own, so the requests stay out of the other tests.
        /// </summary>
        [Fact]
        public void RecommendedStoreIsRequestedWithTheOnesNearbyAndListedAsRequested()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn("finder@example.com");
            app.WaitFor("row: Recommended Jobs");
            app.Do("tap Recommended Jobs");
            app.WaitFor("row: Recommended Jobs | $10.00 | Westloop Market #5");
            app.Do("tap Westloop Market #5");
            app.WaitFor("label Request  (tap)");
            app.Do("tap Request");
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 3 days]");
            app.Do("choose Within 3 days");
            app.WaitFor("label These stores are near Westloop Market #5. Request them too?");
            app.Do("choose Request");
            app.WaitFor("Assignment Requested]");
            app.Do("choose Continue");
            app.Do("tap Close");
            app.Do("back");
            app.WaitFor("row: Requested Jobs");
            app.Do("tap Requested Jobs");
            string requested = app.WaitFor(s => s.Contains("(RequestedSurveyPlacesPage)") && s.Contains("row: Recommended Jobs"));
            Assert.Matches("Westloop Market #5 .*\\| Requested \\| \\(Pending approval\\)", requested);
            Assert.Matches("Riverside Grocer #21 .*\\| Requested \\| \\(Pending approval\\)", requested);
            Assert.Empty(app.Crashes);
        }
    }
}
