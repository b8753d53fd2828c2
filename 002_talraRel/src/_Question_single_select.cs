/*
 * Shows a question's choices as tappable rows in a vertical list, or as equal-width columns in a
 * grid, with an optional hint text above them. A ChoiceView is built for each ChoiceModel and
 * bound to it for its label, check colour, image and optional text editor. A tap toggles that
 * choice and clears the other selected choices. It then stamps the question with the time and
 * position and calls UpdateViews, which redraws every cell and raises OnValueChanged. The
 * selection is kept only in the ChoiceModel.selected flags, and SelectedValue reads it back from
 * them.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Windows.Input;

namespace talraRel
{
    public class _Question_single_select : StackLayout, IQuestionView
    {

        /// <summary>
        /// Shows one choice and the tap logic that changes it. The parent view, the choice model
        /// and the list of all choices are shared between cells through the _Question_single_select
        /// that created them.
        /// </summary>
        protected class ChoiceView : ContentView
        {
            public static int CELL_HEIGHT = 170;

            private BoxView check;
            private CustomEditor editor;

            public ChoiceView(_Question_single_select question, ChoiceModel choice, bool append_border = true)
            {
                this.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command<ChoiceModel>((ChoiceModel c) =>
                    {
                        if(choice != null)
                        {
                            // Toggle needs the full choice array so that it can clear the other
                            // selected choices before the cells are redrawn.
                            Toggle(question._choices);

                            if (question?.question != null)
                            {
                                question.question.last_answered_at = DateTime.UtcNow;
                                if (App.Position != null && App.Position.Longitude != 0 && App.Position.Latitude != 0)
                                {
                                    question.question.latitude = App.Position.Latitude;
                                    question.question.longitude = App.Position.Longitude;
                                    question.question.geo_accuracy = App.Position.Accuracy;
                                }
                            }

                            // Redraws every cell, not just this one, because the tap may have
                            // cleared a choice shown in another cell.
                            question.UpdateViews();
                        }
                    }),
                    CommandParameter = choice
                });

                BindingContext = choice;

                var labelChoice = new CustomLabel(NamedSize.Medium)
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                // Label, check colour, editor state and text, and image are all bound to
                // ChoiceModel fields, so changes to the model show up in the cell.
                labelChoice.SetBinding(Label.TextProperty, "label");

                check = new BoxView()
                {
                    WidthRequest = 10,
                    HeightRequest = 10,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                check.SetBinding(BoxView.ColorProperty, "color");

                // iOS gets the Chat keyboard and other platforms get the plain Text keyboard.
                var editorKeyboard = (App.IsIos) ? Keyboard.Chat : Keyboard.Text;
                editor = new CustomEditor()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 100,
                    Style = UI.Styles.EditorDefault,
                    Keyboard = editorKeyboard
                };
                
                editor.SetBinding(Editor.IsEnabledProperty, "enable_editor");
                editor.SetBinding(Editor.IsVisibleProperty, "allow_text");
                // The editor's text is bound to optional_value, so any typed text is kept on the
                // choice model and not on the question.
                editor.SetBinding(Editor.TextProperty, "optional_value");
                // Typing in the editor counts as answering, so it refreshes the timestamp and
                // position the same way a tap does, but it does not raise OnValueChanged.
                editor.TextChanged += (sender, e) =>
                {
                    if (question?.question != null)
                    {
                        question.question.last_answered_at = DateTime.UtcNow;
                        if (App.Position != null && App.Position.Longitude != 0 && App.Position.Latitude != 0)
                        {
                            question.question.latitude = App.Position.Latitude;
                            question.question.longitude = App.Position.Longitude;
                            question.question.geo_accuracy = App.Position.Accuracy;
                        }
                    }
                };

                var image = new Image()
                {
                    WidthRequest = 200,
                    HeightRequest = 200,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    Aspect = Aspect.AspectFit
                };
                image.SetBinding(Image.SourceProperty, "image_url");
                image.SetBinding(Image.IsVisibleProperty, "show_image");

                var stackContent = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10, 20, 10, 5),
                    Children =
                    {
                        check,
                        labelChoice
                    }
                };

                var border = new BoxView()
                {
                    Color = UI.BorderGrey,
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsVisible = append_border
                };

                // Only the starting background is set here, and Update keeps it in step with later
                // selection changes.
                if (choice.selected)
                {
                    BackgroundColor = UI.BackgroundGrey;
                }
                else
                {
                    BackgroundColor = UI.White;
                }

                var stackBody = new StackLayout()
                {
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children =
                    {
                        stackContent,
                        new StackLayout()
                        {
                            Padding = new Thickness(10, 5, 10, 10),
                            Children =
                            {
                                image,
                                editor
                            },
                            IsVisible = editor.IsVisible || image.IsVisible
                        },
                        border
                    }
                };

                Content = stackBody;
            }
            
            /// <summary>
            /// Sets the check colour and background from the selected flag, overriding the bound
            /// colour. It enables and focuses the editor when enable_editor is set, so the keyboard
            /// can open for a choice that takes extra text.
            /// </summary>
            public void Update()
            {
                var choice = (ChoiceModel)BindingContext;
                if (choice == null)
                {
                    return;
                }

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
            /// Tapping a selected choice clears it, so the question can end up with no choice
            /// selected. With A selected, tapping B selects B and clears A, and tapping B again
            /// leaves nothing selected. Only choices whose _id differs from the tapped one are
            /// cleared.
            /// </summary>
            public void Toggle(ChoiceModel[] otherChoices)
            {
                var choice = (ChoiceModel)BindingContext;
                if (choice == null)
                {
                    return;
                }

                choice.selected = !choice.selected;

                if (choice.selected)
                {
                    otherChoices.Where(x => x.selected && x._id != choice._id).ForEach(y => y.selected = false);
                }
            }

        }

        /// <summary>
        /// Holds the same array as question.choices, and the cells change the selected flags in it
        /// directly.
        /// </summary>
        public ChoiceModel[] _choices;

        private QuestionModel question;

        /// <summary>
        /// Holds the cells in display order so that UpdateViews can refresh them all.
        /// </summary>
        private List<ChoiceView> cells;
        private StackLayout list;
        private Grid grid;
        public event App.EmptyHandler OnValueChanged;

        public event EventHandler OnRequestFocusNext;

        /// <summary>
        /// The layout is chosen once here: isHorizontal builds the grid and leaves the list empty,
        /// otherwise it is the other way round.
        /// </summary>
        public _Question_single_select(QuestionModel question, bool isHorizontal = false)
        {
            cells = new List<ChoiceView>();
            list = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0
            };

            grid = new Grid();

            this._choices = question.choices;

            this.question = question;


            if (isHorizontal)
            {
                grid.ColumnDefinitions = new ColumnDefinitionCollection();

                int x = 0;

                foreach (var choice in question.choices)
                {
                    // Each choice gets a star-sized column of equal weight, so three choices take
                    // a third of the width each.
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                    // In the grid every cell shows a bottom border.
                    var cell = new ChoiceView(this, choice, true);

                    grid.Children.Add(cell, x, 0);

                    x++;

                    cells.Add(cell);
                }
            }
            else
            {
                foreach (var choice in question.choices)
                {
                    // Every row but the last gets a bottom border: with three choices, rows 0 and
                    // 1 have one and row 2, where cells.Count equals Length − 1, does not.
                    var cell = new ChoiceView(this, choice, cells.Count != this._choices.Length - 1);

                    list.Children.Add(cell);

                    cells.Add(cell);
                }
            }

            var labelHint = new CustomLabel(UI.Styles.LabelItalicized)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = question.hint,
                IsVisible = !String.IsNullOrEmpty(question.hint)
            };

            var stackHint = new ContentView()
            {
                Content = labelHint,
                Padding = new Thickness(10, 5)
            };

            Padding = 0;
            Spacing = 0;
            BackgroundColor = UI.White;
            BindingContext = _choices;
            VerticalOptions = LayoutOptions.FillAndExpand;
            Orientation = StackOrientation.Vertical;

            // The hint container is added only when the hint has non-whitespace text, which is
            // stricter than the label's own IsVisible test.
            if (!String.IsNullOrEmpty(question.hint) && !String.IsNullOrEmpty(question.hint.Trim()))
            {
                this.Children.Add(stackHint);
            }

            if(isHorizontal)
            {
                this.Children.Add(grid);
            }
            else
            {
                this.Children.Add(list);
            }

        }

        /// <summary>
        /// The cells are refreshed before OnValueChanged is raised, so listeners see the cells
        /// already in their new state.
        /// </summary>
        public void UpdateViews()
        {
            foreach (var item in cells)
            {
                item?.Update();
            }

            if(OnValueChanged != null)
            {
                OnValueChanged.Invoke();
            }
        }
        
        /// <summary>
        /// Returns the value of the first selected choice, or an empty string when the question is
        /// null, has no choices, nothing is selected or the value fails IsValid.
        /// </summary>
        public string SelectedValue
        {
            get
            {

                if(question != null && question.choices.HasItems())
                {
                    var choice = question.choices.FirstOrDefault(x => x.selected);
                    if(choice != null && choice.value.IsValid())
                    {
                        return choice.value;
                    }
                }

                return string.Empty;
            }
        }

        public void DisposeQuestion()
        {
        }

        public void RequestFocus()
        {
        }

        public bool HasValidAnswer()
        {
            return question != null && question.isAnswered;
        }

        public string GetLinearInvalidMessage()
        {
            return "";
        }

        /// <summary>
        /// Both containers are switched, whichever one is actually on screen.
        /// </summary>
        public void Disable()
        {
            list.IsEnabled = false;
            grid.IsEnabled = false;
        }

        public void Enable()
        {
            list.IsEnabled = true;
            grid.IsEnabled = true;
        }
    }
}
