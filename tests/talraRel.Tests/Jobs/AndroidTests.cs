/*
 * Drives a freshly launched phone through the platform's own entry points (pushes, notification
 * taps and action buttons, alarms, links, test activities) and checks where each one lands: a page
 * name on screen, a notification line, an event in the phone's event log, or a file the app or
 * server wrote. Most tests start from LoggedIn, so the seed user is signed in and the login alert
 * is gone, and each disposes its phone through using. Effects outside the screen are polled:
 * events through WaitForEvent, files through WaitFor with a predicate and a timeout. Most tests
 * end by requiring that no exception escaped the app's main loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>001's own jobs started as Android starts them: pushes, alarms, notification taps, intents.</summary>
    [Collection("Backend")]
    public class AndroidTests
    {
        /// <summary>
        /// Shared by every test in the "Backend" collection, so server data and uploaded files from
        /// earlier tests may already be present.
        /// </summary>
        readonly BackendFixture backend;

        public AndroidTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Launches a phone with an empty data folder, so the seed alert shows on every call; the
        /// caller owns the returned fixture and must dispose it.
        /// </summary>
        AppFixture LoggedIn()
        {
            var app = AppFixture.Launch(backend);
            app.LogIn();
            // The seed's past assignments are announced once after the login.
            app.WaitFor("alert \"Expired Assignments\"");
            // Dismisses the alert, so the test starts from the page behind it.
            app.Do("choose Okay");
            return app;
        }

        [Fact]
        public void HistoryPushTappedOpensHistory()
        {
            using var app = LoggedIn();
            // Push fields are key=value pairs; quotes keep a value with spaces whole.
            app.Do("push type=OpenHistory message=\"Your history changed\"");
            // With no title field, the notification shows the default title in brackets before the
            // message.
            app.WaitFor("notification [Survey Retail] Your history changed");
            app.Do("tap Your history changed");
            app.WaitFor("(NewHistoryPage)");
            // Crashes lists exceptions that escaped the main loop, so an empty list means the tap
            // was handled without one.
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void PaymentsPushTappedWithTheAppInFrontOpensThePaymentCenter()
        {
            using var app = LoggedIn();
            app.Do("push type=OpenPayments message=\"You were paid\"");
            app.WaitFor("notification [Survey Retail] You were paid");
            app.Do("tap You were paid");
            app.WaitFor("(NewPaymentsPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void RevisionPushWinsOverItsType()
        {
            using var app = LoggedIn();
            app.Do("push response_id=65a1f0c2b3d4e5f609000001 type=OpenHistory");
            // WaitFor returns the whole screen text, so the next assertion checks the same
            // snapshot in which the revision notification appeared.
            string shown = app.WaitFor("notification [Previous Assignment Available] A previous assignment is available for revision");
            // Without the default title, no OpenHistory notification was posted beside the
            // revision one.
            Assert.DoesNotContain("[Survey Retail]", shown);
        }

        [Fact]
        public void OnMyWayOnTheConfirmNotificationConfirmsTheAssignment()
        {
            using var app = LoggedIn();
            app.Do("push type=ConfirmAssignment assignment_id=65a1f0c2b3d4e5f608000001 confirmation_message=\"Cereal check tomorrow\"");
            app.WaitFor("Cereal check tomorrow");
            // The action command presses the notification's button rather than tapping its body.
            app.Do("action Cereal check tomorrow = On my way!");
            // The reply is a new notification counting the confirmed assignments, one here.
            app.WaitFor("notification [Upcoming Assignment] Thanks! 1 assignment confirmed.");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ConfirmationBatchPushTappedOpensTheConfirmations()
        {
            using var app = LoggedIn();
            app.Do("push type=ConfirmAssignments confirmation_batch_id=b1 confirmation_message=\"Confirm your week\"");
            app.WaitFor("notification [Upcoming Assignments] Confirm your week");
            app.Do("tap Confirm your week");
            app.WaitFor("(AssignmentConfirmationPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ChatPushTappedOpensTheMessages()
        {
            using var app = LoggedIn();
            // With no type, the push's title is shown in brackets and tapping it opens the
            // messages.
            app.Do("push title=Jordan message=\"Hello from support\"");
            app.WaitFor("notification [Jordan] Hello from support");
            app.Do("tap Hello from support");
            app.WaitFor("(MessagesPage)");
            Assert.Empty(app.Crashes);
        }

        // Waits until the phone has done something whose event line holds the text.
        static void WaitForEvent(AppFixture app, string text)
        {
            // Polls every 50 ms for up to 30 seconds; each pass reads a fresh copy of the event
            // list.
            var clock = Stopwatch.StartNew();
            // A substring match, so "service X started" also matches "service X started
            // (foreground)".
            while (!app.Events.Any(e => e.Contains(text)))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "no event " + text + ":\n" + string.Join("\n", app.Events));
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void DiagnosticsPushUploadsTheLogsAndModels()
        {
            using var app = LoggedIn();
            // GetDirectoryName drops the key's last part, leaving the seed user's folder in the
            // backend's object store.
            string folder = Path.GetDirectoryName(backend.S3Object(BackendFixture.SeedUserId + "/x"));
            // Counts the log folders already there, since earlier tests against the same backend
            // may have uploaded some; the count is 0 if the folder does not exist yet.
            int before = Directory.Exists(folder) ? Directory.GetDirectories(folder, "*_daily_logs").Length : 0;
            app.Do("push type=Diagnostics");
            WaitForEvent(app, "service UploadService started (foreground)");
            // Passes only once the count has risen, so an upload left over from an earlier test
            // does not satisfy it.
            app.WaitFor(_ => Directory.Exists(folder) && Directory.GetDirectories(folder, "*_daily_logs").Length > before, 30);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void UploadAlarmFiresTheUploadServiceWhileTheAppIsAway()
        {
            using var app = LoggedIn();
            app.Do("start LogTestActivity");
            // The schedule line proves the repeating upload alarm is set before the alarms are
            // fired.
            WaitForEvent(app, "every 00:20:00 -> PendingIntent { Service #0 Intent { cmp=UploadService } }");
            app.Do("alarms 21");
            WaitForEvent(app, "service UploadService started");
            // Waiting for the stop shows the service ran to its end rather than only starting.
            WaitForEvent(app, "service UploadService stopped");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ReminderPushStartsTheDailyService()
        {
            using var app = LoggedIn();
            app.Do("push type=ResponseReminders title=Reminder message=\"Upload today\"");
            WaitForEvent(app, "service DailyService started (foreground)");
            WaitForEvent(app, "service DailyService stopped");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AppSchemeLinkOpensUploads()
        {
            using var app = LoggedIn();
            app.Do("open surveymerchandiser://upload");
            app.WaitFor("(UploadPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void WebLinkTakesItsActionFromTheQuery()
        {
            using var app = LoggedIn();
            app.Do("open https://app.fieldaudit.example/link?p=history&i=x");
            app.WaitFor("(NewHistoryPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AppSchemeLinkWithAValueOpensThatSurvey()
        {
            using var app = LoggedIn();
            // The path segment after the scheme's host is the survey's id; the test waits for the
            // survey page and then for its label.
            app.Do("open surveymerchandiser://survey/65a1f0c2b3d4e5f602000001");
            app.WaitFor("== Survey ==");
            app.WaitFor("label Breakfast Cereal Shelf Check");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void TokenRefreshAtFirstStartKeepsTheToken()
        {
            // Launched without logging in, because the token refresh under test runs at first
            // start.
            using var app = AppFixture.Launch(backend);
            app.WaitFor("== Login ==");
            // Waits for the service to stop, so the token has been written before the preferences
            // are read.
            WaitForEvent(app, "service FirebaseInstanceService stopped");
            string prefs = File.ReadAllText(Path.Combine(app.DataFolder, "shared_prefs", "com.survey.android_preferences.xml"));
            // The stored token must be non-empty and must hold the pattern's marker after a colon.
            Assert.Matches("name=\"dataFirebaseToken\">[^<]+:APA91b", prefs);
        }

        [Fact]
        public void MockLocationFixIsReportedToTheServer()
        {
            // The check runs on the first fix, then at most every five minutes: here the first fix comes after the login.
            using var app = AppFixture.Launch(backend);
            // Mirrors AppFixture.LogIn without its location command, so no fix exists before the
            // login.
            app.WaitFor("ENTER YOUR EMAIL TO BEGIN");
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + BackendFixture.SeedEmail);
            app.Do("tap BEGIN");
            app.WaitFor("== Password Login ==");
            app.Do("type ENTER YOUR PASSWORD = " + BackendFixture.SeedPassword);
            app.Do("tap LOGIN");
            app.WaitFor("(ProjectsPage)");
            // The trailing flag marks the fix as coming from a mock provider.
            app.Do("location 41.8781 -87.6298 mock");
            // Polls the backend's data file for up to 10 seconds until the server has recorded the
            // report.
            app.WaitFor(_ => File.ReadAllText(backend.DataFile).Contains("mock_location_provider"), 10);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void DatabaseTestActivitySavesItsSurveyList()
        {
            using var app = AppFixture.Launch(backend);
            app.WaitFor("== Login ==");
            app.Do("start DatabaseTestActivity");
            app.WaitFor("== DatabaseTestActivity ==");
            string list = Path.Combine(app.DataFolder, "files", "iSurvey.SurveyListModel");
            // Waits up to 5 seconds for the activity's saved list file to exist and hold its
            // second entry.
            app.WaitFor(_ => File.Exists(list) && File.ReadAllText(list).Contains("Here's a test #2"), 5);
            Assert.Empty(app.Crashes);
        }
    }
}
