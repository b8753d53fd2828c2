using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The Payment Center from the side menu: balances, a payout request, the payment history and
    /// its detail, and the e-mail of one payout. The payout is asked for by the second seed user,
    /// so the first user's balances stay as the seed has them.
    /// </summary>
    [Collection("Backend")]
    public class PaymentsTests
    {
        readonly BackendFixture backend;

        public PaymentsTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>Signs the user in, lets the projects load and opens a side menu item.</summary>
        internal static AppFixture Open(BackendFixture backend, string item, string email = BackendFixture.SeedEmail, string first = null)
        {
            var app = AppFixture.Launch(backend);
            app.LogIn(email);
            if (first != null)
                app.Do(first);
            // Once the projects are in, the seed user's unfinished visit is announced as expired.
            app.WaitFor(email == BackendFixture.SeedEmail ? "alert \"Expired Assignments\"" : "row: Store Front Photos");
            if (email == BackendFixture.SeedEmail)
                app.Do("choose Okay");
            app.Do("tap Menu");
            app.Do("tap " + item);
            return app;
        }

        [Fact]
        public void PayoutRequestMovesTheApprovedBalanceToAPendingPayoutWhoseEmailCanChange()
        {
            var installed = DateTime.UtcNow;
            using var app = Open(backend, "PAYMENT CENTER", "payee@example.com");
            string center = app.WaitFor("button [REQUEST PAYMENT]");
            Assert.Contains("label Available for Payment  (tap)\n  label $8.00", center.Replace("\r", ""));
            Assert.Contains("entry \"Enter PayPal Email\": payee@example.com", center);

            app.Do("tap REQUEST PAYMENT");
            app.WaitFor("label Payment Request");
            app.Do("tap Yes");
            app.WaitFor("alert \"Success\": Your payout was requested.");
            app.Do("choose Ok");
            string after = app.WaitFor("You must have at least $5.00 available").Replace("\r", "");
            Assert.Contains("label Available for Payment  (tap)\n  label $0.00", after);
            Assert.Contains("label Pending Approval  (tap)\n  label $8.00", after);
            // No rating prompt on a fresh install: its seven-day wait starts from the time this install first saw.
            Assert.DoesNotContain("alert ", after);
            var asked = DateTime.Parse(JsonNode.Parse(File.ReadAllText(Path.Combine(app.DataFolder, "settings.json")))["last_ratings_request_key"].GetValue<string>(), null, DateTimeStyles.RoundtripKind);
            Assert.InRange(asked, installed, DateTime.UtcNow);

            // Lifetime earnings open the history; the payout is listed under the month it was asked for.
            app.Do("tap Lifetime Earnings");
            string history = app.WaitFor("== Payment History ==");
            Assert.Contains("Status: Pending", history);
            Assert.DoesNotContain("0001", history);
            app.Do("tap Status: Pending");
            string detail = app.WaitFor("== Payment Details ==");
            Assert.Contains("Paypal Email Used: payee@example.com", detail);

            app.Do("tap UPDATE EMAIL FOR THIS PAYOUT");
            app.WaitFor("== Payout Email Update ==");
            app.Do("type NEW EMAIL = sam.payouts@example.com");
            app.Do("type CONFIRM NEW EMAIL = sam.payout@example.com");
            app.Do("tap UPDATE EMAIL FOR THIS PAYOUT");
            app.WaitFor("alert \"Sorry\": Your new email does not match.");
            app.Do("choose OK");
            app.Do("type CONFIRM NEW EMAIL = sam.payouts@example.com");
            app.Do("tap UPDATE EMAIL FOR THIS PAYOUT");
            app.WaitFor("alert \"Update PayPal\"");
            app.Do("choose No");
            app.WaitFor("alert \"Success\": Your payout e-mail is now sam.payouts@example.com; the payout will be sent there.");
            app.Do("choose Ok");
            Assert.Contains("label Paypal Email Used: sam.payouts@example.com", app.WaitFor("== Payment Details =="));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void APaypalMeLinkIsRefusedBeforeAnyPayoutIsAskedFor()
        {
            using var app = Open(backend, "PAYMENT CENTER");
            app.WaitFor("button [REQUEST PAYMENT]");
            app.Do("type Enter PayPal Email = https://paypal.me/alexr");
            app.Do("tap REQUEST PAYMENT");
            app.WaitFor("entered a Paypal.Me link instead of your Paypal email");
            app.Do("choose Ok");
            app.Do("type Enter PayPal Email = alexrivera@example");
            app.Do("tap REQUEST PAYMENT");
            app.WaitFor("alert \"Error\": Please enter a valid email address.");
            app.Do("choose Ok");
            Assert.DoesNotContain("Payment Request", app.Read());
        }

        [Fact]
        public void HistoryDetailOfACompletedPayoutOffersNoEmailChange()
        {
            using var app = Open(backend, "PAYMENT CENTER");
            app.WaitFor("button [REQUEST PAYMENT]");
            app.Do("tap Lifetime Earnings");
            app.WaitFor("row: December 20 | $12.00 | Status: Completed");
            app.Do("tap December 20");
            string detail = app.WaitFor("== Payment Details ==");
            Assert.Contains("label December 20, 2024", detail);
            Assert.Contains("row: Endcap Display Audit at Bolt Hardware #31 | $12.00", detail);
            Assert.DoesNotContain("UPDATE EMAIL FOR THIS PAYOUT", detail);
            Assert.Empty(app.Crashes);
        }
    }
}
