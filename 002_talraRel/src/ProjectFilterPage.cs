/*
 * Builds a modal screen for filtering a job list. It has a view-type selector, a show-only
 * selector, work-type and exclusion checkboxes, a zip code entry and a favorites checkbox. The
 * checkboxes and the entry are bound to one ProjectFilterModel held in projectFilter, and the
 * selectors are synced by hand. Each edit writes into that model and raises FiltersUpdated with
 * false so a listener can refresh, and UpdateCount shows whatever count it is handed back. On each
 * appearance the model is reloaded from Helpers.Settings, the controls are rebound and the
 * selectors are re-marked; Apply raises FiltersUpdated with true and closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class ProjectFilterPage : CustomPage
    {
        /// <summary>
        /// Receives the current model and a flag that is true only when the Apply button raises it;
        /// every live edit passes false.
        /// </summary>
        public Action<ProjectFilterModel, bool> FiltersUpdated;

        int result_count = 0;

        /// <summary>
        /// These serve as both the ids and the values of the view choices, and must match VIEW_TYPE
        /// member names, because the selection handler turns the chosen value back into the enum
        /// with Enum.TryParse.
        /// </summary>
        const string project_key = "PROJECT";
        const string store_key = "STORE";

        /// <summary>
        /// The question models behind the two selectors; UpdateUi rewrites the selected flag of
        /// their choices from projectFilter.
        /// </summary>
        QuestionModel viewTypeQuestion;
        QuestionModel onlyQuestion;

        _Question_single_select viewType;
        _Question_single_select onlyView;

        /// <summary>
        /// Each checkbox has its Checked state bound to one model property and calls Changed when
        /// toggled; sellInsCheckbox and sellInsRequirementCheckbox share a caption but bind to
        /// sellins_work and exclude_sellins respectively.
        /// </summary>
        RegistrationCheckbox demoCheckbox = new RegistrationCheckbox("Demo");
        RegistrationCheckbox resetsCheckbox = new RegistrationCheckbox("Resets");
        RegistrationCheckbox sellInsCheckbox = new RegistrationCheckbox("Sell-ins");
        RegistrationCheckbox shippingCheckbox = new RegistrationCheckbox("Shipping Required");
        RegistrationCheckbox printingCheckbox = new RegistrationCheckbox("Printing Required");
        RegistrationCheckbox sellInsRequirementCheckbox = new RegistrationCheckbox("Sell-ins");
        RegistrationEntry zipEntry;
        Grid placeGrid;

        CustomLabel resultCountLabel;

        /// <summary>
        /// Every bound control writes into this model. It is replaced by Clear and reloaded on each
        /// Appearing, so the controls must be rebound whenever the reference changes.
        /// </summary>
        ProjectFilterModel projectFilter;

        /// <summary>
        /// The inner controls whose BindingContext has to follow projectFilter;
        /// SetViewsBindingContext walks this list.
        /// </summary>
        List<View> registrationViews;

        RegistrationCheckbox favoritesCheckbox = new RegistrationCheckbox("Favorite Stores");

        public ProjectFilterPage()
        {
            projectFilter = Helpers.Settings.ProjectFilters;

            Title = "View My Jobs By";

            var clearFilters = new ToolbarItem
            {
                Text = "Clear",
                Icon = "clear_filters.png",
                Command = new Command(() =>
                {
                    // Clear swaps in a fresh model instead of resetting fields, so each bound
                    // control is pointed at the new instance; the two selectors are not bound,
                    // which is why UpdateUi follows.
                    projectFilter = new ProjectFilterModel();
                    demoCheckbox.checkbox.BindingContext = projectFilter;
                    resetsCheckbox.checkbox.BindingContext = projectFilter;
                    sellInsCheckbox.checkbox.BindingContext = projectFilter;
                    shippingCheckbox.checkbox.BindingContext = projectFilter;
                    printingCheckbox.checkbox.BindingContext = projectFilter;
                    sellInsRequirementCheckbox.checkbox.BindingContext = projectFilter;
                    // The zip entry is rebound as well, so it follows the new model.
                    zipEntry.entry.BindingContext = projectFilter;
                    favoritesCheckbox.checkbox.BindingContext = projectFilter;
                    UpdateUi();
                    // Listeners get the cleared model at once, with false, so the results can
                    // refresh before Apply is pressed.
                    Changed();
                }),
            };

            ToolbarItems.Add(clearFilters);

            var cancel = new ToolbarItem
            {
                Text = "Cancel",
                Command = new Command(async () =>
                {
                    try
                    {
                        // Puts the saved zip back if the entry was edited or holds an invalid
                        // code, so an unfinished zip is not left in the model when the page
                        // closes.
                        ClearZip();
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
            };

            // The answer only seeds the control with Project; afterwards UpdateUi marks the choice
            // that matches the model.
            viewTypeQuestion = new QuestionModel
            {
                choices = new[]
                {
                    new ChoiceModel
                    {
                        _id = store_key,
                        value = store_key,
                        label = "Store"
                    },
                    new ChoiceModel
                    {
                        _id = project_key,
                        value = project_key,
                        label = "Project"
                    }
                },
                response_type = "single_select",
                answer = project_key,
            };

            viewType = new _Question_single_select(viewTypeQuestion, true);
            viewType.OnValueChanged += () =>
            {
                // The work is queued onto the main thread because it changes placeGrid visibility
                // and redraws selector views.
                Device.BeginInvokeOnMainThread(() =>
                {
                    var result = viewType?.SelectedValue;
                    if (viewType != null)
                    {
                        // If the value does not parse, viewOption is left at the enum's default,
                        // and that default is still written to the model.
                        Enum.TryParse(viewType.SelectedValue, out ProjectFilterModel.VIEW_TYPE viewOption);
                        projectFilter.view = viewOption;

                        // When the selection fails Utilities.IsValid, UpdateUi re-marks the
                        // choices from the model so the control again shows the model's value.
                        if (!Utilities.IsValid(viewType.SelectedValue))
                        {
                            UpdateUi();
                        }

                        // Zip code and favorites only belong to the store view, so placeGrid is
                        // shown only when the view is STORE.
                        if (projectFilter.view == ProjectFilterModel.VIEW_TYPE.STORE)
                        {
                            placeGrid.IsVisible = true;
                        }
                        else
                        {
                            placeGrid.IsVisible = false;
                        }

                        Changed();
                    }
                });
            };

            var viewLabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
            {
                Text = "View *"
            };
            var viewStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new ContentView
                    {
                        Content = viewLabel,
                    },
                    viewType,
                },
            };

            onlyQuestion = new QuestionModel
            {
                choices = new[]
                {
                    new ChoiceModel
                    {
                        // Ids and values are SHOW_ONLY member names, so the change handler can
                        // parse them straight back into the enum.
                        _id = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.CLAIMS),
                        value = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.CLAIMS),
                        label = "Claim & Go"
                    },
                    new ChoiceModel
                    {
                        _id = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.MESSAGES),
                        value = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.MESSAGES),
                        label = "Messages & Surveys"
                    },
                    new ChoiceModel
                    {
                        _id = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.ROUTES),
                        value = Enum.GetName(typeof(ProjectFilterModel.SHOW_ONLY), ProjectFilterModel.SHOW_ONLY.ROUTES),
                        label = "Routes"
                    },
                },
                response_type = "single_select",
                answer = store_key,
            };

            onlyView = new _Question_single_select(onlyQuestion, false);
            onlyView.OnValueChanged += () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var result = onlyView?.SelectedValue;
                    if (onlyView != null)
                    {
                        // As with the view type, an unparsable value ends up as the default
                        // SHOW_ONLY member.
                        Enum.TryParse(onlyView.SelectedValue, out ProjectFilterModel.SHOW_ONLY onlyViewOption);
                        projectFilter.show_only = onlyViewOption;

                        Changed();
                    }
                });
            };

            var onlyLabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
            {
                Text = "Show Only"
            };

            var onlyStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new ContentView
                    {
                        Content = onlyLabel
                    },
                    onlyView,
                },
            };

            var workLabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
            {
                Text = "Types Of Work"
            };

            demoCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            resetsCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            sellInsCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            // Bindings are by property name on whatever model is the BindingContext; none is set
            // here, because SetViewsBindingContext supplies it on Appearing.
            demoCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.demo_work));
            resetsCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.resets_work));
            sellInsCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.sellins_work));

            var excludeLabel = new CustomLabel(UI.Styles.LabelProfileSubtitle)
            {
                Text = "Excluded Job Types"
            };

            shippingCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            printingCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            sellInsRequirementCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            shippingCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.exclude_shipping));
            printingCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.exclude_printing));
            sellInsRequirementCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.exclude_sellins));

            placeGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Auto)
                    },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                },
            };

            // The validator accepts any text, so the entry itself never rejects input; the zip is
            // only checked in the TextChanged handler below.
            zipEntry = new RegistrationEntry("", null, (string value) => true, CustomEntry.AutoFillType.Zip)
            {
                entry =
                {
                    Keyboard = Keyboard.Numeric,
                    Placeholder = "00000",
                }
            };

            zipEntry.entry.SetBinding(Entry.TextProperty, nameof(ProjectFilterModel.zip_code));

            // Unlike the checkboxes, the zip does not notify on every keystroke: listeners hear of
            // it only when the text passes Utilities.IsValidUSZip, so partial codes typed along
            // the way stay silent.
            zipEntry.entry.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                if (Utilities.IsValidUSZip(e.NewTextValue))
                {
                    FiltersUpdated?.Invoke(projectFilter, false);
                }
            };

            placeGrid.Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Children =
                {
                    new CustomLabel(UI.Styles.LabelProfileSubtitle)
                    {
                        Text = "Zip Code",
                    },
                    zipEntry,
                },
            },0,0);

            // The favorites column is shown only when favorite stores are enabled in settings, and
            // that setting is read once, at construction.
            placeGrid.Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Children =
                {
                    new CustomLabel(UI.Styles.LabelProfileSubtitle)
                    {
                        Text = "Favorites",
                    },
                    favoritesCheckbox,
                },
                IsVisible = Helpers.Settings.EnableFavoriteStores,
            }, 1, 0);

            favoritesCheckbox.checkbox.CheckedChanged += (object sender, EventArgs<bool> e) =>
            {
                Changed();
            };

            favoritesCheckbox.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(ProjectFilterModel.show_favorites));

            resultCountLabel = new CustomLabel(NamedSize.Medium)
            {
                Style = UI.Styles.LabelBoldLarge
            };

            var applyFilters = new CustomButton
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Text = "APPLY FILTERS",
                IsBanner = true,
                Command = new Command(() =>
                {
                    // With force_empty set, only an invalid zip is touched and it becomes empty,
                    // while a valid one is kept; so the true notification never carries a zip that
                    // failed the check.
                    ClearZip(true);
                    FiltersUpdated?.Invoke(projectFilter, true);

                    try
                    {
                        if (Parent != null)
                        {
                            Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                })
            };

            var columnGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Auto)
                    },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                },
            };

            columnGrid.Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Children =
                {
                    workLabel,
                    demoCheckbox,
                    resetsCheckbox,
                    sellInsCheckbox,
                },
            }, 0, 0);

            columnGrid.Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Children =
                {
                    excludeLabel,
                    shippingCheckbox,
                    printingCheckbox,
                    sellInsRequirementCheckbox,
                },
            }, 1, 0);

            var columnStack = new StackLayout
            {
                Padding = 10,
                Spacing = 10,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    viewStack,
                    onlyStack,
                    columnGrid,
                    placeGrid,
                    resultCountLabel,
                },
            };

            // Holds the inner checkbox and entry controls rather than their wrappers, because the
            // bindings were set on those inner controls.
            registrationViews = new List<View>
            {
                demoCheckbox.checkbox,
                resetsCheckbox.checkbox,
                sellInsCheckbox.checkbox,
                shippingCheckbox.checkbox,
                printingCheckbox.checkbox,
                sellInsRequirementCheckbox.checkbox,
                zipEntry.entry,
                favoritesCheckbox.checkbox,
            };

            Content = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                Children =
                {
                    new ScrollView
                    {
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        Content = columnStack,
                    },

                    applyFilters,
                }
            };

            // Reloading on every appearance drops edits that were never applied. Rebinding comes
            // before UpdateUi, so the bound controls and the hand-marked selectors both show the
            // same freshly loaded model.
            Appearing += (object sender, EventArgs e) =>
            {
                projectFilter = Helpers.Settings.ProjectFilters;
                SetViewsBindingContext();
                UpdateUi();
            };
        }

        /// <summary>
        /// Called from Appearing; Clear rebinds the same controls one by one instead of calling
        /// this.
        /// </summary>
        public void SetViewsBindingContext()
        {
            foreach(var view in registrationViews.AsNotNull())
            {
                view.BindingContext = projectFilter;
            }
        }

        void ClearZip(bool force_empty = false)
        {
            // Two cases pass this check. When not forced, a zip that differs from the saved one
            // triggers a reset. In either mode, a zip that fails IsValidUSZip triggers one too. So
            // Cancel restores the saved zip after an edit, and Apply changes the zip only when it
            // is invalid.
            if (!force_empty && Helpers.Settings.ProjectFilters.zip_code != projectFilter.zip_code || !Utilities.IsValidUSZip(projectFilter.zip_code))
            {
                // When not forced, the model falls back to the zip held in settings; when forced,
                // it becomes empty. Setting the entry text raises TextChanged, which notifies
                // listeners if the result is a valid zip.
                projectFilter.zip_code = force_empty ? string.Empty : Helpers.Settings.ProjectFilters.zip_code;
                zipEntry.entry.Text = projectFilter.zip_code;
            }
        }

        /// <summary>
        /// Every live edit of a checkbox or selector ends here and passes false; only Apply passes
        /// true.
        /// </summary>
        void Changed()
        {
            FiltersUpdated?.Invoke(projectFilter, false);
        }

        void UpdateUi()
        {
            // The selectors are not data-bound. Each choice is marked by comparing its value with
            // the model's enum name, and the control is then redrawn with UpdateViews; the
            // show-only selector is handled the same way.
            this.viewTypeQuestion.choices.ForEach((choice) =>
            {
                choice.selected = choice.value == projectFilter.view.ToString();
            });
            viewType.UpdateViews();

            this.onlyQuestion.choices.ForEach((choice) =>
            {
                choice.selected = choice.value == projectFilter.show_only.ToString();
            });
            onlyView.UpdateViews();
        }

        /// <summary>
        /// Only formats the number it is given into the label; the page never counts results
        /// itself.
        /// </summary>
        public void UpdateCount(int count)
        {
            resultCountLabel.Text = $"Total Results : {count}";
        }
    }
}
