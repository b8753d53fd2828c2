/*
 * Holds an account's earnings totals, payouts, shifts and recent results, and builds display lists
 * from them each time one is read. shift_results pairs each shift with the recent results whose
 * assignment ids it lists. history_items turns the non-empty pairings into PayoutModel entries
 * through the implicit conversion. It then groups the remaining results by survey into further
 * entries, whose status comes from matching payouts. grouped_payouts sorts payouts newest first
 * and nests daily totals under monthly totals, while JsonIgnore keeps every computed property out
 * of serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Survey.Helper;

namespace talraRel
{
	public class EarningsModel : Model
    {
		public double pending { get; set; }
		public double approved { get; set; }
		public double paid { get; set; }
		public double processing { get; set; }

		[JsonIgnore]
		public string paid_formatted
		{
			get
			{
				return string.Format("{0:C}", paid);
			}
		}

		[JsonIgnore]
		public string paid_processing_formatted
		{
			get
			{
				// A zero processing amount shows only the paid total. Otherwise the processing
				// amount goes on a second line: paid 20 and processing 5 give the paid amount, a
				// newline, then "Currently Processing:" with 5, both in the current culture's
				// currency format.
				if (processing == 0)
				{
					return paid_formatted;
				}
				else
				{
					return string.Format("{0:C}\nCurrently Processing: {1:C}", paid, processing);
				}
			}
		}

		[JsonIgnore]
		public string earned_formatted
		{
			get
			{
				// Processing is left out of the earned total: paid 10, pending 2.5 and approved 1
				// format as 13.50 in the current culture's currency.
				return string.Format("{0:C}", paid + pending + approved);
			}
		}

		public bool eligible { get; set; }
		public int total_uploaded { get; set; }
		public int total_place_visits { get; set; }
		public PayoutModel[] payouts { get; set; }
		public List<ShiftModel> shifts { get; set; }
		public ResultFeedbackModel[] recent_results { get; set; }

		/// <summary>
		/// Rebuilt on each read. Every non-null shift that has assignment ids yields one grouping,
		/// even when none of its ids match, so callers must drop empty groupings as history_items
		/// does.
		/// </summary>
		[JsonIgnore]
		public List<SimpleGrouping<ShiftModel, ResultFeedbackModel>> shift_results
		{
			get
			{
				List<SimpleGrouping<ShiftModel, ResultFeedbackModel>> results = new List<SimpleGrouping<ShiftModel, ResultFeedbackModel>>();
				// Missing shifts or missing results give an empty list instead of throwing.
				if (shifts == null || recent_results == null)
				{
					return results;
				}

				foreach (ShiftModel shift in shifts)
				{
					if (shift != null && shift.assignment_ids != null)
					{
						List<ResultFeedbackModel> shiftResults = new List<ResultFeedbackModel>();
						foreach (string assignmentId in shift.assignment_ids)
						{
							if (!string.IsNullOrEmpty(assignmentId))
							{
								// Only the first result with an equal assignment id is taken. A
								// shift that lists the same id twice gets that result twice, and
								// ids with no result are skipped.
								ResultFeedbackModel matchedResult = recent_results.FirstOrDefault((recent_result) => recent_result != null && recent_result.assignment_id == assignmentId);
								if (matchedResult != null)
								{
									shiftResults.Add(matchedResult);
								}
							}
						}	
						results.Add(new SimpleGrouping<ShiftModel, ResultFeedbackModel>(shift, shiftResults));
					}

				}

				return results;
			}
		}

		/// <summary>
		/// Shift groupings that have results come first, then one entry per survey for the
		/// remaining results. The status step writes payment_status onto the result objects
		/// themselves, so reading this property changes them.
		/// </summary>
		[JsonIgnore]
		public List<PayoutModel> history_items
		{
			get
			{
				List<PayoutModel> payoutItems = new List<PayoutModel>();
				// Read once into a local, because shift_results builds a new list on every access.
				List<SimpleGrouping<ShiftModel, ResultFeedbackModel>> localShifts = shift_results;
				List<ResultFeedbackModel> shiftResults = localShifts.SelectMany((ShiftModel_xEarningsModel_ResultFeedbackModel) => ShiftModel_xEarningsModel_ResultFeedbackModel).ToList();

				List<ResultFeedbackModel> local_recent_results = recent_results.AsNotNull().ToList();
				// Contains uses reference equality, since ResultFeedbackModel does not override
				// Equals, so only the result objects that shift_results picked are removed.
				local_recent_results.RemoveAll((result) => shiftResults.Contains(result)); //only show completed items (shift replaces result)
				foreach (SimpleGrouping<ShiftModel, ResultFeedbackModel> shift in localShifts)
				{
					if (shift != null && shift.Count > 0)
					{
						// Relies on the implicit operator in PayoutModel to convert the grouping,
						// copying the shift's reward, title and merged status along with the
						// matched results.
						payoutItems.Add(shift);
					}
				}
				// Newest finished first. This order carries into each survey group below, because
				// GroupBy keeps the source order of elements within a group.
				local_recent_results.Sort((ResultFeedbackModel x, ResultFeedbackModel y) => y.finished_at.CompareTo(x.finished_at));


				if (payouts != null)
				{
					//mark NOT completed results with payment status from payout
					foreach (PayoutModel payout in payouts)
					{
						if (payout != null && payout.visits != null)
						{
							foreach (ResultFeedbackModel visit in payout.visits)
							{
								if (visit != null)
								{
									// When several payouts list the same assignment, the later
									// payout in the array wins, because each match overwrites
									// payment_status.
									ResultFeedbackModel matchedResult = local_recent_results.FirstOrDefault((result) => result != null && result.assignment_id == visit.assignment_id);
									if (matchedResult != null)
									{
										matchedResult.payment_status = payout.payment_status;
									}
								}
							}
						}
					}
				}

				//create not completed results item. (items will have matching survey id because were created from server results)
				foreach (IGrouping<string, ResultFeedbackModel> grouping in local_recent_results.GroupBy((x) => x.survey_id))
				{
					PayoutModel resultGrouping = new PayoutModel();
					// Convert.ToInt32 rounds to nearest instead of truncating. This matters
					// because 0.29 * 100 is 28.999999999999996 as a double: rounding gives 29
					// cents where a cast would give 28, so rewards 1.25 and 0.29 sum to 154.
					resultGrouping.amount_cents = grouping.Sum((x) => Convert.ToInt32(x.reward * 100));
					resultGrouping.title = grouping.FirstOrDefault()?.survey_title;
					resultGrouping.visits = grouping.ToArray();
					for (var i = 0; i < grouping.Count(); i++)
					{
						resultGrouping.visits[i] = grouping.ToList()[i];
					}
					// Read only after visits is set, because history_subtitle counts and dates
					// those visits.
					resultGrouping.subtitle = resultGrouping.history_subtitle;
					// The group's status is a dash unless every result carries the same non-empty
					// payment_status. Two "paid" results give "paid"; one "paid" and one unset
					// give "-".
					resultGrouping.payment_status = PayoutModel.GetHistoryResultsStatus(resultGrouping.visits);
					payoutItems.Add(resultGrouping);
				}


				return payoutItems;
			}
		}

		/// <summary>
		/// Payouts newest first, split into months. Each month header carries its total, and its
		/// children are one summary per day.
		/// </summary>
		[JsonIgnore]
		public List<SimpleGrouping<PayoutModelGrouping, PayoutModelGrouping>> grouped_payouts
		{
			get
			{
				List<PayoutModel> localPayouts = payouts.AsNotNull().ToList();
				// Sorting newest first makes each month's payouts adjacent, so a new month list
				// opens only when the "MM/yy" key changes from the previous payout. The first
				// payout always opens one because the list is still empty.
				localPayouts.Sort((PayoutModel first, PayoutModel second) => second.date.CompareTo(first.date));
				List<List<PayoutModel>> monthlyPayouts = new List<List<PayoutModel>>();
				string monthOfLastPayout = string.Empty;
				foreach (PayoutModel payout in localPayouts)
				{
					string month = payout.date.ToString("MM/yy");
					if (monthOfLastPayout == month && monthlyPayouts.Count > 0)
					{
						monthlyPayouts.Last().Add(payout);
					}
					else
					{
						monthlyPayouts.Add(new List<PayoutModel>() { payout });
					}
					monthOfLastPayout = month;
				}


				List<SimpleGrouping<PayoutModelGrouping, PayoutModelGrouping>> results = new List<SimpleGrouping<PayoutModelGrouping, PayoutModelGrouping>>();
				foreach (List<PayoutModel> monthOfPayouts in monthlyPayouts)
				{
					// Totals are summed in whole cents and divided by 100 only for display, so
					// 1250 and 300 cents show as 15.50 in the current culture's currency.
					int sum = 0;
					monthOfPayouts.ForEach((PayoutModel payout) =>
					{
						sum += payout.amount_cents;
					});

					// Keyed by month, day and year, so payouts at different times on one day share
					// an entry.
					Dictionary<string, List<PayoutModel>> payoutsByDay = new Dictionary<string, List<PayoutModel>>();
					foreach (PayoutModel payout in monthOfPayouts)
					{
						string day = payout.date.ToString("MM/dd/yy");
						if (!payoutsByDay.ContainsKey(day))
						{
							payoutsByDay.Add(day, new List<PayoutModel>());
						}

						payoutsByDay[day].Add(payout);
					}

					List<PayoutModelGrouping> payoutsDailySummary = new List<PayoutModelGrouping>();
					payoutsByDay.Values.ForEach((List<PayoutModel> payoutByDay) =>
					{
						int dailySum = 0;
						// Each day entry is dated by its first payout, which after the descending
						// sort is the latest one that day.
						DateTime dateOfGrouping = payoutByDay.First().date;
						payoutByDay.ForEach((PayoutModel dailyPayout) =>
						{
							dailySum += dailyPayout.amount_cents;
						});
						payoutsDailySummary.Add(new PayoutModelGrouping()
						{
							title = dateOfGrouping.ToString("MMMM dd"),
							subtitle = string.Format("{0:C}", dailySum == 0 ? 0 : (dailySum) / 100.0),
							date = dateOfGrouping
						});
					});

					{
						// The month header is likewise dated by its first and latest payout,
						// formatted as full month name and year.
						DateTime dateOfGrouping = monthOfPayouts.First().date;
						results.Add(new SimpleGrouping<PayoutModelGrouping, PayoutModelGrouping>(new PayoutModelGrouping()
						{
							title = dateOfGrouping.ToString("MMMM yyyy"),
							subtitle = string.Format("{0:C}", sum == 0 ? 0 : (sum) / 100.0),
							date = dateOfGrouping
						}, payoutsDailySummary));
					}
				}
				return results;
			}
		}

		/// <summary>
		/// One finished visit, as it appears in recent_results or in a payout's visits;
		/// history_items may overwrite its payment_status.
		/// </summary>
		public class ResultFeedbackModel
		{
			public string result_id { get; set; }
			public string survey_id { get; set; }
			public string place_id { get; set; }
			public string assignment_id { get; set; }
			public string survey_title { get; set; }
			public string place_name { get; set; }
			public string place_address { get; set; }
			public DateTime finished_at { get; set; }
			public DateTime uploaded_at { get; set; }
			public double reward { get; set; }
			public string status { get; set; }
			public string title { get; set; }
			public string subtitle { get; set; }
			public string message { get; set; }
			public string payment_status { get; set; }

			[JsonIgnore]
			public string subtitle_local
			{
				get
				{
					// With a status set, shows the finish time converted to local time as
					// month/day followed by the status. Otherwise it falls back to the server
					// subtitle. ToLocalTime treats an Unspecified kind as UTC.
					if (status != null)
					{
						return finished_at.ToLocalTime().ToString("MM/dd") + " - " + status;
					}
					return subtitle;
				}
			}
		}

		/// <summary>
		/// A header or row of grouped_payouts: title names a month or day, and subtitle is its
		/// formatted total.
		/// </summary>
		public class PayoutModelGrouping
		{
			public bool is_expanded { get; set; }
			public string title { get; set; }
			public string subtitle { get; set; }
			public DateTime date { get; set; }
		}

		public class VisitModel
		{
			public string project_name { get; set; }
			public string store_name { get; set; }
			public string address { get; set; }
			public string message { get; set; }
			public DateTime date { get; set; }
			public string result_id { get; set; }
			public int reward { get; set; }
			public VisitModel() { }

			/// <summary>
			/// Copies the title, place name, finish time and result id from a result; address and
			/// message start empty.
			/// </summary>
			public VisitModel(ResultFeedbackModel resultModel)
			{
				project_name = resultModel.survey_title;
				store_name = resultModel.place_name;
				address = string.Empty;
				message = string.Empty;
				date = resultModel.finished_at;
				result_id = resultModel.result_id;
			}
		}

		/// <summary>
		/// A payout, or a history entry built from a shift or from one survey's results; amounts
		/// are whole cents.
		/// </summary>
		public class PayoutModel
		{
			public static Dictionary<string, string> STATUS_DESCRIPTIONS = new Dictionary<string, string>();

			public string email { get; set; }
			public int amount_cents { get; set; }

			[JsonIgnore]
			public string amount_cents_formatted
			{
				get
				{
					// Cents are divided by 100 for currency display, and zero is shown as 0.
					return string.Format("{0:C}", amount_cents == 0 ? 0 : amount_cents / 100.0);
				}
			}
			public string payment_status { get; set; }

			[JsonIgnore]
			public string merged_payment_status
			{
				get
				{
					// Maps two raw statuses to display words, so "processed" becomes "paypal". Any
					// other value, null included, passes through unchanged.
					switch (payment_status)
					{
						case "completed":
							return "paid";
						case "processed":
							return "paypal";
						default:
							return payment_status;
					}
				}
			}

			[JsonIgnore]
			public string merged_payment_status_formatted
			{
				get
				{
					// Null, empty and one-character statuses are returned unchanged; longer ones
					// go through Utilities.ToTitleCase.
					if (string.IsNullOrEmpty(merged_payment_status) || merged_payment_status.Length < 2)
					{
						return merged_payment_status;
					}
					return Utilities.ToTitleCase(merged_payment_status);
				}
			}

			[JsonIgnore]
			public string payment_status_formatted
			{
				get
				{
					if (string.IsNullOrEmpty(payment_status) || payment_status.Length < 2)
					{
						return payment_status;
					}
					return Utilities.ToTitleCase(payment_status);
				}
			}

			[JsonIgnore]
			public string payment_status_with_date
			{
				get
				{
					// Only a raw "paid" status gets the date appended. "completed" does not, even
					// though merged_payment_status maps it to "paid".
					if (payment_status != "paid")
					{
						return payment_status_formatted;
					}
					return string.Format("{0} on {1}", payment_status_formatted, date.ToString("MMMM dd, yyyy"));
				}
			}

			public string payout_amount_formated { get; set; }
			public string status_formatted { get; set; }
			public DateTime date { get; set; }
			public string title { get; set; }

			[JsonIgnore]
			public string title_and_reward
			{
				get
				{
					// The amount is appended only when it is positive, so zero-reward entries show
					// just the title.
					return amount_cents > 0 ? title + " - " + amount_cents_formatted : title;
				}
			}

			public string subtitle { get; set; }
			public string date_formatted { get; set; }
			public string notes { get; set; }
			public ResultFeedbackModel[] visits { get; set; }
			public string[] error_messages { get; set; }
			public string share_text { get; set; }

			[JsonIgnore]
			public string title_formatted
			{
				get
				{
					return string.Format("{0} - {1}", amount_cents_formatted, payment_status_formatted);
				}
			}

			[JsonIgnore]
			public string subtitle_formatted
			{
				get
				{
					return date_formatted;
				}
			}

			[JsonIgnore]
			public bool show_in_history
			{
				get
				{
					return visits != null && visits.Length > 0;
				}
			}

			[JsonIgnore]
			public string history_subtitle
			{
				get
				{
					// The count includes null visits, while the date range uses only non-null
					// ones.
					if (visits == null)
					{
						return "0 Assignments";
					}

					int numberOfVisits = visits.Length;

					DateTime startDate = DateTime.MaxValue;
					DateTime endDate = DateTime.MinValue;
					visits.ForEach((ResultFeedbackModel visit) =>
									{
										if (visit != null)
										{
											if (visit.finished_at < startDate)
											{
												startDate = visit.finished_at;
											}

											if (visit.finished_at > endDate)
											{
												endDate = visit.finished_at;
											}
										}
									});

					// Dates are compared as formatted day strings. Visits on one calendar day show
					// a single date; otherwise both the earliest and the latest are shown.
					string firstMonth = startDate.ToString("MMMM dd,yyyy");
					string lastMonth = endDate.ToString("MMMM dd,yyyy");
					if (firstMonth == lastMonth)
					{
						return string.Format("{0} Assignments - {1}", numberOfVisits, firstMonth);
					}
					else
					{
						return string.Format("{0} Assignments - {1} - {2}", numberOfVisits, firstMonth, lastMonth);
					}
				}
			}

			/// <summary>
			/// Lets a shift grouping be added where a PayoutModel is expected, as history_items
			/// does. subtitle is filled after visits so that history_subtitle can read them.
			/// </summary>
			public static implicit operator PayoutModel(SimpleGrouping<ShiftModel, ResultFeedbackModel> shiftGrouping)
			{
				var shift = shiftGrouping.Key;
				var result = new PayoutModel()
				{
					amount_cents = shift.reward_cents,
					title = shift.title,
					payment_status = shift.merged_payout_status,
					visits = shiftGrouping.ToArray()
				};
				result.subtitle = result.history_subtitle;

				return result;
			}


			/// <summary>
			/// Collapses results into one status. It returns a dash when there are no results, when
			/// the first status is empty, or when any status differs; otherwise it returns the
			/// shared status.
			/// </summary>
			public static string GetHistoryResultsStatus(ResultFeedbackModel[] results)
			{
				if (results == null || results.Length < 1)
				{
					return "-";
				}

				string firstStatus = results[0].payment_status;
				if (string.IsNullOrEmpty(firstStatus))
				{
					return "-";
				}

				bool allStatusesMatch = results.FirstOrDefault((result) => result.payment_status != firstStatus) == null;
				if (!allStatusesMatch)
				{
					return "-";
				}

				return firstStatus;
			}
		}
	}
}
