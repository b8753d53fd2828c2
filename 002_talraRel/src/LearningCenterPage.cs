/*
 * Lists learning-center surveys grouped by category, with collapsible groups and a header that
 * counts unread guides. UpdateDisplay rebuilds the whole grouped source from App.Surveys each time
 * it runs: on appearing, when API.OnSurveysChanged fires while the page is visible, after a group
 * is toggled, and after an action reports a change. The filters list is the only state kept
 * between rebuilds; it holds the keys of collapsed groups, which ApplyFilters empties. Tapping a
 * row or a cell action runs the survey's preferred action and then marks the survey read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using talraRel.Helpers;

namespace talraRel
{
    public class LearningCenterPage : CustomPage
    {
        #region Variables

        /// <summary>
        /// The event is static, so other pages can listen to it; it is raised after every rebuild
        /// that finds a survey collection.
        /// </summary>
        public new static event App.EmptyHandler OnLearningCenterUpdated;

        private CustomListView list = new CustomListView(null, true, false) { VerticalOptions = LayoutOptions.FillAndExpand };
        /// <summary>
        /// Holds the uppercased category keys of the groups the user has collapsed; it outlives
        /// each rebuild, so collapsed groups stay collapsed when the data refreshes.
        /// </summary>
        private List<string> filters = new List<string>();

        #endregion

        #region Constructor

        public LearningCenterPage()
        {
            Title = "Learning Center";

            #region List

            list.IsPullToRefreshEnabled = false;
            list.Header = new LearningCenterHeader();

            list.GroupHeaderTemplate = new DataTemplate(() =>
            {
                GroupHeaderCell template = new GroupHeaderCell(true, false);

                // Appends the count saved by ApplyFilters to the title already shown: a group of 4
                // guides gets " (4)" even while collapsed and emptied, and a count of 0 adds
                // nothing.
                template.BindingContextChanged += (object sender, System.EventArgs e) =>
                {
                    GroupingWithCount<string, HomeContext> groupModel = template.BindingContext as GroupingWithCount<string, HomeContext>;
                    if (groupModel != null && groupModel.totalCount != 0)
                    {
                        template.title.Text += $" ({groupModel.totalCount})";
                    }
                };
                // Toggles the key in filters and flips the group's flag, then rebuilds; the
                // rebuild derives the collapsed state from filters again, so filters is what
                // decides.
                template.OnCollapseTapGesture += (object context) =>
                {
                    Model.Grouping<string, HomeContext> groupModel = (Model.Grouping<string, HomeContext>)context;
                    if (groupModel != null)
                    {
                        if (filters.Contains(groupModel.Key))
                        {
                            filters.Remove(groupModel.Key);
                        }
                        else
                        {
                            filters.Add(groupModel.Key);
                        }
                        groupModel.collapsed = !groupModel.collapsed;

                        UpdateDisplay();
                    }
                };
                return template;
            });

            list.ItemTemplate = new DataTemplate(() =>
            {
                LearningCenterCell template = new LearningCenterCell();
                #region Event - Tapped Learning Center Action
                template.OnActionTapped += this.OnActionTapped;
                #endregion
                return template;
            });

            #region Event - Selected item
            list.ItemSelected += async (sender, e) =>
            {
                // Clearing the selection lets the same row be chosen again later; it also raises
                // ItemSelected with a null item, which the check below ignores.
                list.SelectedItem = null; //deselect

                if (e.SelectedItem != null)
                {
                    HomeContext selection = e.SelectedItem as HomeContext;
                    if (selection != null)
                    {
                        await ItemTapped(selection);
                    }
                }
            };
            #endregion

            #endregion

            Content = list;

            #region Event - Appearing
            // Subscribing on each appear and unsubscribing on each disappear keeps a single
            // handler attached and stops rebuilds while the page is hidden.
            Appearing += (object sender, System.EventArgs e) =>
            {
                API.OnSurveysChanged += UpdateDisplay;
                UpdateDisplay();
            };
            #endregion

            #region Event - Disappearing
            Disappearing += (object sender, System.EventArgs e) =>
            {
                API.OnSurveysChanged -= UpdateDisplay;
            };
            #endregion
        }
        #endregion

        #region Navigation Methods

        private async Task OnActionTapped(HomeContext context)
        {
            await ItemTapped(context);
        }

        private async Task ItemTapped(HomeContext context)
        {
            SurveyAction action = context?.preferred_action;
            if (action != null)
            {
                if (list != null)
                {
                    // The list is disabled while the action runs so further taps can't start a
                    // second action on the same row or another one.
                    list.IsEnabled = false;
                }
                bool updated = await action.OnActionSelected(context.survey, this);
                if (updated)
                {
                    UpdateDisplay();
                }

                SurveyModel survey = context.survey;
                bool shouldMarkRemoteSurveysOnLocal = false;

                if (survey.is_new) //When you view a new survey, locally persist the survey by revoking it's new status
                {
                    survey.new_timestamp = default(System.DateTime);
                    shouldMarkRemoteSurveysOnLocal = true;
                }

                App.Api.MarkAsRead(survey); //Mark this as read online

                survey.is_read = true; //Also locally mark this as read, for when backend is behind

                // Only the new-survey branch sets this flag, so the save runs just for surveys
                // that were new and are still held in App.Surveys.surveys.
                if (shouldMarkRemoteSurveysOnLocal && App.Surveys != null && App.Surveys.surveys.HasItems() && App.Surveys.surveys.Contains(survey))
                {
                    await App.Surveys.Save(true);
                }

                if (list != null)
                {
                    list.IsEnabled = true;
                }
            }
        }
        #endregion


        #region Display Methods

        private void UpdateDisplay()
        {
            ObservableCollection<SurveyModel> models = App.Surveys?.surveys;

            if (models != null)
            {
                // Keeps learning-center surveys, groups them by category, orders the groups by
                // uppercased category and wraps each survey in a HomeContext. The query is lazy,
                // so each enumeration of it builds fresh groups.
                System.Collections.Generic.IEnumerable<GroupingWithCount<string, HomeContext>> templateModels = models
                .Where(survey => survey.is_learning_center)
                .GroupBy(survey => survey.learning_center_category)
                .OrderBy(surveyGroup => surveyGroup.Key.ToUpper())
                .Select(surveyGroup => new GroupingWithCount<string, HomeContext>(key: surveyGroup.Key.ToUpper(), items: surveyGroup
                .Select(x => new HomeContext { survey = x })));

                ObservableCollection<GroupingWithCount<string, HomeContext>> filteredTemplateModels = new ObservableCollection<GroupingWithCount<string, HomeContext>>(templateModels);

                // The groups are copied out of the query before filtering, so clearing collapsed
                // groups leaves the query untouched. The unread count that follows re-runs the
                // query over every group: 2 unread in a collapsed group plus 1 in an open group
                // gives 3.
                ApplyFilters(filteredTemplateModels, filters);

                (list.Header as LearningCenterHeader)?.UpdateTitle(templateModels.Sum(x => x.Count(y => !y.survey.is_read)));
                OnLearningCenterUpdated?.Invoke();

                list.ItemsSource = filteredTemplateModels;
            }
        }

        private void ApplyFilters(ObservableCollection<GroupingWithCount<string, HomeContext>> surveys, List<string> filters)
        {
            foreach (GroupingWithCount<string, HomeContext> group in surveys)
            {
                // totalCount is taken before clearing so the header can still show how many guides
                // a collapsed group holds.
                group.totalCount = group.Count;
                group.collapsed = filters.Contains(group.Key);
                if (group.collapsed)
                {
                    group.Clear();
                }
            }
        }
        #endregion

        #region Subclasses

        private class LearningCenterHeader : StackLayout
        {
            public CustomLabel titleLabel = new CustomLabel(UI.Styles.LabelCondensedDemiBold) { FontSize = 18, Text = "There are 0 new guides available.", HorizontalTextAlignment = TextAlignment.Center };

            public LearningCenterHeader()
            {
                Children.Add(new StackLayout()
                {
                    Padding = new Thickness(10),
                    Children =
                    {
                        titleLabel,
                        new CustomLabel(UI.Styles.LabelDefault) { Text = "The learning center contains educational material to help you complete audits and also learn how to use this app."}
                    }
                });
                Children.Add(new BoxView() { Style = UI.Styles.BorderH });
            }

            public void UpdateTitle(int count)
            {
                // Exactly 1 gets the singular sentence; 0 and larger counts use the plural form.
                if (count == 1)
                {
                    titleLabel.Text = "There is 1 new guide available.";
                }
                else
                {
                    titleLabel.Text = $"There are {count} new guides available.";
                }
            }
        }

        /// <summary>
        /// Keeps a count separate from the items, because collapsing a group empties it.
        /// </summary>
        private class GroupingWithCount<K, T> : Model.Grouping<K, T>
        {
            public int totalCount;

            public GroupingWithCount(K key, System.Collections.Generic.IEnumerable<T> items) : base(key, items)
            {
            }
        }

        #endregion
    }
}
