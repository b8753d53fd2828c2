// Stands in for the app's backend, S3 and the Google Directions and Geocoding APIs: the web host and how an API call is read and answered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Server
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/Server -- &lt;data file&gt; [url, default http://127.0.0.1:80]</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1) {
                Console.Error.WriteLine("usage: dotnet run --project stubs/Server -- <data file> [url]");
                return 2;
            }
            var url = args.Length > 1 ? args[1] : "http://127.0.0.1:80";
            var app = Backend.Build(args[0], url);
            Console.WriteLine($"Backend, S3 and Directions stand-in on {url}, data in {Path.GetFullPath(args[0])}");
            app.Run();
            return 0;
        }
    }

    public static class Backend
    {
        /// <summary>
        /// The server on url (the app's API under /api/, S3 objects at /{bucket}/{key}, Google
        /// Directions at /maps/api/directions/json, reverse geocoding at /maps/api/geocode/json). Its data is kept in dataFile, which starts
        /// as a copy of seedFile (by default the seed.json beside the program).
        /// </summary>
        public static WebApplication Build(string dataFile, string url, string seedFile = null)
        {
            var db = new Store(dataFile, seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
            builder.Services.AddSingleton(db);
            var app = builder.Build();
            app.Use((context, next) => { Call.Normalize(context.Request); return next(context); });
            app.UseRouting();
            Account.Map(app, db);
            Surveys.Map(app, db);
            Assignments.Map(app, db);
            Results.Map(app, db);
            Payments.Map(app, db);
            Directions.Map(app, db);
            S3.Map(app, db);
            return app;
        }
    }

    /// <summary>One call of the app's API: its raw query, its JSON body and the user of its token.</summary>
    public class Call
    {
        public Store Db;
        public JsonObject User;
        public JsonNode Body;
        public int Status = 200;
        Dictionary<string, string> query;

        public string UserId => User?.S("_id");
        public string Q(string key) => query.TryGetValue(key, out var v) ? v : null;
        public double Num(string key) => double.TryParse(Q(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public long Long(string key) => long.TryParse(Q(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0;
        /// <summary>C# prints booleans as True/False; an empty value is null.</summary>
        public bool? Flag(string key) => bool.TryParse(Q(key), out var b) ? b : null;
        public JsonNode Fail(int status) { Status = status; return null; }

        /// <summary>
        /// The app builds query strings without escaping them, so the raw string is split here and
        /// only %-escapes are decoded: an e-mail with '+' keeps its '+'.
        /// </summary>
        public static Dictionary<string, string> ParseQuery(string raw)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (raw ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                int eq = pair.IndexOf('=');
                result[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
            return result;
        }

        /// <summary>On /api/ paths '//' becomes '/' and a trailing '/' is dropped (S3 keys keep theirs).</summary>
        public static void Normalize(HttpRequest request)
        {
            var path = request.Path.Value;
            if (path != null && path.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
                request.Path = Regex.Replace(path, "/{2,}", "/").TrimEnd('/');
        }

        /// <summary>
        /// Maps one method and path under /api/ (routes match case-insensitively). Without a known
        /// x-auth-token the call gets 401, unless it is open. The handler's JSON (a fresh document,
        /// pruned of nulls) is the answer; a status it sets above 299 is sent with no body.
        /// Changes are saved at once.
        /// </summary>
        public static void Map(WebApplication app, Store db, string method, string path, Func<Call, JsonNode> handler, bool open = false)
        {
            RequestDelegate run = async context => {
                var call = new Call { Db = db, query = ParseQuery(context.Request.QueryString.Value) };
                var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
                // The app also sends the bare bodies null, false and 0.
                call.Body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                string token = context.Request.Headers["x-auth-token"];
                JsonNode result;
                lock (db.Lock) {
                    call.User = string.IsNullOrEmpty(token) ? null : db.Users.FirstOrDefault(u => u.S("token") == token);
                    Assignments.Tick(db);
                    result = db.ApiDown ? call.Fail(503) : call.User == null && !open ? call.Fail(401) : handler(call);
                    if (method != "GET" || db.Changed) db.Save();
                }
                context.Response.StatusCode = call.Status;
                if (call.Status < 300) {
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(J.Prune(result)?.ToJsonString(J.Options) ?? "null");
                }
            };
            app.MapMethods("/api/" + path, new[] { method }, run);
        }
    }
}
