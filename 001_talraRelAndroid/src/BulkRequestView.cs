using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Widget;
using Survey.Helper;

namespace talraRel.Android
{
	/// <summary>
	/// The stores recommended after a request, each with a box to tick. The ticked stores are
	/// requested together, and afterwards each of them shows how its request went.
	/// </summary>
	public class BulkRequestView : LinearLayout, RecommendationPayload.IRecommendationView
	{
		private TextView text_title { get; set; }
		private TextView text_subtitle { get; set; }
		private List<KeyValuePair<CheckBox, SurveyPlace>> rows { get; set; } = new List<KeyValuePair<CheckBox, SurveyPlace>>();

		public List<RecommendedLocationModel> active_recommendations => rows
			.Where(x => x.Key.Checked)
			.Select(x => (RecommendedLocationModel)x.Value)
			.ToList();

		public BulkRequestView(Context context) : base(context)
		{
			this.Orientation = Orientation.Vertical;
			this.text_title = new TextView(context);
			this.text_subtitle = new TextView(context);
			this.AddView(this.text_title);
			this.AddView(this.text_subtitle);
		}

		public void Bind(RecommendationPayload model)
		{
			model.view = this;
			this.text_title.Text = model.preferred_title;
			this.text_subtitle.Text = model.preferred_subtitle;

			// Every recommended store starts ticked.
			foreach (var place in model.recommendations?.survey_places.AsNotNull() ?? new List<SurveyPlace>())
			{
				var box = new CheckBox(this.Context) { Text = $"{place.title}\n{place.custom_title}", Checked = true };
				this.rows.Add(new KeyValuePair<CheckBox, SurveyPlace>(box, place));
				this.AddView(box);
			}
		}

		public void StartRequest()
		{
			foreach (var row in this.rows)
			{
				row.Key.Enabled = false;
			}
		}

		public void EndRequest(List<AssignmentStatusModel> result)
		{
			foreach (var row in this.rows.Where(x => x.Key.Checked))
			{
				var status = result.AsNotNull().FirstOrDefault(x => x.survey_id == row.Value.survey?._id && x.place_id == row.Value.place?._id);
				row.Key.Text = $"{row.Value.title}\n{status?.response_title ?? "Request Unsuccessful"}";
				// Requested stores are no longer active, so the next tap on the dialog continues.
				row.Key.Checked = false;
			}
		}
	}
}
