/*
 * Each test opens the phone at the Help page from the side menu and exercises one feature there.
 * One test checks the version check and its version label, About and its license list, the latest
 * update notes, and the support contact sheet leading to Messages. The others cover the previous
 * update notes, the emergency diagnostics upload and its result counts, and the barcode detector
 * status with nothing scanned yet. Every test finally requires that no exception escaped the app's
 * main loop.
 */
using Xunit;

namespace talraRel.Tests
{
    /// <summary>Help from the side menu: the app version check, About, contact support, diagnostics and the barcode test.</summary>
    [Collection("Backend")]
    public class HelpTests
    {
        readonly BackendFixture backend;

        public HelpTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void HelpChecksTheVersionOpensAboutAndContactsSupport()
        {
            using var app = PaymentsTests.Open(backend, "HELP");
            // The version check's result and the version label come from the same screen text.
            string help = app.WaitFor("label You have the latest version.");
            Assert.Contains("label v4.32.0", help);

            app.Do("tap ABOUT");
            string about = app.WaitFor("== About ==");
            Assert.Contains("button [TERMS & CONDITIONS]", about);
            Assert.Contains("label v4.32.0", about);
            // The license list is awaited separately, after the About page has appeared.
            app.WaitFor("Polly: BSD 3-Clause License");
            // Returns to Help, where the update notes button is tapped next.
            app.Do("back");

            app.Do("tap LATEST UPDATE NOTES");
            app.WaitFor("label Your app has been updated to the latest version!");
            app.Do("tap CONTINUE");
            app.WaitFor("button [CONTACT SUPPORT]");

            app.Do("tap CONTACT SUPPORT");
            // The sheet shows its title and all three choices; the choice picked becomes a label
            // on the Messages page.
            app.WaitFor("sheet \"This message is regarding...\": [Question about a visit] [Payment question] [Something else]");
            app.Do("choose Something else");
            Assert.Contains("label Something else", app.WaitFor("== Messages =="));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void PreviousUpdateNotesShowTheVersionsNotes()
        {
            using var app = PaymentsTests.Open(backend, "HELP");
            app.WaitFor("button [PREVIOUS UPDATE NOTES]");
            app.Do("tap PREVIOUS UPDATE NOTES");
            app.WaitFor("web v4.32.0 Section Based Help: For many projects");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void EmergencyDiagnosticsUploadsTheDataFiles()
        {
            using var app = PaymentsTests.Open(backend, "HELP");
            app.WaitFor("button [SEND EMERGENCY DIAGNOSTICS]");
            app.Do("tap SEND EMERGENCY DIAGNOSTICS");
            app.WaitFor("alert \"Send Diagnostics?\"");
            app.Do("choose Yes");
            string done = app.WaitFor("alert \"Diagnostics Complete\"");
            // The completion alert reports counts: no upload may fail, and at least one must
            // succeed.
            Assert.Contains("Failed: 0", done);
            Assert.DoesNotContain("Success: 0", done);
            app.Do("choose No Thanks");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void BarcodeScanTestReportsTheDetector()
        {
            using var app = PaymentsTests.Open(backend, "HELP");
            app.WaitFor("button [BARCODE SCAN TEST]");
            app.Do("tap BARCODE SCAN TEST");
            app.WaitFor("alert \"Barcode Scanner Test\"");
            app.Do("choose Continue");
            // Waits for the status line; the barcode count stays 0 because no picture was given to
            // the camera.
            string result = app.WaitFor("Detection status:");
            Assert.Contains("Detection status: Success", result);
            Assert.Contains("label Unique barcodes captured: 0", result);
            Assert.Empty(app.Crashes);
        }
    }
}
