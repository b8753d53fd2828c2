// Stands in for the app's backend (and S3, Google Directions): the documents it keeps, in one JSON data file.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Server
{
    /// <summary>
    /// Every document lives in one JsonObject: "settings" plus one array per collection (users,
    /// surveys, assignments, offers, results, notes, payouts, events). The data file is the seed
    /// on first start and is rewritten after every change. Callers hold Lock while they read or
    /// write.
    /// </summary>
    public class Store
    {
        public readonly object Lock = new object();
        public readonly string File;
        public JsonObject Root;
        /// <summary>Set by a read that changed something, so that it is saved as well.</summary>
        public bool Changed;
        /// <summary>An operator's switches: the API down for maintenance (every call answers 503), the S3 bucket locked against writes (PutObject answers 403 AccessDenied).</summary>
        public volatile bool ApiDown, S3Locked;
        /// <summary>The keys the locked bucket turned away, oldest first.</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> S3Refused = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public Store(string dataFile, string seedFile)
        {
            File = Path.GetFullPath(dataFile);
            if (System.IO.File.Exists(File)) {
                Root = JsonNode.Parse(System.IO.File.ReadAllText(File)).AsObject();
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            Root = JsonNode.Parse(System.IO.File.ReadAllText(seedFile)).AsObject();
            Prepare();
            Save();
        }

        /// <summary>S3 objects are files under this folder, one sub-folder per bucket.</summary>
        public string ObjectsFolder => File + ".s3";

        public JsonArray this[string collection] => (Root[collection] ??= new JsonArray()).AsArray();
        public IEnumerable<JsonObject> All(string collection) => this[collection].OfType<JsonObject>();
        public JsonObject Settings => (Root["settings"] ??= new JsonObject()).AsObject();
        public JsonObject Setting(string name) => Settings[name] as JsonObject ?? new JsonObject();

        public IEnumerable<JsonObject> Users => All("users");
        public IEnumerable<JsonObject> Surveys => All("surveys");
        public IEnumerable<JsonObject> Assignments => All("assignments");
        public JsonObject Survey(string id) => Surveys.ById(id);
        public JsonObject UserByEmail(string email) =>
            string.IsNullOrEmpty(email) ? null : Users.FirstOrDefault(u => string.Equals(u.S("email"), email.Trim(), StringComparison.OrdinalIgnoreCase));

        public void Save()
        {
            var temp = File + ".tmp";
            System.IO.File.WriteAllText(temp, Root.ToJsonString(new JsonSerializerOptions(J.Options) { WriteIndented = true }));
            System.IO.File.Move(temp, File, true);
            Changed = false;
        }

        /// <summary>
        /// Gives the seed what the server mints itself: tokens, and starts (starts_in), deadlines
        /// and offer ends counted from the first start.
        /// </summary>
        void Prepare()
        {
            var now = DateTime.UtcNow;
            foreach (var user in Users) {
                if (string.IsNullOrEmpty(user.S("token"))) user["token"] = NewToken();
                user["last_profile_update"] ??= Stamp(now);
            }
            foreach (var survey in Surveys) survey["modified_at"] = Stamp(now);
            foreach (var a in Assignments.Where(a => a.S("status") is "assigned" or "requested" or "in_progress")) {
                if (a["starts_in"] != null) a["start_time"] ??= Stamp(now + Span(a["starts_in"]));
                a["start_time"] ??= Stamp(now);
                a["end_time"] ??= Stamp(now + Deadline(Survey(a.S("survey_id"))));
                a["soft_end_time"] ??= a["end_time"].DeepClone();
                if (a.S("status") == "assigned") a["assigned_at"] ??= Stamp(now);
                a["modified_at"] = Stamp(now);
            }
            foreach (var batch in All("offers")) batch["end_time"] ??= Stamp(now.AddDays(3));
        }

        /// <summary>The survey's first request deadline, or seven days.</summary>
        public static TimeSpan Deadline(JsonObject survey) =>
            (survey?["request_deadlines"] as JsonArray)?.Select(x => Span(x)).FirstOrDefault(x => x > TimeSpan.Zero) is TimeSpan t && t > TimeSpan.Zero ? t : TimeSpan.FromDays(7);

        static readonly byte[] machine = RandomNumberGenerator.GetBytes(5);
        static int counter = RandomNumberGenerator.GetInt32(1 << 24);

        /// <summary>A Mongo-style ObjectId: 4 bytes of seconds, 5 random, a 3-byte counter, as 24 hex.</summary>
        public static string NewId()
        {
            var bytes = new byte[12];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            machine.CopyTo(bytes, 4);
            int c = Interlocked.Increment(ref counter);
            bytes[9] = (byte)(c >> 16); bytes[10] = (byte)(c >> 8); bytes[11] = (byte)c;
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        public static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        public static string Now => Stamp(DateTime.UtcNow);

        /// <summary>A stored or posted date as UTC; MinValue when absent. Dates without a zone are taken as UTC.</summary>
        public static DateTime Time(JsonNode node) =>
            node is JsonValue v && v.GetValueKind() == JsonValueKind.String
            && DateTime.TryParse(v.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

        /// <summary>A TimeSpan as the app writes it ("1.02:00:00").</summary>
        public static TimeSpan Span(JsonNode node) =>
            node is JsonValue v && v.GetValueKind() == JsonValueKind.String && TimeSpan.TryParse(v.GetValue<string>(), CultureInfo.InvariantCulture, out var t) ? t : TimeSpan.Zero;

        public static string Money(int cents) => (cents / 100.0).ToString("C", CultureInfo.GetCultureInfo("en-US"));
    }

    /// <summary>Reading fields of JSON documents; a missing field (or a body that is no object) reads as empty.</summary>
    public static class J
    {
        /// <summary>JSON as written out: HTML and '+' stay readable.</summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static JsonNode Get(JsonNode o, string key) => o is JsonObject obj && obj.TryGetPropertyValue(key, out var v) ? v : null;

        public static string S(this JsonNode o, string key) =>
            Get(o, key) is JsonValue v ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()) : null;

        public static double D(this JsonNode o, string key) =>
            Get(o, key) is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : 0;

        public static int I(this JsonNode o, string key) => (int)Math.Round(o.D(key));

        public static bool B(this JsonNode o, string key) => Get(o, key) is JsonValue v && v.GetValueKind() == JsonValueKind.True;

        public static IEnumerable<JsonObject> List(this JsonNode o, string key) => Items(Get(o, key));

        /// <summary>The objects of a JSON array (a posted list, for example).</summary>
        public static IEnumerable<JsonObject> Items(this JsonNode array) => (array as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        /// <summary>The strings of a JSON array (a posted id list, for example).</summary>
        public static List<string> Strings(this JsonNode array) =>
            (array as JsonArray)?.OfType<JsonValue>().Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => v.GetValue<string>()).ToList() ?? new List<string>();

        /// <summary>
        /// Drops null fields, in place: the app reads a missing field as its default, while a
        /// null would not convert to a DateTime, int or bool field.
        /// </summary>
        public static JsonNode Prune(JsonNode node)
        {
            if (node is JsonObject o)
                foreach (var field in o.ToList()) {
                    if (field.Value == null) o.Remove(field.Key);
                    else Prune(field.Value);
                }
            else if (node is JsonArray a)
                foreach (var item in a) Prune(item);
            return node;
        }

        public static JsonObject ById(this IEnumerable<JsonObject> list, string id) =>
            string.IsNullOrEmpty(id) ? null : list.FirstOrDefault(x => x.S("_id") == id);

        public static JsonObject Copy(this JsonObject o) => o?.DeepClone().AsObject();

        public static JsonArray Array<T>(IEnumerable<T> items) where T : JsonNode => new JsonArray(items.Select(x => (JsonNode)x).ToArray());
        public static JsonArray Array(IEnumerable<string> items) => new JsonArray(items.Select(x => (JsonNode)x).ToArray());
    }

    /// <summary>Distances on the earth's surface.</summary>
    public static class Geo
    {
        /// <summary>Great-circle distance in metres (haversine).</summary>
        public static double Meters(double lat1, double lng1, double lat2, double lng2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        public static double Meters(JsonNode a, JsonNode b) => Meters(a.D("latitude"), a.D("longitude"), b.D("latitude"), b.D("longitude"));

        /// <summary>Visiting order of the stops, always going to the nearest one not yet visited.</summary>
        public static List<int> NearestOrder((double lat, double lng) start, IList<(double lat, double lng)> stops)
        {
            var order = new List<int>();
            var left = Enumerable.Range(0, stops.Count).ToList();
            var at = start;
            while (left.Count > 0) {
                var here = at;
                int next = left.OrderBy(i => Meters(here.lat, here.lng, stops[i].lat, stops[i].lng)).First();
                order.Add(next);
                left.Remove(next);
                at = stops[next];
            }
            return order;
        }
    }
}
