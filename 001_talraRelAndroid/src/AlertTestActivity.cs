/*
 * Exercises the platform helpers against locally loaded data. OnCreate stores the activity in the
 * static CONTEXT field, which AlertHelper_Android falls back to when MainActivity.CONTEXT is null.
 * It wires the test button to fill App's user, surveys and responses and then run CalendarTest,
 * and it asks for calendar permissions when they are not all granted. The other methods each build
 * a sample payload or dialog and show it; of these, only CalendarTest is reached from OnCreate.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Views;
using System.IO;
using Survey.Helper;

namespace talraRel.Android
{
	[Activity(Label = "AlertTestActivity")]
	public class AlertTestActivity : Activity
	{
		public static Activity CONTEXT;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			CONTEXT = this;
			SetContentView(Resource.Layout.alert_test);
			FindViewById(Resource.Id.btnTestAlert).Click += async (sender, e) =>
			{
				// InitHelpers is awaited first, so no model load starts until it has finished.
				await MainActivity.InitHelpers(this, true);
				UserModel User = App.User;
				// Each model is taken from App when present, loaded otherwise, and then written
				// back to App.
				if (User == null)
				{
					User = await Model.Load<UserModel>(false);
				}
				App.User = User;
				SurveyListModel Surveys = App.Surveys;
				if (Surveys == null)
				{
					Surveys = await Model.Load<SurveyListModel>(false);
				}
				App.Surveys = Surveys;
				ResponseListModel Responses = App.Responses;
				if (Responses == null)
				{
					Responses = await Model.Load<ResponseListModel>(false);
				}
				App.Responses = Responses;
				await CalendarTest();
			};
			// Both calendar permissions are requested together when either is missing; 80 is the
			// request code passed to RequestPermissions.
			if (!PermissionUtils.HasPermissionAll(this, new string[] { "android.permission.READ_CALENDAR", "android.permission.WRITE_CALENDAR" }))
			{
				RequestPermissions(new string[] { "android.permission.READ_CALENDAR", "android.permission.WRITE_CALENDAR" }, 80);
			}
		}

		public async Task CalendarTest()
		{
			// This loads the survey list directly instead of reusing App.Surveys, and does nothing
			// when the load gives null.
			var Surveys = await Model.Load<SurveyListModel>(false);
			if (Surveys != null)
			{
				// Gathers, across all surveys that have places, the assignment of each non-null,
				// assigned place whose assignment id is valid.
				var assignments = Surveys.surveys.AsNotNull().Where(x => x.places.HasItems()).SelectMany(x => x.places.Where(y => y != null && y.is_assigned && y.assignment_non_null._id.IsValid()).Select(y => y.assignment_non_null)).ToList();
				CalendarHelper_Android helper = new CalendarHelper_Android()
				{
					context = this
				};
				Calendar calendar = new Calendar()
				{
					title = "Survey Merchandiser Assignments 4"
				};
				// RemoveCalendar is awaited before CreateCalendar, and the events are created one
				// at a time, so no two calendar calls overlap.
				await helper.RemoveCalendar(calendar);
				await helper.CreateCalendar(calendar);
				foreach (var assignment in assignments)
				{
					await helper.CreateCalendarEvent(calendar, CalendarEvent.FromAssignment(assignment));
				}
			}
		}
		public void RestoreTest()
		{
		}
		public async Task ShippingRequestTest()
		{
			AlertHelper_Android helper = new AlertHelper_Android();
			// The payload is freshly constructed, with no fields set.
			var payload = new ShippingRequestPayload();
			await helper.PresentAlert(payload);
		}
		public async Task BadgeTest()
		{
			AlertHelper_Android helper = new AlertHelper_Android();
			var payload = new BadgeRequestPayload()
			{
				html = badge_html
			};
			await helper.PresentAlert(payload);
		}
		public async Task RecommendationsTest()
		{
			AlertHelper_Android helper = new AlertHelper_Android();
			// Sample data with two locations that carry the same place id, survey id and message.
			var payload = new RecommendationPayload()
			{
				recommendations = new RecommendationsModel()
				{
					title = "Location Successfully Requested",
					subtitle = "Would you also like to request the following nearby stores?",
					requests_remaining_count = 2,
					allow_client_recommendations = true,
					locations = new List<RecommendedLocationModel>()
					{
						new RecommendedLocationModel()
						{
							place_id = "5531742a456995835c2dd877",
							survey_id = "57f25f748ed3e07fa857dac4",
							message = "Within 1.3 miles of your other request"
						},
						new RecommendedLocationModel()
						{
							place_id = "5531742a456995835c2dd877",
							survey_id = "57f25f748ed3e07fa857dac4",
							message = "Within 1.3 miles of your other request"
						},
					}
				}
			};
			await helper.PresentAlert(payload);
		}
		private async Task ShareBadge()
		{
			// Renders badge_html to an image through ShareHelper_Android.ShareHtmlPng.
			var helper = new ShareHelper_Android();
			await helper.ShareHtmlPng(badge_html);
		}
		public void ViewAlert()
		{
			// The layout is inflated without a parent view. Both buttons only return, so either
			// tap just closes the dialog.
			var view = LayoutInflater.Inflate(Resource.Layout.shipping_test_dialog, null);
			new AlertDialog.Builder(this)
					.SetNegativeButton("Cancel", (sender, e) => { return; })
					.SetPositiveButton("Continue", (sender, e) => { return; })
					.SetView(view)
					.Create()
					.Show();
		}

		/// <summary>
		/// The HTML that BadgeTest binds into the badge dialog and ShareBadge shares.
		/// </summary>
		private string badge_html = "<html>\n<head>\n<style>\n@media screen and (max-width: 335px) {\n.resizable {\n height:50% !important;\ntext-align:center;\n}\n}\n\n@media screen and (min-width: 336px) {\n.resizable {\n height:100% !important;\ntext-align:left;\n}\n}\n</style>\n</head>\n<body style=\"width: 100%; height:100%; margin: 0; padding: 0; background-color: #293941; font-size: 10pt; line-height: 0; font-family: Calibri, AvenirNext-Regular, Roboto, 'Segoe UI', Arial, sans-serif; word-wrap: break-word;\">\n    <div style=\"width: 100%; box-sizing: border-box; text-align: center; margin: 0px; padding-top: 20px; border: none; height:15%;\">\n        <img style=\"max-width: 90%; max-height:100%;\" src=\"https://assets.example/media/logo.png\" />\n    </div>\n    <div style=\"width: auto; box-sizing: border-box; height:85%; margin:0; line-height: 25px; border: solid 10px #293941; background-color: #F4F4F4;\">\n        \n        <div style=\"width:100%; height:100%; background-color:#F4F4F4; -webkit-columns: 2 150px; -moz-columns: 2 150px; columns: 2 150px;\"><div class=\"resizable\" style=\"width:100%; height:auto;  min-height:50%; position: relative;\"><img style=\"max-height: 95%;     max-width: 90%;    width: auto;    height: auto;    position: absolute;    top: 0;    bottom: 0;    left: 0;     right: 0;     margin: auto; border-width:2px; border-color:black; border-style:solid;\" src=\"https://assets.example/profiles/5588a9087c7d796990321482/2016-12-12-17-06-53-998/5588a9087c7d796990321482.jpg\" alt=\"Profile Image\" /></div><div class=\"resizable\" style=\"width:100%; height:auto; min-height:50%; position:relative;\"><div style=\"position:absolute; top:50%; transform: translateY(-50%); width:100%;\"><div><h4 style=\"display:inline;\">Name: </h4><p style=\"display:inline;\">Alex Sample</p></div><div><h4 style=\"display:inline;\">Position: </h4><p style=\"display:inline;\">Field Rep</p></div><div><h4 style=\"display:inline;\">Email: </h4><p style=\"display:inline;\">alex.sample@mail.example</p></div></div></div></div>\n    </div>\n</body>\n</html>";
	}
}
