/*
 * Summarizes recently approved visits and referral bonuses into an alert title, message and flag;
 * both lists start empty so the getters can count them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using talraRel.Helpers;

namespace talraRel
{
	public class ResultSummaryModel{
		public SurveySummaryModel survey { get; set; }
		public PlaceSummaryModel place { get; set; }
		public string message { get; set; }
		public string status { get; set; }
		public DateTime approved_at { get; set;}
		public int reward_cents { get; set; }
	}

	public class RecentResultsModel{
		public List<ResultSummaryModel> approved_results { get; set; }
		public List<ResultSummaryModel> referral_bonus_results { get; set; }

		public RecentResultsModel(){
			approved_results = new List<ResultSummaryModel> ();
			referral_bonus_results = new List<ResultSummaryModel> ();
		}

		public string alert_title{
			get{
				// With 2 approved and 1 referral the title is "2 Approved Store Visits, and 1 New
				// Referrals"; with only one list filled, only its part is returned, and with
				// neither the result is empty.
				var approved_title = approved_results.HasItems () ? String.Format ("{0} Approved Store Visits", approved_results.Count) : string.Empty;
				var referral_title = referral_bonus_results.HasItems () ? String.Format ("{0} New Referrals", referral_bonus_results.Count) : string.Empty;

				if (approved_title.IsValid() && referral_title.IsValid())
					return String.Format("{0}, and {1}", approved_title, referral_title);
				if (approved_title.IsValid())
					return approved_title;
				return referral_title;
			}
		}

		public string alert_message{
			get{
				// Blank when there is no alert or no previous check time exists; otherwise
				// shows "Since" with the last check time.
				return !has_alert || Settings.LastRecentResultsCheck == default ( DateTime ) ? "" : $"Since {Settings.LastRecentResultsCheck.ToLocalTime().ToAbbreviatedMonthTimeString()}";
			}
		}

		public bool has_alert {
			get{
				// True when either list has at least one item; alert_message depends on it.
				return approved_results.HasItems() || referral_bonus_results.HasItems();
			}
		}
	}
}
