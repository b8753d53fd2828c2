using System.Text.Json.Nodes;
using Server;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The weekly agenda from the side menu: the device calendar sync it offers, a day's
    /// availability saved on leaving the day, and the week showing it when opened again.
    /// </summary>
    [Collection("Backend")]
    public class CalendarTests
    {
        readonly BackendFixture backend;

        public CalendarTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void AvailabilitySetOnADayIsSavedAndTheCalendarIsSynced()
        {
            using var app = PaymentsTests.Open(backend, "WEEKLY AGENDA");
            app.WaitFor("alert \"Assignment Calendar\"");
            app.Do("choose Yes");
            app.WaitFor("Calendar Created");
            string today = System.DateTime.Today.ToString("ddd d").ToUpperInvariant();
            string week = app.WaitFor("label Weekly Summary");
            Assert.DoesNotContain("Availability Set", week);

            app.Do("tap " + today);
            string day = app.WaitFor("label My Availability");
            Assert.Contains(System.DateTime.Today.ToString("dddd, MMMM d, yyyy"), day);
            // The grid's first box: available in the morning.
            app.Do("check 1");
            app.Do("back");
            app.WaitFor("Availability is saved successfully.");
            app.WaitFor("== Weekly Agenda ==");
            // A day saved with a time of day: this week's Sunday, in the afternoon.
            var sunday = System.DateTime.Today.AddDays(6 - ((int)System.DateTime.Today.DayOfWeek + 6) % 7);
            lock (backend.Db.Lock)
                ((JsonArray)Account.Own(backend.Db.Users.ById(BackendFixture.SeedUserId))["availability"]).Add(new JsonObject
                    { ["date"] = Store.Stamp(sunday.AddHours(15).ToUniversalTime()), ["morning_availability"] = 1 });

            app.Do("tap Menu");
            app.Do("tap WEEKLY AGENDA");
            app.WaitFor("Calendar Synched");
            week = app.WaitFor("label Weekly Summary");
            Assert.Contains("label Availability Set", week);
            Assert.Contains("label " + sunday.ToString("ddd d").ToUpperInvariant() + "  (tap)" + System.Environment.NewLine + "  label Availability Set", week);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ADaysAssignedVisitOpensItsActionSheet()
        {
            using var app = PaymentsTests.Open(backend, "WEEKLY AGENDA");
            app.WaitFor("alert \"Assignment Calendar\"");
            app.Do("choose No");
            app.WaitFor("label Weekly Summary");
            app.Do("tap " + System.DateTime.Today.ToString("ddd d").ToUpperInvariant());
            app.WaitFor("group: NEW ASSIGNMENTS");
            // Its header folds the group up; a second tap opens it again, each row back once.
            app.Do("tap NEW ASSIGNMENTS");
            app.WaitFor(shown => !shown.Contains("Maple Street Grocer #112"));
            app.Do("tap NEW ASSIGNMENTS");
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(app.WaitFor("Maple Street Grocer #112"), "Maple Street Grocer #112"));
            app.Do("tap Maple Street Grocer #112");
            app.WaitFor("label Extend Deadline  (tap)");
            Assert.Empty(app.Crashes);
        }
    }
}
