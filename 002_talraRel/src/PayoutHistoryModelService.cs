/*
 * Holds a user's payout summary shaped for JSON, with totals kept in cents and shown through
 * currency strings built with the current culture's C format. grouped_payouts sorts the payout
 * entries newest first and splits them into one group per month, titling each by month and
 * totalling its visits' rewards. Each entry turns its status string, dates, amounts and PayPal
 * details into display text and spans, and each visit carries its own reward, time credit and
 * bonus lines. Members marked JsonIgnore are derived and stay out of serialized output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace talraRel
{
    // MODEL //////////////////////////////////////////////////////////////////////////
    public class PayoutHistoryModel : Model
    {
        public bool eligible { get; set; }

        public int store_visits { get; set; }

        public int approved_total_cents { get; set; }
        /// <summary>
        /// Converts cents to a float and divides by 100 before formatting, so 1234 becomes 12.34
        /// and prints as $12.34 under a US culture; the other cents-formatted properties follow the
        /// same pattern.
        /// </summary>
        public string approved_total_cents_formatted
        {
            get
            {
                return (Convert.ToSingle(approved_total_cents) / 100).ToString("C");
            }
        }

        public string payment_request_message { get; set; }
        public string payment_success_message { get; set; }

        public string paypal_email { get; set; }
        public string payment_method { get; set; }

        public int paid_total_cents { get; set; }
        public string paid_total_cents_formatted { get { return (Convert.ToSingle(paid_total_cents) / 100).ToString("C"); } }

        public int pending_total_cents { get; set; }
        public string pending_total_cents_formatted { get { return (Convert.ToSingle(pending_total_cents) / 100).ToString("C"); } }

        public int processing_total_cents { get; set; }
        public string processing_total_cents_formatted { get { return (Convert.ToSingle(processing_total_cents) / 100).ToString("C"); } }

        public int failed_total_cents { get; set; }
        public string failed_total_cents_formatted { get { return (Convert.ToSingle(failed_total_cents) / 100).ToString("C"); } }

        public int payout_min_cents { get; set; }
        public string payout_min_cents_formatted { get { return (Convert.ToSingle(payout_min_cents) / 100).ToString("C"); } }

        public string promo_message { get; set; }

        public List<PayoutHistoryEntryModel> payout_entries { get; set; }

        public PayoutHistoryEntryModel awaiting_request_payout_entry { get; set; }
        public PayoutHistoryEntryModel pending_payout_entry { get; set; }

        /// <summary>
        /// Starts with the paid total and adds a line for the requested amount and one for failed
        /// payments only when those totals are non-zero, e.g. paid 5000 and processing 1200 give
        /// $50.00 then Currently Requested: $12.00.
        /// </summary>
        [JsonIgnore]
        public string paid_processing_formatted
        {
            get
            {
                var result = new System.Text.StringBuilder();

                result.Append(paid_total_cents_formatted);

                if(processing_total_cents != 0)
                {
                    result.Append(String.Format("\nCurrently Requested: {0}", processing_total_cents_formatted));
                }

                if(failed_total_cents != 0)
                {
                    result.Append(String.Format("\nPayment Failed: {0}", failed_total_cents_formatted));
                }

                return result.ToString();
            }
        }


        /// <summary>
        /// Sums paid, pending, approved and processing cents, leaving failed out: 500 + 200 + 300 +
        /// 0 gives 1000, shown as $10.00.
        /// </summary>
        [JsonIgnore]
        public string earned_formatted
        {
            get
            {
                return (Convert.ToSingle(paid_total_cents + pending_total_cents + approved_total_cents + processing_total_cents) / 100).ToString("C");
            }
        }


        /// <summary>
        /// Same text as pending_total_cents_formatted, but kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string pending_formatted
        {
            get
            {
                return (Convert.ToSingle(pending_total_cents) / 100).ToString("C");
            }
        }

        [JsonIgnore]
        public string approved_formatted
        {
            get
            {
                return (Convert.ToSingle(approved_total_cents) / 100).ToString("C");
            }
        }


        /// <summary>
        /// Works on a sorted copy so payout_entries keeps its order. Because the list is newest
        /// first, entries of one month are adjacent, so comparing each entry's MM/yy key with the
        /// previous one is enough to decide when to start a new group; the empty starting key makes
        /// the first entry open the first group.
        /// </summary>
        [JsonIgnore]
        public List<Model.SimpleGrouping<EarningsModel.PayoutModelGrouping, PayoutHistoryEntryModel>> grouped_payouts
        {
            get
            {
                var all_payouts = payout_entries.AsNotNull().ToList();
                // The comparer sorts newest first.
                all_payouts.Sort((first, second) => second.local_payment_date.CompareTo(first.local_payment_date));

                var groupings = new List<List<PayoutHistoryEntryModel>>();
                var last_month_year = string.Empty;
                foreach (var item in all_payouts)
                {
                    string month_year = item.local_payment_date.ToString("MM/yy");
                    if (last_month_year == month_year && groupings.Count > 0)
                    {
                        groupings.Last().Add(item);
                    }
                    else
                    {
                        groupings.Add(new List<PayoutHistoryEntryModel> { item });
                    }
                    last_month_year = month_year;
                }

                var results = new List<SimpleGrouping<EarningsModel.PayoutModelGrouping, PayoutHistoryEntryModel>>();
                foreach (var item in groupings)
                {
                    if (item.HasItems())
                    {
                        var first_item = item.First();
                        // The subtitle totals the reward_cents of every visit in the month's
                        // entries, not the entries' amount_cents; visits of 1500 and 250 give
                        // $17.50.
                        var total_earned = item.SelectMany(x => x.visits.AsNotNull()).Sum(x => x.reward_cents);
                        var group = new EarningsModel.PayoutModelGrouping
                        {
                            title = first_item.local_payment_date.ToString("MMMM yyyy"),
                            subtitle = String.Format("{0:C}", total_earned == 0 ? 0 : total_earned / 100.0),
                            date = first_item.local_payment_date,
                        };
                        results.Add(new SimpleGrouping<EarningsModel.PayoutModelGrouping, PayoutHistoryEntryModel>(group, item));
                    }
                }
                return results;
            }
        }
    }

    /// <summary>
    /// One payout as listed in history. The local date properties convert stored dates with
    /// ToLocalTime, which treats a value of unspecified kind as UTC.
    /// </summary>
    public class PayoutHistoryEntryModel
    {
        public bool is_mock { get; set; }

        public DateTime date { get; set; }

        public DateTime local_date
        {
            get
            {
                return date.ToLocalTime();
            }
        }

        public DateTime payment_date { get; set; }

        public string payment_status { get; set; }

        /// <summary>
        /// Compares the status string with the enum member names, so only exact lower-case
        /// completed and unclaimed get their own colours and any other or null status is black.
        /// </summary>
        public Color payment_status_color
        {
            get
            {
                // completed, unclaimed
                if (payment_status == PayoutStatusEnum.completed.ToString())
                {
                    return UI.Highlight;
                }
                else if (payment_status == PayoutStatusEnum.unclaimed.ToString())
                {
                    return UI.NotificationColor;
                }
                else
                {
                    return UI.Black;
                }
            }
        }

        /// <summary>
        /// Two styles of the same status line; a null status shows as empty text after the label.
        /// </summary>
        public FormattedString payment_status_detail_formatted
        {
            get
            {
                return new FormattedString
                {
                    Spans = {
                        new Span { Text = "Status: ", FontFamily = UI.FontRegularBold, FontAttributes = FontAttributes.Bold, ForegroundColor = UI.BlueGrey },
						new Span { FontFamily = UI.FontRegular, ForegroundColor = payment_status_color, Text = Utilities.ToTitleCase(Utilities.OnNull(payment_status, ""))},
					}
                };
            }
        }


        public FormattedString payment_status_formatted
        {
            get
            {
                return new FormattedString
                {
                    Spans = {
                        new Span { Text = "Status: ", FontFamily = UI.FontCondensedMedium, FontSize = 16, ForegroundColor = UI.Black },
						new Span { FontFamily = UI.FontCondensedMedium, FontSize = 16, Text = Utilities.ToTitleCase(Utilities.OnNull(payment_status, "")), ForegroundColor = payment_status_color },
					}
                };
            }
        }

        public DateTime local_payment_date
        {
            get
            {
                return payment_date.ToLocalTime();
            }
        }

        /// <summary>
        /// Mock entries show a tap prompt in place of the date, and day_status_formatted builds on
        /// this text.
        /// </summary>
        public string day_formatted
        {
            get
            {
                if (is_mock)
                {
                    return "Tap to View Details";
                }
                return local_payment_date.ToString("MMMM dd");
            }
        }

        public string day_status_formatted
        {
            get
            {
                if (String.IsNullOrEmpty(payment_status))
                {
                    return day_formatted;
                }
                else
                {
                    return String.Format("{0} ({1})", day_formatted, Utilities.ToTitleCase(payment_status));
                }
            }
        }

        /// <summary>
        /// Divides by 100.0 so the amount is a double: 2599 prints as $25.99.
        /// </summary>
        public string amount_formatted
        {
            get
            {
                return String.Format("{0:C}", amount_cents == 0 ? 0 : amount_cents / 100.0);
            }
        }

        public int amount_cents { get; set; }

        public DateTime processing_window_start { get; set; }

        public DateTime processing_window_end { get; set; }

        public string paypal_email { get; set; }

        /// <summary>
        /// Returns null rather than an empty span set when there is no email; paypal_id_formatted
        /// does the same for the ID.
        /// </summary>
        public FormattedString paypal_email_formatted
        {
            get
            {
                if (String.IsNullOrEmpty(paypal_email))
                {
                    return null;
                }
                else
                {
                    return new FormattedString
                    {
                        Spans = {
                            new Span { Text = "Paypal Email Used: ", FontFamily = UI.FontRegularBold, FontAttributes = FontAttributes.Bold, ForegroundColor = UI.BlueGrey },
                            new Span { Text = paypal_email, FontFamily = UI.FontRegular, ForegroundColor = UI.Black },
                        },
                    };
                }
            }
        }

        public string paypal_id { get; set; }

        public FormattedString paypal_id_formatted
        {
            get
            {
                if (String.IsNullOrEmpty(paypal_id))
                {
                    return null;
                }
                else
                {
                    return new FormattedString
                    {
                        Spans = {
                            new Span { Text = "Paypal ID (tap to copy): ", FontFamily = UI.FontRegularBold, FontAttributes = FontAttributes.Bold, ForegroundColor = UI.BlueGrey },
                            new Span { Text = paypal_id, FontAttributes = FontAttributes.Bold, ForegroundColor = UI.NotificationColor },
                        },
                    };
                }
            }
        }

        /// <summary>
        /// True when there is a valid message or the URL parses as an absolute URI; a URL that
        /// fails to parse does not count on its own.
        /// </summary>
        public bool has_external_payment
        {
            get
            {
                return Utilities.IsValid(external_payment_message) || external_payment_uri != null;
            }
        }

        public string external_payment_message { get; set; }
        public string external_payment_url { get; set; }
        /// <summary>
        /// Parsed anew on every read; TryCreate leaves uri null when the text is not an absolute
        /// URI, so callers get null instead of an exception.
        /// </summary>
        public Uri external_payment_uri
        {
            get
            {
                Uri uri = null;
                if (Utilities.IsValid(external_payment_url))
                {
                    Uri.TryCreate(external_payment_url, UriKind.Absolute, out uri);
                }

                return uri;
            }
        }

        /// <summary>
        /// Empty for completed or failed payments, when either window bound is still
        /// DateTime.MinValue, or when an external payment link exists. Otherwise it states the
        /// window end as stored, without local conversion, as a weekday and MM/dd/yyyy date.
        /// </summary>
        public string estimated_payment_window
        {
            get
            {
                if (payment_status == "completed" || payment_status == "failed" || processing_window_start == DateTime.MinValue || processing_window_end == DateTime.MinValue || external_payment_uri != null)
                {
                    return "";
                }
                else
                {
                    return String.Format("Estimated Payment: by 11:59pm EST on {0}.", processing_window_end.ToString("ddd, MM/dd/yyyy"));

                }
            }

        }

        public List<PaymentHistoryVisitModel> visits { get; set; }


        public string Id { get; set; }

        /// <summary>
        /// Typed status kept alongside the string payment_status; the colour logic reads only the
        /// string.
        /// </summary>
        public PayoutStatusEnum payout_model_status { get; set; }
        public enum PayoutStatusEnum
        {
            pending,
            failed,
            queued,
            processing,
            denied,
            unclaimed,
            processed,
            completed,
        }
    }


    public class PaymentHistoryVisitModel
    {
        public string title { get; set; }

        /// <summary>
        /// Shows one abbreviated date when start and end fall on the same local calendar day,
        /// otherwise a start-to-end range.
        /// </summary>
        public string subtitle
        {
            get
            {
                var result = new System.Text.StringBuilder();
                if (start_date_local.Date == end_date_local.Date)
                {
                    result.Append(Utilities.ToAbbreviatedMonthString(start_date_local));
                }
                else
                {
                    result.AppendFormat("{0} to {1}", Utilities.ToAbbreviatedMonthString(start_date_local), Utilities.ToAbbreviatedMonthString(end_date_local));
                }

                return result.ToString();
            }
        }

        public DateTime start_date { get; set; }

        public DateTime start_date_local
        {
            get
            {
                return start_date.ToLocalTime();
            }
        }

        public DateTime end_date { get; set; }

        public DateTime end_date_local
        {
            get
            {
                return end_date.ToLocalTime();
            }
        }

        public DateTime payout_date { get; set; }

        public DateTime payout_date_local
        {
            get
            {
                return payout_date.ToLocalTime();
            }
        }

        public string status { get; set; }

        public string message { get; set; }

        public int reward_cents { get; set; }
        public string reward_cents_formatted { get { return (Convert.ToSingle(reward_cents) / 100).ToString("C"); } }

        public int hourly_reward_cents { get; set; }
        public string hourly_reward_cents_formatted { get { return (Convert.ToSingle(hourly_reward_cents) / 100).ToString("C"); } }

        public int time_credit { get; set; }
        /// <summary>
        /// time_credit is read as minutes: 90 becomes a TimeSpan printed as 01:30, followed by the
        /// hourly rate; zero or negative credit gives an empty string.
        /// </summary>
        public string time_credit_formatted
        {
            get
            {
                if (time_credit > 0 && Utilities.IsValid(hourly_reward_cents_formatted))
                {
                    var ts = TimeSpan.FromMinutes(time_credit);
                    return String.Format("Time Credited: {0} @ {1} per hour", ts.ToString("hh\\:mm"), hourly_reward_cents_formatted);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public List<string> bonus_messages { get; set; }

        public string duplicate_bonus_message { get; set; }
    }
}
