using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// stubs/Server in this process on http://127.0.0.2:80, started once for the "Backend"
    /// collection from a fresh copy of the seed, with the app's data folder in the same temp
    /// folder. The app is pointed at it the way it is on a device: API.ROOT_URL, and S3 through
    /// the AWS SDK's own endpoint setting.
    /// </summary>
    public class BackendFixture : IAsyncLifetime
    {
        public const string Url = "http://127.0.0.2:80";
        public const string SeedEmail = "rep@example.com";
        public const string SeedPassword = "fieldwork-2025";
        public const string SeedUserId = "65a1f0c2b3d4e5f601000001";

        public string Folder { get; private set; }
        public string DataFile { get; private set; }
        /// <summary>Where the server keeps an S3 object of the app's bucket.</summary>
        public string S3Object(string key) => Path.Combine(DataFile + ".s3", "seltalorbucket", key);

        WebApplication server;

        /// <summary>The server's documents (hold Db.Lock while reading or changing them).</summary>
        public global::Server.Store Db => (global::Server.Store)server.Services.GetService(typeof(global::Server.Store));

        public async Task InitializeAsync()
        {
            Folder = Directory.CreateTempSubdirectory("talraRel-server-tests-").FullName;
            DataFile = Path.Combine(Folder, "server.json");
            PCLStorage.FileSystem.AppDataFolder = Path.Combine(Folder, "app");
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.2");
            API.ROOT_URL = "http://127.0.0.2/api/";

            // What App() and MainActivity set before the first call.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            App.Version = "4.32.0";
            App.Api = new API { AppVersion = App.Version };
            App.ArchiveResponses = await Model.Load<S3ArchiveResponseListModel>(false);

            server = global::Server.Backend.Build(DataFile, Url, Path.Combine(AppContext.BaseDirectory, "seed.json"));
            await server.StartAsync();
        }

        /// <summary>Signs the seed user in as the password page does.</summary>
        public async Task<UserModel> SignIn()
        {
            var user = await API.RequestLogin(new UserModel { email = SeedEmail, password = SeedPassword }, false);
            Assert.True(user.IsLoggedIn());
            return user;
        }

        public async Task DisposeAsync()
        {
            await server.StopAsync();
            await server.DisposeAsync();
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
