// Stands in for the Google Directions API (routes computed from the coordinates alone: haversine legs at a town driving speed) and its reverse geocoding (the nearest store's address).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public static class Directions
    {
        /// <summary>35 km/h, a plausible speed for driving between stores in town.</summary>
        public const double MetersPerSecond = 35 / 3.6;

        public static void Map(WebApplication app, Store db)
        {
            app.MapGet("/maps/api/directions/json", (HttpContext context) => TypedResults.Text(Route(Call.ParseQuery(context.Request.QueryString.Value)).ToJsonString(J.Options), "application/json"));
            app.MapGet("/maps/api/geocode/json", (HttpContext context) => { lock (db.Lock) return TypedResults.Text(Geocode(db, Call.ParseQuery(context.Request.QueryString.Value)).ToJsonString(J.Options), "application/json"); });
        }

        /// <summary>The reverse geocode of latlng: the address of the nearest store of the projects within 5 km, else no result.</summary>
        public static JsonObject Geocode(Store db, IDictionary<string, string> query)
        {
            query.TryGetValue("latlng", out var l);
            var at = Point(l);
            var store = at == null ? null : db.Surveys.SelectMany(s => s.List("places")).Select(p => (p, m: Geo.Meters(at.Value.lat, at.Value.lng, p.D("latitude"), p.D("longitude"))))
                .Where(x => x.m <= 5000).OrderBy(x => x.m).Select(x => x.p).FirstOrDefault();
            // At most one result comes back, drawn only from survey stores, whereas the Geocoding
            // API answers with several addresses of differing precision for any mapped place.
            if (store == null)
                return new JsonObject { ["results"] = new JsonArray(), ["status"] = at == null ? "INVALID_REQUEST" : "ZERO_RESULTS" };
            return new JsonObject {
                ["results"] = new JsonArray(new JsonObject {
                    ["formatted_address"] = $"{store.S("address")}, {store.S("city")}, {store.S("state")} {store.S("zip")}, USA",
                    ["geometry"] = new JsonObject { ["location"] = Location((store.D("latitude"), store.D("longitude"))) },
                    ["types"] = J.Array(new[] { "street_address" }),
                }),
                ["status"] = "OK",
            };
        }

        static (double lat, double lng)? Point(string text)
        {
            var parts = (text ?? "").Split(',');
            return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) ? (lat, lng) : null;
        }

        /// <summary>
        /// routes[0] goes from origin through the waypoints to destination: one leg per stop,
        /// each leg a step along the meridian and a step along the parallel. With optimize=true
        /// the waypoints are visited nearest first, in waypoint_order.
        /// </summary>
        public static JsonObject Route(IDictionary<string, string> query)
        {
            query.TryGetValue("origin", out var o);
            query.TryGetValue("destination", out var d);
            query.TryGetValue("waypoints", out var w);
            var given = (w ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            // A separate optimize=true query parameter is honored too, which the Directions API
            // does not define; there only the "optimize:true" prefix on the waypoints parameter
            // turns optimization on.
            bool optimize = query.TryGetValue("optimize", out var opt) && opt == "true" || given.FirstOrDefault() == "optimize:true";
            given.Remove("optimize:true");
            var origin = Point(o);
            var destination = Point(d);
            var waypoints = given.Select(Point).ToList();
            // Any origin, destination or waypoint that is not a plain "lat,lng" pair fails here
            // with INVALID_REQUEST, whereas the Directions API also accepts addresses, place IDs
            // and "via:" waypoints.
            if (origin == null || destination == null || waypoints.Any(x => x == null))
                return new JsonObject { ["status"] = "INVALID_REQUEST", ["routes"] = new JsonArray(), ["error_message"] = "origin, destination and waypoints are needed as lat,lng." };
            var stops = waypoints.Select(x => x.Value).ToList();
            var order = optimize ? Geo.NearestOrder(origin.Value, stops) : Enumerable.Range(0, stops.Count).ToList();
            var path = new[] { origin.Value }.Concat(order.Select(i => stops[i])).Append(destination.Value).ToList();
            var legs = new JsonArray();
            var points = new List<(double lat, double lng)> { path[0] };
            for (int i = 1; i < path.Count; i++) legs.Add(Leg(path[i - 1], path[i], points));
            return new JsonObject {
                ["geocoded_waypoints"] = J.Array(path.Select(_ => new JsonObject { ["geocoder_status"] = "OK", ["types"] = J.Array(new[] { "street_address" }) })),
                ["routes"] = new JsonArray(new JsonObject {
                    ["bounds"] = new JsonObject {
                        ["northeast"] = Location((points.Max(p => p.lat), points.Max(p => p.lng))),
                        ["southwest"] = Location((points.Min(p => p.lat), points.Min(p => p.lng))),
                    },
                    ["copyrights"] = "Computed from coordinates", ["summary"] = "Direct streets", ["warnings"] = new JsonArray(),
                    ["legs"] = legs,
                    ["overview_polyline"] = new JsonObject { ["points"] = Encode(points) },
                    ["waypoint_order"] = new JsonArray(order.Select(i => (JsonNode)i).ToArray()),
                }),
                ["status"] = "OK",
            };
        }

        static JsonObject Location((double lat, double lng) p) => new JsonObject { ["lat"] = p.lat, ["lng"] = p.lng };

        static JsonObject Amount(double meters, int seconds) => new JsonObject {
            ["distance"] = new JsonObject { ["value"] = (int)Math.Round(meters), ["text"] = meters < 1000 ? $"{Math.Round(meters)} m" : (meters / 1000).ToString("0.0 km", CultureInfo.InvariantCulture) },
            ["duration"] = new JsonObject { ["value"] = seconds, ["text"] = $"{Math.Max(1, (int)Math.Round(seconds / 60.0))} mins" },
        };

        static JsonObject Leg((double lat, double lng) from, (double lat, double lng) to, List<(double lat, double lng)> points)
        {
            var corner = (to.lat, from.lng);
            var steps = new JsonArray();
            double meters = 0;
            int seconds = 0;
            foreach (var (a, b, way) in new[] { (from, corner, to.lat >= from.lat ? "north" : "south"), (corner, to, to.lng >= from.lng ? "east" : "west") }) {
                double m = Geo.Meters(a.lat, a.lng, b.lat, b.lng);
                if (m < 1 && (steps.Count > 0 || b != to)) continue;
                int s = (int)Math.Round(m / MetersPerSecond);
                var step = Amount(m, s);
                step["start_location"] = Location(a);
                step["end_location"] = Location(b);
                step["html_instructions"] = $"{(steps.Count == 0 ? "Head" : "Turn")} <b>{way}</b>";
                step["maneuver"] = steps.Count == 0 ? "" : "turn";
                step["polyline"] = new JsonObject { ["points"] = Encode(new[] { a, b }) };
                step["travel_mode"] = "DRIVING";
                steps.Add(step);
                points.Add(b);
                meters += m;
                seconds += s;
            }
            var leg = Amount(meters, seconds);
            leg["start_location"] = Location(from);
            leg["end_location"] = Location(to);
            // The leg addresses are the raw coordinates as text, not the formatted street
            // addresses that the Directions API returns for each leg.
            leg["start_address"] = string.Create(CultureInfo.InvariantCulture, $"{from.lat},{from.lng}");
            leg["end_address"] = string.Create(CultureInfo.InvariantCulture, $"{to.lat},{to.lng}");
            leg["steps"] = steps;
            return leg;
        }

        /// <summary>Google's encoded polyline: deltas of 1e-5 degrees, zig-zag signed, in 5-bit chunks offset by 63.</summary>
        public static string Encode(IEnumerable<(double lat, double lng)> points)
        {
            var text = new StringBuilder();
            long lastLat = 0, lastLng = 0;
            foreach (var (lat, lng) in points) {
                long la = (long)Math.Round(lat * 1e5), ln = (long)Math.Round(lng * 1e5);
                Put(text, la - lastLat);
                Put(text, ln - lastLng);
                lastLat = la;
                lastLng = ln;
            }
            return text.ToString();
        }

        static void Put(StringBuilder text, long value)
        {
            value = value < 0 ? ~(value << 1) : value << 1;
            while (value >= 0x20) {
                text.Append((char)((0x20 | (value & 0x1f)) + 63));
                value >>= 5;
            }
            text.Append((char)(value + 63));
        }
    }
}
