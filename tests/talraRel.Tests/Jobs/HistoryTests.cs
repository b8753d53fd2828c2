/*
 * Drives the app through the side menu's assignment history and asserts on the screen text that
 * each WaitFor returns. One test opens a payout and its visits, and the other downloads a recent
 * upload again and continues it on the response page. Both use the backend shared by the
 * collection, and each ends by checking that the app recorded no crashes.
 */
using Xunit;

namespace talraRel.Tests
{
    /// <summary>Assignment history from the side menu: the payouts and their visits, and a recent upload downloaded again.</summary>
    [Collection("Backend")]
    public class HistoryTests
    {
        readonly BackendFixture backend;

        public HistoryTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void HistoryListsThePayoutsWithTheirVisits()
        {
            // Open lands on the named side-menu page; the payout row is awaited before anything is
            // tapped, so the list has loaded.
            using var app = PaymentsTests.Open(backend, "ASSIGNMENT HISTORY");
            string history = app.WaitFor("row: Payout of $12.00");
            // The assignment count is matched as any number, so the check does not depend on how
            // many visits the seed holds.
            Assert.Matches(@"label \d+ Store Assignments", history);

            app.Do("tap Payout of $12.00");
            string detail = app.WaitFor("== Payout of $12.00 History ==");
            Assert.Contains("label Last Paid on Dec. 20, 2024", detail);
            Assert.Contains("row: Endcap Display Audit | $12.00 | Bolt Hardware #31", detail);
            app.Do("back");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void ARecentUploadIsDownloadedAgainAndContinued()
        {
            // A second user is passed here, whose history holds a recent upload under review.
            using var app = PaymentsTests.Open(backend, "ASSIGNMENT HISTORY", "payee@example.com");
            string history = app.WaitFor("label RECENT UPLOADS");
            Assert.Contains("row: Under Review - $12.00*", history);
            app.Do("tap Download Assignment");
            app.WaitFor("alert \"Download Previous Assignment?\"");
            app.Do("choose Yes");
            app.WaitFor("label Thursday, December 31, 2099");
            // Closed, the assignment's popup gives the page back; the upload now offers to continue it.
            app.Do("tap Close");
            // Waiting until the screen no longer shows busy keeps the tap from landing while the
            // page is still reloading.
            app.WaitFor(s => s.Contains("label Continue Assignment  (tap)") && !s.Contains("busy"));
            app.Do("tap Continue Assignment");
            string response = app.WaitFor("You are modifying a previous assignment.");
            Assert.Contains("== Project Steps == (ResponsePage)", response);
            Assert.Contains("label Endcap Display Audit - Bolt Hardware #31", response);
            Assert.Empty(app.Crashes);
        }
    }
}
