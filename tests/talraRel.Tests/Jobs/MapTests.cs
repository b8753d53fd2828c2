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
    }
}
