/*
 * Pairs a survey, place and assignment slot identifier with an amount.
 */
namespace talraRel
{
	public class OfferSummarySurveyPlace
	{
		public string survey_id { get; set; }
		public string place_id { get; set; }
		public string assignment_slot_id { get; set; }
		public double amount { get; set; }
	}
}
