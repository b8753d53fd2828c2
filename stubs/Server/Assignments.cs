// Stands in for the app's backend: assignments (requests, claims, lines, deadlines, extensions), offers, request clusters and the schedule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Assignments
    {
        /// <summary>Statuses that hold a place in its line.</summary>
        static readonly string[] Holding = { "requested", "assigned", "in_progress", "visit_finished" };

        public static bool Holds(JsonObject a) => Holding.Contains(a.S("status"));

        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "POST", "reserve", c => Recommend(c, Reserve(c, c.Q("survey_id"), c.Q("place_id"), c.Q("assignment_slot_id"), c.Long("requested_deadline_ticks"))));
            Call.Map(app, db, "PUT", "reserve", Extend);
            Call.Map(app, db, "DELETE", "reserve", c => Unreserve(c, Mine(c, c.Q("assignment_id"), c.Q("survey_id"), c.Q("place_id"))) is int left ? left : c.Fail(404));
            Call.Map(app, db, "POST", "bulkreserve", c => J.Array(c.Body.Items().ToList().Select(r => Reserve(c, r.S("survey_id"), r.S("place_id"), null, 0))));
            Call.Map(app, db, "PATCH", "bulkreserve", c => new JsonArray(c.Body.Strings().Select(id => (JsonNode)Unreserve(c, Mine(c, id))).ToArray()));
            Call.Map(app, db, "PUT", "assignment", SetStatus);
            Call.Map(app, db, "POST", "assignment", Confirm);
            Call.Map(app, db, "GET", "assignment", c => J.Array(Listed(c).Select(a => View(c.Db, a))));
            Call.Map(app, db, "PATCH", "assignment", c => J.Array(c.Body.Strings().Select(id => Mine(c, id)).Where(a => a != null).Select(a => View(c.Db, a))));
            Call.Map(app, db, "GET", "schedule", Schedule);
            Call.Map(app, db, "POST", "schedule", SetAvailability);
            Offers.Map(app, db);
        }

        /// <summary>The assignment as the app reads it, with its project and place.</summary>
        public static JsonObject View(Store db, JsonObject a)
        {
            var view = a.Copy();
            var survey = db.Survey(a.S("survey_id"));
            var place = Surveys.Place(survey, a.S("place_id"));
            if (survey != null)
                view["project"] = new JsonObject {
                    ["title"] = survey.S("title"), ["description"] = survey.S("short_description"), ["is_recurring"] = survey.B("is_recurring"),
                    ["is_claim_required"] = survey.B("is_claim_required"), ["is_request_required"] = survey.B("is_request_required"),
                    ["request_deadlines"] = survey["request_deadlines"]?.DeepClone(),
                };
            if (place != null)
                view["place"] = new JsonObject {
                    ["name"] = place.S("location_name"), ["store_number"] = place.I("store_number"), ["address"] = place.S("address"),
                    ["location"] = $"{place.S("city")}, {place.S("state")} {place.S("zip")}",
                    ["latitude"] = place.D("latitude"), ["longitude"] = place.D("longitude"),
                };
            if (view["amount"] == null && survey != null) view["amount"] = Surveys.Reward(survey, place) / 100.0;
            return view;
        }

        /// <summary>The user's assignment by id, or else the one holding the survey's place.</summary>
        static JsonObject Mine(Call c, string id, string surveyId = null, string placeId = null) =>
            c.Db.Assignments.Where(a => a.S("user_id") == c.UserId).ById(id)
            ?? c.Db.Assignments.FirstOrDefault(a => a.S("user_id") == c.UserId && !string.IsNullOrEmpty(surveyId) && a.S("survey_id") == surveyId && a.S("place_id") == placeId && Holds(a));

        /// <summary>
        /// The server's clock, run before every call: assignments past their deadline expire (and
        /// count as revoked); a place whose line has no one assigned goes to the first in line,
        /// when the project lets people claim or approves requests by itself; lines are numbered.
        /// </summary>
        public static void Tick(Store db)
        {
            var now = DateTime.UtcNow;
            foreach (var a in db.Assignments.Where(a => a.S("status") is "assigned" or "requested").ToList()) {
                var end = Store.Time(a["end_time"]);
                if (end == DateTime.MinValue || end > now) continue;
                a["revoked_from"] = a.S("status");
                a["status"] = "expired";
                a["revoked_at"] = Store.Stamp(now);
                a["modified_at"] = Store.Stamp(now);
                db.Changed = true;
            }
            foreach (var group in db.Assignments.Where(Holds).GroupBy(a => a.S("survey_id") + "/" + a.S("place_id"))) {
                var line = group.OrderBy(a => Store.Time(a["requested_at"] ?? a["assigned_at"])).ToList();
                var survey = db.Survey(line[0].S("survey_id"));
                if (survey != null && line.All(a => a.S("status") == "requested") && (!survey.B("is_request_required") || survey.B("auto_approve_requests"))) {
                    line[0]["status"] = "assigned";
                    line[0]["assigned_at"] = Store.Stamp(now);
                    line[0]["modified_at"] = Store.Stamp(now);
                    db.Changed = true;
                }
                for (int i = 0; i < line.Count; i++) {
                    if (line[i].I("line_count") == i + 1) continue;
                    line[i]["line_count"] = i + 1;
                    line[i]["is_waitlisted"] = i > 0;
                    db.Changed = true;
                }
            }
        }

        /// <summary>
        /// A request or claim of a place. place_in_line is 1 for the first in line, more when
        /// wait-listed, 0 when refused. Claims are assigned at once when first in line; requests
        /// wait for approval; an offer the user accepts is assigned like a claim.
        /// </summary>
        public static JsonObject Reserve(Call c, string surveyId, string placeId, string slotId, long deadlineTicks, bool offered = false, string batchId = null, double amount = 0)
        {
            var db = c.Db;
            var survey = db.Survey(surveyId);
            var place = Surveys.Place(survey, placeId);
            bool claim = survey.B("is_claim_required"), request = survey.B("is_request_required");
            var status = new JsonObject {
                ["survey_id"] = surveyId, ["place_id"] = placeId, ["assignment_slot_id"] = slotId, ["place_in_line"] = 0,
                ["is_claim_required"] = claim, ["is_request_required"] = request,
            };
            if (survey == null || place == null || !Surveys.Visible(c, survey)) {
                status["declined_message"] = "This store is no longer available for this project.";
                return status;
            }
            var line = db.Assignments.Where(a => a.S("survey_id") == surveyId && a.S("place_id") == placeId && Holds(a))
                .OrderBy(a => Store.Time(a["requested_at"] ?? a["assigned_at"])).ToList();
            var mine = line.FirstOrDefault(a => a.S("user_id") == c.UserId);
            if (mine == null) {
                int limit = survey.I("active_claim_limit");
                if (limit > 0 && db.Assignments.Count(a => a.S("user_id") == c.UserId && a.S("survey_id") == surveyId && Holds(a)) >= limit) {
                    status["declined_message"] = $"You already hold {limit} assignment{(limit == 1 ? "" : "s")} of this project, as many as it allows.";
                    return status;
                }
                bool probation = Store.Time(c.User["probation_date"]) > DateTime.UtcNow;
                bool prevented = !offered && probation && claim && !request;
                var now = DateTime.UtcNow;
                var end = deadlineTicks > 0 ? new DateTime(deadlineTicks, DateTimeKind.Utc) : now + Store.Deadline(survey);
                mine = new JsonObject {
                    ["_id"] = Store.NewId(), ["user_id"] = c.UserId, ["survey_id"] = surveyId, ["place_id"] = placeId,
                    ["assignment_slot_id"] = string.IsNullOrEmpty(slotId) ? null : slotId, ["offer_batch_id"] = batchId,
                    ["status"] = line.Count == 0 && (offered || !request && !prevented) ? "assigned" : "requested",
                    ["line_count"] = line.Count + 1, ["is_waitlisted"] = line.Count > 0,
                    ["start_time"] = Store.Stamp(now), ["end_time"] = Store.Stamp(end), ["soft_end_time"] = Store.Stamp(end),
                    ["amount"] = amount > 0 ? amount : Surveys.Reward(survey, place) / 100.0,
                    ["requested_at"] = Store.Stamp(now), ["modified_at"] = Store.Stamp(now),
                };
                if (mine.S("status") == "assigned") mine["assigned_at"] = mine.S("requested_at");
                db["assignments"].Add(mine);
                line.Add(mine);
                status["claim_prevented_probation"] = prevented;
            }
            status["place_in_line"] = line.IndexOf(mine) + 1;
            status["assignment_id"] = mine.S("_id");
            status["assignment"] = View(db, mine);
            return status;
        }

        /// <summary>
        /// A recommended store, once requested, brings the other open recommended stores, nearest
        /// first, for the app to offer requesting them together (POST bulkreserve).
        /// </summary>
        static JsonObject Recommend(Call c, JsonObject status)
        {
            var place = Surveys.Place(c.Db.Survey(status.S("survey_id")), status.S("place_id"));
            if (place == null || !place.B("is_recommended") || status["assignment_id"] == null) return status;
            var near = c.Db.Surveys.Where(s => Surveys.Visible(c, s)).SelectMany(s => s.List("places").Select(p => (s, p)))
                .Where(x => x.p.B("is_recommended") && x.p.S("_id") != place.S("_id"))
                .Where(x => !c.Db.Assignments.Any(a => a.S("survey_id") == x.s.S("_id") && a.S("place_id") == x.p.S("_id") && (Holds(a) || a.S("user_id") == c.UserId)))
                .Select(x => (x.s, x.p, miles: Geo.Meters(place.D("latitude"), place.D("longitude"), x.p.D("latitude"), x.p.D("longitude")) / 1609.344))
                .OrderBy(x => x.miles).ToList();
            if (near.Count == 0) return status;
            status["recommendations"] = new JsonObject {
                ["title"] = "Recommended Nearby",
                ["subtitle"] = $"These stores are near {place.S("location_name")}. Request them too?",
                ["requests_remaining_count"] = near.Count,
                ["locations"] = J.Array(near.Select(x => new JsonObject {
                    ["survey_id"] = x.s.S("_id"), ["place_id"] = x.p.S("_id"), ["message"] = $"{x.miles:0.0} mi away",
                })),
            };
            return status;
        }

        /// <summary>Gives up an assignment; answers how many are left in the place's line, or null when not found.</summary>
        static int? Unreserve(Call c, JsonObject a)
        {
            if (a == null || !Holds(a)) return null;
            c.Db["assignments"].Remove(a);
            Tick(c.Db);
            return c.Db.Assignments.Count(x => x.S("survey_id") == a.S("survey_id") && x.S("place_id") == a.S("place_id") && Holds(x));
        }

        /// <summary>PUT reserve?extension=&lt;ticks&gt;: one extension per assignment, of a length the project offers.</summary>
        static JsonNode Extend(Call c)
        {
            static JsonObject Declined(string why) => new JsonObject { ["status"] = "Declined", ["declined_message"] = why };
            var a = Mine(c, c.Q("assignment_id"), c.Q("survey_id"), c.Q("place_id"));
            if (a == null || !Holds(a)) return Declined("This assignment is no longer yours.");
            var survey = c.Db.Survey(a.S("survey_id"));
            var span = TimeSpan.FromTicks(c.Long("extension"));
            var offered = (survey?["extension_times"] as JsonArray)?.Select(x => Store.Span(x)).ToList() ?? new List<TimeSpan>();
            if (survey == null || !survey.B("allow_extension_requests") || span <= TimeSpan.Zero || offered.Any() && !offered.Contains(span))
                return Declined("This project does not offer that extension.");
            if (a.B("extension_requested")) return Declined("This assignment was already extended once.");
            a["end_time"] = Store.Stamp(Store.Time(a["end_time"]) + span);
            a["soft_end_time"] = a.S("end_time");
            a["extension_requested"] = true;
            a["modified_at"] = Store.Now;
            return new JsonObject { ["status"] = "Approved" };
        }

        /// <summary>PUT assignment: the app reports a visit started (in_progress) or finished (visit_finished).</summary>
        static JsonNode SetStatus(Call c)
        {
            var a = Mine(c, c.Body.S("_id"), c.Body.S("survey_id"), c.Body.S("place_id"));
            var status = c.Body.S("status");
            if (a == null || !Holds(a) || a.S("status") == "requested" || status is not ("in_progress" or "visit_finished")) return false;
            a["status"] = status;
            a[status == "in_progress" ? "in_progress_time" : "complete_time"] = Store.Now;
            a["modified_at"] = Store.Now;
            return true;
        }

        /// <summary>POST assignment?confirm=True|False|(empty): confirms, or asks to be contacted about the assignments (the app sends False for "Contact Me").</summary>
        static JsonNode Confirm(Call c)
        {
            var mine = c.Body.Strings().Select(id => Mine(c, id)).Where(a => a != null && Holds(a)).ToList();
            if (!mine.Any()) return "None of these assignments are yours any more.";
            var confirm = c.Flag("confirm");
            foreach (var a in mine) {
                if (confirm == true) { a["confirmed"] = true; a["at_risk_confirmed"] = true; a["modified_at"] = Store.Now; }
                else a["contact_requested_at"] = Store.Now;
            }
            var n = mine.Count == 1 ? "1 assignment" : $"{mine.Count} assignments";
            return confirm == true ? $"Thanks! {n} confirmed." : $"Our team will contact you about {n}.";
        }

        /// <summary>GET assignment?batch_id=&amp;type=confirmation|new.</summary>
        static IEnumerable<JsonObject> Listed(Call c)
        {
            var batch = c.Q("batch_id");
            var mine = c.Db.Assignments.Where(a => a.S("user_id") == c.UserId && a.S("status") == "assigned" && (string.IsNullOrEmpty(batch) || a.S("offer_batch_id") == batch));
            return c.Q("type") == "confirmation" ? mine.Where(a => !a.B("confirmed")) : mine.OrderByDescending(a => Store.Time(a["assigned_at"]));
        }

        static JsonNode Schedule(Call c)
        {
            var payDay = Enum.TryParse<DayOfWeek>(c.Db.Setting("payout").S("pay_day"), out var d) ? d : DayOfWeek.Friday;
            var today = DateTime.UtcNow.Date;
            var next = Enumerable.Range(1, 28).Select(i => today.AddDays(i)).Where(x => x.DayOfWeek == payDay).Select(x => (JsonNode)Store.Stamp(x));
            return new JsonObject {
                ["assignments"] = J.Array(c.Db.Assignments.Where(a => a.S("user_id") == c.UserId && Holds(a)).OrderBy(a => Store.Time(a["end_time"])).Select(a => View(c.Db, a))),
                ["daily_availability"] = Account.Own(c.User)["availability"]?.DeepClone() ?? new JsonArray(),
                ["next_pay_period_days"] = new JsonArray(next.ToArray()),
            };
        }

        /// <summary>POST schedule: the days posted replace the stored ones of the same date.</summary>
        static JsonNode SetAvailability(Call c)
        {
            var days = c.Body.Items().ToList();
            if (!days.Any()) return false;
            var kept = Account.Own(c.User).List("availability").Where(d => !days.Any(x => Store.Time(x["date"]).Date == Store.Time(d["date"]).Date)).ToList();
            Account.Own(c.User)["availability"] = J.Array(kept.Select(J.Copy).Concat(days.Select(J.Copy)).OrderBy(x => Store.Time(x["date"])));
            return true;
        }
    }

    /// <summary>Offer batches (sent to one rep) and request clusters (places near each other, requested together).</summary>
    public static class Offers
    {
        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "POST", "assignmentoffer", Accept);
            Call.Map(app, db, "GET", "assignmentoffer", c => c.Q("batch_id") == null ? Summaries(c, false, 0, 0)
                : Batch(c, c.Q("batch_id"), false) is JsonObject b ? View(c.Db, b) : c.Fail(404));
            Call.Map(app, db, "DELETE", "assignmentoffer", c => {
                var batch = Batch(c, c.Q("batch_id"), false);
                if (batch == null) return false;
                batch["dismissed"] = true;
                return true;
            });
            Call.Map(app, db, "POST", "requestcluster", RequestCluster);
            Call.Map(app, db, "GET", "requestcluster", c => c.Q("batch_id") == null ? Summaries(c, true, c.Num("latitude"), c.Num("longitude"))
                : Batch(c, c.Q("batch_id"), true) is JsonObject b ? View(c.Db, b) : c.Fail(404));
            Call.Map(app, db, "DELETE", "requestcluster", c => {
                var batch = Batch(c, c.Q("batch_id"), true);
                if (batch == null) return false;
                batch["dismissed"] = true;
                return true;
            });
        }

        static JsonObject Batch(Call c, string id, bool cluster) =>
            c.Db.All("offers").Where(b => b.S("user_id") == c.UserId && b.B("is_request_cluster") == cluster && !b.B("dismissed") && Store.Time(b["end_time"]) > DateTime.UtcNow).ById(id);

        static List<JsonObject> Open(JsonObject batch) => batch.List("offers").Where(o => string.IsNullOrEmpty(o.S("status"))).ToList();

        static JsonObject View(Store db, JsonObject batch)
        {
            var view = batch.Copy();
            view["offers"] = J.Array(Open(batch).Select(o => {
                var v = Assignments.View(db, o);
                v["offer_id"] = batch.S("_id");
                v["offer_batch_id"] = batch.S("_id");
                return v;
            }));
            view["amount"] = Open(batch).Sum(o => o.D("amount"));
            view["estimate"] = Estimate(db, Open(batch));
            return view;
        }

        /// <summary>Visit time from the projects, driving time and miles along the nearest-first route.</summary>
        static JsonObject Estimate(Store db, List<JsonObject> offers)
        {
            var places = offers.Select(o => Surveys.Place(db.Survey(o.S("survey_id")), o.S("place_id"))).Where(p => p != null).ToList();
            var visit = TimeSpan.FromMinutes(offers.Sum(o => db.Survey(o.S("survey_id")).I("survey_time")));
            double meters = 0;
            if (places.Any()) {
                var stops = places.Select(p => (p.D("latitude"), p.D("longitude"))).ToList();
                var order = Geo.NearestOrder(stops[0], stops);
                for (int i = 1; i < order.Count; i++) meters += Geo.Meters(places[order[i - 1]], places[order[i]]);
            }
            var driving = TimeSpan.FromSeconds(Math.Round(meters / Directions.MetersPerSecond));
            return new JsonObject {
                ["estimated_visit_time"] = visit.ToString("c"), ["estimated_driving_time"] = driving.ToString("c"),
                ["estimated_total_time"] = (visit + driving).ToString("c"), ["estimated_miles"] = Math.Round(meters / 1609.344, 1),
            };
        }

        /// <summary>The user's open offer batches (or request clusters), nearest first when a position is given.</summary>
        public static JsonArray Summaries(Call c, bool cluster, double lat, double lng)
        {
            var batches = c.Db.All("offers").Where(b => b.S("user_id") == c.UserId && b.B("is_request_cluster") == cluster && !b.B("dismissed")
                && Store.Time(b["end_time"]) > DateTime.UtcNow && Open(b).Any());
            var summaries = batches.Select(b => {
                var open = Open(b);
                var places = open.Select(o => Surveys.Place(c.Db.Survey(o.S("survey_id")), o.S("place_id"))).Where(p => p != null).ToList();
                return new JsonObject {
                    ["_id"] = b.S("_id"), ["message"] = b.S("message"), ["amount"] = open.Sum(o => o.D("amount")), ["available_count"] = open.Count,
                    ["end_time"] = b.S("end_time"), ["is_request_cluster"] = cluster, ["is_claim_cluster"] = b.B("is_claim_cluster"),
                    ["latitude"] = places.Any() ? places.Average(p => p.D("latitude")) : 0,
                    ["longitude"] = places.Any() ? places.Average(p => p.D("longitude")) : 0,
                    ["estimate"] = Estimate(c.Db, open),
                    ["survey_places"] = J.Array(open.Select(o => new JsonObject {
                        ["survey_id"] = o.S("survey_id"), ["place_id"] = o.S("place_id"), ["assignment_slot_id"] = o.S("assignment_slot_id"), ["amount"] = o.D("amount"),
                    })),
                };
            });
            if (lat != 0 || lng != 0) summaries = summaries.OrderBy(s => Geo.Meters(lat, lng, s.D("latitude"), s.D("longitude")));
            return J.Array(summaries);
        }

        /// <summary>
        /// POST assignmentoffer: the offers of a batch the user accepted are assigned. With
        /// ?is_auto_generated=true the body is a route the app put together, whose places are
        /// requested and kept as a new batch.
        /// </summary>
        static JsonNode Accept(Call c)
        {
            var results = new JsonArray();
            if (c.Flag("is_auto_generated") == true) {
                var offers = new JsonArray();
                foreach (var sp in c.Body.List("survey_places")) {
                    var status = Assignments.Reserve(c, sp.S("survey_id"), sp.S("place_id"), sp.S("assignment_slot_id"), 0, amount: sp.D("amount"));
                    results.Add(status);
                    offers.Add(new JsonObject { ["_id"] = Store.NewId(), ["survey_id"] = sp.S("survey_id"), ["place_id"] = sp.S("place_id"), ["amount"] = sp.D("amount"), ["status"] = status.I("place_in_line") > 0 ? "requested" : "declined" });
                }
                var id = Store.NewId();
                c.Db["offers"].Add(new JsonObject { ["_id"] = id, ["user_id"] = c.UserId, ["is_auto_generated"] = true, ["end_time"] = Store.Now, ["offers"] = offers });
                return new JsonObject { ["results"] = results, ["generated_offer_batch_id"] = id };
            }
            var batch = Batch(c, c.Body.S("_id"), false);
            if (batch == null) return new JsonObject { ["results"] = results, ["error_message"] = "This offer has ended." };
            foreach (var posted in c.Body.List("offers").Where(o => o.B("is_accepted"))) {
                var offer = Open(batch).FirstOrDefault(o => o.S("_id") == posted.S("_id") || o.S("survey_id") == posted.S("survey_id") && o.S("place_id") == posted.S("place_id"));
                var status = offer == null
                    ? new JsonObject { ["survey_id"] = posted.S("survey_id"), ["place_id"] = posted.S("place_id"), ["place_in_line"] = 0, ["declined_message"] = "This offer was already taken." }
                    : Assignments.Reserve(c, offer.S("survey_id"), offer.S("place_id"), offer.S("assignment_slot_id"), 0, offered: true, batchId: batch.S("_id"), amount: offer.D("amount"));
                if (offer != null && status.I("place_in_line") > 0) offer["status"] = "accepted";
                results.Add(status);
            }
            return new JsonObject { ["results"] = results };
        }

        /// <summary>POST requestcluster: the offers marked is_requesting are requested (or claimed).</summary>
        static JsonNode RequestCluster(Call c)
        {
            var batch = Batch(c, c.Body.S("_id"), true);
            if (batch == null) return new JsonObject { ["results"] = new JsonArray(), ["error_message"] = "These stores are no longer available together." };
            var results = new JsonArray();
            foreach (var posted in c.Body.List("offers").Where(o => o.B("is_requesting"))) {
                var offer = Open(batch).FirstOrDefault(o => o.S("survey_id") == posted.S("survey_id") && o.S("place_id") == posted.S("place_id"));
                if (offer == null) continue;
                var status = Assignments.Reserve(c, offer.S("survey_id"), offer.S("place_id"), offer.S("assignment_slot_id"), 0, batchId: batch.S("_id"), amount: offer.D("amount"));
                if (status.I("place_in_line") > 0) offer["status"] = "requested";
                results.Add(status);
            }
            return new JsonObject { ["results"] = results };
        }
    }
}
