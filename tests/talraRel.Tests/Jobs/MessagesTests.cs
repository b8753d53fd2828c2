using System;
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
            Assert.Contains("group: Thursday, January 2, 2025", page);

            app.Do("tap Info");
            app.WaitFor("Zendesk (support) tickets");
            app.Do("tap Close");

            app.Do("tap New Message");
            app.WaitFor("sheet \"This message is regarding...\"");
            app.Do("choose Payment question");
            app.WaitFor("label Payment question");
            string text = "When is my payout sent? " + Guid.NewGuid().ToString("N").Substring(0, 6);
            app.Do("type  = " + text);
            app.Do("enter ");
            string sent = app.WaitFor("Message Sent!");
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
            app.WaitFor("Reply");
            app.Do("tap Reply");
            app.WaitFor("sheet \"This message is regarding...\"");
            app.Do("choose Question about a visit");
            string reply = app.WaitFor("In Reponse to Jordan");
            app.Do("type  = Thanks, starting today.");
            app.Do("enter ");
            string sent = app.WaitFor("Message Sent! - Tell us which store and project.");
            Assert.Contains("In Response to Jordan", sent);
            Assert.Empty(app.Crashes);
        }
    }
}
