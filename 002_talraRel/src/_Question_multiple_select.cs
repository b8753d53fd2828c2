/*
 * Shows a multiple-choice question as a vertical list of tappable cells, one per choice model,
 * with an optional hint header above. A tap flips that choice's selected flag within the
 * question's selection limit and exclusivity rules. The parent then repaints every cell and raises
 * OnValueChanged, and the question is stamped with the UTC time and, when known, the device
 * position. Choices can show an image and an editor bound to the choice's optional value.
 * HasValidAnswer enforces the minimum number of selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
    public class _Question_multiple_select : StackLayout, IQuestionView
    {
        private ChoiceModel[] _choices;
        private QuestionModel question;
        public event EventHandler OnRequestFocusNext;
        public event App.EmptyHandler OnValueChanged;

        /// <summary>
        /// One row per choice, bound to its ChoiceModel. It reads the parent's _choices and
        /// question fields directly and calls back into the parent's UpdateViews after a tap.
        /// </summary>
        protected class ChoiceView : ContentView
        {
            public static int CELL_HEIGHT = 45;

            BoxView check;
            IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
            CustomEditor editor;

            public ChoiceView(_Question_multiple_select question, ChoiceModel choice, bool append_border = true)
            {
                GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command<ChoiceModel>(async (c) =>
                    {
                        if (choice != null && question.question != null)
                        {
                            if (question.question.multiselection_limit > 0)
                            {
                                // With a positive limit, selecting a new choice is refused once
                                // that many are already selected, but tapping a selected choice
                                // always goes through, so it can be cleared. Example: with a limit
                                // of 2 and two choices selected, tapping a third clears any
                                // visible toast, shows a three-second error, and returns before
                                // anything, including the timestamp, is recorded.
                                if(question._choices.Count(x => x.selected) >= question.question.multiselection_limit && !choice.selected)
                                {
                                    notificator.HideAll();
                                    await notificator.Notify(ToastNotificationType.Error, "Error", $"This question has a limit of {question.question.multiselection_limit} choice(s) that can be selected at one time, please de-select another choice to select this one.", TimeSpan.FromSeconds(3));
                                    return;
                                }
                            }
                                                        
                            // Toggle changes only the models. Exclusivity can clear choices shown
                            // by other cells, so every cell is repainted afterwards.
                            Toggle(question._choices);

                            question.UpdateViews();
                        }

                        // Recorded on every accepted tap, whether it selected or cleared a choice.
                        question.question.last_answered_at = DateTime.UtcNow;
                        if (App.Position != null && App.Position.Longitude != 0.0 && App.Position.Latitude != 0.0  )
                        {
                            question.question.latitude = App.Position.Latitude;
                            question.question.longitude = App.Position.Longitude;
                            question.question.geo_accuracy = App.Position.Accuracy;
                        }
                    }),
                    CommandParameter = choice
                });

                BindingContext = choice;

                var optionLabel = new CustomLabel(NamedSize.Medium, default(Color))
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    LineBreakMode = LineBreakMode.WordWrap
                };

                optionLabel.SetBinding(Label.TextProperty, "label");

                check = new BoxView()
                {
                    WidthRequest = 10,
                    HeightRequest = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };

                check.SetBinding(BoxView.ColorProperty, "color");

                var isIos = App.IsIos;
                var keyboard = isIos ? Keyboard.Chat : Keyboard.Text;

                editor = new CustomEditor()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Style = UI.Styles.EditorDefault,
                    Keyboard = keyboard,
                    HeightRequest = 100
                };

                editor.SetBinding(IsEnabledProperty, "enable_editor");
                editor.SetBinding(IsVisibleProperty, "allow_text");
                editor.SetBinding(Editor.TextProperty, "optional_value");
                // Editing a choice's text stamps time and position but does not raise
                // OnValueChanged.
                editor.TextChanged += (object sender, TextChangedEventArgs e) =>
                {
                    if(question?.question != null)
                    {
                        question.question.last_answered_at = DateTime.UtcNow;
                        if (App.Position != null && App.Position.Longitude != 0.0 && App.Position.Latitude != 0.0)
                        {
                            question.question.latitude = App.Position.Latitude;
                            question.question.longitude = App.Position.Longitude;
                            question.question.geo_accuracy = App.Position.Accuracy;
                        }
                    }
                };

                var image = new Image()
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    WidthRequest = 200,
                    HeightRequest = 200,
                    Aspect = Aspect.AspectFit
                };

                image.SetBinding(Image.SourceProperty, "image_url");
                image.SetBinding(IsVisibleProperty, "show_image");

                // Sets only the starting background; Update sets it again after each tap.
                BackgroundColor = choice.selected ? UI.BackgroundGrey : UI.White;

                // The content is the checkbox-and-label row, then an image/editor panel, then a
                // bottom border shown only when append_border is true. The panel's visibility is
                // read once from the editor and image at build time and is not updated afterwards.
                Content = new StackLayout()
                {
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children =
                    {
                        new StackLayout()
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Padding = new Thickness(10, 20, 10, 5),
                            Children =
                            {
                                check,
                                optionLabel,
                            }
                        },
                        new StackLayout()
                        {
                            Padding = new Thickness(10, 5, 10, 10),
                            Children =
                            {
                                image,
                                editor,
                            },
                            IsVisible = editor.IsVisible || image.IsVisible
                        },
                        new BoxView()
                        {
                            Color = UI.BorderGrey,
                            HeightRequest = 1,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            IsVisible = append_border
                        }
                    }
                };
            }

            /// <summary>
            /// Repaints from the bound model: highlight colour and grey background when selected.
            /// On each repaint, every cell whose choice has enable_editor enables its editor and
            /// calls Focus, in list order.
            /// </summary>
            public void Update()
            {
                var choice = (BindingContext as ChoiceModel);
                if (choice == null) return;

                check.Color = choice.selected ? UI.Highlight : UI.LightBlack;
                BackgroundColor = choice.selected ? UI.BackgroundGrey : UI.White;

                if (choice.enable_editor)
                {
                    editor.IsEnabled = true;
                    editor.Focus();
                }
                else
                {
                    editor.IsEnabled = false;
                }
            }

            /// <summary>
            /// Flips this choice. When that selects it, exclusivity is enforced among the passed
            /// choices, matched by _id. Selecting an exclusive choice clears every other selected
            /// choice, and selecting a normal one clears any selected exclusive ones. Example: with
            /// B and C selected, selecting exclusive A leaves only A; selecting B afterwards clears
            /// A. Clearing a choice changes nothing else.
            /// </summary>
            public void Toggle(ChoiceModel[] otherChoices)
            {
                var choice = (BindingContext as ChoiceModel);
                if (choice == null) return;

                choice.selected = !choice.selected;

                if (choice.selected)
                {
                    var selectedChoices = otherChoices.Where(x => x.selected && x._id != choice._id);
                    var excluisveChoices = otherChoices.Where(x => x.selected && x.exclusive && x._id != choice._id);
                    if (choice.exclusive && selectedChoices.HasItems())
                    {
                        selectedChoices.ForEach(x => x.selected = false);
                    }
                    else if(excluisveChoices.HasItems())
                    {
                        excluisveChoices.ForEach(x => x.selected = false);
                    }
                }
            }
        }

        /// <summary>
        /// cells mirrors list.Children in choice order, so UpdateViews can reach each row.
        /// </summary>
        private List<ChoiceView> cells;
        private StackLayout list;

        public _Question_multiple_select(QuestionModel question)
        {
            cells = new List<ChoiceView>();

            list = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0
            };

            _choices = question.choices;
            this.question = question;

            foreach (var c in question.choices)
            {
                // Every cell except the last gets a bottom border. With three choices, cells.Count
                // is 0, 1 and 2 against Length - 1 of 2, so only the third is built without one.
                var cell = new ChoiceView(this, c, (cells.Count != _choices.Length - 1));
                list.Children.Add(cell);
                cells.Add(cell);
            }

            var headerLabel = new CustomLabel(UI.Styles.LabelItalicized)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = question.hint,
                IsVisible = !string.IsNullOrEmpty(question.hint)
            };

            var header = new ContentView
            {
                Padding = new Thickness(10, 5),
                Content = headerLabel
            };

            Padding = 0;
            Spacing = 0;
            BackgroundColor = UI.White;
            BindingContext = _choices;
            VerticalOptions = LayoutOptions.FillAndExpand;
            Orientation = StackOrientation.Vertical;

            // The header is added only when the hint has non-whitespace text.
            if (!string.IsNullOrEmpty(question.hint) && !string.IsNullOrEmpty(question.hint.Trim()))
            {
                Children.Add(header);
            }
            Children.Add(list);
        }

        /// <summary>
        /// Called by a cell after each accepted tap.
        /// </summary>
        protected void UpdateViews()
        {
            foreach (var cell in cells)
            {
                cell?.Update();
            }

            if (OnValueChanged != null)
                OnValueChanged();
        }

        public void DisposeQuestion()
        {
        }

        public void RequestFocus()
        {
        }

        /// <summary>
        /// Needs isAnswered and at least multiselection_min selected choices. Example: with min 2,
        /// one selection fails. With null choices the count is null, the lifted comparison is
        /// false, and the final null check returns false.
        /// </summary>
        public bool HasValidAnswer()
        {
            if(question != null && question.isAnswered)
            {
                var numChoicesSelected = question.choices?.Count(x => x.selected);
                var multispinner_multi_interval = question.multiselection_min;
                if (numChoicesSelected < multispinner_multi_interval)
                    return false;
                return numChoicesSelected != null;
            }
            return false;
        }
        
        // Using for linear
        public string GetLinearInvalidMessage()
        {
            // Returns the minimum-selection message whenever the minimum is above 0, without
            // checking how many choices are currently selected.
            if(question.multiselection_min > 0)
            {
                return $"You must select at least {question.multiselection_min} choices for this question.";
            }
            return "";
        }
    }
}
