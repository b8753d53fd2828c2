/*
 * Builds a modal page describing the bonuses tied to one assignment. The constructor shows either
 * a no-bonus message or a tappable list of bonus cells. It then looks up other assignments in
 * App.Surveys that share the same offer batch and lists them as work still needed to qualify. A
 * Close toolbar item dismisses the modal, and everything sits inside a ScrollView so long lists
 * stay reachable.
 */
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace talraRel
{
    public class BonusDetailsPage : CustomPage
    {
        #region Constructor

        public BonusDetailsPage(AssignmentModel assignment, List<AssignmentBonusModel> bonuses)
        {
            Title = "Bonus Details";

            StackLayout layout = new StackLayout()
            {
                Padding = 20,
            };

            ToolbarItems.Add(new ToolbarItem()
            {
                Text = "Close",
                Command = new Command(async () =>
                {
                    try
                    {
                        // The pop runs only while the page is still attached to a parent, so a
                        // Close tap after dismissal does nothing; any failure from the pop is
                        // reported as a warning instead of propagating.
                        if (Parent != null)
                        {
                            await Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                })
            }); ;

            if (!bonuses.HasItems())
            {
                layout.Children.Add(new CustomLabel(UI.Styles.LabelCondensedLarge) { Text = "Sorry, we don't have any bonus for this offer." });
            }
            else
            {
                BindableStackLayout bonusLayout = new BindableStackLayout(true) { Padding = new Thickness(0, 10, 0, 0), Title = "Bonuses (Tap for details)" };
                bonusLayout.ItemDataTemplate = new DataTemplate(typeof(BonusesCell));
                bonusLayout.ItemsSource = bonuses;
                TapGestureRecognizer gesture = new TapGestureRecognizer();
                // The gesture sits on the whole bonus layout rather than on each cell, so a tap
                // anywhere in the list opens the same popup, hosted by this page.
                gesture.Tapped += async (sender, e) =>
                {
                    BonusesPopup popup = new BonusesPopup(this);
                    ShowPopup(popup);

                    await popup.Task;
                };

                bonusLayout.GestureRecognizers.Add(gesture);

                layout.Children.Add(bonusLayout);
            }

            // These are the other assignments in the same offer batch; the current assignment is
            // excluded by id so it never lists itself.
            System.Collections.Generic.IEnumerable<AssignmentModel> otherAssignmentsInBatch = App.Surveys.assignments.Where(x => x.offer_batch_id == assignment.offer_batch_id && x._id != assignment._id);

            if (otherAssignmentsInBatch.HasItems())
            {
                StackLayout surveysLayout = new StackLayout();

                // Numbering advances only for entries that pass the check below, so labels stay
                // consecutive: if the second of three siblings lacks a place name, the others show
                // as 1. and 2.
                int count = 1;
                foreach (AssignmentModel a in otherAssignmentsInBatch)
                {
                    if (a.assignment_survey != null && a.assignment_survey.title.IsValid() && a.place != null && a.place.name.IsValid())
                    {
                        surveysLayout.Children.Add(new CustomLabel(UI.Styles.LabelCondensedMedium) { Text = $"{count}. { a.assignment_survey.title} - {a.place.name}" });
                        count++;
                    }
                }
                // The divider and heading are added only when at least one sibling produced a
                // label, so a batch whose siblings all lack titles or place names shows nothing
                // here.
                if (surveysLayout.Children.HasItems())
                {
                    layout.Children.Add(new BoxView() { Style = UI.Styles.BorderLightH, Margin = new Thickness(0, 10, 0, 10) });
                    layout.Children.Add(new CustomLabel(UI.Styles.LabelCondensedLarge) { Text = "Make sure to complete following assignments to get qualified for bonus.", Margin = new Thickness(0, 0, 0, 10) });
                    layout.Children.Add(surveysLayout);
                }
            }

            Content = new ScrollView() { Content = layout };
        }

        #endregion
    }
}
