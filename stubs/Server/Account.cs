// Stands in for the app's backend: login, registration, profile, app versions and the telemetry the app reports.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public static class Account
    {
        /// <summary>Fields a posted profile cannot set; the server mints, checks or keeps them apart (the preferences).</summary>
        static readonly string[] Guarded = { "_id", "token", "password", "email", "error_message", "email_status", "last_profile_update", "last_checked", "registration_date", "referral_code", "server", "project_preference_list" };

        public static void Map(WebApplication app, Store db)
        {
            Call.Map(app, db, "GET", "userlogin", CheckEmail, open: true);
            Call.Map(app, db, "POST", "userlogin", Login, open: true);
            Call.Map(app, db, "PUT", "userlogin", ResetPassword, open: true);
            Call.Map(app, db, "POST", "user", Register, open: true);
            Call.Map(app, db, "PUT", "user", Update);
            Call.Map(app, db, "GET", "user", c => View(c.User));
            Call.Map(app, db, "GET", "check", Check, open: true);
            Call.Map(app, db, "GET", "version", c => c.Db.Setting("app_versions").Copy(), open: true);
            Call.Map(app, db, "PUT", "phoneconfirmation", PhoneConfirmation);
            Call.Map(app, db, "GET", "useremail", c => PendingEmail(c.User) ?? new JsonObject());
            Call.Map(app, db, "PUT", "useremail", UpdateEmail);
            Call.Map(app, db, "DELETE", "useremail", c => {
                bool had = Own(c.User).Remove("email_update");
                c.User.Remove("pending_email_update");
                return had;
            });

            Call.Map(app, db, "PUT", "userstate", c => {
                var state = c.Body.S("state");
                Own(c.User)["states"] ??= new JsonObject();
                Own(c.User)["states"][state ?? "unknown"] = Store.Now;
                if (state is "push_enabled" or "push_disabled") c.User["notifications_disabled"] = state == "push_disabled";
                return Event(c, "user_state", new JsonObject { ["state"] = state });
            });
            Call.Map(app, db, "POST", "diagnostic", c => Event(c, "diagnostics_sent", new JsonObject { ["is_auto"] = c.Flag("is_auto") == true }));
            Call.Map(app, db, "PUT", "diagnostic", c => Event(c, "logs_sent", new JsonObject()));
            Call.Map(app, db, "POST", "cheat", c => Event(c, "cheat", new JsonObject { ["reason"] = c.Q("reason") }));
            // The app reads the answer as the list of locations it sent.
            Call.Map(app, db, "POST", "location", c => {
                Event(c, "location", new JsonObject { ["reason"] = c.Q("reason"), ["locations"] = c.Body?.DeepClone() });
                return c.Body?.DeepClone();
            });
        }

        /// <summary>The profile as the app sees it: without the password and the server's own notes.</summary>
        public static JsonObject View(JsonObject user)
        {
            var view = user.Copy();
            view.Remove("password");
            view.Remove("server");
            return view;
        }

        /// <summary>What the server keeps about a user for itself (favourites, archive, reads...).</summary>
        public static JsonObject Own(JsonObject user) => (user["server"] ??= new JsonObject()).AsObject();

        public static bool Has(JsonObject user, string list, string id) => Own(user)[list].Strings().Contains(id);

        public static void Mark(JsonObject user, string list, string id, bool on)
        {
            var ids = Own(user)[list].Strings().Where(x => x != id).ToList();
            if (on) ids.Add(id);
            Own(user)[list] = J.Array(ids);
        }

        static JsonNode Event(Call c, string kind, JsonObject data)
        {
            data["_id"] = Store.NewId();
            data["kind"] = kind;
            data["user_id"] = c.UserId;
            data["time"] = Store.Now;
            c.Db["events"].Add(data);
            return true;
        }

        static JsonObject Refused(string message) => new JsonObject { ["error_message"] = message };

        /// <summary>GET userlogin: the login settings, or with ?email= what the login page should do next.</summary>
        static JsonNode CheckEmail(Call c)
        {
            var login = c.Db.Setting("login");
            var email = c.Q("email");
            if (email == null) return new JsonObject { ["a_c_e"] = login.B("captcha_required") };
            // The CAPTCHA answer can't be verified here; it must only be there when required.
            if (login.B("captcha_required") && string.IsNullOrEmpty(c.Q("captcha_response"))) return c.Fail(403);
            var user = c.Db.UserByEmail(email);
            var device = c.Q("device_id");
            var other = user != null || string.IsNullOrEmpty(device) ? null : c.Db.Users.FirstOrDefault(u => u.S("device_id") == device);
            var registration = c.Db.Setting("registration");
            if (c.Db.Users.ById(user?.S("parent_id")) is JsonObject parent)
                return new JsonObject { ["email"] = email, ["email_status"] = "parentfound", ["parent_email"] = parent.S("email") };
            return new JsonObject {
                ["email"] = email,
                ["email_status"] = user == null ? "notfound" : string.IsNullOrEmpty(user.S("password")) ? "needspassword" : "loginallowed",
                ["is_previously_registered"] = other != null,
                ["previously_registered_email"] = other?.S("email"),
                ["should_block_registration"] = other != null && (other.B("disable_app") || other.B("deactivated")),
                ["disable_app"] = other != null && other.B("disable_app"),
                ["show_shipping_step"] = registration.B("show_shipping_step"),
                ["show_onboarding_request_step"] = registration.B("show_onboarding_request_step"),
                ["show_minimal_registration"] = registration.B("show_minimal_registration"),
            };
        }

        /// <summary>POST userlogin: e-mail and password, or with ?user_id= the stored token.</summary>
        static JsonNode Login(Call c)
        {
            var body = c.Body as JsonObject ?? new JsonObject();
            JsonObject user;
            if (c.Q("user_id") != null) {
                user = c.Db.Users.ById(c.Q("user_id"));
                if (user == null || string.IsNullOrEmpty(body.S("token")) || body.S("token") != user.S("token"))
                    return Refused("Your session has ended. Please log in again.");
            } else {
                user = c.Db.UserByEmail(body.S("email"));
                if (user == null || string.IsNullOrEmpty(user.S("password")) || body.S("password") != user.S("password"))
                    return Refused("The e-mail or password is not correct.");
                foreach (var key in new[] { "app_version", "device_id", "device_os_version", "device_model", "device_type", "notification_token" })
                    if (!string.IsNullOrEmpty(body.S(key))) user[key] = body.S(key);
            }
            Own(user)["last_login"] = Store.Now;
            return View(user);
        }

        /// <summary>PUT userlogin?email=&amp;via_text=: records a password reset; the app expects "OK".</summary>
        static JsonNode ResetPassword(Call c)
        {
            var user = c.Db.UserByEmail(c.Q("email"));
            if (user == null) return c.Fail(404);
            Own(user)["password_reset"] = new JsonObject { ["time"] = Store.Now, ["via_text"] = c.Flag("via_text") == true };
            return "OK";
        }

        static void Merge(JsonObject user, JsonObject profile)
        {
            foreach (var field in profile.Where(f => !Guarded.Contains(f.Key)).ToList())
                user[field.Key] = field.Value?.DeepClone();
        }

        /// <summary>POST user: a new account, with its id, token and referral code.</summary>
        static JsonNode Register(Call c)
        {
            var body = c.Body as JsonObject ?? new JsonObject();
            string email = body.S("email")?.Trim(), password = body.S("password");
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                return Refused("An e-mail address and a password are needed.");
            if (c.Db.UserByEmail(email) != null) return Refused("An account with this e-mail already exists. Please log in.");
            var user = new JsonObject();
            Merge(user, body);
            user["_id"] = Store.NewId();
            user["email"] = email;
            user["password"] = password;
            user["token"] = Store.NewToken();
            user["registration_date"] = Store.Now;
            user["last_profile_update"] = Store.Now;
            var initials = (body.S("first_name") + body.S("last_name")).Where(char.IsLetter).Take(5);
            user["referral_code"] = (string.Concat(initials) + user.S("_id")[^4..]).ToUpperInvariant();
            // The preferences chosen in the registration steps come with the new account.
            SavePreferences(user, body);
            c.Db["users"].Add(user);
            return View(user);
        }

        /// <summary>A profile's project_preference_list goes to the one store of the user's preferences (GET/POST projectpreference, recommended).</summary>
        static void SavePreferences(JsonObject user, JsonObject profile)
        {
            foreach (var p in profile["project_preference_list"].List("preferences").Where(p => p.S("project_type") != null && p.S("preference") != null))
                ((Own(user)["preferences"] ??= new JsonObject()).AsObject())[p.S("project_type")] = p.S("preference");
        }

        /// <summary>
        /// PUT user: the profile is stored and last_profile_update moves on (the app checks both
        /// that and the token). With ?notification_token= only the push token is stored.
        /// </summary>
        static JsonNode Update(Call c)
        {
            var user = c.User;
            if (c.Q("notification_token") != null) {
                user["notification_token"] = c.Q("notification_token");
                user["notification_type"] = c.Q("notificationType");
                return true;
            }
            var body = c.Body as JsonObject ?? new JsonObject();
            var email = body.S("email")?.Trim();
            if (!string.IsNullOrEmpty(email) && c.Db.UserByEmail(email) is JsonObject holder && holder != user) {
                var refused = View(user);
                refused["error_message"] = "This e-mail belongs to another account.";
                return refused;
            }
            Merge(user, body);
            SavePreferences(user, body);
            if (!string.IsNullOrEmpty(email)) user["email"] = email;
            if (!string.IsNullOrEmpty(body.S("password"))) user["password"] = body.S("password");
            var now = DateTime.UtcNow;
            var last = Store.Time(user["last_profile_update"]);
            user["last_profile_update"] = Store.Stamp(now > last ? now : last.AddMilliseconds(1));
            return View(user);
        }

        /// <summary>GET check?version=&amp;severity=defunct|deprecated: true when the version is at or below the stored mark.</summary>
        static JsonNode Check(Call c)
        {
            var version = ParseVersion(c.Q("version"));
            var mark = ParseVersion(c.Db.Setting("app_versions").S(c.Q("severity") + "_version"));
            return version != null && mark != null && version <= mark;
        }

        static Version ParseVersion(string text)
        {
            var match = Regex.Match(text ?? "", @"\d+(\.\d+){1,3}");
            return match.Success && Version.TryParse(match.Value, out var v) ? v : null;
        }

        static JsonObject PendingEmail(JsonObject user) => Own(user)["email_update"] is JsonObject update ? update.Copy() : null;

        /// <summary>
        /// PUT useremail?new_email=: a change of e-mail waits for the new address to be confirmed;
        /// with &amp;confirm_via_text=true the confirmation goes by text to the profile's phone.
        /// </summary>
        static JsonNode UpdateEmail(Call c)
        {
            var email = c.Q("new_email")?.Trim();
            JsonObject Answer(bool success, string message) {
                var answer = PendingEmail(c.User) ?? new JsonObject { ["user_id"] = c.UserId, ["old_email"] = c.User.S("email") };
                answer["success"] = success;
                answer["message"] = message;
                return answer;
            }
            if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Answer(false, "Please enter a valid e-mail address.");
            if (c.Flag("confirm_via_text") == true) {
                if (PendingEmail(c.User)?.S("new_email") != email) return Answer(false, "There is no pending change to this e-mail address.");
                var digits = new string((c.User["contact_info"].S("phone_number") ?? "").Where(char.IsDigit).ToArray());
                if (digits.Length < 4) return Answer(false, "Please add your phone number to your profile first.");
                Own(c.User)["email_update"]["text_sent"] = Store.Now;
                return Answer(true, $"A confirmation text was sent to the number ending in {digits[^4..]}.");
            }
            if (c.Db.UserByEmail(email) is JsonObject holder && holder != c.User) return Answer(false, "This e-mail belongs to another account.");
            Own(c.User)["email_update"] = new JsonObject { ["user_id"] = c.UserId, ["old_email"] = c.User.S("email"), ["new_email"] = email, ["time"] = Store.Now };
            c.User["pending_email_update"] = email;
            return Answer(true, $"A confirmation link was sent to {email}. Your e-mail changes once you follow it.");
        }

        static JsonNode PhoneConfirmation(Call c)
        {
            var phone = c.User["contact_info"].S("phone_number");
            var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length < 4) return new JsonObject { ["message"] = "Please add your phone number to your profile first." };
            Own(c.User)["phone_confirmation_sent"] = Store.Now;
            return new JsonObject { ["message"] = $"A confirmation text was sent to the number ending in {digits[^4..]}." };
        }
    }
}
