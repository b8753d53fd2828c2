/*
 * Covers finding, requesting and managing work in two ways: app-driven tests and direct model
 * checks. The app-driven tests start from Home, which launches and logs in, clears the
 * expired-assignments alert and waits for the Projects list. From there they tap through the menu,
 * offers, clusters, stores and their action sheets, sometimes moving the phone first, and they
 * assert on toasts, sheets and rows. The remaining tests build SurveyModel, PlaceModel and
 * AssignmentStatusModel objects directly and check which per-store actions the helpers report as
 * available. One of these tests changes the static App.Position, then restores it.
 */
using System;
using System.Collections.Generic;
using talraRel;
using talraRel.Helpers.SurveyPlaceActions;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Finding, requesting and managing work: the menu, the home tabs, projects, stores, the
    /// per-store actions, offers and routes, driven from MainActivity against stubs/Server.
    /// </summary>
    [Collection("Backend")]
    public class WorkTests
    {
        readonly BackendFixture backend;

        public WorkTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>A phone logged in on the Projects tab, the seed's expired-assignments notice closed.</summary>
        internal static AppFixture Home(BackendFixture backend)
        {
            var app = AppFixture.Launch(backend);
            app.LogIn();
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            // Waits until the alert is gone and the first project row shows, so callers start from
            // a settled Projects list.
            app.WaitFor(s => !s.Contains("alert \"Expired Assignments\"") && s.Contains("row: Store Front Photos"));
            return app;
        }

        AppFixture Home() => Home(backend);

        [Fact]
        public void MenuShowsTheOffersBadgeAndOpensItsPages()
        {
            using var app = Home();
            app.Do("tap Menu");
            string menu = app.WaitFor("== Menu ==");
            // The badge is the button rendered on the next, indented line under the offers row;
            // [2] is the count shown there.
            Assert.Contains("row: SPECIAL OFFERS" + Environment.NewLine + "        button [2]", menu);
            Assert.Contains("row: ARCHIVED PROJECTS", menu);
            app.Do("tap LEARNING CENTER");
            app.WaitFor("There are 0 new guides available.");
            app.Do("tap Menu");
            app.Do("tap ARCHIVED PROJECTS");
            app.WaitFor("SELECT A PROJECT BELOW TO UN-ARCHIVE");
            app.Do("tap Menu");
            // The row: prefix selects the menu row, not other text containing PROJECTS.
            app.Do("tap row: PROJECTS");
            app.WaitFor("tabs: Assigned | Requested | [Available]");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void SpecialOfferIsAcceptedAndItsVisitConfirmedFromThePush()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap SPECIAL OFFERS");
            app.WaitFor("group: OFFERED ROUTES");
            app.Do("tap Special offer: audit the endcap at Northside Drug for a bonus.");
            string offer = app.WaitFor("row: Endcap Display Audit | $15.00 | Northside Drug #4471");
            // The offer row must be on the offer page itself, not on the list left behind.
            Assert.Contains("(AssignmentOfferPage)", offer);
            app.Do("tap ACCEPT ALL");
            app.WaitFor("alert \"Accept Offer?\"");
            app.Do("choose Accept");
            app.WaitFor("toast Success: Offer Accepted");
            app.WaitFor("alert \"Offer Accepted!\"");
            app.Do("choose Okay");

            // Simulates a push notification of the confirmation type with a batch id and message;
            // tapping the notification opens the confirmation page for that batch.
            app.Do("push type=ConfirmAtRiskAssignments confirmation_batch_id=65a1f0c2b3d4e5f60a000001 confirmation_message=\"Please confirm your visits\"");
            app.WaitFor("notification [Upcoming Assignments] Please confirm your visits");
            app.Do("tap Upcoming Assignments");
            app.WaitFor("(AtRiskConfirmationPage)");
            app.WaitFor("row: Endcap Display Audit | $15.00 | Northside Drug #4471");
            app.Do("tap Northside Drug #4471");
            app.Do("choose Confirm Assignment");
            app.WaitFor("toast Info: Assignment Confirmation - Thanks! 1 assignment confirmed.");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void RequestClusterIsRequestedWholeAndItsStoresAssigned()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap SPECIAL OFFERS");
            app.WaitFor("group: REQUESTING ROUTES");
            app.Do("tap Two cereal shelf checks close together near the Loop.");
            string cluster = app.WaitFor("ASSIGNMENTS (2)");
            // The cluster page shows the driving estimate between its two stores before anything
            // is requested.
            Assert.Contains("Est. Driving Time: 0 h 1 min (between stores)", cluster);
            app.Do("tap REQUEST ALL");
            app.Do("choose Request");
            app.WaitFor("toast Success: Offer Successfully Requested");
            app.Do("choose Okay");
            app.Do("tap Assigned");
            // After the cluster request, both stores appear as assigned rows.
            string assigned = app.WaitFor("row: Breakfast Cereal Shelf Check | $15.00 | Union Foods #208");
            Assert.Contains("row: Breakfast Cereal Shelf Check | $15.00 | Northside Drug #4471", assigned);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void StoreIsRequestedWithADeadlineAndTheRequestRemoved()
        {
            using var app = Home();
            // The project that needs a request is in Milwaukee; Refresh asks for the projects around the new position.
            app.Do("location 43.0389 -87.9065");
            app.Do("tap Refresh");
            app.WaitFor("row: Seasonal Aisle Reset");
            app.Do("tap Seasonal Aisle Reset");
            app.WaitFor("This project requires you to claim stores.");
            app.Do("tap Close");
            // Waits for the project notice to close before tapping a store under it.
            app.WaitFor(s => !s.Contains("This project requires you"));
            app.Do("tap Harbor Foods #57");
            app.WaitFor("label Request  (tap)");
            app.Do("tap Request");
            // Requesting asks for a completion deadline; the sheet lists exactly these two
            // choices.
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 2 days] [Within 5 days]");
            app.Do("choose Within 5 days");
            string requested = app.WaitFor("label (Pending approval)");
            Assert.Contains("toast Info: Assignment Requested", requested);
            // Two backs return from the store page and the project to the home tabs.
            app.Do("back");
            app.Do("back");
            app.Do("tap Requested");
            app.WaitFor("group: OPEN REQUESTS (1)");
            // Coming back to the tabs repeats the seed's expired-assignments notice.
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            app.Do("tap Harbor Foods #57");
            app.WaitFor("label Remove Request  (tap)");
            app.Do("tap Remove Request");
            app.WaitFor("alert \"Remove Request\"");
            app.Do("choose Yes");
            app.WaitFor("successfully removed");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AssignedStoreGetsItsDeadlineExtended()
        {
            using var app = Home();
            app.Do("tap Assigned");
            app.WaitFor("row: Breakfast Cereal Shelf Check | $15.00 | Maple Street Grocer #112");
            app.Do("tap Maple Street Grocer #112");
            app.WaitFor("label Extend Deadline  (tap)");
            app.Do("tap Extend Deadline");
            // The extension sheet offers only 1 day.
            app.WaitFor("sheet \"Please select the extension time you would like to request.\": [1 day]");
            app.Do("choose 1 day");
            app.WaitFor("toast Success: Extension Approved");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void StoreIsClaimedFromTheProjectsStoreList()
        {
            using var app = Home();
            app.Do("location 43.0389 -87.9065");
            app.Do("tap Refresh");
            app.WaitFor("row: Seasonal Aisle Reset");
            // The claim-required project is reached under Store Front Photos, whose list at this
            // position includes the Milwaukee-area store.
            app.Do("tap Store Front Photos");
            app.WaitFor("row: Lakefront Pharmacy #12");
            app.Do("tap Lakefront Pharmacy #12");
            app.WaitFor("label Claim  (tap)");
            app.Do("tap Claim");
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 1 day]");
            app.Do("choose Within 1 day");
            app.WaitFor("toast Success: Store Claimed");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void PreviewFromTheActionSheetShowsTheProjectAndItsBadge()
        {
            using var app = Home();
            app.Do("tap Endcap Display Audit");
            app.WaitFor("This project requires you to request stores.");
            app.Do("tap Close");
            app.WaitFor(s => !s.Contains("This project requires you") && s.Contains("row: Northside Drug #4471"));
            app.Do("tap Northside Drug #4471");
            app.WaitFor("label Preview  (tap)");
            app.Do("tap Preview");
            string preview = app.WaitFor("label Endcap Display Audit - Northside Drug #4471");
            Assert.Contains("row: Is the seasonal endcap set up?", preview);
            app.Do("tap Authorization");
            // The badge opens an alert dialog with Dismiss and Share buttons.
            app.WaitFor("dialog AlertDialog [Dismiss | Share]");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void StartFarFromTheStoreOpensTheLocationHelp()
        {
            using var app = Home();
            app.Do("location 43.0389 -87.9065");
            app.OpenAssigned("row: Breakfast Cereal Shelf Check | $15.00 | Maple Street Grocer #112");
            app.Do("tap Maple Street Grocer #112");
            app.WaitFor("label Start  (tap)");
            app.Do("tap Start");
            app.WaitFor("It appears that you are not close to this store.");
            app.Do("choose Continue");
            app.WaitFor("(LocationBlockedHelpPage)");
            // The help page shows the distance from the moved position to the store as 81.0 mi.
            app.WaitFor("label 81.0 mi");
            app.Do("tap Start Anyway");
            // Start Anyway asks for a reason before the survey may start.
            app.WaitFor("label Please explain reasons for inaccurate location.");
            app.Do("type Please explain reasons for inaccurate location. = The phone shows the wrong city");
            app.Do("tap Start");
            app.WaitFor("(ResponsePage_Linear)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void FilterPageSwitchesToTheStoreView()
        {
            using var app = Home();
            // The filter button is found by its image name.
            app.Do("tap filter.png");
            app.WaitFor("(ProjectFilterPage)");
            app.Do("tap Store");
            app.Do("tap APPLY FILTERS");
            string stores = app.WaitFor("row: Bolt Hardware #31 | $12.00 | 1 Job Available!");
            Assert.Contains("row: Lakeview Pharmacy #9 | $8.00 | 1 Job Available!", stores);
            // One store, one row: both projects of Union Foods #208.
            Assert.Contains("row: Union Foods #208 | $23.00 | 2 Jobs Available!", stores);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void MapShowsTheNearbyStores()
        {
            using var app = Home();
            app.Do("tap Map");
            // Passes once the map page renders without a crash.
            string map = app.WaitFor("(MapPage)");
            Assert.Empty(app.Crashes);
        }

        [Theory]
        [InlineData(1, false, "Store Claimed")]
        [InlineData(2, false, "Claim Requested")]
        [InlineData(1, true, "Assignment Requested")]
        [InlineData(2, true, "Added to Wait List")]
        [InlineData(0, true, "Request Unsuccessful")]
        public void PlaceInLineDecidesTheRequestOutcome(int placeInLine, bool requestRequired, string title)
        {
            // response_title follows both inputs: with a request required, place 1 is Assignment
            // Requested, 2 is Added to Wait List, 0 is Request Unsuccessful; without one, place 1
            // is Store Claimed and 2 is Claim Requested.
            var status = new AssignmentStatusModel { place_in_line = placeInLine, is_request_required = requestRequired };
            Assert.Equal(title, status.response_title);
            // Only a place after the first counts as wait-listed.
            Assert.Equal(placeInLine > 1, status.is_waitlisted);
        }

        [Theory]
        [InlineData(null, false, true)]
        [InlineData(SurveyModel.VisitTimeConstraint.TYPE_NOT_ALLOWED, false, false)]
        [InlineData(null, true, false)]
        [InlineData(SurveyModel.VisitTimeConstraint.TYPE_BLOCK_WHOLE_DAY, false, false)]
        public void VisitTimeWindowsAllowOrBlockTheStart(string type, bool otherDayOnly, bool allowed)
        {
            // DayOfWeek names, such as Monday, are what the today window's day is matched against.
            string today = DateTime.Now.DayOfWeek.ToString();
            var survey = new SurveyModel
            {
                is_blocking_visit_times = true,
                visit_time_constraints = new List<SurveyModel.VisitTimeConstraint>
                {
                    new SurveyModel.VisitTimeConstraint { day = "everyday", startTime = TimeSpan.Zero, endTime = new TimeSpan(23, 59, 59), type = type },
                    // A window for today replaces the everyday ones; one that can't hold now closes the day.
                    otherDayOnly ? new SurveyModel.VisitTimeConstraint { day = today, startTime = TimeSpan.Zero, endTime = TimeSpan.Zero } : null,
                }.FindAll(x => x != null),
            };
            Assert.Equal(allowed, survey.is_in_time_window);
            // Gives the action a store holding one assigned assignment to judge.
            var surveyPlace = new SurveyPlace { survey = survey, place = new PlaceModel { _id = "p", assignments = new List<AssignmentModel> { new AssignmentModel { status = "assigned" } } } };
            // The disabled-start action must be available exactly when the time window refuses the
            // start.
            Assert.Equal(!allowed, new ActionStartDisabledTimeWindow().IsActionAvailable(surveyPlace));
        }

        [Fact]
        public void WaitListedRequestIsRefusedWithItsReason()
        {
            var waiting = new SurveyPlace
            {
                survey = new SurveyModel { is_claim_required = true, is_request_required = true },
                place = new PlaceModel { _id = "p", assignments = new List<AssignmentModel> { new AssignmentModel { status = "requested", is_waitlisted = true, line_count = 2 } } },
            };
            var inLine = new ActionRequestDisabledInLine();
            // A requested, wait-listed assignment shows the disabled Requested action, and the
            // plain Request action is hidden.
            Assert.True(inLine.IsActionAvailable(waiting));
            Assert.Equal("Requested", inLine.action_title);
            Assert.False(new ActionRequest().IsActionAvailable(waiting));
        }

        [Fact]
        public void StartIsRefusedFartherThanTwoKilometresFromTheStore()
        {
            var assigned = new SurveyPlace
            {
                survey = new SurveyModel { is_claim_required = true, is_nearby_required = true },
                place = new PlaceModel { _id = "p", latitude = 41.8857, longitude = -87.6338, assignments = new List<AssignmentModel> { new AssignmentModel { status = "assigned" } } },
            };
            var notInRadius = new ActionStartDisabledNotInRadius();
            // App.Position is static, so it is saved here and restored in finally for the tests
            // that follow.
            Position before = App.Position;
            try
            {
                // About 0.85 km north and 0.33 km east of the store, roughly 0.9 km away, so the
                // not-in-radius action stays unavailable.
                App.Position = new Position { Latitude = 41.8781, Longitude = -87.6298 };
                Assert.False(notInRadius.IsActionAvailable(assigned));
                // Same longitude, 0.0243 degrees of latitude north, about 2.7 km from the store,
                // so the not-in-radius action applies.
                App.Position = new Position { Latitude = 41.9100, Longitude = -87.6338 };
                Assert.True(notInRadius.IsActionAvailable(assigned));
            }
            finally
            {
                App.Position = before;
            }
        }
    }
}
