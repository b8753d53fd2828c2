/*
 * Pairs an example response with its survey and builds a web-app link for viewing it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Survey.Helper;

namespace talraRel
{
	public class ExampleResultModel : Model
	{
		public string survey_id { get; set; }
		public string result_id{ get; set; }
		public string title { get; set; }
		public string description { get; set; }
		public SurveyModel survey { get; set; }
		public List<AnswerModel> result_answers { get; set; }

		[JsonIgnore]
		public string url {
			// Both survey_id and result_id must pass IsValidObjectId; otherwise the link is empty,
			// and GetUrl then returns empty too.
			get {
				if (this.survey_id.IsValidObjectId() && this.result_id.IsValidObjectId ())
					return $"{API.WEB_APP_ROOT_URL}/exampleresponse?survey_id={survey_id}&response_id={result_id}";
				return "";
			}
		}

		public string GetUrl (string section_id ){
			// Appends the section as a query parameter, e.g. "...&response_id=R&section_id=S".
			return string.IsNullOrEmpty (url) ? "" : url + "&section_id=" + section_id;
		}
	}
}
