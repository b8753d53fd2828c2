/*
 * Drives the app through profile and settings flows and checks what the shared backend stores for
 * the seed user. Each test launches an AppFixture, sends it text commands with Do and blocks on
 * WaitFor until the rendered screen text matches. The store is read or edited only through Server,
 * which holds the store's lock. Tests that change the seed user or an assignment put it back in a
 * finally block, so later tests in the Backend collection start from the same data. Licence
 * barcodes and gallery pictures are drawn with SkiaSharp and ZXing into the backend folder, and
 * the app's camera or gallery is then pointed at them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Server;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Profile jobs left after AccountTests: the licence scan, a picture from the library, the
    /// notification settings and preferences steps, and the analytics opt-out of the settings page.
    /// </summary>
    [Collection("Backend")]
    public class AccountMoreTests
    {
        // An AAMVA driver-licence record: header, one DL designator, the DL subfile.
        const string Licence = "@\n\u001e\rANSI 636014040002DL00410120ZC01610024DLDAQD1234567\nDCSRIVERA\nDACALEX\nDBA08312030\nDBB01151990\nDAG100 W RANDOLPH ST\nDAICHICAGO\nDAJIL\nDAK606010000\nDCGUSA\r";

        /// <summary>
        /// One fixture shared by every test class in the "Backend" collection, which xUnit injects
        /// through the constructor.
        /// </summary>
        readonly BackendFixture backend;

        public AccountMoreTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Not locked by itself; every use in this class sits inside a Server callback, so the
        /// record is only touched under the store's lock.
        /// </summary>
        JsonObject Seed => backend.Db.Users.ById(BackendFixture.SeedUserId);

        /// <summary>
        /// Runs the callback under backend.Db.Lock, so a test never reads or edits the store while
        /// the backend is partway through a request, and hands back the callback's value. Callers
        /// that only mutate return some value to fit the Func signature.
        /// </summary>
        T Server<T>(Func<Store, T> read)
        {
            lock (backend.Db.Lock)
                return read(backend.Db);
        }

        AppFixture Home()
        {
            var app = AppFixture.Launch(backend);
            app.LogIn();
            // Dismisses up to three "Expired Assignments" alerts, giving each 2 seconds. The first
            // wait that times out throws, which ends the loop, so a start with no alert costs
            // about 2 seconds.
            for (int i = 0; i < 3; i++)
                try { app.WaitFor("\nalert \"Expired Assignments\"", 2); app.Do("choose Okay"); } catch (Exception) { break; }
            return app;
        }

        AppFixture Profile()
        {
            var app = Home();
            app.Do("tap Menu");
            app.Do("tap MY PROFILE");
            // Also waits out the busy indicator and the version check, so the next tap does not
            // land on a page that is still loading.
            app.WaitFor(s => s.Contains("(ProfilePage)") && !s.Contains(" busy") && !s.Contains("Checking latest version"));
            return app;
        }

        /// <summary>A camera picture holding the PDF417 code of the text in the middle of the frame, where the scanner looks.</summary>
        string Pdf417Picture(string text)
        {
            // The code is 600 by 150 with a 10 pixel margin; the scanner's view of the frame built
            // below decides where it is drawn.
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.PDF_417,
                Options = new ZXing.Common.EncodingOptions { Width = 600, Height = 150, Margin = 10 }
            };
            ZXing.Rendering.PixelData pixels = writer.Write(text);
            // A fresh GUID file name, so repeated calls within a run never overwrite an earlier
            // picture.
            string picture = Path.Combine(backend.Folder, "licence-" + Guid.NewGuid().ToString("N") + ".png");
            // The frame has the code's width and eight times its height. The code is drawn 3.5
            // code heights down, so it spans rows 3.5h to 4.5h and is centred on 4h, the frame's
            // middle. For example, with h = 150 the frame is 1200 rows and the code covers rows
            // 525 to 675.
            using (var code = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
            using (var frame = new SKBitmap(pixels.Width, pixels.Height * 8))
            using (var canvas = new SKCanvas(frame))
            {
                // ZXing's pixel bytes are copied straight into the Bgra8888 bitmap's memory.
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, code.GetPixels(), pixels.Pixels.Length);
                // The frame is cleared to white, so the area around the code is a plain
                // background.
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(code, 0, pixels.Height * 3.5f);
                File.WriteAllBytes(picture, frame.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            return picture;
        }

        [Fact]
        public void ALicenceIsScannedFromTheProfileAndSaved()
        {
            // The scan button only applies when the seed user allows it; the finally block removes
            // the flag again.
            Server(db => Seed["allow_license_scan"] = true);
            try
            {
                using var app = Profile();
                app.Do("photo " + Pdf417Picture(Licence));
                app.Do("tap Scan your License / State ID");
                app.WaitFor("label License Scanned");
                app.Do("tap Close");
                // After Close, the licence number is on the form. The next assertion shows it is
                // not saved until UPDATE ACCOUNT is tapped.
                Assert.Contains("label D1234567", app.WaitFor(s => !s.Contains("License Scanned") && !s.Contains(" busy")));
                Assert.Null(Server(db => Seed["license_data"]));
                app.Do("tap UPDATE ACCOUNT");
                app.WaitFor("alert \"Information Updated\"");
                // Copied under the lock, so the assertions below work on a snapshot that the
                // backend can no longer change.
                JsonObject licence = Server(db => Seed["license_data"].AsObject().Copy());
                Assert.Equal("D1234567", licence.S("id_number"));
                Assert.Equal("RIVERA", licence.S("family_name"));
                // The record's DBA field 08312030 is month, day, year, which gives 31 August 2030
                // at midnight.
                Assert.Equal("2030-08-31T00:00:00", licence.S("expiration_date"));
                Assert.True(licence.B("is_drivers_license"));
            }
            finally
            {
                // Removes both fields this test may have added. Remove's bool is returned only to
                // satisfy Server.
                Server(db => { Seed.Remove("license_data"); return Seed.Remove("allow_license_scan"); });
            }
        }

        [Fact]
        public void AnIdCardIsReadAsOneAndOtherDataIsRefused()
        {
            var card = new LicenseDataModel();
            // Both the header's designator ("DL0041") and the subfile's own tag ("0024DLDAQ") are
            // switched to ID, which makes a consistent ID card record.
            card.Parse(Licence.Replace("DL0041", "ID0041").Replace("0024DLDAQ", "0024IDDAQ"));
            Assert.True(card.is_ok, card.error);
            Assert.False(card.is_drivers_license);
            Assert.Equal("CHICAGO", card.city);

            // A DL designator over an ID subfile is not taken as either.
            var mixed = new LicenseDataModel();
            // Only the subfile tag changes here, so the designator still says DL while the subfile
            // says ID.
            mixed.Parse(Licence.Replace("0024DLDAQ", "0024IDDAQ"));
            Assert.Equal("License data not found", mixed.error);
            Assert.Null(mixed.id_number);
        }

        [Fact]
        public void AProfilePictureFromTheLibraryIsUploaded()
        {
            // A solid teal 500 by 400 JPEG, larger than the 300 by 300 limit checked below, so the
            // upload has to be scaled down.
            string picture = Path.Combine(backend.Folder, "library.jpg");
            using (var bitmap = new SKBitmap(500, 400))
            {
                bitmap.Erase(SKColors.Teal);
                File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            }
            // S3Object gives the local file behind that storage key. Deleting it first means the
            // decode below can only read this run's upload.
            string s3 = backend.S3Object("profilepictures/" + BackendFixture.SeedUserId + ".jpg");
            if (File.Exists(s3))
                File.Delete(s3);
            using var app = Profile();
            app.Do("gallery " + picture);
            app.Do("tap Library");
            app.WaitFor("toast Success: Profile Picture Updated");
            using var uploaded = SKBitmap.Decode(s3);
            SKColor middle = uploaded.GetPixel(uploaded.Width / 2, uploaded.Height / 2);
            // Teal is (0, 128, 128); the loose bounds leave room for JPEG and scaling drift while
            // still ruling out other colours.
            Assert.True(middle.Red < 40 && middle.Green > 100 && middle.Blue > 100, middle.ToString());
            // Scaled to fit the profile picture's 300 x 300.
            Assert.True(uploaded.Width <= 300 && uploaded.Height <= 300, uploaded.Width + " x " + uploaded.Height);
        }

        [Fact]
        public void NotificationSettingsAreSavedFromTheProfile()
        {
            try
            {
                using var app = Profile();
                app.Do("tap Notification Settings");
                app.WaitFor("button [Update]");
                app.Do("pick I prefer to be contacted via... = Phone (text)");
                app.Do("toggle Opt out of new project pushes");
                app.Do("tap Update");
                app.WaitFor("alert \"Information Updated\"");
                // The picker's "Phone (text)" option is stored as "text".
                Assert.Equal("text", Server(db => Seed.S("preferred_contact_method")));
                // The "new project pushes" toggle is stored as opted_out_of_promo_pushes inside
                // notification_settings.
                Assert.True(Server(db => Seed["notification_settings"].B("opted_out_of_promo_pushes")));
                app.Do("choose Okay");
                app.Do("back");
                app.Do("tap Preferences");
                app.WaitFor("picker \"Merchandising routes\"");
                app.Do("pick Merchandising routes = Not interested");
                app.Do("tap Update");
                app.WaitFor("alert \"Information Updated\"");
                // "Not interested" is stored as "not_interested" under the MerchandisingMultiple
                // key of the account's preferences.
                Assert.Equal("not_interested", Server(db => Account.Own(Seed)["preferences"].S("MerchandisingMultiple")));
            }
            finally
            {
                // Clears the two saved objects and sets the contact method to "email"; the
                // assignment's value is what the callback returns.
                Server(db => { Seed.Remove("notification_settings"); Account.Own(Seed).Remove("preferences"); return Seed["preferred_contact_method"] = "email"; });
            }
        }

        /// <summary>The analytics hits the phone's trackers recorded so far.</summary>
        static int Hits(AppFixture app)
        {
            // Reads the phone's static analytics instance through app.Static. Null means no
            // instance exists yet, which counts as zero hits.
            object analytics = app.Static("Android", "Android.Gms.Analytics.GoogleAnalytics", "instance");
            if (analytics == null)
                return 0;
            const System.Reflection.BindingFlags inside = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            int hits = 0;
            // Sums the size of each tracker's non-public Hits collection across all trackers,
            // through reflection.
            foreach (object tracker in (System.Collections.IEnumerable)analytics.GetType().GetProperty("Trackers", inside).GetValue(analytics))
                hits += ((System.Collections.ICollection)tracker.GetType().GetProperty("Hits", inside).GetValue(tracker)).Count;
            return hits;
        }

        [Fact]
        public void OptingOutOfAnalyticsStopsItsHitsFromTheNextStart()
        {
            string folder;
            using (var app = Home())
            {
                // The data folder is kept so the second launch below starts a new process on the
                // same stored settings.
                folder = app.DataFolder;
                Assert.True(Hits(app) > 0);
                app.Do("tap Menu");
                app.Do("tap settings.png");
                app.WaitFor("button [LOG OUT]");
                app.Do("toggle Opt Out of Google Analytics");
                // Only the text after the switch's label is searched, so a "switch [on]" earlier
                // on the page cannot satisfy the check.
                Assert.Contains("switch [on]", app.Read().Split("Opt Out of Google Analytics")[1]);
            }
            // A new launch on the kept folder: the opt-out has to come back from storage, and its
            // effect on hits is measured in the new process only.
            using (var again = AppFixture.Launch(backend, folder))
            {
                again.WaitFor("(ProjectsPage)");
                again.Do("tap Menu");
                again.Do("tap settings.png");
                Assert.Contains("switch [on]", again.WaitFor("button [LOG OUT]").Split("Opt Out of Google Analytics")[1]);
                Assert.Equal(0, Hits(again));
            }
        }

        [Fact]
        public void TheDeviceSettingsOfTheAppOpenFromSettings()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap settings.png");
            app.WaitFor("button [LOG OUT]");
            app.Do("tap APP SETTINGS (FOR DEVICE)");
            app.WaitFor("== ExternalActivity ==");
            // The app may add intents at the same time, so the list is read under its own lock.
            // The last entry is the one this tap started.
            var intents = (System.Collections.IList)app.Static("Android", "Android.Host", "ExternalIntents");
            string opened;
            lock (intents)
                opened = intents[intents.Count - 1].ToString();
            Assert.Equal("Intent { act=android.settings.APPLICATION_DETAILS_SETTINGS dat=package:com.survey.android }", opened);
            app.Do("back");
            app.WaitFor("button [LOG OUT]");
        }

        [Fact]
        public void WithNoStoresNearANewRepAsksToBeContacted()
        {
            // A random eight-character part makes the email new on every run, so BEGIN always
            // leads to registration and not to login.
            string email = "far-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            using var app = AppFixture.Launch(backend);
            app.Do("location " + AppFixture.Chicago);
            app.WaitFor("ENTER YOUR EMAIL TO BEGIN");
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + email);
            app.Do("tap BEGIN");
            app.WaitFor("(LandingPage)");
            foreach (string field in new[] { "First Name = Kim", "Last Name = Ode", "Phone Number = 3125550123", "Address = 2 N State St", "Zip = 60602", "Password = secret-pass2", "Confirm password = secret-pass2" })
                app.Do("type " + field);
            app.Do("tap Next");
            app.WaitFor("label Scheduling");
            app.Do("pick How did you hear about us? = Searched Google Play or iTunes");
            app.Do("toggle I am at least 18 years old.");
            app.Do("toggle I have read and agree");
            app.Do("tap Next");
            app.WaitFor("picker \"Merchandising routes\"");
            app.Do("pick Surveys = Not interested");
            app.Do("pick Merchandising = Not interested");
            app.Do("tap Next");
            app.WaitFor("label Onboarding");
            app.Do("tap Next");
            // The first empty lookup offers another look; the second, contact.
            app.WaitFor("button [CHECK AGAIN]");
            app.Do("tap CHECK AGAIN");
            app.WaitFor("button [CONTACT ME]");
            app.Do("tap CONTACT ME");
            app.WaitFor(shown => shown.Contains("toast Success: Contact Requested") && !shown.Contains("button [CONTACT ME]"));
            // The ?. turns a missing states object into null, which fails the assertion instead of
            // throwing.
            Assert.NotNull(Server(db => Account.Own(db.UserByEmail(email))["states"]?["registration_contact_requested"]));
        }

        [Fact]
        public void AFileThatIsNoPictureIsNotTakenAsTheProfilePicture()
        {
            string file = Path.Combine(backend.Folder, "notes.txt");
            File.WriteAllText(file, "not a picture");
            string s3 = backend.S3Object("profilepictures/" + BackendFixture.SeedUserId + ".jpg");
            if (File.Exists(s3))
                File.Delete(s3);
            using var app = Profile();
            app.Do("gallery " + file);
            app.Do("tap Library");
            app.WaitFor("alert \"Profile Image Unsuccessful\"");
            Assert.False(File.Exists(s3));
        }

        static long Calendars(AppFixture app)
        {
            // With pooling off, disposing the connection really closes the app's providers
            // database instead of keeping it open in a pool.
            using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(app.DataFolder, "system", "providers.db") + ";Pooling=False");
            db.Open();
            var count = db.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM calendars";
            // SQLite's COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            return (long)count.ExecuteScalar();
        }

        [Fact]
        public void CalendarSyncSwitchedOffRemovesTheDeviceCalendar()
        {
            // Clears any earlier opt-out, so opening the agenda asks about the calendar again.
            Server(db => (Account.Own(Seed)["states"] as JsonObject)?.Remove("calendar_sync_disabled"));
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap WEEKLY AGENDA");
            app.WaitFor("alert \"Assignment Calendar\"");
            app.Do("choose Yes");
            app.WaitFor("Calendar Created");
            Assert.Equal(1, Calendars(app));
            app.Do("tap Menu");
            app.Do("tap settings.png");
            app.WaitFor("button [LOG OUT]");
            app.Do("toggle Enable Assignment Calendar Syncing");
            app.WaitFor("alert \"Remove Calendar\"");
            app.Do("choose Yes");
            // Polls the device database itself until the calendar row is gone.
            app.WaitFor(shown => Calendars(app) == 0);
            Assert.NotNull(Server(db => Account.Own(Seed)["states"]?["calendar_sync_disabled"]));
        }

        /// <summary>
        /// Replaces an assignment in the store's list with a copy of the record, at the index of
        /// the current object. IndexOf needs ById to return the same node that sits in the list; if
        /// it is not found, at is -1 and the assignment throws.
        /// </summary>
        void Put(string assignment, JsonObject record) => Server(db =>
        {
            var list = db["assignments"];
            int at = list.IndexOf(db.Assignments.ById(assignment));
            list[at] = record.Copy();
            return at;
        });

        [Fact]
        public void TheSinglePhotoCameraChosenInSettingsTakesAMultiPhotoQuestion()
        {
            const string front = "65a1f0c2b3d4e5f608000006";
            // A copy of the current record, restored in the finally block whatever the test does
            // to it.
            JsonObject kept = Server(db => db.Assignments.ById(front).Copy());
            // As the seed has it: assigned, not yet started (another test may have done the visit).
            var seeded = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))["assignments"].AsArray().OfType<JsonObject>().Single(a => a.S("_id") == front);
            Put(front, seeded);
            string picture = Path.Combine(backend.Folder, "single.jpg");
            using (var bitmap = new SKBitmap(64, 64))
            {
                bitmap.Erase(SKColors.Gray);
                File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            }
            try
            {
                using var app = Home();
                app.Do("tap Menu");
                app.Do("tap settings.png");
                app.WaitFor("button [LOG OUT]");
                // Switches on the setting that the assertion at the end relies on.
                app.Do("tap Always use the single-photo camera");
                app.Do("location 41.8789 -87.6359");
                app.Do("tap Menu");
                app.Do("tap row: PROJECTS");
                app.WaitFor("(ProjectsPage)");
                app.OpenAssigned("row: Store Front Photos");
                app.Do("tap Corner Market #17");
                app.WaitFor("label Start");
                app.Do("tap Start");
                app.WaitFor("STATUS: NOT STARTED");
                app.Do("tap DONE");
                app.WaitFor("You still have 1 unanswered question that is required.");
                app.Do("choose Answer Now");
                app.WaitFor("== Store Front == (SectionPage)");
                app.Do("photo " + picture);
                app.Do("tap Camera");
                // The question takes several photos, yet the one-shot camera answers it.
                Assert.DoesNotContain("#multi_image_capture", app.WaitFor("label Add another image..."));
            }
            finally
            {
                Put(front, kept);
            }
        }

        [Fact]
        public void AnEmptyPasswordIsNotSent()
        {
            using var app = AppFixture.Launch(backend);
            app.WaitFor("ENTER YOUR EMAIL TO BEGIN");
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + BackendFixture.SeedEmail);
            app.Do("tap BEGIN");
            app.WaitFor("== Password Login ==");
            // Logging in would change last_login, so an unchanged value shows the empty password
            // did not log anyone in.
            string before = Server(db => Account.Own(Seed).S("last_login"));
            app.Do("tap LOGIN");
            Assert.Contains("== Password Login ==", app.WaitFor("toast Warning: Invalid Password"));
            Assert.Equal(before, Server(db => Account.Own(Seed).S("last_login")));
        }
    }
}
