/*
 * Builds one survey question screen: a grey header with the question text, numbered when the index
 * is non-zero, then an optional description, then an answer view chosen by the question's
 * response_type, all in a scroll view above a banner button. The button either pops this page or
 * runs the command of the next button passed in. When the page disappears or the app goes to
 * background, a warning is tracked if a not-uploaded response is missing from App.Responses, and
 * then the response list is saved with archiving.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace talraRel
{
	public class QuestionPage : CustomPage
	{
		/// <summary>
		/// Question number from TransitionUtilities; 0 means the title is shown without a number
		/// prefix.
		/// </summary>
		public int questionIndex;
		/// <summary>
		/// Stays null when response_type matches no branch below, and then no answer view is added
		/// to the page.
		/// </summary>
		public IQuestionView questionView;

		CustomLabel questionTitle;
		SurveyModel response;

		/// <summary>
		/// With next null the button reads DONE and pops this page; otherwise it reads NEXT and
		/// runs next.Command.
		/// </summary>
		public QuestionPage(QuestionModel question, SurveyModel response, CustomButton next = null)
		{			
			this.Title = question.section_name;
			this.response = response;

			questionIndex = TransitionUtilities.GetQuestionNumer(question, response);

			var survey = new StackLayout();

			// For example, index 3 with text "Age?" gives "3. Age?", while index 0 leaves the text
			// unchanged.
			var title = questionIndex == 0 ? question.text : string.Format("{0}. ", questionIndex) + question.text;

			this.questionTitle = new CustomLabel(UI.Styles.LabelQuestionText) { Text = title, VerticalOptions = LayoutOptions.Start };

			var questionPanel = new StackLayout() 
			{ 				
				Padding = 0,
				Spacing = 0,
				Children = 
				{
					new StackLayout()
					{
						Padding = 10,
						Children = { questionTitle }
					},
					new BoxView { Color = UI.Highlight, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand }
				}
			};

			questionPanel.BackgroundColor = UI.LightGrey;

			survey.Children.Add(questionPanel);

			// Readonly questions get no separate description block here; for other types, a
			// description that is not blank after trimming goes above the answer view.
			if (question.response_type != "readonly")
			{
				if (!string.IsNullOrEmpty(question?.description?.Trim()))
				{
					survey.Children.Add(new _Question_readonly(question.description, question.should_scale_description_images));
				}
			}

			// Types are matched by exact string; some share one view: time and duration,
			// free_text, integer and decimal, and video and audio.
			if (question.response_type == "date")
			{
				questionView = new _Question_date(question);
			}

			else if (question.response_type == "time" || question.response_type == "duration")
			{
				questionView = new _Question_time(question);
			}

			else if (question.response_type == "free_text" || question.response_type == "integer" || question.response_type == "decimal")
			{
				questionView = new _Question_free_text(question);
			}

			else if (question.response_type == "open_ended_text")
			{
				questionView = new _Question_open_ended_text(question);
			}

			else if (question.response_type == "readonly")
			{
				questionView = new _Question_readonly(question, response);
			}

			else if (question.response_type == "single_select")
			{
				questionView = new _Question_single_select(question);
			}

			else if (question.response_type == "multiple_select")
			{
				questionView = new _Question_multiple_select(question);
			}

			else if (question.response_type == "photo")
			{
				// Photo and barcode views receive this page and the response; the video view
				// receives only the page.
				questionView = new _Question_photo(question, this, response);
			}

			else if (question.response_type == "video" || question.response_type == "audio")
			{
				questionView = new _Question_video(question, this);
			}

			else if (question.response_type == "rating_scale")
			{
				questionView = new _Question_rating_scale(question);
			}

			else if (question.response_type == "barcode")
			{
				questionView = new _Question_barcode(question, this, response);
			}

			if (questionView != null)
			{
				survey.Children.Add((View)questionView);
			}

			// Adds 20 units of bottom padding when App.DeviceInfo reports an iPhone X on iOS;
			// otherwise the padding is zero.
			var surveyMargin = App.IsIos && App.DeviceInfo?.IsiPhoneX() == true ? 
				new Thickness(0, 0, 0, 20) : default(Thickness);

			var surveyWrapper = new StackLayout()
			{
				Padding = surveyMargin,
				Spacing = 0,
				Children = 
				{
					new ScrollView
					{
						Padding = 0,
						Content = survey
					},
					new BoxView { Color = Color.Transparent, HeightRequest = 1, VerticalOptions = LayoutOptions.EndAndExpand }
				}
			};

			// Runs on every disappearance, including the pop done by the DONE button, so each exit
			// from the page triggers a save.
			Disappearing += async (sender, e) => await _OnDisappearing();

			surveyWrapper.Children.Add(
				new CustomButton
				{
					Text = next == null ? "DONE" : "NEXT",
					VerticalOptions = LayoutOptions.End,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					IsBanner = true,
					Command = new Command(async (e) =>
					{
						if (next == null)
						{
							try
							{
								// Pops only while the page is still attached; any failure is
								// tracked as a warning instead of being rethrown.
								if (this.Parent != null)
								{
									await this.Navigation.PopAsync(App.ShouldAnimate);
								}
							}
							catch (Exception ex)
							{
								TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
							}
						}
						else
						{
							next.Command.Execute(null);
						}
					})
				}
			);

			this.Content = surveyWrapper;
		}

		async Task _OnDisappearing()
		{
			// Only a response that is not yet uploaded is checked. Absence from the list is
			// reported with its ids, and the save below runs either way.
			if (response != null && (!response.is_uploaded))
			{
				if (App.Responses?.responses != null && !App.Responses.responses.Contains(response))
				{
					TrackingHelper.TrackHandledException(
						new Exception("Response was not included in responselist"),
						new Dictionary<string, string>() 
						{
							{ "source", "question_page_disappear" },
							{ "survey_id", response._id },
							{ "place_id", response.place?._id },
							{ "user_id", App.User?._id },
							{ "is_deleted", response.is_deleted.ToString() },
							{ "is_uploaded", (response.media_uploaded && response.data_uploaded).ToString() }
						},
						TrackingHelper.ExceptionSeverity.WARNING
					);
				}
			}

			// Stamped before the save so the saved data records when the page was left.
			response.last_answered_at = DateTime.UtcNow;
			// Saves with runAsync on leaving the page; the background path saves with runAsync
			// false.
			await App.Responses.Save(runAsync: true, archive: true, task_identifier: "question_disappear");
		}

		/// <summary>
		/// Repeats the list check, adding the assignment id to the report, then saves with runAsync
		/// false.
		/// </summary>
		protected override async void OnEnterBackground(App sender)
		{
			if (response != null && (!response.is_uploaded))
			{
				if (App.Responses?.responses != null && !App.Responses.responses.Contains(response))
				{
					TrackingHelper.TrackHandledException(
						new Exception("Response was not included in responselist"),
						new Dictionary<string, string>() 
						{
							{ "source", "question_page_bg" },
							{ "survey_id", response._id },
							{ "place_id", response.place?._id },
							{ "assignment_id", response.place?.assignment_non_null._id },
							{ "user_id", App.User?._id },
							{ "is_deleted", response.is_deleted.ToString() },
							{ "is_uploaded", (response.media_uploaded && response.data_uploaded).ToString() }
						}, 
						TrackingHelper.ExceptionSeverity.WARNING
					);
				}
			}

			await App.Responses.Save(runAsync: false, archive: true, task_identifier: "enter_bg");
		}

		/// <summary>
		/// Always returns false.
		/// </summary>
		public static bool IsLibraryPickerDisabled()
		{
			return false;
		}
	}
}
