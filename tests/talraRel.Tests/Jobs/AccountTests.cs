/*
 * Drives the app through account flows with scripted screen commands against the shared backend.
 * Each test checks what is shown, what the server store holds and what the phone's data folder
 * keeps. Home launches the app, logs the seed user in and answers the start-up alerts; Profile
 * opens the profile page and waits until it settles. Every read and write of the server store goes
 * through Server, which holds the store's lock. Several tests that change the seed user, an
 * assignment or a setting put it back in a finally block or at their end, because later tests see
 * the same store; WithSetting does this for one server setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Server;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Login, registration, version gates, profile and settings, run from MainActivity through the
    /// app's pages against stubs/Server (StartTests covers e-mail → password → home and a wrong password).
    /// </summary>
    [Collection("Backend")]
    public class AccountTests
    {
        /// <summary>
        /// Shared with the other classes of the Backend collection, so its store lives past each
        /// test and later tests see any changes.
        /// </summary>
        readonly BackendFixture backend;

        public AccountTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>The seed user logged in, the start-up alerts answered.</summary>
        AppFixture Home()
        {
            // Dismiss runs after LogIn, so the start-up alerts it answers have had a chance to
            // come up before the home screen is returned.
            var app = AppFixture.Launch(backend);
            app.LogIn();
            Dismiss(app);
            return app;
        }

        static void Dismiss(AppFixture app)
        {
            // Answers up to three Expired Assignments alerts, each waited for with a timeout of 2.
            // The first failed wait or command ends the loop. With two alerts, both get Okay and
            // the third wait throws, so the method returns. With none, the method costs one
            // timeout.
            for (int i = 0; i < 3; i++)
                try { app.WaitFor("\nalert \"Expired Assignments\"", 2); app.Do("choose Okay"); } catch (Exception) { return; }
        }

        static string Profile(AppFixture app)
        {
            app.Do("tap Menu");
            app.Do("tap MY PROFILE");
            // Returns the screen text once the profile page is shown and is neither busy nor still
            // checking the version, so callers act on a settled page.
            return app.WaitFor(s => s.Contains("(ProfilePage)") && !s.Contains(" busy") && !s.Contains("Checking latest version"));
        }

        /// <summary>
        /// Looked up anew on every use. Callers use it inside Server, so the seed user is read and
        /// changed under the store's lock.
        /// </summary>
        JsonObject Seed => backend.Db.Users.ById(BackendFixture.SeedUserId);

        T Server<T>(Func<Store, T> read)
        {
            // Holds the store's lock for the whole delegate, so a test's read or write does not
            // interleave with other code that locks the store. Writers return a dummy value
            // because the delegate must produce a T.
            lock (backend.Db.Lock)
                return read(backend.Db);
        }

        /// <summary>Runs the test with a server setting changed, then puts it back.</summary>
        void WithSetting(string group, string key, JsonNode value, Action test)
        {
            // A detached copy of the current value, taken before it is overwritten. If the key was
            // absent, old is null and the finally writes a JSON null under the key instead of
            // removing it.
            JsonNode old = Server(db => db.Setting(group)[key]?.DeepClone());
            Server(db => db.Settings[group][key] = value);
            // The finally restores the setting even when an assertion inside the test throws.
            try { test(); }
            finally { Server(db => db.Settings[group][key] = old); }
        }

        static AppFixture FreshPhoneWithDeviceId(BackendFixture backend, string deviceId)
        {
            // A new folder for each call, so each fresh phone starts with nothing stored but the
            // device id written below.
            string folder = Path.Combine(backend.Folder, "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "system"));
            // Pooling is off, so disposing the connection closes the database file before the app
            // is launched on the folder.
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(folder, "system", "providers.db") + ";Pooling=False"))
            {
                db.Open();
                var cmd = db.CreateCommand();
                // Writes the android_id row into the folder's system providers database. The
                // device tests rely on the launched app taking deviceId as its device, matching
                // the server user the caller planted.
                cmd.CommandText = "CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT); INSERT INTO settings VALUES ('android_id', $id)";
                cmd.Parameters.AddWithValue("$id", deviceId);
                cmd.ExecuteNonQuery();
            }
            return AppFixture.Launch(backend, folder);
        }

        static void CheckEmail(AppFixture app, string email)
        {
            // Waits for the login page's email field before typing, then submits with BEGIN. The
            // caller waits for whatever the check leads to.
            app.WaitFor("ENTER YOUR EMAIL TO BEGIN");
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + email);
            app.Do("tap BEGIN");
        }

        [Fact]
        public void AStoredTokenLogsInSilentlyAtStart()
        {
            string folder;
            using (var app = AppFixture.Launch(backend))
            {
                // The folder is kept so the second launch reuses this phone's stored data.
                folder = app.DataFolder;
                app.LogIn();
            }
            // The kept user is gone; only the user_id and token PasswordPage stored remain.
            File.Delete(Path.Combine(folder, "files", "iSurvey.UserModel"));
            using (var again = AppFixture.Launch(backend, folder))
            {
                // Polls the phone's settings file, not the screen. The token login counts as done
                // once the flag is written; after that, the menu must name the seed user and no
                // login page may show.
                again.WaitFor(s => File.ReadAllText(Path.Combine(folder, "settings.json")).Contains("\"successful_token_login_key\": \"True\""));
                again.Do("tap Menu");
                Assert.Contains("label Alex Rivera", again.WaitFor("(MenuPage)"));
                Assert.DoesNotContain("(LoginPage)", again.Read());
                Assert.Empty(again.Crashes);
            }
        }

        [Fact]
        public void LogOutFromSettingsShowsLoginAndTheRememberedPassword()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap settings.png");
            app.WaitFor("button [LOG OUT]");
            app.Do("tap LOG OUT");
            app.WaitFor("alert \"Logout?\"");
            app.Do("choose Yes");
            app.WaitFor("== Login == (LoginPage)");
            // Logout blanks the stored token and deletes the kept user model. The next steps show
            // that the e-mail and password are still remembered.
            Assert.Contains("<string name=\"token\"></string>", File.ReadAllText(Path.Combine(app.DataFolder, "shared_prefs", "com.survey.android_preferences.xml")));
            Assert.False(File.Exists(Path.Combine(app.DataFolder, "files", "iSurvey.UserModel")));

            app.Do("tap BEGIN");
            string password = app.WaitFor("== Password Login ==");
            // The password entry is masked with one bullet per character of the seed password, and
            // the remember checkbox is ticked, so LOGIN succeeds without retyping.
            Assert.Contains("entry \"ENTER YOUR PASSWORD\": " + new string('•', BackendFixture.SeedPassword.Length), password);
            Assert.Contains("checkbox [x]", password);
            app.Do("tap LOGIN");
            app.WaitFor("(ProjectsPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void LogOutIsRefusedWhileAVisitWaitsForUpload()
        {
            const string assignment = "65a1f0c2b3d4e5f608000001";
            // Snapshot of the assignment taken before the visit starts. The finally puts it back,
            // so later tests see it unstarted.
            JsonObject kept = Server(db => db.Assignments.ById(assignment).Copy());
            try
            {
                using var app = Home();
                app.OpenAssigned("row: Breakfast Cereal Shelf Check");
                app.Do("tap Breakfast Cereal Shelf Check");
                app.WaitFor("label Start");
                app.Do("tap Start");
                app.WaitFor("(ResponsePage_Linear)");
                app.Do("tap Menu");
                app.Do("tap settings.png");
                app.WaitFor("button [LOG OUT]");
                app.Do("tap LOG OUT");
                // Starting the visit leaves an upload pending, and with it pending the logout is
                // refused with this alert.
                app.WaitFor("alert \"Pending Uploads\": You have pending projects that must be uploaded before you can logout. [Upload Now] [Cancel]");
                app.Do("choose Cancel");
                Assert.Contains("(SettingsPage)", app.WaitFor(s => !s.Contains("alert ")));
                // Cancel leaves the user logged in: the settings page is back and the user model
                // file is still there.
                Assert.True(File.Exists(Path.Combine(app.DataFolder, "files", "iSurvey.UserModel")));
            }
            finally
            {
                Server(db =>
                {
                    var list = db["assignments"];
                    // Replaces the changed entry at its own index, keeping the list order. The
                    // returned index only satisfies Server's result type.
                    int at = list.IndexOf(db.Assignments.ById(assignment));
                    list.RemoveAt(at);
                    list.Insert(at, kept);
                    return at;
                });
            }
        }

        [Fact]
        public void ForgottenPasswordIsResetByText()
        {
            using var app = AppFixture.Launch(backend);
            CheckEmail(app, BackendFixture.SeedEmail);
            app.WaitFor("== Password Login ==");
            app.Do("tap Forgot Your Password?");
            app.WaitFor("sheet \"Do you want to get temporary password via email or text?\"");
            app.Do("choose Via Text");
            app.WaitFor("alert \"Reset Password\"");
            app.Do("choose Yes");
            app.WaitFor("A password reset message was sent to your number.");
            // The server must record that the seed user's reset was asked for by text.
            Assert.Equal("true", Server(db => Account.Own(Seed)["password_reset"]["via_text"].ToJsonString()));
        }

        [Fact]
        public void ANewEmailRegistersThroughTheSteps()
        {
            // Eight hex characters of a new Guid make the address unique, so reruns against the
            // same store never find an existing account.
            string email = "new-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            using var app = AppFixture.Launch(backend);
            // Set before the steps start, because the zip check below depends on the position.
            app.Do("location " + AppFixture.Chicago);
            CheckEmail(app, email);
            app.WaitFor("(LandingPage)");
            app.Do("type First Name = Sam");
            app.Do("type Last Name = Lee");
            app.Do("type Phone Number = 3125550199");
            app.Do("type Address = 1 N State St");
            // Corner Market #17's zip, from the geocoder's address of the position.
            app.WaitFor("entry \"00000\": 60606");
            app.Do("type Password = secret-pass1");
            app.Do("type Confirm password = secret-pass1");
            app.Do("tap Next");
            app.WaitFor("label Scheduling");

            app.Do("pick How did you hear about us? = Searched Google Play or iTunes");
            app.Do("toggle I own a car");
            app.Do("toggle I am at least 18 years old.");
            app.Do("toggle I have read and agree");
            app.Do("tap Next");
            app.WaitFor("picker \"Merchandising routes\"");
            // After the first two steps, no account exists on the server yet.
            Assert.Null(Server(db => db.UserByEmail(email)));
            app.Do("pick Merchandising routes = Interested");
            app.Do("tap Next");
            app.WaitFor("label Onboarding");
            app.Do("toggle I would like to be contacted by an onboarding specialist.");
            // The account is made when the preferences are saved, with what the steps took.
            JsonObject user = Server(db => db.UserByEmail(email).Copy());
            Assert.Equal("secret-pass1", user.S("password"));
            Assert.Equal("60606", user["contact_info"].S("zipcode"));
            // The referral choice picked in the steps is stored under this code value.
            Assert.Equal("app_store_search", user.S("app_referral_type"));
            Assert.True(user.B("has_car"));
            Assert.Equal("interested", Account.Own(user)["preferences"].S("MerchandisingMultiple"));
            // The new user's id is also stored on the phone.
            Assert.Contains("<string name=\"user_id\">" + user.S("_id") + "</string>", File.ReadAllText(Path.Combine(app.DataFolder, "shared_prefs", "com.survey.android_preferences.xml")));
            app.Do("tap Next");
            app.WaitFor(s => s.Contains("label Paid Training Projects") && s.Contains("row: "));
            // Single also asserts that exactly one work request exists for the new user, and its
            // kind must be onboarding.
            Assert.Equal("onboarding", Server(db => db["work_requests"].OfType<JsonObject>().Single(r => r.S("user_id") == user.S("_id")).S("kind")));
            app.Do("tap MAYBE LATER");
            app.WaitFor(s => s.Contains("(ProjectsPage)") && !s.Contains("(LandingPage)"));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void WithoutACaptchaAnswerTheEmailIsNotChecked()
        {
            WithSetting("login", "captcha_required", true, () =>
            {
                // With a captcha required and no answer given, the check fails and the login page
                // stays.
                using var app = AppFixture.Launch(backend);
                CheckEmail(app, BackendFixture.SeedEmail);
                app.WaitFor("toast Error: Check Failed - Please answer the CAPTCHA correctly");
                Assert.Contains("(LoginPage)", app.Read());
            });
        }

        [Fact]
        public void AnInvalidEmailIsNotSent()
        {
            using var app = AppFixture.Launch(backend);
            // This address draws a warning toast and leaves the login page in place.
            CheckEmail(app, "rep@example");
            app.WaitFor("toast Warning: Invalid Email");
            Assert.Contains("(LoginPage)", app.Read());
        }

        [Fact]
        public void AnEmailWithAParentAccountIsToldToUseIt()
        {
            // Adds a child account linked to the seed user by parent_id. The check then points to
            // the seed account, masked with the same Utilities.MaskEmail the assertion uses.
            Server(db => { db["users"].Add(new JsonObject { ["_id"] = Store.NewId(), ["email"] = "child@example.com", ["password"] = "x", ["parent_id"] = BackendFixture.SeedUserId }); return 0; });
            using var app = AppFixture.Launch(backend);
            CheckEmail(app, "child@example.com");
            string shown = app.WaitFor("alert \"Account Exists\"");
            Assert.Contains("You appear to have another account with us: " + Utilities.MaskEmail(BackendFixture.SeedEmail), shown);
        }

        [Fact]
        public void ADeviceOfADisabledAccountShowsTheDisabledPage()
        {
            // Sixteen hex characters of a new Guid, planted both on a server user flagged
            // disable_app and in the fresh phone's settings. An unrelated new e-mail is typed, so
            // only the device links the phone to the disabled account.
            string device = Guid.NewGuid().ToString("N").Substring(0, 16);
            Server(db => { db["users"].Add(new JsonObject { ["_id"] = Store.NewId(), ["email"] = "gone@example.com", ["device_id"] = device, ["disable_app"] = true }); return 0; });
            using var app = FreshPhoneWithDeviceId(backend, device);
            CheckEmail(app, "someone.new@example.com");
            app.WaitFor("(DisabledPage)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ADeviceOfADeactivatedAccountIsRefusedRegistration()
        {
            string device = Guid.NewGuid().ToString("N").Substring(0, 16);
            // Same setup with deactivated instead of disable_app. Registration is refused by a
            // message, and the disabled page does not appear.
            Server(db => { db["users"].Add(new JsonObject { ["_id"] = Store.NewId(), ["email"] = "former@example.com", ["device_id"] = device, ["deactivated"] = true }); return 0; });
            using var app = FreshPhoneWithDeviceId(backend, device);
            CheckEmail(app, "someone.else@example.com");
            app.WaitFor("registered to a deactivated account");
            Assert.DoesNotContain("(DisabledPage)", app.Read());
        }

        /// <summary>A phone whose last version check was three days ago (a new install waits two days); the check runs before login.</summary>
        AppFixture PhoneCheckedDaysAgo()
        {
            string folder = Path.Combine(backend.Folder, "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Round-trip (o) format, written under both the defunct and the deprecated check keys,
            // so either check is due at launch.
            string then = DateTime.UtcNow.AddDays(-3).ToString("o");
            File.WriteAllText(Path.Combine(folder, "settings.json"), new JsonObject { ["last_defunct_time_key"] = then, ["last_depreciate_time_key"] = then }.ToJsonString());
            return AppFixture.Launch(backend, folder);
        }

        [Fact]
        public void ADefunctVersionIsBlocked()
        {
            // The server marks this version defunct for this test only, and a phone whose check is
            // due shows the blocking page.
            WithSetting("app_versions", "defunct_version", "4.32.0", () =>
            {
                using var app = PhoneCheckedDaysAgo();
                app.WaitFor("(DefunctPage)");
            });
        }

        [Fact]
        public void ADeprecatedVersionIsAskedToUpgrade()
        {
            // A deprecated version gets an alert offering Upgrade or Later instead of the blocking
            // page.
            WithSetting("app_versions", "deprecated_version", "4.32.0", () =>
            {
                using var app = PhoneCheckedDaysAgo();
                app.WaitFor("alert \"Updates Available\": Please upgrade to the latest Merchandiser version [Upgrade] [Later]");
            });
        }

        [Fact]
        public void ProfileShowsTheUpdateBanner()
        {
            // A newer current version is named in a banner on the profile after login.
            WithSetting("app_versions", "current_android_version", "4.40.1", () =>
            {
                using var app = Home();
                app.Do("tap Menu");
                app.Do("tap MY PROFILE");
                app.WaitFor("A new version (4.40.1) is available.");
            });
        }

        [Fact]
        public void UpdateNotesShowAfterANewVersion()
        {
            string folder;
            using (var app = AppFixture.Launch(backend))
            {
                folder = app.DataFolder;
                app.LogIn();
            }
            string settings = Path.Combine(folder, "settings.json");
            // Makes the phone look upgraded from an older first version with no notes shown yet,
            // which leads to the notes page on the next launch.
            var kept = JsonNode.Parse(File.ReadAllText(settings)).AsObject();
            kept["first_logged_in_version_key"] = "4.31.0";
            kept.Remove("last_version_message_shown_key");
            File.WriteAllText(settings, kept.ToJsonString());
            using (var again = AppFixture.Launch(backend, folder))
                again.WaitFor("(UpdateNotesPage)");
            // After the notes page, the shown-notes key holds App.MOST_RECENT_UPDATE_NOTES.
            // ToJsonString keeps the JSON quotes, so quotes are added around the expected text.
            Assert.Equal("\"" + App.MOST_RECENT_UPDATE_NOTES + "\"", JsonNode.Parse(File.ReadAllText(settings))["last_version_message_shown_key"].ToJsonString());
        }

        [Fact]
        public void AProfilePictureFromTheCameraIsUploaded()
        {
            string picture = Path.Combine(backend.Folder, "face.jpg");
            // Encodes a 64 by 64 orange JPEG at quality 90 as the picture the camera will return.
            using (var bitmap = new SKBitmap(64, 64))
            {
                bitmap.Erase(SKColors.Orange);
                File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            }
            // Any object from an earlier run is deleted, so only this upload can satisfy the
            // existence check below.
            string s3 = backend.S3Object("profilepictures/" + BackendFixture.SeedUserId + ".jpg");
            if (File.Exists(s3))
                File.Delete(s3);
            using var app = Home();
            Profile(app);
            // The photo command comes before tapping Camera, which takes that picture.
            app.Do("photo " + picture);
            app.Do("tap Camera");
            app.WaitFor("toast Success: Profile Picture Updated");
            Assert.True(File.Exists(s3));
            // The picture is also kept on the phone, named by the user's id.
            Assert.True(File.Exists(Path.Combine(app.DataFolder, "files", BackendFixture.SeedUserId + ".jpg")));
        }

        [Fact]
        public void AccountInfoIsEditedAndSaved()
        {
            using var app = Home();
            Profile(app);
            app.Do("tap Account Info");
            app.WaitFor("button [Update]");
            app.Do("type Address = 200 N LaSalle St");
            app.Do("tap Update");
            // Waits for any alert, since either the new-address question or the update notice may
            // come first.
            string shown = app.WaitFor("alert \"");
            Assert.True(shown.Contains("alert \"New Address\"") || shown.Contains("alert \"Information Updated\""), shown);
            if (shown.Contains("alert \"New Address\""))
            {
                // Declining the new-address question still leads to the update notice.
                app.Do("choose No");
                app.WaitFor("alert \"Information Updated\"");
            }
            app.Do("choose Okay");
            Assert.Equal("200 N LaSalle St", Server(db => Seed["contact_info"].S("address")));
            // Writes an address back, so later tests find the seed contact info set.
            Server(db => Seed["contact_info"]["address"] = "100 W Randolph St");
        }

        [Fact]
        public void GoldStatusIsShownWithItsDate()
        {
            // Both fields are set under the lock; the lambda returns the last assignment only to
            // fit Server's result type. The page must show the promotion date as month name,
            // two-digit day and year.
            Server(db => { Seed["is_status_gold"] = true; return Seed["status_gold_date_promote"] = "2026-03-02T12:00:00.000Z"; });
            try
            {
                using var app = Home();
                Profile(app);
                app.Do("tap GOLD STATUS");
                app.WaitFor("You achieved gold status on March 02, 2026");
            }
            finally
            {
                // Removes both fields whether or not the test passed.
                Server(db => { Seed.Remove("status_gold_date_promote"); return Seed.Remove("is_status_gold"); });
            }
        }

        [Fact]
        public void TheAuthorizationBadgeIsShown()
        {
            using var app = Home();
            Profile(app);
            app.Do("tap View Authorization Badge");
            string badge = app.WaitFor("dialog AlertDialog");
            // The badge dialog offers both Dismiss and Share.
            Assert.Contains("[Dismiss | Share]", badge);
        }

        [Fact]
        public void ReferralsShowTheCodeAndEarnings()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap REFER A FRIEND");
            string page = app.WaitFor("User(s) Registered");
            Assert.Contains("(ReferralPage)", page);
            // The seed user's referral code appears on the page, and again in the text shared
            // through the system chooser.
            Assert.Contains("label ALEXR001", page);
            Assert.Contains("label Referral Payments", page);
            Assert.Contains("label Bonus when a friend finishes the first visit", page);
            app.Do("tap Invite Friends");
            Assert.Contains("Sign up with my referral code ALEXR001", app.WaitFor("another app: chooser for Intent { act=android.intent.action.SEND"));
        }

        [Fact]
        public void AnEmailChangeWaitsForConfirmation()
        {
            using var app = Home();
            Profile(app);
            app.Do("tap Update Email Address");
            app.WaitFor("(EmailUpdatePage)");
            // Typing starts only once the page is no longer busy.
            app.WaitFor(s => !s.Contains(" busy"));
            app.Do("type NEW EMAIL = alex.new@example.com");
            app.Do("type CONFIRM NEW EMAIL = alex.new@example.com");
            app.Do("tap UPDATE EMAIL");
            app.WaitFor("alert \"Success\"");
            app.Do("choose Ok");
            app.WaitFor("A change of your email to alex.new@example.com is pending.");
            // The new address waits in the user's pending update, while the login e-mail stays
            // unchanged until it is confirmed.
            Assert.Equal("alex.new@example.com", Server(db => Account.Own(Seed)["email_update"]["new_email"].GetValue<string>()));
            Assert.Equal(BackendFixture.SeedEmail, Server(db => Seed.S("email")));
            // Removes both pending-update entries, so later tests see no change under way.
            Server(db => { Account.Own(Seed).Remove("email_update"); return Seed.Remove("pending_email_update"); });
        }

        [Fact]
        public void CalendarSyncIsSwitchedOnAndReported()
        {
            using var app = Home();
            app.Do("tap Menu");
            app.Do("tap settings.png");
            app.WaitFor("button [LOG OUT]");
            app.Do("toggle Enable Assignment Calendar Syncing");
            // Polls the server store under its lock, not the screen. The ?. keeps the check false
            // while no states object exists.
            app.WaitFor(s => Server(db => Account.Own(Seed)["states"]?["calendar_sync_enabled"] != null));
            app.Do("tap Always use the single-photo camera");
            app.WaitFor(s => File.ReadAllText(Path.Combine(app.DataFolder, "settings.json")).Contains("\"preferred_camera_key\": \"single_capture\""));
            // Splitting at the label keeps only the text after it, so the switch checked is the
            // one following the calendar label.
            Assert.Contains("switch [on]", app.Read().Split("Enable Assignment Calendar Syncing")[1]);
        }
    }
}
