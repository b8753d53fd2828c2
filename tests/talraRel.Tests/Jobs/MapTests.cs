using System;
using System.IO;
using System.Threading;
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
        // Where the seed's recommended, requested and guide stores are, away from the other tests' stores.
        const string Madison = "43.0731 -89.4012";

        readonly BackendFixture backend;

        public MapTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>A phone logged in on the Projects tab, the seed's expired-assignments notice closed.</summary>
        AppFixture Home() => WorkTests.Home(backend);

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
            app.WaitFor("row: Store Front Photos");
            app.Do("location " + Madison);
            app.Do("tap Refresh");
            app.WaitFor("row: Requested Jobs");
            app.Do("tap Recommended Jobs");
            app.WaitFor("row: Recommended Jobs | $10.00 | Capitol Square Market #5");
            app.Do("tap Capitol Square Market #5");
            app.WaitFor("label Request  (tap)");
            app.Do("tap Request");
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 3 days]");
            app.Do("choose Within 3 days");
            app.WaitFor("label These stores are near Capitol Square Market #5. Request them too?");
            app.Do("choose Request");
            app.WaitFor("Assignment Requested]");
            app.Do("choose Continue");
            app.Do("tap Close");
            app.Do("back");
            app.WaitFor("row: Requested Jobs");
            app.Do("tap Requested Jobs");
            string requested = app.WaitFor(s => s.Contains("(RequestedSurveyPlacesPage)") && s.Contains("row: Recommended Jobs"));
            Assert.Matches("Capitol Square Market #5 .*\\| Requested \\| \\(Pending approval\\)", requested);
            Assert.Matches("Monona Grocer #21 .*\\| Requested \\| \\(Pending approval\\)", requested);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ArchivedProjectIsUnarchivedFromTheMenu()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn("finder@example.com");
            app.WaitFor("row: Endcap Display Audit");
            app.Do("hold Endcap Display Audit = Archive");
            app.WaitFor("alert \"Warning\": Are you sure you want to archive \"Endcap Display Audit\"?");
            app.Do("choose Yes");
            app.WaitFor(s => !s.Contains("row: Endcap Display Audit") && s.Contains("row: Store Front Photos"));
            // The app does not wait for its archive request; the list is asked for once the server has it.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (backend.Db.Lock)
                    return global::Server.Account.Has(backend.Db.UserByEmail("finder@example.com"), "archived", "65a1f0c2b3d4e5f602000002");
            }, TimeSpan.FromSeconds(30)));
            app.Do("tap Menu");
            app.Do("tap ARCHIVED PROJECTS");
            app.WaitFor("Endcap Display Audit");
            app.Do("tap Endcap Display Audit");
            app.WaitFor("alert \"Un-Archive Item?\"");
            app.Do("choose Yes");
            string page = app.WaitFor("toast Success: Item Un-Archived");
            Assert.DoesNotContain("row: Endcap Display Audit", page);
            Assert.Empty(app.Crashes);
        }

        /// <summary>
        /// Favourites are offered once an earlier updates check brought the server's default app
        /// settings (persisted on the phone); the favourite is taken back at the end.
        /// </summary>
        [Fact]
        public void StoreIsMadeAFavouriteFromItsPlaceTabAndTakenBack()
        {
            string phone = Path.Combine(backend.Folder, "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(phone);
            File.WriteAllText(Path.Combine(phone, "settings.json"), "{ \"enable_favorite_stores_key\": \"True\" }");
            using var app = AppFixture.Launch(backend, phone);
            app.LogIn("finder@example.com");
            app.WaitFor("row: Store Front Photos");
            app.Do("tap Store Front Photos");
            app.WaitFor("row: Union Foods #208");
            app.Do("tap Union Foods #208");
            app.WaitFor("label Place  (tap)");
            app.Do("tap Place");
            app.WaitFor("label (Tap to add in favorites)");
            app.Do("tap (Tap to add in favorites)");
            Assert.Contains("toast Success: Favorites", app.WaitFor("label (Tap to remove from favorites)"));
            app.Do("tap (Tap to remove from favorites)");
            app.WaitFor("label (Tap to add in favorites)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void LearningCenterGuideIsReadFromTheMenu()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn("finder@example.com");
            app.WaitFor("row: Store Front Photos");
            // The guide's store is in Madison; Refresh asks for what is around the new position.
            app.Do("location " + Madison);
            app.Do("tap Refresh");
            app.WaitFor("row: Requested Jobs");
            app.Do("tap Menu");
            app.Do("tap LEARNING CENTER");
            app.WaitFor("label There is 1 new guide available.");
            app.Do("tap Store Visit Basics");
            app.WaitFor("== Message == (MessagePage)");
            app.Do("back");
            app.WaitFor("label There are 0 new guides available.");
            Assert.Empty(app.Crashes);
        }
    }
}
