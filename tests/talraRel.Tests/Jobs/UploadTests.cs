/*
 * Exercises uploads of a finished visit from start to end, checking what reached the fake
 * backend's results, S3 files and event log. Started and Start log in one numbered uploader and
 * open that user's Corner Market #17 visit. Complete photographs the visit and answers the
 * readiness prompt, OpenUploads and Upload drive the upload page, and Result and Photo read what
 * was posted. Db.ApiDown and Db.S3Locked make the server or S3 refuse, and finally blocks clear
 * them because the backend is shared by the whole collection. Backend reads hold Db.Lock, and the
 * polling helpers give up after 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Server;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Uploading visits: the upload page, the pipeline's failures and retries against a server or
    /// S3 that refuses, the UploadService's background modes, and the uploads the server asks for.
    /// Each test has a seed user of its own with one assigned Store Front Photos visit.
    /// </summary>
    [Collection("Backend")]
    public class UploadTests
    {
        /// <summary>
        /// Latitude and longitude in the form the "location" command takes, set in Start before the
        /// assigned Corner Market #17 visit is opened.
        /// </summary>
        const string CornerMarket = "41.8789 -87.6359";

        readonly BackendFixture backend;

        public UploadTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// The number is appended as written, so uploader 7 gets the prefix followed by "7". A
        /// two-digit number would make the id one character longer.
        /// </summary>
        static string Assignment(int uploader) => "65a1f0c2b3d4e5a60800000" + uploader;

        /// <summary>The uploader's visit started from the Assigned tab: the project steps show.</summary>
        AppFixture Started(int uploader)
        {
            // Each test uses a different uploader number, so each has its own user and assignment
            // on the shared backend.
            var app = AppFixture.Launch(backend);
            app.LogIn("uploader" + uploader + "@example.com");
            Start(app);
            return app;
        }

        static void Start(AppFixture app)
        {
            app.Do("location " + CornerMarket);
            app.OpenAssigned("row: Store Front Photos | $8.00 | Corner Market #17");
            app.Do("tap row: Corner Market #17");
            app.WaitFor("label Start");
            app.Do("tap Start");
            app.WaitFor("row: STORE FRONT | STATUS: NOT STARTED");
        }

        /// <summary>From the project steps: the photo taken (a JPEG followed by padding bytes), the visit done, and the answer to "ready for upload?".</summary>
        void Complete(AppFixture app, string ready, int padding = 0, int photos = 1)
        {
            // The padding is part of the file name, so photos of different sizes never overwrite
            // each other in the shared folder.
            string path = Path.Combine(backend.Folder, "upload-front-" + padding + ".jpg");
            // A 64×48 bitmap filled with one colour and encoded as a JPEG at quality 90 gives a
            // small valid image. The zero bytes appended after it only make the file larger, for
            // example 21,000,000 extra bytes for the large-upload test.
            using (var bitmap = new SKBitmap(64, 48))
            {
                bitmap.Erase(new SKColor(40, 120, 200));
                using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90);
                File.WriteAllBytes(path, data.ToArray().Concat(new byte[padding]).ToArray());
            }
            app.Do("tap STORE FRONT");
            app.WaitFor("== Store Front == (SectionPage)");
            app.Do("photo " + path);
            app.Do("tap Camera");
            app.WaitFor("#multi_image_capture");
            // Each capture tap is checked by waiting for the counter label "+1", "+2" and so on.
            // This keeps the taps from outrunning the camera page.
            for (int i = 1; i <= photos; i++)
            {
                app.Do("tap #multi_image_capture");
                app.WaitFor("label +" + i);
            }
            app.Do("tap #multi_image_finish");
            app.WaitFor("Add more images...");
            app.Do("tap DONE");
            app.WaitFor("(ResponsePage)");
            app.Do("tap DONE");
            app.WaitFor("Is this response ready for upload?");
            app.Do("choose " + ready);
        }

        /// <summary>The server's result of the uploader's assignment (null until one is posted).</summary>
        JsonNode Result(int uploader)
        {
            // The query runs under Db.Lock, and a deep copy is returned so the caller can read it
            // after the lock is released, even if the backend changes the stored result.
            lock (backend.Db.Lock)
                return backend.Db.All("results").FirstOrDefault(r => r.S("assignment_id") == Assignment(uploader))?.DeepClone();
        }

        /// <summary>
        /// Single throws unless exactly one answer has the key front_photo. The first entry of its
        /// value array is the photo's S3 key, which S3Object turns into a file path.
        /// </summary>
        static string Photo(JsonNode result) => (string)result["answers"].AsArray().Single(a => (string)a["question_key"] == "front_photo")["value"][0];

        /// <summary>
        /// Polls every 50 ms. A condition that is already true returns at once, and the assertion
        /// fails with the given text once 30 seconds have passed.
        /// </summary>
        void WaitUntil(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "not done: " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Same polling as WaitUntil, but over the app's event log; the failure message lists every
        /// event seen so far.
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

        static void OpenUploads(AppFixture app)
        {
            app.Do("tap Menu");
            app.WaitFor("row: UPLOAD ASSIGNMENTS");
            app.Do("tap UPLOAD ASSIGNMENTS");
            app.WaitFor("(UploadPage)");
        }

        /// <summary>UPLOAD tapped once the page has enabled it (it disables it again while it appears), and confirmed.</summary>
        static void Upload(AppFixture app)
        {
            // The loop waits until the button shows as enabled, with nothing after its label. It
            // then taps and allows 5 s for the confirmation. Timeouts on tries 1 and 2 are
            // swallowed and the tap is repeated; a third timeout is not caught and fails the test.
            for (int tries = 1; ; tries++)
            {
                app.WaitFor(s => s.Contains("button [UPLOAD]" + Environment.NewLine));
                app.Do("tap UPLOAD");
                try
                {
                    app.WaitFor("alert \"Upload?\"", 5);
                    break;
                }
                catch (TimeoutException) when (tries < 3)
                {
                }
            }
            app.Do("choose Yes");
        }

        [Fact]
        public void UploadPageSendsTheToggledVisitOnceItsRequiredQuestionsAreAnswered()
        {
            using var app = Started(1);
            OpenUploads(app);
            app.WaitFor("AVAILABLE UPLOADS (1)");
            // Nothing toggled, UPLOAD is disabled: the tap says so and taps nothing else ("Looking for an uploaded assignment?").
            Assert.Contains("is disabled", Assert.ThrowsAny<Exception>(() => app.Do("tap UPLOAD")).Message);
            // The refused tap must leave the upload page open.
            Assert.Contains("(UploadPage)", app.Read());
            app.Do("check 1");
            // The visit still has unanswered required questions, so toggling it raises this alert
            // and the switch springs back to off.
            app.WaitFor("alert \"Required Questions Remain\"");
            Assert.Contains("switch [off]", app.Read());
            app.Do("choose Open Assignment");
            app.WaitFor("row: STORE FRONT | STATUS: NOT STARTED");
            // 21,000,000 padding bytes put the photo past 20 MB even if a megabyte is counted as
            // 1,048,576 bytes, which gives 20,971,520.
            Complete(app, "Yes", 21_000_000);
            app.WaitFor(s => s.Contains("(UploadPage)") && s.Contains("switch [on]"));

            // Over 20 MB off Wi-Fi the page asks first.
            app.Do("network cellular");
            Upload(app);
            app.WaitFor("alert \"Large Upload\"");
            app.Do("choose Cancel");
            app.Do("network wifi");
            // Cancelling the large-upload prompt must post nothing.
            Assert.Null(Result(1));
            // Cancelled, UPLOAD is enabled again.
            Upload(app);
            // The row follows the photo's bytes as S3 takes them, to the end.
            string shown = app.WaitFor("Project Uploaded!");
            // The upload row shows sent/total in KB. The sent count must equal the total, and the
            // total must reach 21,000, which is the 21,000,000 padding bytes counted in thousands.
            var sent = System.Text.RegularExpressions.Regex.Match(shown, @"row: Uploading \| ([\d,]+)KB/([\d,]+)KB \| Project Uploaded!");
            Assert.True(sent.Success, shown);
            Assert.Equal(sent.Groups[2].Value, sent.Groups[1].Value);
            Assert.True(int.Parse(sent.Groups[2].Value, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture) >= 21_000, shown);
            app.WaitFor("AVAILABLE UPLOADS (0)");
            Assert.DoesNotContain("Large Upload", app.Read());

            var result = Result(1);
            // A completed upload leaves a media timestamp and the page's method name on the
            // result, and puts the photo file in the fake S3.
            Assert.NotNull((string)result["media_uploaded_at"]);
            Assert.Equal("upload_page", (string)result["upload_method"]);
            Assert.True(File.Exists(backend.S3Object(Photo(result))));
            app.Do("tap Looking for an uploaded assignment?");
            app.WaitFor("(NewHistoryPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AFailedUploadIsReportedAndTheRetrySendsOnlyWhatIsLeft()
        {
            using var app = Started(2);
            Complete(app, "Yes");
            app.WaitFor("Assignment Completed!");
            OpenUploads(app);
            try
            {
                // The server is down and S3 refuses: nothing is sent.
                backend.Db.ApiDown = true;
                // Both refusals are set before the tap, so neither the answers nor the photo can
                // get through on this first try.
                backend.Db.S3Locked = true;
                Upload(app);
                app.WaitFor("alert \"Error\"");
                Assert.Contains("0 of 1 Assignments Uploaded Successfully", app.Read());
                Assert.Contains("decent network connectivity", app.Read());
                app.Do("choose OK");
                // With the server down, no result may exist yet.
                Assert.Null(Result(2));

                // The server takes the answers, S3 still refuses the photo. The row waits, toggled off.
                backend.Db.ApiDown = false;
                // After a failed upload the row is shown toggled off, so it is switched back on
                // before the next try.
                app.WaitFor("switch [off]");
                app.Do("check 1");
                Upload(app);
                app.WaitFor("alert \"Error\"");
                app.Do("choose OK");
                var answered = Result(2);
                Assert.NotNull(answered);
                // The answers are posted while the photo is refused: the result exists but has no
                // media timestamp, and its photo key has no file in S3.
                Assert.Null(answered["media_uploaded_at"]);
                Assert.False(File.Exists(backend.S3Object(Photo(answered))));
            }
            finally
            {
                // The flags are cleared even if an assertion fails, so later tests on the shared
                // backend do not meet a server that refuses everything.
                backend.Db.ApiDown = false;
                backend.Db.S3Locked = false;
            }

            // Tried again: the photo goes, the answers are not posted twice.
            app.WaitFor("switch [off]");
            app.Do("check 1");
            Upload(app);
            app.WaitFor("AVAILABLE UPLOADS (0)");
            var result = Result(2);
            Assert.NotNull((string)result["media_uploaded_at"]);
            Assert.True(File.Exists(backend.S3Object(Photo(result))));
            // Exactly one result for this assignment shows that the retry sent only the photo and
            // did not post the answers again.
            lock (backend.Db.Lock)
                Assert.Single(backend.Db.All("results").Where(r => r.S("assignment_id") == Assignment(2)));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void BackgroundUploadSendsAnswersAndThumbnailsOnCellularAndThePhotosOnWiFi()
        {
            using var app = Started(3);
            Complete(app, "Yes");
            app.WaitFor("Assignment Completed!");
            // The visit is finished on cellular, so the first background run has only cellular to
            // work with.
            app.Do("network cellular");
            app.Do("start LogTestActivity");
            // Waits until the UploadService alarm is registered, repeating every 20 minutes,
            // before any alarm time is advanced.
            WaitForEvent(app, "every 00:20:00 -> PendingIntent { Service #0 Intent { cmp=UploadService } }");
            // 21 is one past the 20-minute interval logged above, so the upload alarm comes due at
            // least once.
            app.Do("alarms 21");
            WaitUntil(() => Result(3) != null && File.Exists(backend.S3Object("min-" + Photo(Result(3)))), "answers and thumbnail on cellular");
            WaitForEvent(app, "service UploadService stopped");
            // On cellular only the answers and the "min-" thumbnail are sent. The full photo is
            // absent and the media timestamp is still unset.
            Assert.False(File.Exists(backend.S3Object(Photo(Result(3)))));
            Assert.Null(Result(3)["media_uploaded_at"]);

            app.Do("network wifi");
            // 41 is past two more 20-minute intervals, so the service runs again now that Wi-Fi is
            // on.
            app.Do("alarms 41");
            WaitUntil(() => Result(3)["media_uploaded_at"] != null, "photo on Wi-Fi");
            Assert.True(File.Exists(backend.S3Object(Photo(Result(3)))));
            Assert.Equal("background", (string)Result(3)["upload_method"]);
            app.WaitFor("notification [Assignment Uploaded] Your assignment for Store Front Photos was automatically uploaded.");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnUploadTheServerAsksForIsRemindedAndSentByTheDailyAlarmEvenIfNotMarkedReady()
        {
            // The flag is set on the seed assignment under the lock and before launch, so the app
            // sees it as soon as the user logs in.
            lock (backend.Db.Lock)
                backend.Db.Assignments.First(a => a.S("_id") == Assignment(4))["upload_requested"] = true;
            using var app = Started(4);
            Complete(app, "No");
            // Answering No must close the readiness prompt. The visit is then not marked ready,
            // and only the server's request makes it upload.
            app.WaitFor(s => !s.Contains("ready for upload"));
            app.Do("home");
            // 1441 is one more than 24 × 60, so the daily alarm comes due.
            app.Do("alarms 1441");
            app.WaitFor("notification [Upload Reminder] You have started visits that haven't been uploaded - Tap here to view.");
            WaitUntil(() => Result(4)?["media_uploaded_at"] != null, "the requested upload");
            Assert.True(File.Exists(backend.S3Object(Photo(Result(4)))));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AForceUploadPushSendsThatAssignment()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn("uploader5@example.com");
            // No answers on the phone yet: the server learns that the result is missing.
            app.Do("push ForceAssignmentUpload=" + Assignment(5));
            // The null-conditional and the "== true" make a missing progress_reports field count
            // as not yet reported.
            WaitUntil(() => { lock (backend.Db.Lock) return backend.Db.Assignments.First(a => a.S("_id") == Assignment(5))["progress_reports"]?.ToJsonString().Contains("\"result_missing\"") == true; }, "result_missing reported");
            Start(app);
            Complete(app, "No");
            app.WaitFor(s => !s.Contains("ready for upload"));
            // The same push is sent again now that the visit has answers on the phone.
            app.Do("push ForceAssignmentUpload=" + Assignment(5));
            WaitForEvent(app, "service UploadService started");
            WaitUntil(() => Result(5)?["media_uploaded_at"] != null, "the pushed upload");
            Assert.True(File.Exists(backend.S3Object(Photo(Result(5)))));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void BackgroundFetchUploadsTheLogsAskedForAndSyncsTheAppSettingsThatOfferFavourites()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn("uploader6@example.com");
            // The fetch does nothing while the projects list refreshes: the refresh after the login is waited for.
            app.Do("location " + CornerMarket);
            app.Do("tap Assigned");
            app.WaitFor("row: Store Front Photos | $8.00 | Corner Market #17");
            // GetDirectoryName drops the last segment of the object path, leaving the folder where
            // this user's S3 objects are stored.
            string logs = Path.GetDirectoryName(backend.S3Object("65a1f0c2b3d4e5a601000006/x"));
            string settings = Path.Combine(app.DataFolder, "settings.json");
            // Both backend changes are made under the lock and before the fetch service is
            // started, so the first fetch sees them.
            lock (backend.Db.Lock)
            {
                Account.Own(backend.Db.Users.First(u => u.S("_id") == "65a1f0c2b3d4e5a601000006"))["force_logs_upload"] = true;
                backend.Db.Survey("65a1f0c2b3d4e5f602000003")["modified_at"] = Store.Now;
            }
            app.Do("service BackgroundFetchService");
            // The logs count as uploaded once a folder ending in "_daily_logs" appears under the
            // user's S3 folder.
            WaitUntil(() => Directory.Exists(logs) && Directory.GetDirectories(logs, "*_daily_logs").Any(), "logs in S3");
            // The synced setting is stored in settings.json as the string "True", not as a JSON
            // boolean.
            WaitUntil(() => (string)JsonNode.Parse(File.ReadAllText(settings))["enable_favorite_stores_key"] == "True", "app settings synced");
            WaitUntil(() => { lock (backend.Db.Lock) return backend.Db.All("events").Any(e => e.S("user_id") == "65a1f0c2b3d4e5a601000006" && e.S("kind") == "logs_sent"); }, "logs reported sent");

            Start(app);
            Complete(app, "Yes");
            app.WaitFor("Assignment Completed!");
            OpenUploads(app);
            Upload(app);
            // This prompt appears only after the fetch has synced the setting above.
            app.WaitFor("alert \"Favorites\": Do you want to add \"Corner Market #17\" to your favorite stores?");
            app.Do("choose Yes");
            app.WaitFor("Corner Market #17 has been added to your favorite places.");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ThreeRefusedFilesInARowStopTheMediaUpload()
        {
            using var app = Started(7);
            // Four photos are taken, one more than the three refusals the media upload tolerates
            // in a row.
            Complete(app, "Yes", photos: 4);
            app.WaitFor("Assignment Completed!");
            OpenUploads(app);
            try
            {
                backend.Db.S3Locked = true;
                Upload(app);
                app.WaitFor("alert \"Error\"");
            }
            finally
            {
                backend.Db.S3Locked = false;
            }
            // All four photo keys still reach the server in the answers, even though S3 refused
            // the files.
            Assert.Equal(4, Result(7)["answers"].AsArray().Single(a => (string)a["question_key"] == "front_photo")["value"].AsArray().Count);
            // Only three refused keys contain this user's "_u-" segment, so the fourth photo was
            // never offered to S3.
            Assert.Equal(3, backend.Db.S3Refused.Count(key => key.Contains("_u-65a1f0c2b3d4e5a601000007_")));
            Assert.Empty(app.Crashes);
        }
    }
}
