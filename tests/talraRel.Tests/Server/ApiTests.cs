using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using talraRel.Helpers;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The app's own API calls, made as its pages make them, against stubs/Server. Each test
    /// uses seed records no other test changes.
    /// </summary>
    [Collection("Backend")]
    public class ApiTests
    {
        const string CerealSurvey = "65a1f0c2b3d4e5f602000001";
        const string EndcapSurvey = "65a1f0c2b3d4e5f602000002";
        const string FrontSurvey = "65a1f0c2b3d4e5f602000003";
        const string HabitsSurvey = "65a1f0c2b3d4e5f602000005";

        static readonly Position Chicago = new Position { Latitude = 41.8781, Longitude = -87.6298, Accuracy = 10 };

        readonly BackendFixture backend;

        public ApiTests(BackendFixture backend)
        {
            this.backend = backend;
            App.Position = Chicago;
        }

        /// <summary>Squared distance from Chicago on a local flat map, enough to order nearby places.</summary>
        static double Distance(PlaceModel p) =>
            Math.Pow(p.latitude - Chicago.Latitude, 2) + Math.Pow((p.longitude - Chicago.Longitude) * Math.Cos(Chicago.Latitude * Math.PI / 180), 2);

        [Fact]
        public async Task Login_gives_the_seed_user_a_token_and_a_wrong_password_none()
        {
            var refused = await API.RequestLogin(new UserModel { email = BackendFixture.SeedEmail, password = "not-the-password" }, false);
            Assert.False(refused.IsLoggedIn());
            Assert.False(string.IsNullOrEmpty(refused.error_message));
            Assert.Null(App.Api.Token);

            var user = await backend.SignIn();
            Assert.Equal(BackendFixture.SeedUserId, user._id);
            Assert.Equal(user.token, App.Api.Token);
            Assert.Equal(user.token, (await Model.Load<UserModel>()).token);
            Assert.Equal("userplaceholder.png", App.ProfileImageString);
        }

        [Fact]
        public async Task Projects_near_the_seed_position_come_with_their_places_nearest_first()
        {
            await backend.SignIn();

            Assert.True(await API.RefreshSurveys(force: true));

            var surveys = App.Surveys.surveys;
            Assert.Equal(new[] { CerealSurvey, EndcapSurvey, FrontSurvey, HabitsSurvey }.OrderBy(x => x), surveys.Select(s => s._id).OrderBy(x => x));
            foreach (var survey in surveys)
                Assert.Equal(survey.places.OrderBy(Distance).Select(p => p._id), survey.places.Select(p => p._id));
            var assigned = surveys.Single(s => s._id == CerealSurvey).places.Single(p => p._id == "65a1f0c2b3d4e5f603000001");
            Assert.Equal("65a1f0c2b3d4e5f608000001", assigned.assignment_non_null._id);
            Assert.NotEmpty(App.Surveys.category_descriptions);
        }

        [Fact]
        public async Task A_claim_is_first_in_line_and_then_shows_in_the_project_list()
        {
            await backend.SignIn();
            await API.RefreshSurveys(force: true);
            var survey = App.Surveys.surveys.Single(s => s._id == FrontSurvey);
            var place = survey.places.Single(p => p._id == "65a1f0c2b3d4e5f603000003");
            Assert.False(place.assignment_non_null._id.IsValidObjectId());

            var status = await App.Api.Request(survey, place, TimeSpan.Zero, "action_claim", true);

            Assert.Equal(1, status.place_in_line);
            Assert.True(status.assignment._id.IsValidObjectId());
            await API.RefreshSurveys(force: true);
            var listed = App.Surveys.surveys.Single(s => s._id == FrontSurvey).places.Single(p => p._id == place._id).assignment_non_null;
            Assert.Equal(status.assignment._id, listed._id);
            Assert.Equal("assigned", listed.status);
        }

        [Fact]
        public async Task A_result_is_posted_put_back_with_its_id_and_its_photo_stored_in_s3()
        {
            var user = await backend.SignIn();
            await API.RefreshSurveys(force: true);
            var survey = App.Surveys.surveys.Single(s => s._id == EndcapSurvey);
            var place = survey.places.Single(p => p._id == "65a1f0c2b3d4e5f603000002");
            var response = survey.CreateResponseSurvey(place, place.assignment_non_null, user, App.Position);
            var photo = $"endcap-{Guid.NewGuid():N}.jpg";
            var bytes = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();
            await File.WriteAllBytesAsync(Path.Combine(PCLStorage.FileSystem.Current.LocalStorage.Path, photo), bytes);
            var question = response.sections.SelectMany(s => s.questions).Single(q => q.key == "endcap_photo");
            question.images_list = new[] { photo };
            question.last_answered_at = response.last_answered_at = DateTime.UtcNow;

            Assert.True(await App.Api.PostResponse(response));
            Assert.True(response.response_id.IsValidObjectId());
            Assert.True(await App.Api.PutResponse(response));
            var archived = Directory.EnumerateFiles(backend.S3Object(user._id), "*", SearchOption.AllDirectories);
            Assert.Equal(2, archived.Count(f => f.EndsWith($"/s-{EndcapSurvey}_p-{place._id}_talraRel.ResponseModel")));

            var media = response.GetMediaToUpload(S3Utilities.MediaUploadRule.ALL).Single();
            var upload = await media.Upload(S3Utilities.defaultMediaTimeoutMs);
            Assert.Null(upload.exception);
            Assert.True(media.is_uploaded);
            Assert.Equal(bytes, await File.ReadAllBytesAsync(backend.S3Object(photo)));
            Assert.True(await App.Api.NotifyResponseMediaUploaded(response));
        }

        [Fact]
        public async Task A_message_is_listed_and_only_the_support_note_counts_as_unread()
        {
            await backend.SignIn();
            Settings.LastMessageReadTime = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var text = $"Is the endcap still needed? {Guid.NewGuid():N}";

            Assert.True(await App.Api.LogLocalNotification(new UserNoteModel {
                note_type = "push_inbound", timestamp = DateTime.UtcNow, text = text, user_id = App.User._id, author = App.User.full_name,
            }));

            var notes = await App.Api.GetUserNotes(0, 100);
            Assert.Equal(text, notes.First().text);
            Assert.Contains(notes, n => n.note_type == "push" && !n.is_user_message);
            await App.Api.CheckUnreadMessages();
            Assert.Equal(1, Settings.NewMessageCount);
        }

        [Fact]
        public async Task Payout_history_sums_the_approved_unpaid_and_the_paid_visits()
        {
            await backend.SignIn();

            var history = await App.Api.GetPayoutHistory();

            Assert.Equal(800, history.approved_total_cents);
            Assert.Equal(1200, history.paid_total_cents);
            Assert.Equal(2, history.store_visits);
            Assert.True(history.eligible);
        }
    }
}
