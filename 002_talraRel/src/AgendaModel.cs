/*
 * Holds one day's assignment lists and derives the day's payout total, filtered subsets,
 * pay-period labels and the grouped sections a list view binds to. Callers fill the four settable
 * lists after construction. Every derived property is recomputed on each read, and nothing is
 * cached. Grouping matches each assignment to its survey, place and slot in App.Surveys, and uses
 * placeholder objects when a match fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Survey.Helper;
using ModernHttpClient;
namespace talraRel {
	public class AgendaModel {
		public DateTime day {
			get;
			set;
		}

		/// <summary>
		/// Only uploaded assignments count toward the total, so two uploaded assignments of 5 and
		/// 7.5 give 12.5, and active or new ones add nothing.
		/// </summary>
		public double amount {
			get {
				return  uploaded_assignments.AsNotNull().Sum(x => x.amount);
			}
		}

		public DailyAvailabilityModel daily_availability {
			get;
			set;
		}

		public List<AssignmentModel> active_assignments {
			get;
			set;
		}

		public List<AssignmentModel> new_assignments {
			get;
			set;
		}

		public List<AssignmentModel> deadline_assignments {
			get;
			set;
		}

		public List<AssignmentModel> uploaded_assignments {
			get;
			set;
		}

		/// <summary>
		/// Keeps deadline assignments whose has_response is false and skips null entries, so
		/// answered deadline items drop out of the deadline section.
		/// </summary>
		public List<AssignmentModel> unfinished_deadline_assignments {
			get {
				return deadline_assignments.AsNotNull().Where (x => x != null && x.has_response == false).ToList ();
			}
		}

		/// <summary>
		/// An assignment is past due when end_time_local is set (not DateTime.MinValue) and earlier
		/// than the current local time. MinValue means no end time, so those assignments never
		/// count as expired. The result depends on the moment of reading, so two reads can differ.
		/// </summary>
		public List<AssignmentModel> expired_active_assignments {
			get {
				return active_assignments.AsNotNull().Where (x => x.end_time_local != DateTime.MinValue && DateTime.Compare (x.end_time_local, DateTime.Now) < 0).ToList ();
			}
		}

		public bool in_pay_period {
			get;
			set;
		}

		/// <summary>
		/// Outside the pay period this returns an empty string rather than null, so a bound label
		/// shows nothing.
		/// </summary>
		public string pay_period_text {
			get {

				if (!in_pay_period)
					return "";
				StringBuilder builder;
				builder = new StringBuilder ();
				builder.Append ("(Pay Date)");
				return builder.ToString ();
			}
		}

		public string pay_period_text_full {
			get {
				if (!in_pay_period)
					return "";
				return "This date falls within the pay period for your current pending payments.";
			
			}
		}

		/// <summary>
		/// Sections are added in a fixed order: deadline, new, past due, active, then uploaded. A
		/// section is left out when its source has no items, and each read builds a new collection.
		/// </summary>
		public ObservableCollection<Model.Grouping<string, DailyAssignmentContext>> assignment_groupings {
			get {
				var list = new ObservableCollection<Model.Grouping<string, DailyAssignmentContext>>();

				// Uses the unfinished subset, so a day whose deadline assignments are all answered
				// shows no deadline section.
				if(unfinished_deadline_assignments.HasItems())
					list.Add(new Model.Grouping<string, DailyAssignmentContext> ("DEADLINE - DUE THIS DAY", unfinished_deadline_assignments.AsNotNull().Select (y => {
						
						// A survey not found by survey_id becomes an empty SurveyModel. The place
						// must match place_id and also contain this assignment's _id; otherwise a
						// new PlaceModel holding only this assignment is used. The slot stays null
						// when no match is found.
						var survey_place = new SurveyPlace ();
						survey_place.survey = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id) ?? new SurveyModel ();
						survey_place.place = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id)) ?? new PlaceModel () { assignments = new List<AssignmentModel> () { y } };
						survey_place.assignment_slot = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id))?.assignment_slots?.FirstOrDefault (x => x._id == y.assignment_slot_id);

						return new DailyAssignmentContext (survey_place);
					})));

				if(new_assignments.HasItems())
					list.Add(new Model.Grouping<string, DailyAssignmentContext> ("NEW ASSIGNMENTS", new_assignments.AsNotNull().Select (y => {
						
						var survey_place = new SurveyPlace ();
						survey_place.survey = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id) ?? new SurveyModel ();
						survey_place.place = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id)) ?? new PlaceModel () { assignments = new List<AssignmentModel> () { y } };
						survey_place.assignment_slot = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id))?.assignment_slots?.FirstOrDefault (x => x._id == y.assignment_slot_id);

						return new DailyAssignmentContext (survey_place);
					})));

				// Expired active assignments are listed here and removed from the active section
				// below, so each appears in only one of the two.
				if(expired_active_assignments.HasItems())
					list.Add(new Model.Grouping<string, DailyAssignmentContext> ("PAST DUE ASSIGNMENTS", expired_active_assignments.AsNotNull().Select (y => {
						
						var survey_place = new SurveyPlace ();
						survey_place.survey = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id) ?? new SurveyModel ();
						survey_place.place = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id)) ?? new PlaceModel () { assignments = new List<AssignmentModel> () { y } };
						survey_place.assignment_slot = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id))?.assignment_slots?.FirstOrDefault (x => x._id == y.assignment_slot_id);
						
						return new DailyAssignmentContext (survey_place);
					})));

				// The active section appears only when some active assignment is not expired. For
				// example, with 3 active and 2 expired, 3 > 2, so the section shows the remaining
				// one. With all 3 expired, it is omitted.
				if(active_assignments.HasItems() && active_assignments.Count > expired_active_assignments.Count)
					list.Add(new Model.Grouping<string, DailyAssignmentContext> ("ACTIVE ASSIGNMENTS", active_assignments.AsNotNull().Except(expired_active_assignments).Select (y => {
						
						var survey_place = new SurveyPlace ();
						survey_place.survey = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id) ?? new SurveyModel ();
						survey_place.place = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id)) ?? new PlaceModel () { assignments = new List<AssignmentModel> () { y } };
						survey_place.assignment_slot = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id))?.assignment_slots?.FirstOrDefault (x => x._id == y.assignment_slot_id);

						return new DailyAssignmentContext (survey_place);
					})));

				// Uploaded assignments are grouped whatever their end time, so an uploaded item
				// can also appear in another section if a caller placed it in two lists.
				if(uploaded_assignments.HasItems())
					list.Add(new Model.Grouping<string, DailyAssignmentContext> ("UPLOADED ASSIGNMENTS", uploaded_assignments.AsNotNull().Select (y => {
						
						var survey_place = new SurveyPlace ();
						survey_place.survey = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id) ?? new SurveyModel ();
						survey_place.place = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id)) ?? new PlaceModel () { assignments = new List<AssignmentModel> () { y } };
						survey_place.assignment_slot = App.Surveys?.surveys?.FirstOrDefault (z => z._id == y.survey_id)?.places?.FirstOrDefault (p => p._id == y.place_id && p.assignments.AsNotNull ().Any (a => a._id == y._id))?.assignment_slots?.FirstOrDefault (x => x._id == y.assignment_slot_id);

						return new DailyAssignmentContext (survey_place);
					})));

				return list;
			}
		}

		/// <summary>
		/// Starting all four lists empty lets the derived properties be read on a fresh instance
		/// before any data is assigned.
		/// </summary>
		public AgendaModel () {
			this.active_assignments = new List<AssignmentModel> ();
			this.new_assignments = new List<AssignmentModel> ();
			this.deadline_assignments = new List<AssignmentModel> ();
			this.uploaded_assignments = new List<AssignmentModel> ();
		}
	}
}
