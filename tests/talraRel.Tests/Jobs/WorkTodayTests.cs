using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Server;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The jobs the app's update check starts. The check runs at most once a minute after the
    /// projects were downloaded (API.UPDATE_SURVEYS_SPAN, counted from the login's download), so
    /// the test waits past that minute once, with two phones: worktoday@example.com brings the app
    /// back to the foreground, worktoday2@example.com opens the project's page. Both work in Des
    /// Moines, away from the other tests' users.
    /// </summary>
    [Collection("Backend")]
    public class WorkTodayTests
    {
        const string DesMoines = "41.5868 -93.6250";
        const string Survey = "65a1f0c2b3d4e5b102000001";
        const string Result = "65a1f0c2b3d4e5b109000001";

        readonly BackendFixture backend;

        public WorkTodayTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        static void LogIn(AppFixture app, string email)
        {
            app.WaitFor("ENTER YOUR EMAIL TO BEGIN");
            app.Do("location " + DesMoines);
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + email);
            app.Do("tap BEGIN");
            app.WaitFor("== Password Login ==");
            app.Do("type ENTER YOUR PASSWORD = " + BackendFixture.SeedPassword);
            app.Do("tap LOGIN");
            app.WaitFor("row: Corner Sign Check");
        }

        [Fact]
        public void AMinuteAfterTheDownloadTheCheckOffersWorkTodayRestoresTheRevisionAskedForAndFlagsTheEditedProject()
        {
            using var worker = AppFixture.Launch(backend);
            using var other = AppFixture.Launch(backend);
            LogIn(worker, "worktoday@example.com");
            LogIn(other, "worktoday2@example.com");
            DateTime due = DateTime.UtcNow.AddSeconds(61);
            Assert.DoesNotContain("I Want to Work Today", worker.Read());
            // Meanwhile the server's staff edit the project and ask for a revision of the worker's past visit.
            lock (backend.Db.Lock)
            {
                backend.Db.Survey(Survey)["modified_at"] = Store.Now;
                backend.Db.All("results").ById(Result)["revision_requested_at"] = Store.Now;
            }
            worker.Do("home");
            Thread.Sleep(due - DateTime.UtcNow);

            // The worker comes back to the app: the check turns Work Today on and restores the visit to revise.
            worker.Do("recents");
            worker.WaitFor("button [I Want to Work Today]");
            worker.WaitFor("label A recent assignment requires changes.");
            worker.Do("tap I Want to Work Today");
            worker.WaitFor("toast Success: Success - Thanks! We will look for work near you today and let you know.");
            worker.WaitFor("== Search Routes == (RouteCreationPage)");
            worker.Do("pick I want to make... = $25");
            worker.Do("pick I'm willing to travel within... = 10 miles radius");
            worker.Do("pick I want to complete these... = Today");
            worker.Do("tap Search Routes");
            worker.WaitFor("row: Generated Route | $30.00 | Stores: 2");
            worker.Do("tap row: Generated Route");
            string route = worker.WaitFor("Est. Travel Distance:");
            Assert.Contains("== Generated Route == (GeneratedRouteDetailsPage)", route);
            Assert.Contains("button [CLAIM ALL]", route);
            worker.Do("back");
            worker.Do("back");
            worker.WaitFor("(ProjectsPage)");
            worker.Do("tap Assigned");
            worker.WaitFor("group: REVISIONS NEEDED (1)");
            worker.Do("tap Court Avenue Deli #2");
            worker.WaitFor("label Continue  (tap)");
            worker.Do("tap Continue");
            worker.WaitFor("You are modifying a previous assignment.");

            // The other opens the project's page: its check flags the project the page shows, and a start warns.
            other.Do("tap Stores & Info");
            other.WaitFor("label Claiming Required");
            other.Do("tap Close");
            // The check marks the project and schedules the background fetch of its update.
            var clock = Stopwatch.StartNew();
            while (!other.Events.Any(e => e.Contains("cmp=BackgroundFetchService")))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "no update check:\n" + string.Join("\n", other.Events));
                Thread.Sleep(50);
            }
            other.Do("tap Valley Mart #21");
            other.WaitFor("alert \"Project Update Available\": Please update this project before starting a new store. [Update Now] [Continue]");
            other.Do("choose Continue");
            other.WaitFor("label Start  (tap)");
            other.Do("tap Start");
            string warning = other.WaitFor("alert \"Warning\": This project has updates available. Please refresh your projects list.");
            Assert.Contains("Do you want to start this assignment anyway? [Okay] [Cancel]", warning);
            other.Do("choose Cancel");
            Assert.Empty(worker.Crashes);
            Assert.Empty(other.Crashes);
        }
    }
}
