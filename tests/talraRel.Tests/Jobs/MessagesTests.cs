/*
 * Exercises the messages page through the app, and one unread-count check through the API client
 * directly. The UI tests open the page from the side menu through PaymentsTests.Open, sometimes
 * passing a user or a first command. They send text by typing into the page's unnamed field and
 * pressing the keyboard's Send key, then look for the sent row. The last test signs in on the
 * backend and changes the static Settings, so it restores the count in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Helpers;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// Messages from the side menu: the history with support, the legend, and a new message sent
    /// with the keyboard's Send key under the category picked for it.
    /// </summary>
    [Collection("Backend")]
    public class MessagesTests
    {
        readonly BackendFixture backend;

        public MessagesTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void AMessageIsSentUnderItsCategoryAndListedAfterTheHistory()
        {
            using var app = PaymentsTests.Open(backend, "MESSAGES");
            string page = app.WaitFor("row: Welcome aboard, Alex!");
            // The history is grouped under dated headers.
            Assert.Contains("group: Thursday, January 2, 2025", page);

            // Info shows the legend, which must be closed before New Message can be reached.
            app.Do("tap Info");
            app.WaitFor("Zendesk (support) tickets");
            app.Do("tap Close");

            app.Do("tap New Message");
            // The category sheet opens first, and the chosen category then shows as a label above
            // the field.
            app.WaitFor("sheet \"This message is regarding...\"");
            app.Do("choose Payment question");
            app.WaitFor("label Payment question");
            // A random six-character suffix makes the text unique, so rows left by earlier runs on
            // the shared backend cannot satisfy the check.
            string text = "When is my payout sent? " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The message field has no name, so the type command names none.
            app.Do("type  = " + text);
            app.Do("enter ");
            string sent = app.WaitFor("Message Sent!");
            // The new message appears under a Today header, below the seeded history.
            Assert.Contains("group: Today", sent);
            Assert.Contains("row: " + text, sent);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ReplyActionOfASupportMessageSendsTheReplyToIt()
        {
            using var app = PaymentsTests.Open(backend, "MESSAGES");
            app.WaitFor("row: Welcome aboard, Alex!");
            app.Do("tap Welcome aboard, Alex!");
            // Tapping a message reveals its Reply action.
            app.WaitFor("Reply");
            app.Do("tap Reply");
            app.WaitFor("sheet \"This message is regarding...\"");
            app.Do("choose Question about a visit");
            string reply = app.WaitFor("In Reponse to Jordan");
            app.Do("type  = Thanks, starting today.");
            app.Do("enter ");
            // The hint for the chosen category is shown along with the Sent notice.
            string sent = app.WaitFor("Message Sent! - Tell us which store and project.");
            Assert.Contains("In Response to Jordan", sent);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void APhotoFromTheGalleryIsUploadedToS3AndSentWithTheMessage()
        {
            string picture = Path.Combine(backend.Folder, "shelf.jpg");
            // A small JPEG is written to the backend folder so the gallery command has a real file
            // to hand to the app.
            using (var bitmap = new SKBitmap(64, 48))
            {
                bitmap.Erase(SKColors.SteelBlue);
                File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            }
            // Files on S3 older than this time are not counted, so photos from earlier sends
            // cannot pass the check.
            var start = DateTime.UtcNow;
            using var app = PaymentsTests.Open(backend, "MESSAGES", "payee@example.com");
            // The test waits until the page is idle, or the tap could land during loading.
            app.WaitFor(s => s.Contains("label New Message") && !s.Contains("busy"));
            app.Do("tap New Message");
            app.WaitFor("sheet \"This message is regarding...\"");
            app.Do("choose Something else");
            app.Do("tap attachment_icon.png");
            app.WaitFor("== Attach Media Files ==");
            app.Do("tap ATTACH MEDIA");
            app.WaitFor("No Files Attached");
            // The gallery command sets the picked file, and Library makes the app take it.
            app.Do("gallery " + picture);
            app.Do("tap Library");
            app.WaitFor("Add more images...");
            app.Do("tap ATTACH MEDIA");
            // The label now shows one attached file.
            app.WaitFor("label 1  (tap)");
            app.Do("type  = The shelf as it is now.");
            app.Do("enter ");
            Assert.Contains("row: The shelf as it is now. | 1 File(s) Attached", app.WaitFor("Message Sent!"));
            // The photo lies in the user's folder on S3, under one folder for this send.
            var sent = Directory.GetFiles(backend.S3Object("65a1f0c2b3d4e5f601000002"), "*.jpg", SearchOption.AllDirectories);
            Assert.Contains(sent, f => Path.GetFileName(Path.GetDirectoryName(f)).EndsWith("_uploadedFiles") && File.GetLastWriteTimeUtc(f) >= start);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void WithNotificationsOffTheMessagesPageLeadsToTheirSettings()
        {
            // The first command turns notifications off before the page opens, so the warning
            // appears.
            using var app = PaymentsTests.Open(backend, "MESSAGES", first: "notifications off");
            app.WaitFor("label Warning: Push notifications are disabled.");
            app.Do("tap Tap here to enable now.");
            app.WaitFor("== ExternalActivity ==");
            app.Do("notifications on");
            app.Do("back");
            // After coming back with notifications on, the warning is gone and the history is
            // shown again.
            app.WaitFor(s => s.Contains("row: Welcome aboard, Alex!") && !s.Contains("Push notifications are disabled"));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AFreshInstallDoesNotAskForTheUnreadCountInItsFirstHour()
        {
            using var app = PaymentsTests.Open(backend, "MESSAGES");
            app.WaitFor("row: Welcome aboard, Alex!");
            app.Do("tap Menu");
            // No check ran yet, so no count is known and the menu shows no badge.
            Assert.Matches(@"row: MESSAGES\r?\n", app.WaitFor("== Menu =="));
            // No check ran, so settings.json has no stored check time.
            Assert.DoesNotContain("last_message_count_check_key", File.ReadAllText(Path.Combine(app.DataFolder, "settings.json")));
        }

        [Fact]
        public async Task AtTenUnreadTheServerIsNotAskedAgainAndOnlyTheCheckTimeMoves()
        {
            // The API client needs a signed-in session before CheckUnreadMessages can run.
            await backend.SignIn();
            var before = DateTime.UtcNow;
            // Setting a count of 12, above ten, makes the check keep the count and only record the
            // time, which must fall between before and now.
            Settings.NewMessageCount = 12;
            try
            {
                await App.Api.CheckUnreadMessages();
                Assert.Equal(12, Settings.NewMessageCount);
                Assert.InRange(Settings.LastMessageCountCheck, before, DateTime.UtcNow);
            }
            finally
            {
                // Settings is static, so the count goes back to 0 even if an assertion fails, and
                // other tests are not affected.
                Settings.NewMessageCount = 0;
            }
        }
    }
}
