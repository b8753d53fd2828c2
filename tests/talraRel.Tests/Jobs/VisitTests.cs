/*
 * Drives whole store visits through the running app against the stub backend, then checks what
 * reached the server's data file and its S3 store. Each test launches the app from the shared
 * fixture, logs in, dismisses the expired-assignments alert, places the phone and walks screens by
 * waiting for rendered text before acting on it. Picture and Video write throwaway media files
 * into the fixture folder, and the app's camera, library or recorder returns them. The restart
 * test reuses one data folder across two launches. The upload tests then parse the backend's JSON
 * data to match answers, media and assignment links.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The store visit: started from the assigned list, answered on the app's own pages with the
    /// camera stand-in, completed and uploaded to stubs/Server and its S3.
    /// </summary>
    [Collection("Backend")]
    public class VisitTests
    {
        // The seed's assigned Store Front Photos visit at Corner Market #17.
        const string CornerMarket = "41.8789 -87.6359";
        const string MapleStreet = "41.8857 -87.6338";
        const string FrontAssignment = "65a1f0c2b3d4e5f608000006";

        /// <summary>
        /// Shared fixture that owns the stub backend, its data file, its S3 objects and the folder
        /// the media files are written to.
        /// </summary>
        readonly BackendFixture backend;

        public VisitTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>A picture file for the camera: a small JPEG.</summary>
        string Picture(string name)
        {
            // The file lands in the fixture's folder, so the path stays valid while the app reads
            // it during the same test.
            string path = Path.Combine(backend.Folder, name);
            using var bitmap = new SKBitmap(64, 48);
            // A 64x48 bitmap filled with one colour is enough for a real, decodable JPEG; quality
            // 90 only sets the encoder's compression.
            bitmap.Erase(new SKColor(200, 120, 40));
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        /// <summary>A video file for the camcorder: an MP4 holding its header boxes (5 s, 640x480).</summary>
        string Video(string name)
        {
            // Builds one ISO base media box: a 4-byte big-endian size counting the 8 header bytes
            // plus the body, then the 4-letter ASCII type, then the joined body parts; an ftyp
            // body of 16 bytes gives size 24.
            static byte[] Box(string type, params byte[][] body)
            {
                var content = body.SelectMany(b => b).ToArray();
                return BigEndian(8 + content.Length).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(content).ToArray();
            }
            static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            // Each int becomes 4 big-endian bytes, so Words(0, 1000) is 8 bytes.
            static byte[] Words(params int[] words) => words.SelectMany(BigEndian).ToArray();
            // The movie header's first five words are version/flags, two zero timestamps, a
            // timescale of 1000 and a duration of 5000 units, which gives 5000 / 1000 = 5 s; the
            // 80 zero bytes fill the rest of its 100-byte body.
            byte[] mvhd = Box("mvhd", Words(0, 0, 0, 1000, 5000), new byte[80]);
            // Track header: flags 3, track id 1, duration 5000, the identity matrix in 16.16 and
            // 2.30 fixed point, and width and height shifted into 16.16 fixed point, so 640 << 16
            // reads back as 640.
            byte[] tkhd = Box("tkhd", Words(3, 0, 0, 1, 0, 5000, 0, 0, 0, 0, 0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000, 640 << 16, 480 << 16));
            // ftyp comes first with major brand isom and minor version 512; moov then nests the
            // movie header and one trak holding the track header, with no media data after it.
            byte[] file = Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom"), Words(512), System.Text.Encoding.ASCII.GetBytes("isommp41"))
                .Concat(Box("moov", mvhd, Box("trak", tkhd))).ToArray();
            string path = Path.Combine(backend.Folder, name);
            File.WriteAllBytes(path, file);
            return path;
        }

        /// <summary>
        /// Dismisses the expired-assignments alert that follows login before setting the position,
        /// so the location command runs on the tab screen.
        /// </summary>
        static void LogInAt(AppFixture app, string position)
        {
            app.LogIn();
            app.WaitFor("alert \"Expired Assignments\"");
            app.Do("choose Okay");
            app.Do("location " + position);
        }

        [Fact]
        public void AVisitFromStartToUploadLeavesItsAnswersAndPhotoOnTheServer()
        {
            using var app = AppFixture.Launch(backend);
            LogInAt(app, CornerMarket);
            app.OpenAssigned("row: Store Front Photos | $8.00 | Corner Market #17");
            app.Do("tap Corner Market #17");
            app.WaitFor("label Start");
            app.Do("tap Start");
            // Two items remain before anything is answered: the photo and the notes question.
            app.WaitFor("row: STORE FRONT | STATUS: NOT STARTED | 2 ITEMS REMAINING");

            // DONE counts the required questions left (the photo) and offers to answer them.
            app.Do("tap DONE");
            app.WaitFor("You still have 1 unanswered question that is required.");
            app.Do("choose Answer Now");
            app.WaitFor("== Store Front == (SectionPage)");
            // The photo command sets the file the camera will hand back, so it must come before
            // tapping Camera.
            app.Do("photo " + Picture("front.jpg"));
            app.Do("tap Camera");
            app.WaitFor("#multi_image_capture");
            // The capture and finish controls are found by id; the capture count label +1 confirms
            // the image was taken before finishing.
            app.Do("tap #multi_image_capture");
            app.WaitFor("label +1");
            app.Do("tap #multi_image_finish");
            app.WaitFor("Add more images...");
            app.Do("type Anything we should know about the entrance? = Door on Adams St");
            app.Do("tap DONE");
            // The list of steps refreshes at most every 2 s; DONE counts the answers themselves.
            app.WaitFor("(ResponsePage)");
            app.Do("tap DONE");
            app.WaitFor("Is this response ready for upload?");
            app.Do("choose Yes");
            app.WaitFor("Assignment Completed!");
            // The visit stays closed: the step saved when the camera paused the app is not restored in the same process.
            Assert.Throws<System.TimeoutException>(() => app.WaitFor("(SectionPage)", 5));
            app.Do("tap Menu");
            app.WaitFor("row: UPLOAD ASSIGNMENTS");
            app.Do("tap UPLOAD ASSIGNMENTS");
            app.WaitFor("AVAILABLE UPLOADS (1)");
            // Matching up to the line break requires the rendered button text to be exactly
            // [UPLOAD] before tapping it.
            app.WaitFor(s => s.Contains("button [UPLOAD]" + System.Environment.NewLine));
            app.Do("tap UPLOAD");
            app.WaitFor("alert \"Upload?\"");
            app.Do("choose Yes");
            // The count dropping to 0 shows the upload finished, so the data file read below
            // already holds the result.
            app.WaitFor("AVAILABLE UPLOADS (0)");
            Assert.Empty(app.Crashes);

            // Single throws unless exactly one result carries this assignment id, which also
            // catches a duplicate upload.
            var data = JsonNode.Parse(File.ReadAllText(backend.DataFile));
            var result = data["results"].AsArray().Single(r => (string)r["assignment_id"] == FrontAssignment);
            var answers = result["answers"].AsArray();
            Assert.Equal("Door on Adams St", (string)answers.Single(a => (string)a["question_key"] == "front_notes")["value"]);
            // The photo answer's value is an array; its first entry is the stored media key that
            // must also head the result's media list.
            string photo = (string)answers.Single(a => (string)a["question_key"] == "front_photo")["value"][0];
            Assert.Equal(photo, (string)result["media"][0]);
            Assert.NotNull((string)result["media_uploaded_at"]);
            // The key must name a non-empty object in the stub S3 store, proving the bytes were
            // uploaded and not just referenced.
            Assert.True(new FileInfo(backend.S3Object(photo)).Length > 0);
            var assignment = data["assignments"].AsArray().Single(a => (string)a["_id"] == FrontAssignment);
            // The assignment must point back to this result through result_id.
            Assert.Equal((string)result["_id"], (string)assignment["result_id"]);
        }

        [Fact]
        public void ALinearSurveyAsksEachTypeInTurnChecksItsAnswersAndResumesAfterARestart()
        {
            // Keeps the first launch's data folder so the second launch starts from the same
            // stored state.
            string phone;
            using (var app = AppFixture.Launch(backend))
            {
                LogInAt(app, MapleStreet);
                app.OpenAssigned("row: Breakfast Cereal Shelf Check");
                app.Do("tap Breakfast Cereal Shelf Check");
                app.WaitFor("label Start");
                app.Do("tap Start");
                app.WaitFor("label 1. Thanks for taking this visit.");
                app.Do("tap NEXT");
                app.WaitFor("label 2. What is the date of your visit?");
                app.Do("tap NEXT");
                // Moving on from the date question without an answer raises this alert; the same
                // question then accepts a picked date.
                app.WaitFor("alert \"Oops\": Please answer this question before continuing");
                app.Do("choose Ok");
                app.Do("pick date = 12/12/2026");
                app.Do("tap NEXT");
                app.WaitFor("label 3. What time did you arrive?");
                app.Do("pick time = 9:30");
                app.Do("tap NEXT");
                app.WaitFor("label 4. How long did you wait for the manager?");
                app.Do("pick time = 0:15");
                app.Do("tap NEXT");
                app.WaitFor("label 5. What is the store manager's name?");
                app.Do("type First name = Dana");
                app.Do("tap NEXT");
                app.WaitFor("label 6. Describe the state of the cereal aisle.");
                app.Do("type Describe the state = Two gaps on the top shelf.");
                app.Do("tap NEXT");
                app.WaitFor("label 7. How many cereal facings are there in all?");
                app.Do("type How many cereal facings = 600");
                app.Do("tap NEXT");
                // 600 fails the range check of at most 500, so the survey stays on question 7
                // until 120 is typed.
                app.WaitFor("Value must be less than or equal to 500");
                app.WaitFor("alert \"Oops\"");
                app.Do("choose Ok");
                app.Do("type How many cereal facings = 120");
                app.Do("tap NEXT");
                app.WaitFor("label 8. What is the price of Oat Crunch 12 oz?");
                app.Do("type What is the price = 3.49");
                app.Do("tap NEXT");
                app.WaitFor("label 9. Is the promotional display stocked?");
                app.Do("tap Partially");
                app.Do("tap NEXT");
                app.WaitFor("label 10. Which brands are on the top shelf?");
                app.Do("tap Morning Mill");
                app.Do("tap Sunfield");
                app.Do("tap NEXT");
                app.WaitFor("label 11. How tidy is the aisle?");
                app.Do("pick slider = 4");
                app.WaitFor("label Value: 4");
                app.Do("tap NEXT");
                app.WaitFor("label 12. Take a photo of the whole cereal aisle.");
                Assert.Empty(app.Crashes);
                // Read before the using block disposes the app.
                phone = app.DataFolder;
            }

            // The app closed and opened again: the visit continues where it stopped.
            using var again = AppFixture.Launch(backend, phone);
            // LogIn is not called again; the relaunch over the same data folder goes straight to
            // the expired-assignments alert.
            again.WaitFor("alert \"Expired Assignments\"");
            again.Do("choose Okay");
            again.Do("location " + MapleStreet);
            again.Do("tap Assigned");
            // The visit left at question 12 is now grouped as in progress and offers Continue
            // instead of Start.
            again.WaitFor("group: IN PROGRESS (1)");
            again.Do("tap Breakfast Cereal Shelf Check");
            again.WaitFor("label Continue");
            again.Do("tap Continue");
            again.WaitFor("label 12. Take a photo of the whole cereal aisle.");
            again.Do("gallery " + Picture("aisle.jpg"));
            again.Do("tap Library");
            again.WaitFor("Add more images...");
            again.Do("tap NEXT");
            again.WaitFor("label 13. Record a short video walking along the aisle.");
            // The video command sets the MP4 the recorder will return, ahead of tapping Record.
            again.Do("video " + Video("aisle.mp4"));
            again.Do("tap Record");
            again.WaitFor("#MagicButton");
            again.Do("tap #MagicButton");
            again.WaitFor("label 00:15");
            again.Do("tap #MagicButton");
            // Waits for both the linear page and a listed .jpg entry, so NEXT is tapped only after
            // the recording step has returned to the survey.
            again.WaitFor(s => s.Contains("(ResponsePage_Linear)") && s.Contains(".jpg  (tap)"));
            again.Do("tap NEXT");
            again.WaitFor("label 14. Scan the barcode of the featured box.");
            Assert.Empty(again.Crashes);
        }

        [Fact]
        public void TheExpiredAlertNamesOnlyTheUnfinishedVisit()
        {
            using var app = AppFixture.Launch(backend);
            app.LogIn();
            string shown = app.WaitFor("alert \"Expired Assignments\"");
            // Cutting the text at the alert keeps titles on the page behind it from satisfying or
            // failing the checks below.
            string alert = shown.Substring(shown.IndexOf("alert \"Expired Assignments\""));
            Assert.Contains("(1) Endcap Display Audit", alert);
            Assert.DoesNotContain("Store Front Photos", alert);
            app.Do("choose Okay");
            app.Do("tap Assigned");
            string assigned = app.WaitFor("row: Endcap Display Audit");
            // The assigned list also leaves out this store.
            Assert.DoesNotContain("Lakeview Pharmacy #9", assigned);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AProjectWithoutStoresIsViewedAnsweredAndUploaded()
        {
            using var app = AppFixture.Launch(backend);
            LogInAt(app, AppFixture.Chicago);
            // Needs no OpenAssigned: this project lists no stores and shows its duration, pay,
            // description and View Survey link on the Projects tab itself.
            app.WaitFor("row: Shopping Habits Survey | ~2 min | $2.00 | Two quick questions about where you shop. | View Survey");
            app.Do("tap Shopping Habits Survey");
            app.WaitFor("(SurveyPage_NoPlaces)");
            app.Do("tap START / CONTINUE");
            app.WaitFor("row: HABITS | STATUS: NOT STARTED | 2 ITEMS REMAINING");
            app.Do("tap HABITS");
            app.WaitFor("label Once a month  (tap)");
            app.Do("tap Every two weeks");
            app.Do("type 2. Which store do you shop at most? (Required) = Union Foods");
            app.Do("tap DONE");
            app.WaitFor("(ResponsePage)");
            app.Do("tap DONE");
            app.WaitFor("Is this response ready for upload?");
            app.Do("choose Yes");
            app.WaitFor("toast Success: Assignment Completed!");
            app.Do("tap Menu");
            app.Do("tap UPLOAD ASSIGNMENTS");
            app.WaitFor(s => s.Contains("AVAILABLE UPLOADS (1)") && s.Contains("button [UPLOAD]" + System.Environment.NewLine));
            app.Do("tap UPLOAD");
            app.Do("choose Yes");
            app.WaitFor("AVAILABLE UPLOADS (0)");
            // Last, not Single, takes the most recently appended of any results for this survey
            // id.
            var result = JsonNode.Parse(File.ReadAllText(backend.DataFile))["results"].AsArray().Last(r => (string)r["survey_id"] == "65a1f0c2b3d4e5f602000005");
            // The server keeps the option's stored value, biweekly, not the Every two weeks label
            // that was tapped.
            Assert.Equal("biweekly", (string)result["answers"].AsArray().Single(a => (string)a["question_key"] == "habits_often")["value"]);
            Assert.Equal("Union Foods", (string)result["answers"].AsArray().Single(a => (string)a["question_key"] == "habits_store")["value"]);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnExpiredAssignmentCannotBeStarted()
        {
            using var app = AppFixture.Launch(backend);
            LogInAt(app, AppFixture.Chicago);
            app.OpenAssigned("row: Endcap Display Audit");
            app.Do("tap Endcap Display Audit");
            app.WaitFor("label Start");
            app.Do("tap Start");
            string shown = app.WaitFor("You are unable to start this assignment since it has expired.");
            // The refusal is raised over the assignments page, before any response page opens.
            Assert.Contains("(AssignmentsPage)", shown);
            app.Do("choose Okay");
            // Read returns the current screen text at once, so no response page may be showing
            // after the alert closes.
            Assert.DoesNotContain("(ResponsePage", app.Read());
            Assert.Empty(app.Crashes);
        }
    }
}
