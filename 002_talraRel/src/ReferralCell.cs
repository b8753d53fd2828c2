/*
 * Builds a referral summary cell as a two-row grid bound to one referral. The name and formatted
 * join date run across the top row. Below them, referral_visits sits under an "Assignments"
 * caption and referral_reward_formatted under a "Bonus" caption, side by side.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class ReferralCell : ViewCell
	{
		public ReferralCell() : base()
		{
			var name = new CustomLabel(UI.Styles.PaymentPendingLabel) {
				HorizontalTextAlignment = TextAlignment.Start
			};
			name.SetBinding(Label.TextProperty, "referral_name");

			var date = new CustomLabel(UI.Styles.PaymentPendingLabel) {
				FontSize = 14,
				HorizontalTextAlignment = TextAlignment.Start
			};
			date.SetBinding(Label.TextProperty, "referral_join_date_formatted");

			var visits = new CustomLabel(UI.Styles.PaymentAmountsLabel) {
				FontSize = 22
			};
			visits.SetBinding(Label.TextProperty, "referral_visits");

			var reward = new CustomLabel(UI.Styles.PaymentAmountsLabel) {
				FontSize = 22
			};
			reward.SetBinding(Label.TextProperty, "referral_reward_formatted");



			// The grid's grey background shows through the 1-unit row spacing, column spacing and
			// padding around the white child stacks. This draws thin lines between and around the
			// cells, and the two 50-star columns split the width equally.
			View = new Grid {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.EntryBorderGrey,
				RowSpacing = 1,
				ColumnSpacing = 1,
				Padding = 1,
				RowDefinitions = {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) }
				},
				Children = {
					{ new StackLayout {
							// Added with left 0, right 2, top 0 and bottom 1, so this stack spans
							// both columns of the first row.
							Spacing = 0,
							Padding = 10,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = UI.White,
							Children = { name, date }
						}, 0, 2, 0, 1
					}, // span 2 columns
					{ new StackLayout {
							// The two-number form gives column and then row: this stack lands at
							// column 0, row 1, and the next at column 1, row 1.
							Spacing = 0,
							Padding = 4,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = UI.White,
							Children = { new CustomLabel(UI.Styles.PaymentPendingLabel) {
									// The caption text is fixed; only the value label below it is
									// bound.
									FontSize = 14,
									Text = "Assignments"
								},
								visits }
						}, 0, 1
					},
					{ new StackLayout {
							Spacing = 0,
							Padding = 4,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = UI.White,
							Children = { new CustomLabel(UI.Styles.PaymentPendingLabel) {
									FontSize = 14,
									Text = "Bonus"
								},
								reward }
						}, 1, 1
					},
				}
			};
		}
	}
}
