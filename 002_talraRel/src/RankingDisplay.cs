/*
 * Builds a card that shows a user's local rank, an optional "top N%" badge and an area name, with
 * action buttons below that depend on the rank. The constructor builds the fixed layout, stores
 * the four state values and calls UpdateDisplay. Update replaces the same four values and calls
 * UpdateDisplay again, which rewrites label text, visibility, the formatted message from
 * GetMessage and the whole button area. Tapping the card opens an explanatory alert whose second
 * button shares a rank message through a platform share helper. top_percentage and RankString are
 * recomputed from the stored ranking and percentile on every read.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel {
	public class RankingDisplay : StackLayout {
		CustomLabel message;
		CustomLabel rankLabel;
		CustomLabel msaLabel;
		CustomLabel percentileLabel;
		BoxView rankDivider;
		/// <summary>
		/// Holds the rank-dependent buttons; UpdateDisplay empties and refills it on every call, so
		/// it must exist before the first UpdateDisplay.
		/// </summary>
		StackLayout action_buttons_layout;

		/// <summary>
		/// The four state values are written only by the constructor and Update, and each write is
		/// followed by UpdateDisplay.
		/// </summary>
		string msa_name { get; set; }
		int ranking { get; set; }
		int percentile { get; set; }
		bool enabled { get; set; }

		/// <summary>
		/// Turns a percentile into a "top N%" figure, rounding the gap to 100 up to the next
		/// multiple of 5: percentile 87 gives 13, ceil(13 / 5) = 3, so 15; percentile 0 gives 0.
		/// </summary>
		int top_percentage {
			get {
				if(percentile == 0) {
					return 0;
				}
				int x = 100 - percentile;
				// Gaps below 5 are shown exactly rather than rounded, so percentile 97 gives 3 and
				// percentile 100 gives 0.
				if(x >= 5) {
					return (int)Math.Ceiling((float)(100 - percentile) / 5f) * 5;
				} else
					return x;
			}
		}

		/// <summary>
		/// Ranking 12 gives "#12"; ranking 0 gives "#0".
		/// </summary>
		string RankString {
			get {
				return String.Format("#{0}", ranking);
			}
		}

		/// <summary>
		/// page is only used by the tap handler to show the alert; passing null leaves the tap with
		/// no effect.
		/// </summary>
		public RankingDisplay (CustomPage page, string msa_name, int ranking, int percentile, bool enabled) {
			Padding = new Thickness(10, 5);
			Spacing = 4;

			this.msa_name = msa_name;
			this.percentile = percentile;
			this.ranking = ranking;
			this.enabled = enabled;

			// message only receives text from GetMessage inside UpdateDisplay, so it must be
			// created before the constructor calls UpdateDisplay.
			message = new CustomLabel(NamedSize.Medium);

			rankLabel = new CustomLabel(NamedSize.Medium) {
			    HorizontalOptions = LayoutOptions.FillAndExpand,
				Style = UI.Styles.PaymentEarningsValueLabel,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = 32,
				TextColor = UI.Green
			};
			rankDivider = new BoxView {
				Style = UI.Styles.BorderV, 
				Color = UI.Green,
				WidthRequest = 1
			};
			msaLabel = new CustomLabel(NamedSize.Medium) {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Style = UI.Styles.PaymentEarningsValueLabel,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = 14,
				TextColor = UI.LightBlack
			};
			percentileLabel = new CustomLabel(NamedSize.Medium) {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Style = UI.Styles.PaymentEarningsValueLabel,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 16,
				TextColor = UI.Green
			};

			StackLayout rankLayout = new StackLayout {
				Spacing = 6,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalOptions = LayoutOptions.Center,
						Spacing = 4,
						Padding = 0,
						Children = { 
		                    new CustomLabel(UI.Styles.LabelCondensedMedium) {
								HorizontalTextAlignment = TextAlignment.Center,
								FontSize = 18,
								Text = "Local Rank"
							},
		                    new Image { Source = ImageSource.FromFile("ic_help_outline_black_36dp.png"), HeightRequest = 14, WidthRequest = 14, Opacity = .6 }
						}
					},
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						VerticalOptions = LayoutOptions.CenterAndExpand,
						Spacing = 8,
						Padding = new Thickness(30, 0),
						Children = {
							rankLabel,
							rankDivider,
							percentileLabel
						}
					},
					new ContentView {
						Padding = new Thickness(50, 0),
						Content = msaLabel
					}
				}
			};
			Children.Add(rankLayout);

			// The tap handler reads ranking and RankString when it runs, so it reflects values set
			// later through Update.
			GestureRecognizers.Add(
                new TapGestureRecognizer {
                    Command = new Command(async() => {
                        if(page != null) {
                            // DisplayAlert returns true for the accept button ("Okay") and false
                            // for the cancel button ("Share"), so the negation runs the share
                            // path.
                            if(!await page.DisplayAlert(
                                String.Format("Local Rank ({0})", RankString),
								String.Format("This is your rank among other {0}s in your local area.\n\n", App.UserType) + 
								"Your rank is calculated based on various factors - most notably, the quality of your store visits and your ability to fulfill scheduled work.",
								"Okay",
								"Share"
                            )) {
                                // No share helper registered for the platform means the share
                                // choice does nothing.
                                IShareHelper helper = DependencyService.Get<IShareHelper>();
                                if(helper != null) {
                                    // Without a referral code the query fragment is empty, leaving
                                    // only the source parameter in the shared link.
                                    string referral_code = (App.User?.referral_code != null && !String.IsNullOrEmpty(App.User.referral_code)) ? String.Format("referral_code={0}", App.User.referral_code) : "";
									helper.ShareText(
										String.Format("I'm the #{0} ranked merchandiser in my area for ShelfScout! Join me and see where you can rank: https://app.shelfscout.example/register?{1}&src=AppRank", ranking, referral_code),
										""
                                    );
                                }
                            }
                        }
                    })
                }
			);

			action_buttons_layout = new StackLayout { 
				HorizontalOptions = LayoutOptions.FillAndExpand, 
				Orientation = StackOrientation.Vertical,
			};
			Children.Add(action_buttons_layout);

			// Fills labels, message and buttons from the values passed in.
			UpdateDisplay();
		}

		public void Update(string msa_name, int ranking, int percentile, bool enabled) {
			this.msa_name = msa_name;
			this.ranking = ranking;
			this.percentile = percentile;
			this.enabled = enabled;
			UpdateDisplay();
		}

		/// <summary>
		/// Pushes the stored state into the view; each call recreates the buttons, so previous
		/// button instances and their commands are dropped.
		/// </summary>
		void UpdateDisplay() {
			// A disabled card is hidden, but its labels and buttons are still refreshed so it is
			// current if later enabled.
			IsVisible = enabled;
			if(rankLabel != null)
				rankLabel.Text = RankString;
			if(msaLabel != null) {
				msaLabel.Text = msa_name;
				msaLabel.IsVisible = msaLabel.Text.IsValid();
			}
			if(percentileLabel != null) {
				// The badge appears only from percentile 50 upward, so at most "top 50%" is ever
				// shown; lower percentiles clear the text and hide the label.
				if(percentile != 0 && percentile >= 50) {
					percentileLabel.Text = String.Format("top {0}%", top_percentage);
				} else {
					percentileLabel.Text = "";
				}
				percentileLabel.IsVisible = percentileLabel.Text.IsValid();
			}
			message.FormattedText = GetMessage();


			// Clearing first keeps repeated Update calls from stacking button sets.
			action_buttons_layout.Children.Clear();

			List<View> views = new List<View>();

			// Ranking 0 is treated as unranked: it gets an explanation plus buttons to open the
			// projects tab or the recommendations.
			if(ranking == 0) {
				CustomButton request_jobs_button = new CustomButton {
					Text = "Request More Projects Now!",
					Command = new Command(() => {
						App.RootPage?.NavigateToPage(new HomePage{
							queueTab = HomePage.HomeTab.PROJECTS
						});
					})
				};
				CustomButton accept_recommendations = new CustomButton {
					Text = "View Recommended Projects",
					Command = new Command(() => {
						App.OnRecommendedSurveysNotificationReceived();
					})
				};
				views.Add(new StackLayout {
					Padding = 0,
					Children = {
						new CustomLabel(NamedSize.Medium) {
							Text = "This typically means that you have not completed enough assigments recently for us to determine an accurate ranking for you.\nComplete more projects successfully to boost your rating!", 
		                    HorizontalTextAlignment = TextAlignment.Center,
							HorizontalOptions = LayoutOptions.CenterAndExpand
						},
						request_jobs_button,
						accept_recommendations
					}
				});
			} else {
				// The share button is offered only when the current user has a referral code at
				// build time; the click handler re-reads the code when tapped.
				if(!String.IsNullOrEmpty(App.User?.referral_code)) {
					CustomButton share_button = new CustomButton {
						Text = "Share your Rank!",
						Command = new Command(() => {
							IShareHelper helper = DependencyService.Get<IShareHelper>();
							if(helper != null) {
								string referral_code = (App.User?.referral_code != null && !String.IsNullOrEmpty(App.User.referral_code)) ? String.Format("referral_code={0}", App.User.referral_code) : "";
								helper.ShareText(
									String.Format("I'm the #{0} ranked merchandiser in my area for ShelfScout! Join me and see where you can rank: https://app.shelfscout.example/register?{1}&src=AppRank", ranking, referral_code),
									""
								);
							}
						})
					};
					views.Add(share_button);
				}
				// Ranks below 10, including 1 through 9, also get the prompt to view recommended
				// projects alongside any share button.
				if(ranking < 10) {
					CustomButton accept_recommendations = new CustomButton {
						Text = "View Recommended Projects",
						Command = new Command(() => {
							App.OnRecommendedSurveysNotificationReceived();
						})
					};
					views.Add(new StackLayout {
						Padding = 0,
						Children = {
							new CustomLabel(NamedSize.Medium) {
		                        Text = "Complete more projects successfully to boost your rating!", 
		                        HorizontalTextAlignment = TextAlignment.Center,
		                        HorizontalOptions = LayoutOptions.CenterAndExpand
		                    },
							accept_recommendations
						}
					});
				}
			}
			foreach(View view in views)
				action_buttons_layout.Children.Add(view);
		}

		/// <summary>
		/// Builds the sentence as styled spans, e.g. ranking 4, percentile 92 and area "Metro" give
		/// "You are ranked: #4 (Top 10%) in the Metro." with the rank bold and highlighted.
		/// </summary>
		FormattedString GetMessage() {
			FormattedString formatted_string = new FormattedString();

			if(ranking != 0) {
				formatted_string.Spans.Add(new Span {
					Text = "You are ranked: ",
					FontFamily = UI.FontRegular,
					ForegroundColor = UI.Black
				});
				formatted_string.Spans.Add(new Span {
					Text = String.Format("#{0} ", ranking),
					FontFamily = UI.FontRegularBold,
					ForegroundColor = UI.Highlight
				});
				if(percentile != 0 && percentile >= 50) {
					formatted_string.Spans.Add(new Span {
						Text = String.Format("(Top {0}%) ", top_percentage),
						FontFamily = UI.FontRegular,
						ForegroundColor = UI.Black
					});
				}
				// An empty or null area name falls back to "your area."
				string area = String.IsNullOrEmpty(msa_name) ? "your area." : String.Format("the {0}.", msa_name);
				formatted_string.Spans.Add(new Span {
					Text = String.Format("in {0}", area),
					FontFamily = UI.FontRegular,
					ForegroundColor = UI.Black
				});
			} else if(enabled) {
				// Unranked and enabled shows a fixed notice; unranked and disabled returns an
				// empty string with no spans.
				formatted_string.Spans.Add(new Span {
					Text = "You are not currently ranked.",
					FontFamily = UI.FontRegular,
					ForegroundColor = UI.Black
				});
			}

			return formatted_string;
		}
	}
}
