/*
 * Lays out a survey's work attribute rows in a two-column grid under an optional title. Tapping
 * the grid opens the survey's description page as a modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel
{
	public class WorkAttributesGrid: Grid
	{
		public WorkAttributesGrid(SurveyModel survey, List<string> work_attributes, bool create_title = true)
		{
			Padding = new Thickness(10);
			RowSpacing = 10;
			ColumnSpacing = 10;

			var col = new ColumnDefinitionCollection()
				{
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
				};

			// Row 0 is always an auto-height title row, even when create_title is false and the
			// row stays empty.
			RowDefinitionCollection rd = new RowDefinitionCollection();
			rd.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            if (create_title)
            {
				Children.Add(new CustomLabel(UI.Styles.LabelSurveyTitle) { Text = "Project Attributes" }, 0, 0);
            }

			var layouts = work_attributes.AsNotNull().Select(x => WorkAttributeLayout.Create(survey, x)).Where(x => x != null).ToList();
			// Each even index opens a new star row, and each item fills column i % 2 of the last
			// row. With three layouts, items 0 and 1 share row 1 and item 2 sits alone in row 2.
			for (int i = 0; i < layouts.AsNotNull().Count(); i++)
			{
				if (i % 2 == 0)
					rd.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

				Children.Add(layouts[i], i % 2, rd.Count - 1);
			}

			ColumnDefinitions = col;
			RowDefinitions = rd;
			// Visibility follows the raw work_attributes list, so a list holding only unrecognised
			// keys still shows the grid with its title.
			IsVisible = work_attributes.HasItems();


            GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new CustomCommand(async () => {
                    await Navigation.PushModalAsync(new NavigationPage(new DescriptionPage(survey))
                    {
                        BarTextColor = UI.White,
                        BarBackgroundColor = UI.Highlight,
                        BackgroundColor = UI.White,
                    }, App.ShouldAnimate);
                })
            });
		}
	}
}
