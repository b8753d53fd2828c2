/*
 * Exercises the app's Android-side behaviour for seeded users: geofence enter and exit, a reply
 * typed into a notification, pushes of several types, calendar events, and capture activities,
 * including after the process dies. Tests launch an AppFixture, drive it with text commands, and
 * check both the screen text and the backend's data file, which is parsed again from disk on every
 * read. A process death is made either by disposing the fixture or by the "die" command, and a
 * relaunch on the same data folder then shows what was restored. WaitForEvent and WaitForServer
 * poll with a time limit, and their failure messages carry the app's event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// More of 001's own jobs: geofences, the inline chat reply, pushes routed while the app is in
    /// front, a calendar event opened in the app, a page restored after the process died, and the
    /// capture activities started for a question's result.
    /// </summary>
    [Collection("Backend")]
    public class AndroidMoreTests
    {
        // The seed's geo-notify project in Indianapolis, assigned to this user at both its stores.
        const string Mover = "mover@example.com";
        /// <summary>
        /// Positions for the seed's two stores in the geo-notify project.
        /// </summary>
        const string CircleBooks = "39.7684 -86.1581";
        const string CanalNews = "39.7780 -86.1580";

        readonly BackendFixture backend;

        public AndroidMoreTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        AppFixture LoggedInMover()
        {
            var app = AppFixture.Launch(backend);
            app.LogIn(Mover);
            return app;
        }

        /// <summary>
        /// Checks the app's event log every 50 ms for an entry containing the text, and fails after
        /// 30 seconds with the whole log attached.
        /// </summary>
        static void WaitForEvent(AppFixture app, string text)
        {
            var clock = Stopwatch.StartNew();
            while (!app.Events.Any(e => e.Contains(text)))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "no event " + text + ":\n" + string.Join("\n", app.Events));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Parses the backend's data file again on each call and counts the events with this
        /// reason. A file with no events array counts as 0.
        /// </summary>
        int ServerEvents(string reason) =>
            JsonNode.Parse(File.ReadAllText(backend.DataFile))["events"]?.AsArray().Count(e => (string)e["reason"] == reason) ?? 0;

        /// <summary>
        /// Polls every 100 ms until the server has at least count events of that reason, failing
        /// after 15 seconds.
        /// </summary>
        void WaitForServer(AppFixture app, string reason, int count)
        {
            var clock = Stopwatch.StartNew();
            while (ServerEvents(reason) < count)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "no " + reason + ":\n" + string.Join("\n", app.Events));
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void EnteringAnAssignedStoreNotifiesAndLeavingItIsReported()
        {
            using var app = LoggedInMover();
            // The geofences are set when the projects have come.
            app.WaitFor("row: Window Poster Check");
            // Starting counts are taken first, because earlier tests may already have recorded
            // events, so each wait below needs one more than the baseline.
            int entered = ServerEvents("retail_location_entered"), exited = ServerEvents("retail_location_exited");
            app.Do("location " + CircleBooks);
            app.WaitFor("notification [Survey Retail] It looks like you just entered a store where you are assigned work.");
            WaitForServer(app, "retail_location_entered", entered + 1);
            // Moving back to Chicago takes the device out of the store's fence, which must report
            // an exit.
            app.Do("location " + AppFixture.Chicago);
            WaitForServer(app, "retail_location_exited", exited + 1);
            // The notification is tapped only after leaving the store; it must still open that
            // store's detail page.
            app.Do("tap It looks like you just entered a store");
            app.WaitFor("(PlaceDetailPage)");
            string detail = app.WaitFor("label Circle Books #5");
            Assert.Contains(" | Remaining: ", detail);
            app.Do("tap More Info");
            app.WaitFor("label 9:30AM - 5PM");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ReplyTypedIntoAChatNotificationIsSentAsAMessage()
        {
            using var app = LoggedInMover();
            app.Do("push title=Jordan message=\"Can you go today?\"");
            app.WaitFor("notification [Jordan] Can you go today?");
            app.Do("action Can you go today? = Reply = Yes, after lunch");
            app.WaitFor("notification [Riley Marsh] Yes, after lunch");
            // Single fails if the reply was stored zero times or more than once.
            var note = JsonNode.Parse(File.ReadAllText(backend.DataFile))["notes"].AsArray().Single(n => (string)n["text"] == "Yes, after lunch");
            Assert.Equal("push_inbound", (string)note["note_type"]);
            // The note is filed under the logged-in user's id.
            Assert.Equal("65a1f0c2b3d4e5a701000001", (string)note["user_id"]);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void OfferTappedWhileTheAppIsInFrontOpensWhenHomeShowsAgain()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn();
            // The seed user's login always shows this alert here, so the test waits for it instead
            // of trying to dismiss it.
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            // A store opened from its push, over the home page.
            app.Do("push type=OpenPlaceDetail place_id=65a1f0c2b3d4e5f603000005 place_survey_id=65a1f0c2b3d4e5f602000002 message=\"Bolt needs you\"");
            app.WaitFor("Bolt needs you");
            app.Do("tap Bolt needs you");
            app.WaitFor("label Bolt Hardware #31");
            // The first line of the screen names the page showing now. The later StartsWith check
            // proves the offer tapped while the app is in front did not replace that page.
            string store = app.Read().Split("\n")[0];
            app.Do("push type=OfferAssignments offer_batch_id=65a1f0c2b3d4e5f60a000001 message=\"A bonus offer for you\"");
            app.WaitFor("notification [Survey Team] A bonus offer for you");
            app.Do("tap A bonus offer for you");
            WaitForEvent(app, "activity MainActivity new intent");
            Assert.StartsWith(store, app.Read());
            // Going back shows home again, which is when the deferred offer page has to open.
            app.Do("back");
            app.WaitFor("(AssignmentOfferPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AtRiskPushTappedOpensTheDeadlineConfirmations()
        {
            using var app = LoggedInMover();
            app.Do("push type=ConfirmAtRiskAssignments confirmation_batch_id=r1 confirmation_message=\"Deadline is near\"");
            app.WaitFor("notification [Upcoming Assignments] Deadline is near");
            app.Do("tap Deadline is near");
            app.WaitFor("(AtRiskConfirmationPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ProbationPushTappedOpensTheProfile()
        {
            using var app = LoggedInMover();
            app.Do("push type=UserOnProbation message=\"Your account is on probation\"");
            app.WaitFor("notification [Survey Retail] Your account is on probation");
            app.Do("tap Your account is on probation");
            app.WaitFor("(ProfilePage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ProjectOpenWhenTheProcessDiesIsRestoredWithItsId()
        {
            string folder;
            // Leaving this block disposes the app, which ends its process while the survey page is
            // open.
            using (var app = LoggedInMover())
            {
                folder = app.DataFolder;
                app.WaitFor("row: Window Poster Check");
                app.Do("tap Window Poster Check");
                app.WaitFor("(SurveyPage)");
                app.WaitFor("row: Circle Books #5");
            }
            using var again = AppFixture.Launch(backend, folder);
            again.WaitFor("(SurveyPage)");
            again.WaitFor("label Window Poster Check");
            Assert.Empty(again.Crashes);
        }

        [Fact]
        public void CalendarEventOpenedInTheAppShowsItsAssignment()
        {
            using var app = LoggedInMover();
            app.Do("tap Menu");
            app.Do("tap WEEKLY AGENDA");
            app.WaitFor("alert \"Assignment Calendar\"");
            app.Do("choose Yes");
            app.WaitFor("Calendar Created");
            app.Do("event Window Poster Check");
            app.WaitFor("(AssignmentsPage)");
            app.WaitFor("label Show Calendar event");
            Assert.Empty(app.Crashes);
        }

        /// <summary>
        /// Without a barcode the picture is a plain 64 by 48 JPEG. With one, it is a CODE_128 code
        /// saved as PNG, so compression cannot blur the bars.
        /// </summary>
        string Picture(string name, string barcode = null)
        {
            string path = Path.Combine(backend.Folder, name);
            SKBitmap bitmap;
            if (barcode == null)
            {
                bitmap = new SKBitmap(64, 48);
                bitmap.Erase(new SKColor(40, 120, 200));
            }
            else
            {
                var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 160, Margin = 20 } };
                var pixels = writer.Write(barcode);
                bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            }
            // Disposes whichever bitmap the branch above created.
            using (bitmap)
            using (var data = SKImage.FromBitmap(bitmap).Encode(barcode == null ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90))
                File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        [Fact]
        public void CaptureActivitiesHandTheirPicturesToTheAskingQuestions()
        {
            using var app = LoggedInMover();
            app.Do("location " + CanalNews);
            app.OpenAssigned("row: Window Poster Check | $9.00 | Canal News #12");
            app.Do("tap Canal News #12");
            app.WaitFor("label Start");
            app.Do("tap Start");
            app.WaitFor("row: SHOP WINDOW");
            app.Do("tap SHOP WINDOW");

            // The panorama question: PanoramicActivity, then the shot seen full size and deleted.
            app.WaitFor("button [Capture Panoramic]");
            app.Do("photo " + Picture("window.jpg"));
            app.Do("tap Capture Panoramic");
            app.WaitFor("== PanoramicActivity ==");
            app.Do("tap #captureButtonView");
            app.Do("tap #finishBtn");
            // The panorama shot's file name appears once the capture has been handed back to the
            // question.
            app.WaitFor("_i-0001.jpg");
            app.Do("tap min-q-65a1f0c2b3d4e5a705000001");
            app.WaitFor("sheet \"Photo #1\"");
            app.Do("choose View Full Photo");
            app.WaitFor("== FullSizeImageViewActivity ==");
            app.Do("tap #delete_button");
            app.WaitFor("That was the last image.");
            app.Do("choose Close");
            // The deleted photo's thumbnail has to disappear from the section page.
            app.WaitFor(s => s.Contains("(SectionPage)") && !s.Contains("min-q-65a1f0c2b3d4e5a705000001"));

            // The text-recognition photo question: LegacyMultiImageActivity.
            app.Do("photo " + Picture("poster.jpg"));
            app.Do("tap Camera");
            app.WaitFor("== LegacyMultiImageActivity ==");
            app.Do("tap #multi_image_capture");
            app.WaitFor("label +1");
            app.Do("tap #multi_image_finish");
            app.WaitFor("min-q-65a1f0c2b3d4e5a705000002");

            // The barcode question: the Vision barcode picker on the capture page.
            app.WaitFor("Scan the code printed on the poster.");
            app.Do("photo " + Picture("code.png", "POSTER-2291"));
            app.Do("tap Scan Barcodes");
            app.WaitFor(s => s.Contains("(BarcodeCapturePage)") && s.Contains("label Unique barcodes captured: 1"));
            app.Do("tap DONE");
            app.WaitFor(s => s.Contains("(SectionPage)") && s.Contains("label Unique barcodes captured: 1"));
            Assert.Empty(app.Crashes);
        }

        // The poster question of the shop window step at Circle Books, its camera opened; then the process dies.
        static void DieWhileTheCameraTakesThePoster(AppFixture app, string camera)
        {
            app.Do("location " + CircleBooks);
            app.OpenAssigned("row: Window Poster Check | $9.00 | Circle Books #5");
            app.Do("tap Circle Books #5");
            app.WaitFor("label Start");
            app.Do("tap Start");
            app.WaitFor("row: SHOP WINDOW");
            app.Do("tap SHOP WINDOW");
            app.WaitFor("button [Camera]");
            app.Do("tap Camera");
            app.WaitFor(camera);
            // Kills the process while the camera is still open, so the result has to reach a new
            // process.
            app.Do("die");
        }

        [Fact]
        public void PhotoTheCameraTakesAfterTheProcessDiedComesIntoItsQuestion()
        {
            const string camera = "another app: Intent { act=android.media.action.IMAGE_CAPTURE";
            string folder;
            using (var app = LoggedInMover())
            {
                folder = app.DataFolder;
                app.Do("tap Menu");
                app.Do("tap settings.png");
                app.WaitFor("button [LOG OUT]");
                // With this setting, the Camera button starts an external capture intent instead
                // of the in-app multi-image activity that the other death test waits for.
                app.Do("tap Always use the single-photo camera");
                app.Do("tap Menu");
                app.Do("tap row: PROJECTS");
                DieWhileTheCameraTakesThePoster(app, camera);
            }
            // The camera returns its picture to a new process: MainActivity made again with its saved state.
            using var again = AppFixture.Launch(backend, folder);
            // After the relaunch the external camera is still waiting for its picture.
            again.WaitFor(camera);
            again.Do("photo " + Picture("late.jpg"));
            again.WaitFor(s => s.Contains("(SectionPage)") && s.Contains("min-q-65a1f0c2b3d4e5a705000002"));
            Assert.Empty(again.Crashes);
        }

        [Fact]
        public void PhotosOfTheCaptureActivityAfterTheProcessDiedComeIntoTheirQuestion()
        {
            string folder;
            using (var app = LoggedInMover())
            {
                folder = app.DataFolder;
                DieWhileTheCameraTakesThePoster(app, "== LegacyMultiImageActivity ==");
            }
            // The capture activity made again with its saved state; MainActivity under it when it finishes.
            using var again = AppFixture.Launch(backend, folder);
            again.WaitFor("== LegacyMultiImageActivity ==");
            again.Do("photo " + Picture("later.jpg"));
            again.Do("tap #multi_image_capture");
            again.WaitFor("label +1");
            again.Do("tap #multi_image_finish");
            // The question now offers "Add more images...", which shows the photo taken after the
            // restart was attached to it.
            again.WaitFor(s => s.Contains("(SectionPage)") && s.Contains("label Add more images...") && s.Contains("min-q-65a1f0c2b3d4e5a705000002"));
            Assert.Empty(again.Crashes);
        }
    }
}
