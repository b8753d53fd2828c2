/*
 * Turns a downloaded revision of an earlier response back into an editable response.
 * RestoreResponse builds a fresh response from the survey, flags its assignment as a revision,
 * copies the stored ids, times and location from result_answers, and restores the saved answers
 * with their media. The nested Comparer treats two revisions as the same when they share a
 * response_id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
	public class ResponseRevisionModel : Model
	{
		public class Comparer : EqualityComparer<ResponseRevisionModel>
		{
			public override bool Equals (ResponseRevisionModel x, ResponseRevisionModel y)
			{
				// Both sides need a non-empty response_id to compare equal, so a revision lacking
				// one never equals anything, not even itself.
				return x != null && y != null && x.result_answers != null && y.result_answers != null && !string.IsNullOrEmpty (x.result_answers.response_id) && !string.IsNullOrEmpty (y.result_answers.response_id) && x.result_answers.response_id == y.result_answers.response_id;
			}

			public override int GetHashCode (ResponseRevisionModel obj)
			{
				// Missing ids hash as the empty string, which keeps equal revisions on equal
				// hashes.
				return (obj?.result_answers == null ? "" : Utilities.OnNull (obj.result_answers.response_id,"")).GetHashCode ( );
			}
		}

		public SurveyModel survey { get; set; }
		public ResultAnswerModel result_answers { get; set; }
		public bool restore_allowed { get; set; }
		public string restore_error_message { get; set; }
		public async Task<SurveyModel> RestoreResponse (bool adminRequested = true)
		{
			if (survey == null)
				return null;
			// Placeholder used when the survey lists no places; otherwise the first listed place
			// is taken.
			var place = new PlaceModel{ _id = Guid.Empty.ToString() };
			if (survey.places.HasItems ( ))
				place = survey.places [ 0 ];

			var response = survey.CreateResponseSurvey (place, place.assignment_non_null);
			if (response.place != null) {
				response.place.assignment_non_null.is_previously_uploaded = true;
				response.place.assignment_non_null.is_revision = true;
				response.place.assignment_non_null.is_admin_requested = adminRequested;
			}

			// A non-empty removal list is swapped for an empty one, so the restored response
			// starts with no pending media removals.
			if (response.removed_survey_media.HasItems ( ))			
				response.removed_survey_media = new List<string> ( );

			if (result_answers != null) {
				//Make sure we keep the same response id
				response.response_id = result_answers.response_id;
				response.started_at = result_answers.started_at;
				response.latitude = result_answers.latitude;
				response.longitude = result_answers.longitude;
				response.geo_accuracy = result_answers.geo_accuracy;
				response.user_id = result_answers.user_id;
				// Skipped when CreateResponseSurvey left place null, like the flags set above.
				if (response.place != null)
					response.place.assignment_non_null.revision_end_time = result_answers.expires_at;
				await response.RestoreAnswers (result_answers.answers,restoreMedia:true);
			}
			response.restore_date = DateTime.UtcNow;
			return response;
		}


	}

	/// <summary>
	/// Server copy of a previously submitted response; RestoreResponse copies its answers and
	/// metadata into the new response.
	/// </summary>
	public class ResultAnswerModel
	{
		public string response_id { get; set; }
		public string message { get; set; }
		public string user_id { get; set; }

		public double latitude { get; set; }

		public double longitude { get; set; }

		public double? geo_accuracy { get; set; }

		public DateTime started_at { get; set; }

		public DateTime expires_at { get; set; }

		public List<AnswerModel> answers { get; set; }
	}
}
