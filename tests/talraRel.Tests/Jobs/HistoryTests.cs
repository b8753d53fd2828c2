using Xunit;

namespace talraRel.Tests
{
    /// <summary>Assignment history from the side menu: the payouts and their visits, and the payment status glossary.</summary>
    [Collection("Backend")]
    public class HistoryTests
    {
        readonly BackendFixture backend;

        public HistoryTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void HistoryListsThePayoutsWithTheirVisitsAndExplainsTheStatuses()
        {
            using var app = PaymentsTests.Open(backend, "ASSIGNMENT HISTORY");
            string history = app.WaitFor("row: Payout of $12.00");
            Assert.Contains("label 2 Store Assignments", history);

            app.Do("tap Payout of $12.00");
            string detail = app.WaitFor("== Payout of $12.00 History ==");
            Assert.Contains("label Last Paid on Dec. 20, 2024", detail);
            Assert.Contains("row: Endcap Display Audit | $12.00 | Bolt Hardware #31", detail);
            app.Do("back");

            app.Do("tap PAYMENT STATUS");
            string glossary = app.WaitFor("== Status Info ==");
            Assert.Contains("Approved and ready to be paid.", glossary);
            Assert.Empty(app.Crashes);
        }
    }
}
