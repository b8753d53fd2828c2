/*
 * Drives the app from a fresh launch through its two-step login, email and then password, and
 * checks the screen text after each step. One test uses the seed password and reaches the projects
 * page; the other uses a wrong password and stays on the password page with an error toast. Each
 * test launches and disposes its own app, while the backend fixture is shared across the "Backend"
 * collection.
 */
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The program's start and the login job: MainActivity launched as the Device program
    /// launches it, the app on stubs/Server.
    /// </summary>
    [Collection("Backend")]
    public class StartTests
    {
        readonly BackendFixture backend;

        public StartTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void LoginReachesHomeWithTheProjectsNearThePosition()
        {
            using var app = AppFixture.Launch(backend);
            string login = app.WaitFor("== Login ==");
            Assert.Contains("entry \"ENTER YOUR EMAIL TO BEGIN\": ", login);
            Assert.Contains("button [BEGIN]", login);

            // The position is set before any login, so the projects page has a position when it
            // first loads.
            app.Do("location " + AppFixture.Chicago);
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + BackendFixture.SeedEmail);
            app.Do("tap BEGIN");
            app.WaitFor("== Password Login ==");
            app.Do("type ENTER YOUR PASSWORD = " + BackendFixture.SeedPassword);
            app.Do("tap LOGIN");

            // The wait is on one project row; the other rows and the page name are then checked in
            // that same snapshot.
            string home = app.WaitFor("row: Store Front Photos");
            Assert.Contains("(ProjectsPage)", home);
            Assert.Contains("row: Breakfast Cereal Shelf Check", home);
            Assert.Contains("row: Endcap Display Audit", home);
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void WrongPasswordShowsTheAppsError()
        {
            using var app = AppFixture.Launch(backend);
            app.WaitFor("== Login ==");
            app.Do("type ENTER YOUR EMAIL TO BEGIN = " + BackendFixture.SeedEmail);
            app.Do("tap BEGIN");
            app.WaitFor("== Password Login ==");
            app.Do("type ENTER YOUR PASSWORD = not-the-password");
            app.Do("tap LOGIN");

            // The returned snapshot is the screen at the moment the toast appears, so it also
            // shows which page is open.
            string shown = app.WaitFor("toast Error: Login Failed");
            Assert.Contains("== Password Login ==", shown);
            // After the failure the password entry must be empty: its label is followed directly
            // by the platform newline in the screen text.
            Assert.Contains("entry \"ENTER YOUR PASSWORD\": " + System.Environment.NewLine, shown);
            Assert.Empty(app.Crashes);
        }
    }
}
