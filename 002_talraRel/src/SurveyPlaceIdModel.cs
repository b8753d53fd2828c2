/*
 * Identifies a survey at a place within an assignment slot, as a Model subclass.
 */
namespace talraRel
{
	public class SurveyPlaceIdModel : Model
	{
		public string survey_id { get; set; }
		public string place_id { get; set; }
		public string assignment_slot_id { get; set; }
	}
}
