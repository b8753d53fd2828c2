/*
 * Builds a scrollable info page from a list of categories, each made of titled sections. One
 * constructor shows only a place's sections. The other shows a survey's project details first,
 * then, when the survey has a place, that place's sections and a notes area. Both constructors
 * collect their categories and hand them to SetCategories. SetCategories creates the container on
 * its first call and then appends a header, section rows and a divider for each category.
 */
using System;
using Xamarin.Forms;
using System.Linq;
using Survey.Helper;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace talraRel
{
	public class DescriptionPage : CustomPage
	{
		/// <summary>
		/// Vertical stack that holds every category's rows. It is created on the first
		/// SetCategories call and reused after that, so later calls add rows rather than replace
		/// them.
		/// </summary>
		StackLayout container { get; set; }

		public DescriptionPage(PlaceModel place, bool isModal = true)
		{
			Title = "Project Info";

			// Only the modal form gets a Close item; when isModal is false, no toolbar item is
			// added.
			if (isModal)
			{
				ToolbarItems.Add(new ToolbarItem
				{
					Text = "Close",
					Command = new Command(async () =>
					{
						try
						{
							// Popping is skipped once the page has no parent. Any navigation
							// exception is reported as a warning instead of escaping the command.
							if (Parent != null)
								await Navigation.PopModalAsync(App.ShouldAnimate);
						}
						catch (Exception ex)
						{
							TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
						}
					})
				});
			}

			List<InfoCategoryModel> categories = new List<InfoCategoryModel>
			{
				GetPlaceCategory(place)
			};

			SetCategories(categories);
		}

		/// <summary>
		/// The survey category always comes first; the place and project-place categories follow
		/// only when the survey has a place.
		/// </summary>
		public DescriptionPage(SurveyModel survey)
		{
			Title = "Info";

			ToolbarItems.Add(new ToolbarItem
			{
				Text = "Close",
				Command = new Command(async () =>
				{
					try
					{
						if (Parent != null)
							await Navigation.PopModalAsync(App.ShouldAnimate);
					}
					catch (Exception ex)
					{
						TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
					}
				})
			});

			List<InfoCategoryModel> categories = new List<InfoCategoryModel>()
			{
				GetSurveyCategory(survey)
			};

			if (survey.place != null)
			{
				// Place information comes before the notes category, and GetSurveyPlaceCategory
				// also loads the shared notes data if needed.
				categories.Add(GetPlaceCategory(survey.place));
				categories.Add(GetSurveyPlaceCategory(survey, survey.place));
			}

			SetCategories(categories);
		}

		/// <summary>
		/// Appends sections in a fixed order, and each block below is independent. A survey can
		/// therefore yield no sections at all, in which case SetCategories drops the category.
		/// </summary>
		InfoCategoryModel GetSurveyCategory(SurveyModel survey)
		{
			InfoCategoryModel category = new InfoCategoryModel
			{
				title = "Project Information",
				sections = new List<InfoSectionModel>()
			};

			if (!string.IsNullOrWhiteSpace(survey.full_description))
			{
				category.sections.Add(new InfoSectionModel
				{
					title = "Instructions",
					description = survey.full_description
				});
			}

			// Request access wins over claim access: when both flags are set, only the
			// waiting-list text is added.
			if (survey.is_request_required)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = survey.access_text,
						description = "Click on a store to join a waiting list for that store. <br/><br/>" +
									  "If you are later assigned to that store you will be contacted by FieldCo. <br/><br/>" +
									  "Once approved, please make sure to complete the assignment before the expiration date " +
									  "(failure to do so may affect your chances of being assigned other stores)."
					}
				);
			}
			else if (survey.is_claim_required)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = survey.access_text,
						description = "Click on a store to claim it. <br/><br/>" +
									  "You will join a waiting list for that store if it has already been claimed by someone else. <br/><br/>" +
									  "Once approved, please make sure to complete the assignment before the expiration date " +
									  "(failure to do so may affect your chances of being assigned other stores)."
					}
				);
			}

			// The last sentence depends on offer_recurring_visits. When it is true, the text
			// points to the offers page; otherwise it says the revisit time will be given by
			// contact.
			if (survey.is_recurring == true)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = "Project is 'Recurring'",
						description = "Recurring projects are projects that allow multiple assignments for " +
									  "the same store. <br/><br/>" +
									  "You may be asked to revisit these locations and conduct the same " +
									  "tasks several times. <br/><br/>" +
									  $"{(survey.offer_recurring_visits == true ? "If a revisit is required, you will receive an offer for the next visit in the \"Special Offers\" page once you have completed your assignment." : "If a revisit is requested of you, you will be notified by someone at FieldCo with the appropriate time for the revisit.")}"
					}
				);
			}

			// Needs both a positive cent amount and the hourly flag. For example, 1250 cents
			// becomes 12.5 and is shown in the current culture's currency format, such as
			// $12.50/HR in a US culture.
			if (survey.hourly_reward_cents > 0 && survey.is_hourly == true)
			{
				InfoSectionModel hourly = new InfoSectionModel
				{
					title = "Project contains 'Hourly Payment'",
					description = string.Empty
				};

				hourly.description += $"Hourly payment for this project: {survey.hourly_reward_cents / 100.0:C}/HR. <br/><br/>";

				category.sections.Add(hourly);
			}

			// A dynamic reward also produces this range section, so such surveys show both this
			// section and the conditions section below.
			if (survey.has_reward_range || survey.has_dynamic_reward)
			{
				InfoSectionModel rewardRange = new InfoSectionModel
				{
					title = "Project contains a 'Payment Range'",
					description = String.Empty
				};

				// The maximum is stored in cents and is mentioned only when positive; 2000 becomes
				// 20.0 and is formatted as currency.
				if (survey.reward_range_max > 0) 
				{
					rewardRange.description += string.Format("Maximum payment possible for this project: {0:C}. <br/><br/>", survey.reward_range_max / 100.0);
				}

				rewardRange.description += "Assignments with payment ranges (ex: $5.00 - $10.00) have a variable payment. <br/><br/>" ;
				// A valid custom message from the survey replaces the default sentence about
				// variable payouts.
				rewardRange.description += Utilities.IsValid(survey.reward_range_message) ? survey.reward_range_message : "Assignments with payment ranges may payout differently from what is initially shown when you upload a visit.";

				rewardRange.description += "<br/><br/>After uploading, you may use the 'Assignment History' page to monitor the review process of these, and other, project assignments.";

				category.sections.Add(rewardRange);
			}

			if (survey.has_dynamic_reward)
			{
				InfoSectionModel dynamicRewards = new InfoSectionModel
				{
					title = "This project contains special conditions for payments.",
					description = String.Empty
				};

				if (survey.reward_range_max > 0) 
				{
					dynamicRewards.description += string.Format("Maximum payment possible for this project: {0:C}. <br/><br/>", survey.reward_range_max / 100.0);
				}

				dynamicRewards.description += "When any of the following conditions are met, your assignment payment is modified:<br/><br/>";

				// Lists one bullet for each reward flagged with a description. The intro line
				// stays even when no reward qualifies.
				foreach (DynamicRewardModel reward in survey.dynamic_rewards.AsNotNull().Where(x => x.has_description))
				{
					dynamicRewards.description += $" - {reward.full_description}{"<br/><br/>"}";
				}

				category.sections.Add(dynamicRewards);
			}

			if (survey.shipment_required)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = $"Shipment{(survey.shipment_client ? " To the Store or a Holding Location" : "")} Required{(survey.ship_first_visit_only == true ? " (First Visit Only)" : "")}",
						description = $"Shipment projects are projects that require shipment of materials that will be used to complete the project. <br/><br/>" +
									  $"{(survey.shipment_client == true ? "This particular project will ship the materials to either the store or a holding location near the store. <br/><br/>" : "")}" +
									  $"If you are assigned, you will be contacted by FieldCo about your newly assigned stores and how the shipped materials will be received."
					}
				);
			}

			if (survey.is_printing_required)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = "Printing Required",
						description = "Printing projects are projects that require printing of one or more attachments that will be used to complete the project. <br/><br/>" +
									  "If you are assigned, you will be required to print the attachments prior to completing your scheduled assignment. You can access your project attachments from within the app or from our web application at https://app.fieldco.example."
					}
				);
			}

			if (survey.visit_time_constraints.HasItems())
			{
				InfoSectionModel time_constraints = new InfoSectionModel
				{
					title = "This project contains visit time constraints.",
					description = "Assignments for this project should be completed during certain time windows. If a time window is set as \"Not Allowed\" that means that assignments are not allowed during that time frame. The time windows for when assignments for this project are and are not allowed to be completed are listed below:<br/><br/>"
				};

				// The survey supplies the formatted list of time windows, which is appended after
				// the explanation.
				time_constraints.description += survey.GetVisitTimeDescriptions();

				category.sections.Add(time_constraints);
			}

			if (survey.is_assignment_timed == true)
			{
				category.sections.Add
				(
					new InfoSectionModel
					{
						title = "Project features Assignment Timer",
						description = "This project features a countdown timer that will start once you start an assignment.\n\n" +
									  $"Once an assignment is started, the assignment timer will start counting down and you will have up to ~{string.Format("{0} hour(s)", Math.Round(survey.timed_assignment_time.TotalHours, 2))} to complete and upload the work for the project. If the assignment is close to expiration when you start, you may have less time.\n\n" +
									  "If the timer reaches the end, your assignment will be auto-uploaded."
					}
				);
			}

			return category;
		}

		/// <summary>
		/// Uses the place's own section list as the category's sections; when that list has no
		/// items, SetCategories shows nothing for it.
		/// </summary>
		InfoCategoryModel GetPlaceCategory(PlaceModel place)
		{
			return new InfoCategoryModel
			{
				title = "Place Information",
				sections = place.info_sections
			};
		}

		InfoCategoryModel GetSurveyPlaceCategory(SurveyModel survey, PlaceModel place)
		{
			InfoCategoryModel category = new InfoCategoryModel
			{
				title = "Project & Place Specific Information",
				sections = new List<InfoSectionModel>()
			};

			// Notes are loaded only while the shared App value is still null. A placeholder is set
			// first, then the load runs on a worker thread and the caller blocks until it
			// finishes. This must complete before the layout below is built, because the layout
			// reads App.ProjectPlaceNotes in its constructor.
			if (App.ProjectPlaceNotes == null)
			{
				App.ProjectPlaceNotes = new ProjectPlaceNotesListModel();
				
				Task<ProjectPlaceNotesListModel> task = Task.Run(() => Model.Load<ProjectPlaceNotesListModel>(false));
				task.Wait();
				App.ProjectPlaceNotes = task.Result;
			}

			// This section carries a view in content instead of description text; the layout is
			// keyed by the survey and place ids.
			category.sections.Add(new InfoSectionModel {
				title="Project/Place Notes",
				content=new ProjectPlaceNotesLayout(survey._id, place._id)
			});

			return category;
		}

		/// <summary>
		/// Turns categories into rows in list order: a header, its sections, then a grey divider.
		/// </summary>
		void SetCategories(List<InfoCategoryModel> categories)
		{
			if (container == null)
			{
				container = new StackLayout
				{
					Padding = new Thickness(0, 0, 0, 0),
					Spacing = 0,
					Orientation = StackOrientation.Vertical
				};

				ScrollView scroll = new ScrollView
				{
					Padding = new Thickness(0, 0, 0, 0),
					Content = container
				};

				Content = scroll;
			}

			foreach (InfoCategoryModel category in categories)
			{
				// A category with no sections adds nothing, not even a header or divider.
				if (category.sections.HasItems())
				{
					InfoCategoryCell categoryHeader = new InfoCategoryCell(category);

					container.Children.Add(categoryHeader);

					// Tapping the header calls Toggle on that header cell.
					categoryHeader.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = new Command(() => categoryHeader.Toggle())
					});

					foreach (InfoSectionModel section in category.sections)
					{
						container.Children.Add(new InfoSectionCell(section));
					}

					container.Children.Add
					(
						new BoxView
						{
							Style = UI.Styles.BorderH,
							Color = UI.BackgroundGrey
						}
					);
				}
			}
		}
	}
}
