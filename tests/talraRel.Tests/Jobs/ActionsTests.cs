/*
 * Runs the store popup's actions and the offer, message and push pages as the seed's Peoria user.
 * Each test checks the screen, the server store or the intents the app hands to other apps. LogIn
 * signs in and waits for the project list. Assigned opens an assigned store's popup from the
 * Assigned tab, and Project moves to Peoria, refreshes and opens a project's store list.
 * WaitForServer polls the store under its lock for effects the app does not show. The last test
 * builds a PopupContext directly, with no app, to check the disabled action and reason it reports.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Server;
using talraRel;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The per-store and per-assignment actions of the store popup, and the pages that list
    /// assignments from a push or a message, for the seed's Peoria user (actions@example.com).
    /// </summary>
    [Collection("Backend")]
    public class ActionsTests
    {
        /// <summary>
        /// Peoria is the position given to the location command, latitude then longitude. The
        /// directions test expects the same point in the maps intent.
        /// </summary>
        const string Email = "actions@example.com", Peoria = "40.6936 -89.5890";
        /// <summary>
        /// Id prefix for this user's seed data. Appending an eight-character suffix gives a
        /// 24-character id, as P + "08000001" for an assignment and P + "01000001" for the user.
        /// </summary>
        const string P = "65a1f0c2b3d4e5a3";

        readonly BackendFixture backend;

        public ActionsTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        T Read<T>(Func<Store, T> read)
        {
            // Takes the same store lock as the other test classes. It is also used for writes,
            // which return a dummy value.
            lock (backend.Db.Lock)
                return read(backend.Db);
        }

        /// <summary>Waits (10 s at most) until the server's data satisfies the condition, as a call the app made without showing it lands.</summary>
        void WaitForServer(Func<Store, bool> condition)
        {
            // Checks every 20 ms, each time under the lock, for up to 10 seconds. The final assert
            // reads once more, so a condition met right at the deadline still passes.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!Read(condition) && DateTime.UtcNow < until)
                System.Threading.Thread.Sleep(20);
            Assert.True(Read(condition));
        }

        AppFixture LogIn()
        {
            var app = AppFixture.Launch(backend);
            app.LogIn(Email);
            // The projects are downloaded: what changes from now on is not replaced by them.
            app.WaitFor("row: Shelf Tag Check");
            return app;
        }

        /// <summary>The popup of an assigned Peoria store, from the Assigned tab.</summary>
        AppFixture Assigned(string store, string shows)
        {
            var app = LogIn();
            app.Do("tap Assigned");
            // Waits for the row with the store's price before tapping, so the tap lands on a
            // loaded list. The shows argument is the popup label that must then appear.
            app.WaitFor("row: Shelf Tag Check | $10.00 | " + store);
            app.Do("tap " + store);
            app.WaitFor(shows);
            return app;
        }

        /// <summary>A project's store list at Peoria, its first-time notice closed.</summary>
        AppFixture Project(string project, string store)
        {
            var app = LogIn();
            // Location first, then Refresh.
            app.Do("location " + Peoria);
            app.Do("tap Refresh");
            // The message project is only near Peoria: the list is the one asked for there.
            app.WaitFor("row: Holiday Hours Notice");
            app.Do("tap " + project);
            // Each project here opens with a claim notice. After Close, the wait also requires the
            // store row named by the caller.
            app.WaitFor("This project requires you to claim stores.");
            app.Do("tap Close");
            app.WaitFor(s => !s.Contains("This project requires you") && s.Contains(store));
            return app;
        }

        [Fact]
        public void OnMyWayTellsTheOfficeFromThePlaceTab()
        {
            using var app = Assigned("Peoria Market #1", "label Confirmation Options  (tap)");
            app.Do("tap Place");
            app.WaitFor("label On My Way!  (tap)");
            app.Do("tap On My Way!");
            app.WaitFor("toast Info: On My Way! - You've notified Fieldwise.example that you're on your way to 100 SW Water St.");
            // The server must hold a retail_enroute event listing the first Peoria assignment,
            // which the screen never shows.
            WaitForServer(db => db.All("events").Any(e => e.S("reason") == "retail_enroute"
                && e.List("locations").Any(l => l.S("assignment_id") == P + "08000001")));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ContactMeFromTheConfirmationOptionsKeepsTheAssignment()
        {
            using var app = Assigned("Peoria Market #1", "label Confirmation Options  (tap)");
            app.Do("tap Confirmation Options");
            app.WaitFor("alert \"Assignment Confirmation\"");
            app.Do("choose Contact Me About Assignment");
            app.WaitFor("toast Info: Assignment Confirmation - Our team will contact you about 1 assignment.");
            // Contact Me leaves the assignment assigned and stamps contact_requested_at on it.
            var assignment = Read(db => db.Assignments.ById(P + "08000001").Copy());
            Assert.Equal("assigned", assignment.S("status"));
            Assert.NotNull(assignment["contact_requested_at"]);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void UpcomingAssignmentSaysWhyItCannotStartAndGoesToTheCalendar()
        {
            using var app = Assigned("Peoria Market #2", "label (Upcoming Assignment)");
            // The popup names the action that cannot run together with its reason.
            Assert.Contains("label Unable to Start", app.Read());
            app.Do("tap Add to Calendar");
            // The calendar app receives an insert intent, and the app reports the event as
            // created.
            string calendar = app.WaitFor("another app: Intent { act=android.intent.action.INSERT");
            Assert.Contains("toast Success: Event Created", calendar);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void BonusDetailsOfAnOfferedAssignment()
        {
            using var app = Assigned("Peoria Market #4", "label Show Bonus Details  (tap)");
            app.Do("tap Show Bonus Details");
            string bonus = app.WaitFor("(BonusDetailsPage)");
            // The screen dump puts the amount on the next line, indented two spaces under its
            // label.
            Assert.Contains("label BONUS  (tap)" + Environment.NewLine + "  label $5.00", bonus);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void DirectionsOpenTheMapsAppAtTheStore()
        {
            using var app = Assigned("Peoria Market #1", "label Get Directions  (tap)");
            app.Do("tap Get Directions");
            // The maps intent carries the Peoria point, with -89.5890 printed as -89.589.
            app.WaitFor("another app: Intent { act=android.intent.action.VIEW dat=google.navigation:q=40.6936,-89.589 }");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ProjectInfoFromTheProjectTab()
        {
            using var app = Assigned("Peoria Market #1", "label Project  (tap)");
            app.Do("tap Project");
            app.WaitFor("label Project Info  (tap)");
            app.Do("tap Project Info");
            string project = app.WaitFor("(SurveyPage)");
            Assert.Contains("label Shelf Tag Check", project);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void PreviewOpensTheProjectsExampleResponse()
        {
            using var app = Assigned("Peoria Market #1", "label Preview  (tap)");
            app.Do("tap Preview");
            app.WaitFor("== A complete tag check == (WebPage)");
            // The example result's page, from the server's web app.
            string page = app.WaitFor("web Shelf Tag Check Take a photo of each aisle's shelf tags. tags-aisle1.jpg tags-aisle2.jpg");
            // The web page shows the example's answer text as well as its photos.
            Assert.Contains("Which tags did not match the register price? Aisle 2: cereal tag shows $3.49, register $3.99.", page);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void DeclinedOfferLeavesTheOffersList()
        {
            // An offer batch for this user at Peoria Market #5, ending a day from now, with one
            // offer at 11.0.
            var batch = new JsonObject
            {
                ["_id"] = Store.NewId(), ["user_id"] = P + "01000001", ["message"] = "A tag check at Peoria Market #5 today.", ["end_time"] = Store.Stamp(DateTime.UtcNow.AddDays(1)),
                ["offers"] = new JsonArray(new JsonObject { ["_id"] = Store.NewId(), ["survey_id"] = P + "02000001", ["place_id"] = P + "03000005", ["amount"] = 11.0, ["status"] = "" }),
            };
            // Added before login, so the special offers list includes it.
            Read(db => { db["offers"].Add(batch); return 0; });
            using var app = LogIn();
            app.Do("tap Menu");
            app.Do("tap SPECIAL OFFERS");
            app.WaitFor("group: OFFERED ROUTES");
            app.Do("tap A tag check at Peoria Market #5 today.");
            app.WaitFor("row: Shelf Tag Check | $11.00 | Peoria Market #5");
            app.Do("tap NO THANKS");
            app.Do("choose Yes");
            app.WaitFor(s => s.Contains("(ProjectsPage)") && !s.Contains("A tag check at Peoria Market #5 today."));
            // Declining must leave the batch marked dismissed; the flag is read under the lock.
            Assert.True(Read(db => batch.B("dismissed")));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void StoreWithALineIsJoinedFromItsRowButton()
        {
            using var app = Project("Shelf Tag Check", "row: Peoria Market #3");
            // Before joining, the row's button reads Join the Wait List; after joining, the row
            // shows Requested with the waiting reason.
            app.WaitFor("Peoria Market #3 | $10.00 | 300 Main St | Peoria, IL 61602 | 0.2 mi | Join the Wait List");
            app.Do("press Peoria Market #3 = Join the Wait List");
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 3 days]");
            app.Do("choose Within 3 days");
            app.WaitFor("toast Info: Added to Wait List");
            app.WaitFor("Peoria Market #3 | $10.00 | 300 Main St | Peoria, IL 61602 | 0.2 mi | Requested | (Waiting in line)");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void SpecialRequestOfferOpensItsCluster()
        {
            // The store row is tagged Special Offer, and its cluster lists the store at 12.00
            // instead of the 10.00 on the plain rows.
            using var app = Project("Shelf Tag Check", "row: Special Offer | Peoria Market #5");
            app.Do("tap row: Peoria Market #5");
            app.WaitFor("label View Special Request Offer  (tap)");
            app.Do("tap View Special Request Offer");
            app.WaitFor("(RequestClusterPage)");
            app.WaitFor("row: Shelf Tag Check | $12.00 | Peoria Market #5");
            Assert.Contains("button [REQUEST ALL]", app.Read());
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ShipmentHeldForTheStoreIsShown()
        {
            using var app = Project("Promo Kit Setup", "row: Peoria Market #6");
            app.Do("tap row: Peoria Market #6");
            app.WaitFor("label Show Shipment Details  (tap)");
            app.Do("tap Show Shipment Details");
            app.WaitFor("(ShippingPage)");
            // The shipment shows its carrier and tracking label, then its status.
            app.WaitFor("label USPS - 9400111899223100000001");
            Assert.Contains("label In Transit", app.Read());
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void RequestOfAShippedProjectConfirmsTheShippingAddress()
        {
            using var app = Project("Promo Kit Setup", "row: Peoria Market #6");
            app.Do("tap row: Peoria Market #6");
            app.WaitFor("label Request  (tap)");
            app.Do("tap Request");
            app.WaitFor("sheet \"When will you be able to complete this assignment?\": [Within 3 days]");
            app.Do("choose Within 3 days");
            string prompt = app.WaitFor("Please verify that your provided address is correct.");
            // The prompt shows the profile's city and the country by name.
            Assert.Contains("entry \"\": Peoria", prompt);
            Assert.Contains("label United States", prompt);
            app.Do("choose Continue");
            app.WaitFor("toast Info: Assignment Requested");
            // The country picked in the prompt replaces the profile's code (PUT user), then the store is requested.
            Assert.Equal("United States", Read(db => db.Users.ById(P + "01000001")["contact_info"].S("country")));
            // The store may have several assignments; at least one must now be requested.
            Assert.Contains(Read(db => db.Assignments.Where(a => a.S("place_id") == P + "03000006").Select(a => a.S("status")).ToList()), s => s == "requested");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void FullMessageIsShownAndMarkedAsRead()
        {
            using var app = LogIn();
            app.Do("location " + Peoria);
            app.Do("tap Refresh");
            app.WaitFor("row: Holiday Hours Notice | Stores in Peoria close early on Friday. | 1 store available | View Full Message");
            app.Do("tap View Full Message");
            app.WaitFor("(MessagePage)");
            app.WaitFor("button [ARCHIVE]");
            // Opening the message marks it read for the user on the server, which the screen does
            // not show.
            WaitForServer(db => Account.Has(db.Users.ById(P + "01000001"), "read", P + "02000003"));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void DeniedExtensionPushListsItsStore()
        {
            using var app = LogIn();
            // A simulated push for the first Peoria assignment; tapping its notification lists
            // that assignment's store.
            app.Do("push type=ExtensionDenied assignment_id=" + P + "08000001 message=\"Your extension was denied.\"");
            app.WaitFor("notification [Survey Retail] Your extension was denied.");
            app.Do("tap Survey Retail");
            app.WaitFor("(ExtensionsDeniedPage)");
            app.WaitFor("row: Shelf Tag Check | $10.00 | Peoria Market #1");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void NewAssignmentsOfAMessageAreListed()
        {
            using var app = LogIn();
            app.Do("tap Menu");
            app.Do("tap MESSAGES");
            app.WaitFor("row: Please confirm your Peoria visits.");
            // press chooses the named button of the message row.
            app.Do("press Please confirm your Peoria visits. = View New Assignments");
            app.WaitFor("(NewAssignmentsPage)");
            app.WaitFor("Peoria Market #4");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ConfirmationMessageOpensTheBatchToConfirm()
        {
            using var app = LogIn();
            app.Do("tap Menu");
            app.Do("tap MESSAGES");
            app.WaitFor("row: Please confirm your Peoria visits.");
            app.Do("press Please confirm your Peoria visits. = Confirm Assignments");
            app.WaitFor("(AssignmentConfirmationPage)");
            app.WaitFor("Peoria Market #4");
            app.Do("tap CONTACT ME");
            app.WaitFor("alert \"Contact Me\"");
            app.Do("choose Contact Me");
            app.WaitFor("toast Success: Assignment Confirmation - Our team will contact you about 1 assignment.");
            Assert.Empty(app.Crashes);
        }

        /// <summary>
        /// Three disabled cases and the reason each must give as subtitle: an assigned visit
        /// starting in two days, a pending request, and a wait-listed request.
        /// </summary>
        [Theory]
        [InlineData("assigned", false, 2, "Unable to Start", "(Upcoming Assignment)")]
        [InlineData("requested", false, 0, "Requested", "(Pending approval)")]
        [InlineData("requested", true, 0, "Requested", "(Waiting in line)")]
        public void TheFirstDisabledActionThatHoldsGivesTheReason(string status, bool waitlisted, int startsInDays, string title, string reason)
        {
            // Claim and request are both required, with one assignment ending in five days.
            // Status, wait listing and start day vary by case.
            var surveyPlace = new SurveyPlace
            {
                survey = new SurveyModel { _id = "s", is_claim_required = true, is_request_required = true },
                place = new PlaceModel
                {
                    _id = "p",
                    assignments = new List<AssignmentModel> { new AssignmentModel { status = status, is_waitlisted = waitlisted, start_time = DateTime.UtcNow.AddDays(startsInDays), end_time = DateTime.UtcNow.AddDays(5) } },
                },
            };
            var context = new PopupContext(surveyPlace);
            // None of the cases leaves an action to select, and the title and subtitle must match
            // the case's values.
            Assert.False(context.has_selectable_action);
            Assert.Equal(title, context.action_title);
            Assert.Equal(reason, context.action_subtitle);
        }
    }
}
