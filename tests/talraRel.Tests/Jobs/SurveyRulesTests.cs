using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Survey.TransitionLogic;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Which steps and questions a visit shows, decided by the survey's rules (native RuleSet or
    /// scripts run by the app's JavaScript engine), and the warnings before a visit starts.
    /// </summary>
    [Collection("Backend")]
    public class SurveyRulesTests
    {
        // The seed's Loop Mart stores in Springfield, IL, all assigned to rules@example.com.
        const string LoopMart = "39.7853 -89.6516";
        const string User = "rules@example.com";
        const string CoolerSurvey = "65a1f0c2b3d4e5a502000001";

        readonly BackendFixture backend;

        public SurveyRulesTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        AppFixture Open(string store, string position = LoopMart)
        {
            var app = AppFixture.Launch(backend);
            app.LogIn(User);
            app.Do("location " + position);
            app.OpenAssigned(store);
            app.Do("tap " + store);
            app.WaitFor("label Start  (tap)");
            app.Do("tap Start");
            return app;
        }

        static bool Shown(AppFixture app, string text)
        {
            try { app.WaitFor(s => s.Contains(text) || s.Contains("== Coolers =="), 3); return true; }
            catch (System.TimeoutException) { return false; }
        }

        [Fact]
        public void AnswersAndTheStoreDecideTheStepsTheQuestionsTheirTextAndTheReward()
        {
            using var app = Open("Loop Mart #5");
            // The store's format attribute shows Express Lanes; Coolers waits for an answer.
            string steps = app.WaitFor("row: EXPRESS LANES | STATUS: NOT STARTED");
            Assert.Contains("row: ENTRY | STATUS: NOT STARTED | 1 ITEM REMAINING", steps);
            Assert.DoesNotContain("COOLERS", steps);
            app.Do("tap ENTRY");
            app.WaitFor("label 1. Does the store have coolers? (Required)");
            app.Do("tap Yes");
            app.WaitFor("label 2. How many cooler doors are there? (Required)");
            app.Do("type How many cooler doors = 5");
            app.Do("tap DONE");
            // The list of steps refreshes at most every 2 s: a refresh asked for sooner is
            // dropped, so the step is opened and left again until the list has refreshed (a
            // refresh in time opens the next step, Coolers, by itself).
            for (int tries = 0; tries < 5 && !Shown(app, "row: COOLERS"); tries++)
            {
                app.Do("tap ENTRY");
                app.WaitFor("(SectionPage)");
                app.Do("back");
            }
            if (app.Read().Contains("== Coolers =="))
                app.Do("back");
            steps = app.WaitFor("row: COOLERS | STATUS: NOT STARTED | 1 ITEM REMAINING");
            Assert.Contains("row: ENTRY | STATUS: COMPLETE", steps);
            // More than 3 doors adds the $2.00 dynamic reward to the $10.00 base.
            app.WaitFor("label Estimated Payment: $12.00");
            app.Do("tap COOLERS");
            // The description's [answer.cooler_count] shim is replaced with the answer.
            app.WaitFor("web Check all 5 doors.");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnInventoryStepListsTheItemsItsScriptedFilterChooses()
        {
            using var app = Open("Loop Mart #11");
            app.WaitFor("row: DRINKS");
            app.Do("tap DRINKS");
            // Nothing answered yet: the filter's script picks the still water alone.
            string list = app.WaitFor("row: Still Water 1L");
            Assert.DoesNotContain("Cola 2L", list);
            Assert.DoesNotContain("Oat Crunch", list);
            // Coolers: the cola and the lemonade in place of the water; none again: the water alone, as at first.
            app.Do("back");
            AnswerCoolers(app, "Yes", "row: DRINKS | STATUS: NOT STARTED | 2 ITEMS REMAINING");
            app.Do("tap DRINKS");
            list = app.WaitFor("row: Lemonade 1L");
            Assert.Contains("row: Cola 2L", list);
            Assert.DoesNotContain("Still Water", list);
            // An item opens its page, and its answer is kept.
            app.Do("tap Lemonade 1L");
            app.WaitFor("label How many are on the shelf? (Required)");
            app.Do("type Enter text here = 6");
            app.Do("tap DONE");
            app.WaitFor("(InventoryPage)");
            app.Do("tap Lemonade 1L");
            app.WaitFor("entry \"Enter text here\": 6");
            app.Do("tap DONE");
            app.WaitFor("(InventoryPage)");
            app.Do("back");
            AnswerCoolers(app, "No", "row: DRINKS | STATUS: NOT STARTED | 1 ITEM REMAINING");
            Assert.Empty(app.Crashes);
        }

        /// <summary>The entry step answered, then opened and left until the list of steps (refreshed at most every 2 s) shows the row.</summary>
        static void AnswerCoolers(AppFixture app, string choice, string row)
        {
            app.Do("tap ENTRY");
            app.WaitFor("label 1. Does the store have coolers? (Required)");
            app.Do("tap " + choice);
            app.Do("tap DONE");
            for (int tries = 0; tries < 5 && !Shown(app, row); tries++)
            {
                if (!app.Read().Contains("(ResponsePage)"))
                {
                    app.Do("back");
                    continue;
                }
                app.Do("tap ENTRY");
                app.WaitFor("(SectionPage)");
                app.Do("back");
            }
            app.WaitFor(row);
        }

        [Fact]
        public void AClosedStoreDisqualifiesALinearVisit()
        {
            using var app = Open("Loop Mart #6");
            app.WaitFor("label 1. Is the store open?");
            app.Do("tap Closed");
            app.Do("tap NEXT");
            string end = app.WaitFor("label That was your final question");
            Assert.Contains("Unfortunately, you're not eligible for this payment.", end);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnOldAppVersionAndATimeOutsideTheWindowWarnBeforeTheStart()
        {
            using var app = Open("Loop Mart #7");
            string warning = app.WaitFor("alert \"Warning\"");
            Assert.Contains("requires a minimum app version of v99.0", warning);
            Assert.Contains("outside it's specified time window. This may lead to a response invalidation.", warning);
            Assert.Contains("Do you want to start this assignment anyway? [Okay] [Cancel]", warning);
            app.Do("choose Okay");
            app.WaitFor("(ResponsePage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AStaleFixIsRefreshedBeforeTheDistanceCheck()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn(User);
            app.Do("location " + LoopMart);
            app.OpenAssigned("Loop Mart #12");
            // The last fix, 10 minutes old, is in Milwaukee; the start waits for a new one.
            app.Do("location 43.0389 -87.9065 old 10");
            app.Do("tap Loop Mart #12");
            app.WaitFor("label Start  (tap)");
            app.Do("tap Start");
            app.WaitFor("(AssignmentsPage) busy");
            app.Do("location 39.7875 -89.6520");
            string shown = app.WaitFor("(ResponsePage)");
            Assert.DoesNotContain("not close to this store", shown);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnExpiredAssignmentTimerBlocksTheStart()
        {
            using var app = Open("Loop Mart #8");
            string warning = app.WaitFor("alert \"Warning\"");
            Assert.Contains("assignment timer that has expired", warning);
            // A blocking warning leaves the time window out.
            Assert.DoesNotContain("time window", warning);
            Assert.Contains("You are unable to start this assignment at this time.", warning);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ARevisionPushRestoresThePastVisitAndOpensItForChanges()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn();
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            // The seed user's approved Store Front Photos visit at Lakeview Pharmacy #9.
            app.Do("push response_id=65a1f0c2b3d4e5f609000001");
            app.WaitFor("notification [Previous Assignment Available]");
            app.Do("tap A previous assignment is available for revision");
            // Restored, the visit is announced on the page with a link to it.
            app.WaitFor("label A recent assignment requires changes.  (tap)");
            app.Do("tap Tap here to view it now.");
            app.WaitFor("label Store Front Photos - Lakeview Pharmacy #9");
            app.WaitFor("You are modifying a previous assignment.");
            Assert.Empty(app.Crashes);
        }

        /// <summary>What the app archived to S3 for a visit of the survey at the place (the newest copy).</summary>
        JObject Archived(string survey, string place)
        {
            string user = Path.Combine(backend.DataFile + ".s3", "seltalorbucket", "65a1f0c2b3d4e5a501000001");
            var files = Directory.Exists(user) ? Directory.GetFiles(user, $"s-{survey}_p-{place}_talraRel.ResponseModel", SearchOption.AllDirectories) : new string[0];
            return files.Length == 0 ? null : JObject.Parse(File.ReadAllText(files.Max()));
        }

        [Fact]
        public void ADeletedVisitLeavesTheUploadListAndIsArchivedToS3()
        {
            using var app = Open("Loop Mart #9");
            app.WaitFor("row: ENTRY | STATUS: NOT STARTED");
            app.Do("back");
            app.Do("tap Menu");
            app.WaitFor("row: UPLOAD ASSIGNMENTS");
            app.Do("tap UPLOAD ASSIGNMENTS");
            app.WaitFor("AVAILABLE UPLOADS (1)");
            app.Do("tap Info");
            app.WaitFor("label Delete  (tap)");
            app.Do("tap Delete");
            app.WaitFor("alert \"Delete?\": Are you sure you want to delete this visit?");
            app.Do("choose Yes");
            app.WaitFor("AVAILABLE UPLOADS (0)");
            var archived = Archived(CoolerSurvey, "65a1f0c2b3d4e5a503000005");
            Assert.Equal("65a1f0c2b3d4e5a508000005", (string)archived["assignment_id"]);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void LeavingTheStoreStopsTheHourlyTimerAndTheVisitKeepsItsGeofenceAndTimerEvents()
        {
            using var app = Open("Loop Mart #10", "39.7882 -89.6508");
            app.WaitFor("alert \"Timer\": You are about to start the timer for your visit.");
            app.Do("choose Yes");
            app.WaitFor("row: RESET | STATUS: NOT STARTED");
            // 500 m away: out of the store's geofence (150 m), within the 1000 m the position
            // check allows, so the geofence exit alone stops the timer.
            app.Do("location 39.7927 -89.6508");
            app.WaitFor("Timer for your assignment Hourly Shelf Reset is stopped due to location changes.");
            app.Do("tap DONE");
            app.WaitFor("Is this response ready for upload?");
            app.Do("choose Yes");
            app.WaitFor("alert \"Timer\": This will stop your visit Timer.");
            app.Do("choose Okay");
            app.WaitFor("(AssignmentsPage)");
            JObject archived = null;
            app.WaitFor(s => (archived = Archived("65a1f0c2b3d4e5a502000004", "65a1f0c2b3d4e5a503000006")) != null);
            // Geofence events: 0 entered, 1 exited, 2 response started, 3 response done.
            var geo = archived["geofence_events"].Select(e => (int)e["event_reason"]).ToList();
            Assert.Equal(new[] { 0, 2 }, geo.Take(2));
            Assert.Equal(3, geo.Last());
            Assert.True(geo.IndexOf(1) > 1, string.Join(",", geo));
            // Timer events: started at the start (1), stopped by the geofence exit (0).
            var timer = archived["timer_events"].Select(e => ((int)e["event_reason"], (bool)e["timer_started"])).ToList();
            Assert.Equal(new[] { (1, true), (0, false) }, timer);
            Assert.Empty(app.Crashes);
        }

        /// <summary>The seed's Cooler Door Check as the app holds it, at its store, with cooler_present answered.</summary>
        static SurveyModel Coolers(string coolerPresent)
        {
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "seed.json")));
            var survey = seed["surveys"].Single(s => (string)s["_id"] == CoolerSurvey).ToObject<SurveyModel>();
            survey.place = survey.places[0];
            if (coolerPresent != null)
                survey.sections[0].questions[0].Choose(new AnswerModel { value = coolerPresent });
            return survey;
        }

        static string[] NativeSteps(SurveyModel survey) =>
            SurveyTransitions.FindActiveTargets(survey.transition_sections, survey.transition_questions, survey.transition_answers, survey.transition_attributes).Select(t => t.key).ToArray();

        [Fact]
        public void NativeRulesReadTheChosenAnswerAndTheStoreAttributes()
        {
            Assert.Equal(new[] { "entry", "express" }, NativeSteps(Coolers(null)));
            Assert.Equal(new[] { "entry", "express" }, NativeSteps(Coolers("no")));
            Assert.Equal(new[] { "entry", "coolers", "express" }, NativeSteps(Coolers("yes")));
        }

        [Fact]
        public void ARepeatedEntryDoesNotCountTheVisitTimeTwice()
        {
            var t0 = System.DateTime.UtcNow.AddHours(-1);
            GeofenceValidationEvent E(int seconds, GeoValidationEventReason reason, bool enter) => new GeofenceValidationEvent { event_time = t0.AddSeconds(seconds), event_reason = reason, is_enter_event = enter };
            var visit = new SurveyModel { validation_events = new System.Collections.Generic.List<GeofenceValidationEvent> {
                E(0, GeoValidationEventReason.geofence_entered, true), E(1, GeoValidationEventReason.response_started, true),
                E(120, GeoValidationEventReason.geofence_entered, true), E(180, GeoValidationEventReason.geofence_entered, true),
                E(300, GeoValidationEventReason.geofence_exited, false) } };
            // Inside from the first entry after the start (2 min) to the exit (5 min).
            Assert.Equal(System.TimeSpan.FromMinutes(3), visit.visit_validation_timer);
        }

        [Fact]
        public void NativeRulesWithoutTheStoreAttributeHideItsStep()
        {
            var survey = Coolers("yes");
            survey.place.project_place_attributes[0].Value = "superstore";
            Assert.Equal(new[] { "entry", "coolers" }, NativeSteps(survey));
        }
    }
}
