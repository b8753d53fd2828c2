// Stands in for the app's backend and its web app: uploaded survey results, revisions, visit progress, order sheets, messages (user notes) and example responses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public static class Results
    {
        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "POST", "result", Post);
            Call.Map(app, db, "PUT", "result", Put);
            Call.Map(app, db, "POST", "revision", c => J.Array(c.Body.Strings().Select(id => Mine(c, id)).Where(r => r != null).Select(r => Revision(c, r))));
            Call.Map(app, db, "POST", "assignmenthistory", Progress);
            Call.Map(app, db, "POST", "ordersheet", OrderSheet);
            Call.Map(app, db, "POST", "usernotes", AddNote);
            Call.Map(app, db, "GET", "usernotes", Notes);
            Call.Map(app, db, "PUT", "usernotes", c => c.Db.Setting("user_notes").Copy());
            app.MapGet("/exampleresponse", (RequestDelegate)(context => {
                var query = Call.ParseQuery(context.Request.QueryString.Value);
                string html;
                lock (db.Lock) html = Example(db, query.GetValueOrDefault("survey_id"), query.GetValueOrDefault("response_id"), query.GetValueOrDefault("section_id"));
                context.Response.StatusCode = html == null ? 404 : 200;
                context.Response.ContentType = "text/html";
                return context.Response.WriteAsync(html ?? "");
            }));
        }

        static JsonObject Mine(Call c, string id) => c.Db.All("results").Where(r => r.S("user_id") == c.UserId).ById(id);

        /// <summary>POST result: a new result gets its id. POST result?result_id= (body false): its media are all uploaded.</summary>
        static JsonNode Post(Call c)
        {
            if (c.Q("result_id") != null) {
                var uploaded = Mine(c, c.Q("result_id"));
                if (uploaded == null) return false;
                uploaded["media_uploaded_at"] = Store.Now;
                return true;
            }
            if (c.Body is not JsonObject body) return c.Fail(400);
            var result = body.Copy();
            result["_id"] = Store.NewId();
            result["user_id"] = c.UserId;
            result["received_at"] = Store.Now;
            c.Db["results"].Add(result);
            Attach(c, result);
            return result.Copy();
        }

        /// <summary>PUT result: the stored result with this _id takes the posted fields and is echoed.</summary>
        static JsonNode Put(Call c)
        {
            var result = Mine(c, c.Body.S("_id"));
            if (result == null) return c.Fail(404);
            foreach (var field in ((JsonObject)c.Body).Where(f => f.Key is not ("_id" or "user_id")).ToList())
                result[field.Key] = field.Value?.DeepClone();
            result["received_at"] = Store.Now;
            Attach(c, result);
            return result.Copy();
        }

        /// <summary>
        /// The result is noted on its assignment; a finished result (status "pending") puts the
        /// assignment under review, earning the place's reward once approved.
        /// </summary>
        static void Attach(Call c, JsonObject result)
        {
            var a = c.Db.Assignments.Where(x => x.S("user_id") == c.UserId).ById(result.S("assignment_id"))
                ?? c.Db.Assignments.FirstOrDefault(x => x.S("user_id") == c.UserId && x.S("survey_id") == result.S("survey_id") && x.S("place_id") == result.S("place_id") && Assignments.Holds(x));
            if (a == null) return;
            var survey = c.Db.Survey(a.S("survey_id"));
            a["result_id"] = result.S("_id");
            a["result_time"] = Store.Now;
            a["result_reward_cents"] = Surveys.Reward(survey, Surveys.Place(survey, a.S("place_id")));
            if (result.S("status") == "pending" && a.S("status") is not ("approved" or "under_review")) {
                a["status"] = "under_review";
                a["result_status"] = "under_review";
                a["complete_time"] ??= Store.Now;
            }
            a["modified_at"] = Store.Now;
        }

        /// <summary>A stored result rebuilt for the app to restore: its project at its place, and its answers.</summary>
        static JsonObject Revision(Call c, JsonObject result)
        {
            var survey = c.Db.Survey(result.S("survey_id"));
            var place = Surveys.Place(survey, result.S("place_id"));
            var expires = Store.Time(result["revision_expires_at"]);
            return new JsonObject {
                ["survey"] = survey == null ? null : Surveys.View(c, survey, 0, 0, result.S("place_id")),
                ["result_answers"] = new JsonObject {
                    ["response_id"] = result.S("_id"), ["message"] = result.S("revision_message") ?? "", ["user_id"] = result.S("user_id"),
                    ["latitude"] = result.D("latitude"), ["longitude"] = result.D("longitude"), ["geo_accuracy"] = result["geo_accuracy"]?.DeepClone(),
                    ["started_at"] = result.S("started_at"),
                    ["expires_at"] = Store.Stamp(expires > DateTime.MinValue ? expires : DateTime.UtcNow.AddDays(3)),
                    ["answers"] = result["answers"]?.DeepClone() ?? new JsonArray(),
                },
                ["restore_allowed"] = survey != null && place != null,
                ["restore_error_message"] = survey != null && place != null ? null : "This project or store is no longer available.",
            };
        }

        /// <summary>POST assignmenthistory: progress reports are kept on the user's assignments.</summary>
        static JsonNode Progress(Call c)
        {
            foreach (var report in c.Body.Items()) {
                var a = c.Db.Assignments.Where(x => x.S("user_id") == c.UserId).ById(report.S("assignment_id"));
                if (a == null) continue;
                var progress = (a["progress_reports"] ??= new JsonArray()).AsArray();
                foreach (var step in report.List("progress")) progress.Add(step.Copy());
            }
            return true;
        }

        /// <summary>POST ordersheet: a table of the inventory items with their answers to the given questions.</summary>
        static JsonNode OrderSheet(Call c)
        {
            static string E(string s) => WebUtility.HtmlEncode(s ?? "");
            var questions = c.Body.List("questions").ToList();
            var html = new StringBuilder("<html><body style=\"font-family:Roboto, Arial, sans-serif;\"><h3>Order Sheet</h3><table border=\"1\" cellpadding=\"4\" style=\"border-collapse:collapse;\"><tr><th>Product</th><th>Brand</th><th>Barcode</th>");
            foreach (var q in questions) html.Append($"<th>{E(q.S("text"))}</th>");
            html.Append("</tr>");
            foreach (var item in c.Body.List("items").Where(i => !i.B("is_deleted"))) {
                html.Append($"<tr><td>{E(item.S("product"))}</td><td>{E(item.S("brand"))}</td><td>{E(item.S("barcode"))}</td>");
                foreach (var q in questions) {
                    var answer = item.List("answers").FirstOrDefault(a => a.S("question_id") == q.S("_id") || a.S("question_key") == q.S("key"));
                    var value = answer?["value"];
                    html.Append($"<td>{E(value is JsonArray list ? string.Join(", ", list.Select(v => v?.ToString())) : value?.ToString())}</td>");
                }
                html.Append("</tr>");
            }
            return new JsonObject { ["html"] = html.Append("</table></body></html>").ToString() };
        }

        /// <summary>
        /// GET /exampleresponse?survey_id=&amp;response_id=[&amp;section_id=] (the web app): a stored
        /// result as a page, the survey's title and each answered question with its answer; photos
        /// and videos link to their S3 keys.
        /// </summary>
        static string Example(Store db, string surveyId, string resultId, string sectionId)
        {
            static string E(string s) => WebUtility.HtmlEncode(s ?? "");
            static string[] Texts(JsonNode n) => n is JsonArray list ? list.Select(v => v?.ToString()).ToArray() : n == null ? new string[0] : new[] { n.ToString() };
            var survey = db.Survey(surveyId);
            var result = db.All("results").Where(r => r.S("survey_id") == surveyId).ById(resultId);
            if (survey == null || result == null) return null;
            var html = new StringBuilder($"<html><body style=\"font-family:Roboto, Arial, sans-serif;\"><h3>{E(survey.S("title"))}</h3>");
            foreach (var q in survey.List("sections").Where(s => string.IsNullOrEmpty(sectionId) || s.S("_id") == sectionId).SelectMany(s => s.List("questions"))) {
                var answer = result.List("answers").FirstOrDefault(a => a.S("question_id") == q.S("_id") || a.S("question_key") == q.S("key"));
                if (answer == null) continue;
                var media = Texts(answer["photo"]).Concat(Texts(answer["video"])).Where(k => !string.IsNullOrEmpty(k)).ToList();
                var shown = media.Any() ? string.Join(" ", media.Select(k => $"<a href=\"/seltalorbucket/{E(k)}\">{E(k)}</a>"))
                    : E(string.Join(", ", Texts(answer["value"]).Select(v => q.List("choices").FirstOrDefault(ch => ch.S("value") == v)?.S("label") ?? v)));
                html.Append($"<p><b>{E(q.S("text"))}</b><br/>{shown}</p>");
            }
            return html.Append("</body></html>").ToString();
        }

        static JsonNode AddNote(Call c)
        {
            if (c.Body is not JsonObject body) return false;
            var note = body.Copy();
            if (!System.Text.RegularExpressions.Regex.IsMatch(note.S("_id") ?? "", "^[0-9a-f]{24}$")) note["_id"] = Store.NewId();
            note["user_id"] = c.UserId;
            if (Store.Time(note["timestamp"]).Year < 2000) note["timestamp"] = Store.Now;
            note["index"] = c.Db.All("notes").Count(n => n.S("user_id") == c.UserId);
            c.Db["notes"].Add(note);
            return true;
        }

        /// <summary>
        /// GET usernotes?start_time=&lt;UTC ticks&gt;&amp;count=&amp;descending=: the user's messages before
        /// (descending; 0 means from the newest) or after the time. The app's own log notes
        /// (note_type "note") are kept for the staff and not listed.
        /// </summary>
        static JsonNode Notes(Call c)
        {
            var start = new DateTime(Math.Clamp(c.Long("start_time"), 0, DateTime.MaxValue.Ticks), DateTimeKind.Utc);
            bool descending = c.Flag("descending") != false;
            int count = c.Long("count") > 0 ? (int)c.Long("count") : 100;
            var notes = c.Db.All("notes").Where(n => n.S("user_id") == c.UserId && n.S("note_type") != "note").Select(n => (n, t: Store.Time(n["timestamp"])));
            notes = descending ? notes.Where(x => start.Ticks == 0 || x.t < start).OrderByDescending(x => x.t) : notes.Where(x => x.t > start).OrderBy(x => x.t);
            return J.Array(notes.Take(count).Select(x => x.n.Copy()));
        }
    }
}
