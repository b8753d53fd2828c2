// Stands in for the app's backend: earnings, payouts, payout e-mail, visit history and referrals, all summed from the stored assignments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Payments
    {
        /// <summary>Payouts in these states hand their visits back to the approved, unpaid total.</summary>
        static readonly string[] Returned = { "failed", "denied" };

        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "POST", "payout", Payout);
            Call.Map(app, db, "GET", "payouthistory", History);
            Call.Map(app, db, "PUT", "payoutemail", PayoutEmail);
            Call.Map(app, db, "GET", "referralhistory", Referrals);
            Call.Map(app, db, "GET", "assignmenthistory", VisitHistory);
        }

        static string Title(string status) => string.IsNullOrEmpty(status) ? status : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status.Replace("_", " "));

        static List<JsonObject> Payouts(Call c) => c.Db.All("payouts").Where(p => p.S("user_id") == c.UserId).OrderByDescending(p => Store.Time(p["date"])).ToList();

        /// <summary>The user's visits that have a result: under review or approved.</summary>
        static List<JsonObject> Visits(Call c) => c.Db.Assignments.Where(a => a.S("user_id") == c.UserId && a.S("status") is "under_review" or "approved").ToList();

        static List<JsonObject> Unpaid(Call c)
        {
            var paid = Payouts(c).Where(p => !Returned.Contains(p.S("payment_status"))).SelectMany(p => p["assignment_ids"].Strings()).ToHashSet();
            return Visits(c).Where(a => a.S("status") == "approved" && !paid.Contains(a.S("_id"))).ToList();
        }

        static int MinCents(Call c) => c.Db.Setting("payout").I("payout_min_cents");

        public static bool PayoutAvailable(Call c) => !c.User.B("disable_payment_request") && Unpaid(c).Sum(a => a.I("result_reward_cents")) >= MinCents(c);

        static (JsonObject survey, JsonObject place) Locate(Call c, JsonObject a)
        {
            var survey = c.Db.Survey(a.S("survey_id"));
            return (survey, Surveys.Place(survey, a.S("place_id")));
        }

        static List<JsonObject> Of(Call c, JsonObject payout) => payout["assignment_ids"].Strings().Select(id => c.Db.Assignments.ById(id)).Where(a => a != null).ToList();

        /// <summary>POST payout: asks for the approved, unpaid earnings to be paid.</summary>
        static JsonNode Payout(Call c)
        {
            var user = c.User;
            var unpaid = Unpaid(c);
            int cents = unpaid.Sum(a => a.I("result_reward_cents")), min = MinCents(c);
            var email = c.Body.S("email") ?? user.S("paypal_email") ?? user.S("email");
            var errors = new List<string>();
            if (user.B("disable_payment_request")) errors.Add("Payment requests are turned off for your account. Please contact support.");
            if (cents <= 0 || cents < min) errors.Add($"You need at least {Store.Money(min)} approved to request a payout; you have {Store.Money(cents)}.");
            if (c.Body.S("account_type") == "PayPal" && string.IsNullOrEmpty(email)) errors.Add("Please add your PayPal e-mail first.");
            if (errors.Any()) return new JsonObject { ["error_messages"] = J.Array(errors) };
            var payout = new JsonObject {
                ["_id"] = Store.NewId(), ["user_id"] = c.UserId, ["email"] = email, ["account_type"] = c.Body.S("account_type"),
                ["amount_cents"] = cents, ["payment_status"] = "pending", ["date"] = Store.Now,
                ["assignment_ids"] = J.Array(unpaid.Select(a => a.S("_id"))),
                ["latitude"] = (c.Body as JsonObject)?["latitude"]?.DeepClone(), ["longitude"] = (c.Body as JsonObject)?["longitude"]?.DeepClone(),
            };
            c.Db["payouts"].Add(payout);
            var date = Store.Time(payout["date"]);
            return new JsonObject {
                ["email"] = email, ["amount_cents"] = cents, ["payment_status"] = "pending", ["payout_amount_formated"] = Store.Money(cents),
                ["status_formatted"] = "Pending", ["date"] = payout.S("date"), ["title"] = $"Payout of {Store.Money(cents)} requested",
                ["subtitle"] = $"{unpaid.Count} approved visit{(unpaid.Count == 1 ? "" : "s")}", ["date_formatted"] = date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
                ["notes"] = c.Db.Setting("payout").S("payment_success_message"),
                ["visits"] = J.Array(unpaid.Select(a => {
                    var (survey, place) = Locate(c, a);
                    return new JsonObject {
                        ["result_id"] = a.S("result_id"), ["survey_id"] = a.S("survey_id"), ["place_id"] = a.S("place_id"), ["assignment_id"] = a.S("_id"),
                        ["survey_title"] = survey?.S("title"), ["place_name"] = place?.S("location_name"), ["place_address"] = place?.S("address"),
                        ["finished_at"] = a.S("complete_time") ?? a.S("result_time"), ["uploaded_at"] = a.S("result_time"),
                        ["reward"] = a.I("result_reward_cents") / 100.0, ["status"] = a.S("status"), ["payment_status"] = "pending",
                        ["title"] = survey?.S("title"), ["subtitle"] = place?.S("location_name"),
                    };
                })),
            };
        }

        /// <summary>A payout with its visits; a mock entry sums visits that are no single payout (a balance).</summary>
        static JsonObject Entry(Call c, List<JsonObject> visits, JsonObject payout, bool mock = false)
        {
            var date = payout == null ? DateTime.UtcNow : Store.Time(payout["date"]);
            var payDay = Enum.TryParse<DayOfWeek>(c.Db.Setting("payout").S("pay_day"), out var d) ? d : DayOfWeek.Friday;
            var window = Enumerable.Range(1, 7).Select(i => date.Date.AddDays(i)).First(x => x.DayOfWeek == payDay);
            var entry = new JsonObject {
                ["Id"] = payout?.S("_id"), ["is_mock"] = mock, ["date"] = Store.Stamp(date), ["payment_status"] = payout?.S("payment_status"),
                ["payment_date"] = payout?.S("paid_at") ?? payout?.S("date"), ["amount_cents"] = visits.Sum(a => a.I("result_reward_cents")),
                ["paypal_email"] = payout?.S("email") ?? c.User.S("paypal_email"),
                ["processing_window_start"] = payout == null ? null : Store.Stamp(window), ["processing_window_end"] = payout == null ? null : Store.Stamp(window.AddDays(3)),
                ["visits"] = J.Array(visits.Select(a => {
                    var (survey, place) = Locate(c, a);
                    return new JsonObject {
                        ["title"] = $"{survey?.S("title")} at {place?.S("location_name")}", ["message"] = place?.S("address"),
                        ["start_date"] = a.S("start_time"), ["end_date"] = a.S("complete_time") ?? a.S("result_time"), ["payout_date"] = payout?.S("date"),
                        ["status"] = a.S("status"), ["reward_cents"] = a.I("result_reward_cents"),
                    };
                })),
            };
            if (payout != null) entry["payout_model_status"] = payout.S("payment_status");
            return entry;
        }

        /// <summary>GET payouthistory: the totals by payout state and the payouts asked for.</summary>
        static JsonNode History(Call c)
        {
            var payouts = Payouts(c);
            var unpaid = Unpaid(c);
            var settings = c.Db.Setting("payout");
            int Total(params string[] states) => payouts.Where(p => states.Contains(p.S("payment_status"))).Sum(p => p.I("amount_cents"));
            var pending = payouts.Where(p => p.S("payment_status") is "pending" or "queued").ToList();
            return new JsonObject {
                ["eligible"] = PayoutAvailable(c), ["store_visits"] = Visits(c).Count,
                ["approved_total_cents"] = unpaid.Sum(a => a.I("result_reward_cents")),
                ["pending_total_cents"] = Total("pending", "queued"), ["processing_total_cents"] = Total("processing", "processed"),
                ["paid_total_cents"] = Total("completed"), ["failed_total_cents"] = Total(Returned.Append("unclaimed").ToArray()),
                ["payout_min_cents"] = MinCents(c),
                ["payment_request_message"] = settings.S("payment_request_message"), ["payment_success_message"] = settings.S("payment_success_message"),
                ["promo_message"] = settings.S("promo_message"),
                ["paypal_email"] = c.User.S("paypal_email"), ["payment_method"] = c.User.S("payment_method"),
                ["payout_entries"] = J.Array(payouts.Select(p => Entry(c, Of(c, p), p))),
                ["awaiting_request_payout_entry"] = unpaid.Any() ? Entry(c, unpaid, null, true) : null,
                ["pending_payout_entry"] = pending.Any() ? Entry(c, pending.SelectMany(p => Of(c, p)).ToList(), pending[0], true) : null,
            };
        }

        static JsonNode PayoutEmail(Call c)
        {
            var email = c.Q("new_email")?.Trim();
            var old = c.User.S("paypal_email");
            var answer = new JsonObject { ["user_id"] = c.UserId, ["new_email"] = email, ["old_email"] = old };
            if (string.IsNullOrEmpty(email) || !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) {
                answer["success"] = false;
                answer["message"] = "Please enter a valid e-mail address.";
                return answer;
            }
            // With a payout id the e-mail is that payout's alone; without one it is the user's default,
            // which the payouts not yet sent follow.
            var payout = Payouts(c).ById(c.Q("payout_id"));
            if (string.IsNullOrEmpty(c.Q("payout_id"))) {
                c.User["paypal_email"] = email;
                foreach (var p in Payouts(c).Where(p => p.S("payment_status") is "pending" or "queued")) p["email"] = email;
            }
            if (payout != null && payout.S("payment_status") is "pending" or "failed" or "unclaimed") {
                payout["email"] = email;
                if (payout.S("payment_status") != "pending") payout["payment_status"] = "pending";
            }
            answer["success"] = true;
            answer["message"] = payout == null ? $"Your payout e-mail is now {email}." : $"Your payout e-mail is now {email}; the payout will be sent there.";
            return answer;
        }

        /// <summary>GET referralhistory: the users who signed up with the user's code, and their share of rewards.</summary>
        static JsonNode Referrals(Call c)
        {
            var settings = c.Db.Setting("referral");
            double share = settings.D("visit_reward_percentage");
            var code = c.User.S("referral_code");
            var referred = c.Db.Users.Where(u => !string.IsNullOrEmpty(code) && string.Equals(u.S("referral_signup"), code, StringComparison.OrdinalIgnoreCase));
            return new JsonObject {
                ["referrals"] = J.Array(referred.Select(u => {
                    var approved = c.Db.Assignments.Where(a => a.S("user_id") == u.S("_id") && a.S("status") == "approved").ToList();
                    var last = u.S("last_name") ?? "";
                    return new JsonObject {
                        ["referral_name"] = $"{u.S("first_name")} {(last.Length > 0 ? last[..1] + "." : "")}".Trim(),
                        ["referral_visits"] = approved.Count,
                        ["referral_reward_cents"] = (int)Math.Round(share * approved.Sum(a => a.I("result_reward_cents"))),
                        ["join_date"] = u.S("registration_date"),
                    };
                })),
                ["referral_headline"] = settings.S("headline"), ["referral_info"] = settings.S("info"),
                ["how_to_steps"] = settings["how_to_steps"]?.DeepClone(), ["referral_visit_reward_percentage"] = share,
                ["share_text"] = string.IsNullOrEmpty(code) ? null : $"Sign up with my referral code {code} and get paid for store visits.",
                ["referral_promo_rewards"] = settings["promo_rewards"]?.DeepClone(),
            };
        }

        /// <summary>GET assignmenthistory: visits grouped by payout, then approved but unpaid, then under review.</summary>
        static JsonNode VisitHistory(Call c)
        {
            var payouts = Payouts(c);
            var unpaid = Unpaid(c);
            var reviewing = Visits(c).Where(a => a.S("status") == "under_review").ToList();
            JsonObject Group(string title, string subtitle, string status, List<JsonObject> visits, JsonObject payout) {
                var ends = visits.Select(a => Store.Time(a["complete_time"] ?? a["result_time"])).DefaultIfEmpty(DateTime.UtcNow).ToList();
                return new JsonObject {
                    ["title"] = title, ["subtitle"] = subtitle, ["status"] = status, ["payout_status"] = payout?.S("payment_status"),
                    ["payout_date"] = payout?.S("paid_at") ?? payout?.S("date"), ["amount_cents"] = visits.Sum(a => a.I("result_reward_cents")),
                    ["is_amount_pending"] = status == "under_review",
                    ["pending_payment_amount_cents"] = status is "pending" or "processing" ? visits.Sum(a => a.I("result_reward_cents")) : 0,
                    ["start_date"] = Store.Stamp(ends.Min()), ["end_date"] = Store.Stamp(ends.Max()), ["store_count"] = visits.Count,
                    ["visits"] = J.Array(visits.Select(a => {
                        var (survey, place) = Locate(c, a);
                        return new JsonObject {
                            ["title"] = survey?.S("title"), ["message"] = survey?.S("short_description"),
                            ["place_address"] = place?.S("address"), ["place_location_name"] = place?.S("location_name"),
                            ["payout_status"] = payout?.S("payment_status"), ["result_status"] = a.S("status"), ["result_status_formatted"] = Title(a.S("status")),
                            ["payout_date"] = payout?.S("date"), ["result_date"] = a.S("result_time"), ["completed_date"] = a.S("complete_time") ?? a.S("result_time"),
                            ["status_date"] = a.S("modified_at"), ["amount_cents"] = a.I("result_reward_cents"), ["is_amount_pending"] = a.S("status") != "approved",
                            ["result_id"] = a.S("result_id"), ["assignment_id"] = a.S("_id"),
                            ["result_upload_date"] = a.S("result_time"),
                            // A result may be changed until its revision window closes; one without a window, not after its upload.
                            ["result_modify_date"] = c.Db.All("results").ById(a.S("result_id"))?.S("revision_expires_at") ?? a.S("result_time"),
                        };
                    })),
                };
            }
            var entries = payouts.Select(p => Group($"Payout of {Store.Money(p.I("amount_cents"))}", p.S("account_type"), p.S("payment_status"), Of(c, p), p)).ToList();
            if (unpaid.Any()) entries.Insert(0, Group("Approved", "Ready for a payout request", "approved", unpaid, null));
            if (reviewing.Any()) entries.Insert(0, Group("Under Review", "Waiting for approval", "under_review", reviewing, null));
            var approved = Visits(c).Where(a => a.S("status") == "approved");
            return new JsonObject {
                ["lifetime_earnings_cents"] = approved.Sum(a => a.I("result_reward_cents")),
                ["store_visits"] = Visits(c).Count,
                ["entries"] = J.Array(entries),
                ["status_descriptions"] = c.Db.Settings["status_descriptions"]?.DeepClone(),
            };
        }
    }
}
