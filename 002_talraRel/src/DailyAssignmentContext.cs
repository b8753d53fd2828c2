/*
 * Specialises SurveyPlaceContext only through the actions it exposes: a fixed list of start,
 * upload, continue, calendar, shipping, request and claim actions. Construction passes the survey
 * place straight to the base context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using talraRel.Helpers;
using SurveyPlaceActions = talraRel.Helpers.SurveyPlaceActions;

namespace talraRel
{
	public class DailyAssignmentContext : SurveyPlaceContext
	{
		/// <summary>
		/// These callback shapes receive this context, in an awaitable form and a plain form.
		/// </summary>
		public delegate Task AsyncDelegate (DailyAssignmentContext context);
		public delegate void Delegate (DailyAssignmentContext context);

		public DailyAssignmentContext (SurveyPlace surveyPlace) : base (surveyPlace)
		{

		}

		public override List<SurveyPlaceAction> Actions
		{
			get
			{                    
				// A new list of new action objects is built on every read, so changes a caller
				// makes to one result do not carry into the next read.
				return new List<SurveyPlaceAction> {
					new SurveyPlaceActions.ActionStartDisabledPreviousResponse (),
					new SurveyPlaceActions.ActionUpload (),
					new SurveyPlaceActions.ActionContinue (),
					new SurveyPlaceActions.ActionContinueDisabledUpload (),
					new SurveyPlaceActions.ActionAddCalendar (true),
					new SurveyPlaceActions.ActionShowCalendarEvent (),
					new SurveyPlaceActions.ActionStart(),
					new SurveyPlaceActions.ActionStartShipping(),
					new SurveyPlaceActions.ActionStartShippingClient(),
					new SurveyPlaceActions.ActionStartShippingHold(),
					new SurveyPlaceActions.ActionStartDisabledTimeWindow (),
					new SurveyPlaceActions.ActionStartDisabledUpcoming (),
					new SurveyPlaceActions.ActionRequest (),
					new SurveyPlaceActions.ActionRequestWaitList (),
					new SurveyPlaceActions.ActionClaim (),
					new SurveyPlaceActions.ActionRequestDisabledPending (),
					new SurveyPlaceActions.ActionRequestDisabledInLine (),                        
				};
			}
		}
	}
}
