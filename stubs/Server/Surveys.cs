// Stands in for the app's backend: projects (surveys) and their places, update checks, archive, preferences, favourites, work requests and badges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Surveys
    {
        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "GET", "survey", Get);
            // The ids asked for, as the user may see them now; ids left out are gone for the app.
            Call.Map(app, db, "POST", "survey", c => J.Array(c.Body.Strings().Select(id => c.Db.Survey(id))
                .Where(s => s != null && Visible(c, s)).Select(s => View(c, s, c.Num("latitude"), c.Num("longitude")))));
            // The app reads the answer as a SurveyModel (and ignores it).
            Call.Map(app, db, "DELETE", "survey", c => {
                if (c.Db.Survey(c.Q("id")) == null) return c.Fail(404);
                Account.Mark(c.User, "archived", c.Q("id"), true);
                return new JsonObject { ["_id"] = c.Q("id"), ["is_deleted"] = true };
            });
            Call.Map(app, db, "PUT", "survey", c => {
                if (c.Db.Survey(c.Q("id")) == null) return c.Fail(404);
                Account.Mark(c.User, "read", c.Q("id"), c.Flag("markasread") != false);
                return true;
            });
            Call.Map(app, db, "GET", "updates", Updates);
            Call.Map(app, db, "GET", "surveyarchive", c => J.Array(c.Db.Surveys.Where(s => Account.Has(c.User, "archived", s.S("_id"))).Select(Summary)));
            Call.Map(app, db, "DELETE", "surveyarchive", c => Archive(c, c.Q("id"), false));
            // Open: the registration steps ask for the choices before the account exists.
            Call.Map(app, db, "GET", "projectpreference", Preferences, open: true);
            Call.Map(app, db, "POST", "projectpreference", SetPreferences);
            Call.Map(app, db, "GET", "recommended", Recommended);
            Call.Map(app, db, "POST", "WorkRequestEmail", WorkRequest);
            Call.Map(app, db, "POST", "favoriteplace", c => Favourite(c, c.Body.S("place_id"), c.Body.B("is_favorite")));
            Call.Map(app, db, "DELETE", "favoriteplace", c => Favourite(c, c.Q("place_id"), false));
            Call.Map(app, db, "GET", "badge", Badge);
        }

        public static JsonObject Place(JsonObject survey, string placeId) => survey.List("places").ById(placeId);

        public static (JsonObject survey, JsonObject place) FindPlace(Store db, string placeId) =>
            db.Surveys.Select(s => (s, Place(s, placeId))).FirstOrDefault(x => x.Item2 != null);

        public static int Reward(JsonObject survey, JsonObject place) => place?["reward_cents"] != null ? place.I("reward_cents") : survey.I("reward_cents");

        /// <summary>Published and not archived by the user.</summary>
        public static bool Visible(Call c, JsonObject survey) => survey["unpublished_at"] == null && !Account.Has(c.User, "archived", survey.S("_id"));

        static JsonObject Summary(JsonObject s) => new JsonObject { ["survey_id"] = s.S("_id"), ["title"] = s.S("title"), ["description"] = s.S("short_description") ?? s.S("description") };

        /// <summary>
        /// The survey as this user gets it: places nearest first, without places beyond the
        /// metro radius (unless the user works there), each with the user's assignments, the
        /// length of its line and the user's favourite mark.
        /// </summary>
        public static JsonObject View(Call c, JsonObject survey, double lat, double lng, string onlyPlace = null)
        {
            var view = survey.Copy();
            var id = survey.S("_id");
            bool located = lat != 0 || lng != 0;
            var places = (view["places"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            (view["places"] as JsonArray)?.Clear();
            var kept = new List<JsonObject>();
            foreach (var place in places) {
                var pid = place.S("_id");
                if (onlyPlace != null && pid != onlyPlace) continue;
                var here = c.Db.Assignments.Where(a => a.S("survey_id") == id && a.S("place_id") == pid).ToList();
                var mine = here.Where(a => a.S("user_id") == c.UserId && Assignments.Holds(a)).ToList();
                if (onlyPlace == null && !mine.Any() && !Near(c, lat, lng, place)) continue;
                place["survey_id"] = id;
                place["reward_cents"] = Reward(survey, place);
                place["assignments"] = J.Array(mine.Select(a => Assignments.View(c.Db, a)));
                place["line_count"] = here.Count(Assignments.Holds);
                place["is_user_favorite"] = Account.Has(c.User, "favorites", pid);
                kept.Add(place);
            }
            if (located) kept = kept.OrderBy(p => Geo.Meters(lat, lng, p.D("latitude"), p.D("longitude"))).ToList();
            view["places"] = J.Array(kept);
            view["is_read"] = Account.Has(c.User, "read", id);
            view["attachments"] ??= new JsonArray();
            return view;
        }

        /// <summary>Within the metro radius of the position, or no position or radius to go by.</summary>
        static bool Near(Call c, double lat, double lng, JsonObject place)
        {
            double radius = c.Db.Settings.D("msa_radius_miles") * 1609.344;
            return (lat == 0 && lng == 0) || radius <= 0 || Geo.Meters(lat, lng, place.D("latitude"), place.D("longitude")) <= radius;
        }

        /// <summary>GET survey/: the projects around the position; or one place of a project for a place notification.</summary>
        static JsonNode Get(Call c)
        {
            if (c.Flag("is_place_notification") == true) {
                var survey = c.Db.Survey(c.Q("id"));
                if (survey == null || Place(survey, c.Q("place_id")) == null || !Visible(c, survey)) return c.Fail(404);
                var view = View(c, survey, 0, 0, c.Q("place_id"));
                var place = view.List("places").First();
                return new JsonObject {
                    ["survey"] = view, ["place"] = place.Copy(), ["is_parent"] = false,
                    ["custom_title"] = survey.S("title"), ["custom_subtitle"] = place.S("location_name"),
                };
            }
            double lat = c.Num("latitude"), lng = c.Num("longitude");
            var surveys = c.Db.Surveys.Where(s => Visible(c, s)).Select(s => View(c, s, lat, lng)).Where(s => s.List("places").Any() || !c.Db.Survey(s.S("_id")).List("places").Any())
                .OrderBy(s => lat == 0 && lng == 0 ? 0 : Geo.Meters(lat, lng, s.List("places").FirstOrDefault().D("latitude"), s.List("places").FirstOrDefault().D("longitude")));
            return new JsonObject {
                ["surveys"] = J.Array(surveys),
                ["category_descriptions"] = c.Db.Settings["category_descriptions"]?.DeepClone(),
                ["latitude"] = lat,
                ["longitude"] = lng,
                ["msa_radius_miles"] = c.Db.Settings.D("msa_radius_miles"),
                ["active_offers"] = Offers.Summaries(c, false, lat, lng),
                ["request_clusters"] = Offers.Summaries(c, true, lat, lng),
                ["assignment_bonuses"] = new JsonObject(c.Db.All("offers").Where(b => b.S("user_id") == c.UserId && b.List("bonuses").Any())
                    .Select(b => KeyValuePair.Create(b.S("_id"), b["bonuses"].DeepClone()))),
            };
        }

        static JsonNode Archive(Call c, string id, bool archived)
        {
            if (c.Db.Survey(id) == null) return false;
            Account.Mark(c.User, "archived", id, archived);
            return true;
        }

        static JsonObject AssignmentSummary(Store db, JsonObject a, string time)
        {
            var survey = db.Survey(a.S("survey_id"));
            return new JsonObject {
                ["is_requested"] = (a.S("revoked_from") ?? a.S("status")) == "requested",
                ["survey_id"] = a.S("survey_id"), ["place_id"] = a.S("place_id"), ["time"] = a.S(time),
                ["title"] = $"{survey?.S("title")} at {Place(survey, a.S("place_id"))?.S("location_name")}",
            };
        }

        /// <summary>GET updates?lastchecked=&lt;UTC ticks&gt;: what changed for the user since then.</summary>
        static JsonNode Updates(Call c)
        {
            var since = new DateTime(Math.Clamp(c.Long("lastchecked"), 0, DateTime.MaxValue.Ticks), DateTimeKind.Utc);
            var db = c.Db;
            var mine = db.Assignments.Where(a => a.S("user_id") == c.UserId).ToList();
            bool After(JsonNode node) => Store.Time(node) > since;
            var updated = db.Surveys.Where(s => Visible(c, s) && (After(s["modified_at"])
                || mine.Any(a => a.S("survey_id") == s.S("_id") && After(a["modified_at"])))).Select(s => s.S("_id"));
            var force_logs = Account.Own(c.User).B("force_logs_upload");
            if (force_logs) {
                Account.Own(c.User)["force_logs_upload"] = false;
                db.Changed = true;
            }
            var settings = db.Settings;
            return new JsonObject {
                ["updated_survey_ids"] = J.Array(updated),
                ["revision_request_ids"] = J.Array(db.All("results").Where(r => r.S("user_id") == c.UserId && After(r["revision_requested_at"])).Select(r => r.S("_id"))),
                ["request_upload_assignment_ids"] = J.Array(mine.Where(a => a.B("upload_requested") && After(a["modified_at"])).Select(a => a.S("_id"))),
                ["revoked_assignments"] = J.Array(mine.Where(a => After(a["revoked_at"])).Select(a => AssignmentSummary(db, a, "revoked_at"))),
                // Assigned by the server, not claimed by the user a moment ago.
                ["new_assignments"] = J.Array(mine.Where(a => a.S("status") == "assigned" && After(a["assigned_at"]) && a.S("assigned_at") != a.S("requested_at"))
                    .Select(a => AssignmentSummary(db, a, "assigned_at"))),
                ["active_offers"] = Offers.Summaries(c, false, 0, 0),
                ["request_clusters"] = Offers.Summaries(c, true, 0, 0),
                ["unpublished_surveys"] = J.Array(db.Surveys.Where(s => After(s["unpublished_at"])).Select(Summary)),
                ["allow_work_today_request"] = settings.B("allow_work_today_request"),
                ["work_today_recurrence_time"] = settings.S("work_today_recurrence_time"),
                ["show_install_merch_message"] = settings.B("show_install_merch_message"),
                ["force_logs_upload"] = force_logs,
                ["default_app_settings"] = settings["default_app_settings"]?.DeepClone(),
                ["payout_available"] = Payments.PayoutAvailable(c),
            };
        }

        /// <summary>GET recommended: the nearest open places, leaving out project types the user is not interested in.</summary>
        static JsonNode Recommended(Call c)
        {
            double lat = c.Num("latitude"), lng = c.Num("longitude");
            var prefs = Account.Own(c.User)["preferences"] as JsonObject ?? new JsonObject();
            var open = c.Db.Surveys.Where(s => Visible(c, s) && prefs.S(s.S("project_type") ?? "") != "not_interested")
                .SelectMany(s => s.List("places").Select(p => (s, p)))
                .Where(x => Near(c, lat, lng, x.p) && !c.Db.Assignments.Any(a => a.S("survey_id") == x.s.S("_id") && a.S("place_id") == x.p.S("_id") && (Assignments.Holds(a) || a.S("user_id") == c.UserId)))
                .OrderBy(x => Geo.Meters(lat, lng, x.p.D("latitude"), x.p.D("longitude")))
                .Take(Math.Max(1, (int)c.Long("recommended_count"))).ToList();
            var surveys = open.GroupBy(x => x.s).Select(g => {
                var view = View(c, g.Key, lat, lng);
                var ids = g.Select(x => x.p.S("_id")).ToHashSet();
                var places = view.List("places").Where(p => ids.Contains(p.S("_id"))).ToList();
                (view["places"] as JsonArray).Clear();
                foreach (var p in places) { p["is_recommended"] = true; p["recommended_category"] = "Near you"; }
                view["places"] = J.Array(places);
                return view;
            });
            return new JsonObject {
                ["surveys"] = J.Array(surveys), ["latitude"] = lat, ["longitude"] = lng,
                ["instructions"] = open.Count == 0 ? "There are no open stores near you yet; we will let you know when there are."
                    : $"We found {open.Count} open store{(open.Count == 1 ? "" : "s")} near you. Pick the ones you would like to visit.",
            };
        }

        static JsonObject PreferenceList(Call c)
        {
            var prefs = (c.User == null ? null : Account.Own(c.User)["preferences"]) as JsonObject ?? new JsonObject();
            var types = c.Db.Settings.List("project_types").ToList();
            var descriptions = new JsonObject();
            foreach (var t in types) descriptions[t.S("project_type")] = t.S("description");
            return new JsonObject {
                ["preference_options"] = c.Db.Settings["preference_options"]?.DeepClone(),
                ["project_type_descriptions"] = descriptions,
                ["preferences"] = J.Array(types.Select(t => new JsonObject {
                    ["project_type"] = t.S("project_type"), ["project_type_label"] = t.S("label"), ["enabled_for_user"] = true,
                    ["preference"] = prefs.S(t.S("project_type")) ?? c.Db.Settings.S("default_preference"),
                })),
                ["title_message"] = "Tell us which kinds of projects you would like to see.",
            };
        }

        static JsonNode Preferences(Call c) => PreferenceList(c);

        static JsonNode SetPreferences(Call c)
        {
            var options = c.Db.Settings.List("preference_options").Where(o => o.B("user_selectable")).Select(o => o.S("value")).ToHashSet();
            var types = c.Db.Settings.List("project_types").Select(t => t.S("project_type")).ToHashSet();
            var prefs = (Account.Own(c.User)["preferences"] ??= new JsonObject()).AsObject();
            var refused = new List<string>();
            foreach (var p in c.Body.List("preferences").Where(p => p.S("preference") != null)) {
                if (types.Contains(p.S("project_type")) && options.Contains(p.S("preference"))) prefs[p.S("project_type")] = p.S("preference");
                else refused.Add(p.S("project_type"));
            }
            var list = PreferenceList(c);
            if (refused.Any()) list["error_message"] = $"These preferences could not be saved: {string.Join(", ", refused)}.";
            return list;
        }

        /// <summary>
        /// POST WorkRequestEmail: asks for work today, for onboarding, or to override a place's
        /// location check. Work today may be asked once per recurrence time.
        /// </summary>
        static JsonNode WorkRequest(Call c)
        {
            string surveyId = c.Q("survey_id"), placeId = c.Q("place_id");
            var kind = c.Q("onboarding_request") == "true" ? "onboarding" : surveyId == null ? "work_today" : c.Q("reason") == null ? "location_override" : "location_override_start";
            if (surveyId != null && Place(c.Db.Survey(surveyId), placeId) == null)
                return new JsonObject { ["success"] = false, ["message"] = "This store is no longer part of the project." };
            var requests = c.Db["work_requests"];
            if (kind == "work_today") {
                var every = Store.Span(c.Db.Settings["work_today_recurrence_time"]);
                var last = requests.OfType<JsonObject>().Where(r => r.S("user_id") == c.UserId && r.S("kind") == kind).Select(r => Store.Time(r["time"])).DefaultIfEmpty(DateTime.MinValue).Max();
                if (!c.Db.Settings.B("allow_work_today_request")) return new JsonObject { ["success"] = false, ["message"] = "Work requests are not open right now." };
                if (last > DateTime.MinValue && DateTime.UtcNow - last < every)
                    return new JsonObject { ["success"] = false, ["message"] = $"You already asked for work. You can ask again after {(last + every):g} UTC." };
            }
            requests.Add(new JsonObject { ["_id"] = Store.NewId(), ["user_id"] = c.UserId, ["kind"] = kind, ["survey_id"] = surveyId, ["place_id"] = placeId, ["reason"] = c.Q("reason"), ["time"] = Store.Now });
            return new JsonObject {
                ["success"] = true,
                ["message"] = kind switch {
                    "work_today" => "Thanks! We will look for work near you today and let you know.",
                    "onboarding" => "Thanks! Our team will contact you to get you started.",
                    _ => "Your request was sent. Our team will review the store's location.",
                },
            };
        }

        static JsonNode Favourite(Call c, string placeId, bool favourite)
        {
            if (FindPlace(c.Db, placeId).place == null) return false;
            Account.Mark(c.User, "favorites", placeId, favourite);
            return true;
        }

        /// <summary>GET badge?survey=&amp;place=&amp;assignment=: the rep's badge for a visit, as HTML.</summary>
        static JsonNode Badge(Call c)
        {
            static string E(string s) => WebUtility.HtmlEncode(s ?? "");
            var user = c.User;
            var survey = c.Db.Survey(c.Q("survey"));
            var place = Place(survey, c.Q("place"));
            var assignment = c.Db.Assignments.ById(c.Q("assignment"));
            var last = user.S("last_name") ?? "";
            var lines = new List<string> {
                $"<div><h4 style=\"display:inline;\">Name: </h4><p style=\"display:inline;\">{E(user.S("first_name") + " " + (last.Length > 0 ? last[..1].ToUpperInvariant() : ""))}</p></div>",
                "<div><h4 style=\"display:inline;\">Position: </h4><p style=\"display:inline;\">Field Rep</p></div>",
            };
            if (survey != null) lines.Add($"<div><h4 style=\"display:inline;\">Project: </h4><p style=\"display:inline;\">{E(survey.S("title"))}</p></div>");
            if (place != null) lines.Add($"<div><h4 style=\"display:inline;\">Store: </h4><p style=\"display:inline;\">{E(place.S("location_name"))}, {E(place.S("address"))}</p></div>");
            if (assignment != null && assignment.S("user_id") == c.UserId)
                lines.Add($"<div><h4 style=\"display:inline;\">Visit: </h4><p style=\"display:inline;\">{Store.Time(assignment["start_time"]):MMM d} to {Store.Time(assignment["end_time"]):MMM d, yyyy}</p></div>");
            if (!string.IsNullOrEmpty(survey?.S("custom_badge_text"))) lines.Add($"<div><p style=\"display:inline;\">{E(survey.S("custom_badge_text"))}</p></div>");
            lines.Add($"<div><h4 style=\"display:inline;\">For more information, please contact: </h4><p style=\"display:inline;\">{E(c.Db.Settings.S("support_email"))}</p></div>");
            return new JsonObject {
                ["html"] = "<html><body style=\"margin:0; padding:20px; background-color:#293941; color:#ffffff; font-family:Roboto, Arial, sans-serif;\">"
                    + string.Concat(lines) + "</body></html>",
            };
        }
    }
}
