/*
 * Builds a developer-only settings screen and a viewer for an in-memory log of network calls. The
 * constructor fills question models from persisted settings and the current API state. Most edits
 * take effect only when SET runs: it calls SetTarget, then sets the token and the update interval,
 * and moves the position if it changed. The three store-view switches instead save their settings
 * as soon as they are toggled. AddNetworkEntry appends to a static list shared across the process;
 * NetworkLogPage lists it and opens NetworkDetailPage for a tapped entry. ApplyTarget and
 * ShowApiTargetToast are static, so they need no page instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;

using talraRel.Helpers;
using Plugin.Toasts;

namespace talraRel
{
    public class DebugPage : CustomPage
    {
        /// <summary>
        /// Holds the API target choices; SetTarget reads which ChoiceModel is selected and the
        /// Custom choice's optional_value when SET runs.
        /// </summary>
        QuestionModel apiTargetQuestion;
        /// <summary>
        /// Holds the two HTTP client choices; SetTarget maps the selected value onto UseSimpleHttp.
        /// </summary>
        QuestionModel httpQuestion;

        /// <summary>
        /// One recorded network call. Timestamps left at default(DateTime) mean that time was not
        /// captured.
        /// </summary>
        private class NetworkEntry
        {
            public string type { get; set; }
            public string request { get; set; }
            public string response { get; set; }
            public string body { get; set; }

            public DateTime response_time { get; set; }
            public DateTime request_time { get; set; }

            /// <summary>
            /// True only when both timestamps differ from default(DateTime), so an entry added
            /// without times gets no made-up duration.
            /// </summary>
            public bool times_set
            {
                get
                {
                    return this.response_time != default(DateTime) && this.request_time != default(DateTime);
                }
            }

            /// <summary>
            /// Response time minus request time, in seconds. It is only meaningful when times_set
            /// is true, and it is negative if the response time is earlier.
            /// </summary>
            public double duration_seconds
            {
                get
                {
                    return (this.response_time - this.request_time).TotalSeconds;
                }
            }

            /// <summary>
            /// Formats to two decimals in the current culture's number format, e.g. 1.234 s gives
            /// "1.23s"; gives "?s" when either time is missing.
            /// </summary>
            public string duration_text
            {
                get
                {
                    if (!this.times_set)
                        return "?s";

                    return string.Format("{0}s", this.duration_seconds.ToString("N2"));
                }
            }

            /// <summary>
            /// Upper-cases the type and appends the duration in parentheses, e.g. "get" over 0.5 s
            /// gives "GET (0.50s)"; the log row binds to this.
            /// </summary>
            public string type_and_duration_text
            {
                get
                {
                    return string.Format("{0}{1}",
                                         this.type.ToUpper(),
                                         string.Format(" ({0})", this.duration_text));
                }
            }
        }
        /// <summary>
        /// Shared by every page in the process, and entries are only appended. A plain List raises
        /// no change notifications, so an open log page does not show entries added after its list
        /// was bound.
        /// </summary>
        static List<NetworkEntry> NETWORK_LOG = new List<NetworkEntry>();

        public DebugPage()
        {
            Title = "Debug Utils";

            // Read once here. Each choice is preselected by comparing its value to the stored
            // target, so a stored value that matches none leaves no choice selected.
            var target = Helpers.Settings.APITarget;
            // The Custom choice carries the stored custom root in optional_value and allows text
            // entry; SetTarget saves that text whichever choice is picked.
            apiTargetQuestion = new QuestionModel()
            {
                text = "API Target",
                choices = new ChoiceModel[]
                {
                    new ChoiceModel()
                    {
                        label = "Staging",
                        value = "Staging",
                        selected = "Staging" == target,
                        _id = "1"
                    },
                    new ChoiceModel()
                    {
                        label = "Production",
                        value = "Production",
                        selected = "Production" == target,
                        _id = "2"
                    },
                    new ChoiceModel()
                    {
                        label = "Custom",
                        value = "Custom",
                        selected = "Custom" == target,
                        optional_value = Helpers.Settings.APICustomTarget,
                        _id = "3",
                        allow_text = true
                    }
                }
            };
            // The title view and the single-select view are both given the same apiTargetQuestion
            // object that SET later reads.
            var apiTargetCell = new QuestionTitleView(apiTargetQuestion, 1, false);
            var apiTargetChoices = new _Question_single_select(apiTargetQuestion, false);

            // Maps the stored boolean onto the choice values "simple" and "modern", so exactly one
            // of the two choices starts selected.
            var httpTarget = Helpers.Settings.UseSimpleHttp ? "simple" : "modern";
            httpQuestion = new QuestionModel()
            {
                text = "Http Client",
                choices = new ChoiceModel[]
                {
                    new ChoiceModel()
                    {
                        label = "Modern Http",
                        value = "modern",
                        selected = "modern" == httpTarget,
                        _id = "1"
                    },
                    new ChoiceModel()
                    {
                        label = "Simple Http",
                        value = "simple",
                        selected = "simple" == httpTarget,
                        _id = "2"
                    }
                }
            };
            var httpTargetCell = new QuestionTitleView(httpQuestion, 5, false);
            var httpTargetChoices = new _Question_single_select(httpQuestion, false);

            // Prefills with the live API token, or the signed-in user's token when there is no API
            // object or no token; SET copies the answer back into App.Api.Token.
            QuestionModel tokenQuestion = new QuestionModel()
            {
                text = "Inject Token",
                answer = App.Api?.Token ?? App.User?.token
            };
            var tokenCell = new QuestionTitleView(tokenQuestion, 3, true);
            var tokenQuestionText = new _Question_free_text(tokenQuestion);

            // This must be set before the position choices are built. The first choice uses it as
            // label and value, and SET compares the chosen value with it to decide whether to move
            // the position.
            startPosition = GetPositionString(App.Position);
            QuestionModel positionQuestion = new QuestionModel()
            {
                text = "Custom Position",
                answer = startPosition
            };
            var positionCell = new QuestionTitleView(positionQuestion, 4, true);
            // The fixed values are "lat, lng" strings that GetStringPosition parses. "Other" has
            // an empty value and supplies its typed text through optional_value instead.
            positionQuestion.choices = new ChoiceModel[]
            {
                new ChoiceModel()
                {
                    selected = true,
                    label = startPosition,
                    value = startPosition,
                    _id = "1"
                },
                new ChoiceModel()
                {
                    selected = false,
                    label = "San Francisco",
                    value = "37.7749, -122.4194",
                    _id = "2"
                },
                new ChoiceModel()
                {
                    selected = false,
                    label = "Atlanta",
                    value = "33.7490, -84.3880",
                    _id = "3"
                },
                new ChoiceModel()
                {
                    selected = false,
                    label = "Boston",
                    value = "42.3601, -71.0589",
                    _id = "4"
                },
                new ChoiceModel()
                {
                    selected = false,
                    label = "(0,0)",
                    value = "0.0, 0.0",
                    _id = "5"
                },
                new ChoiceModel()
                {
                    selected = false,
                    label = "Other",
                    value = "",
                    allow_text = true,
                    _id = "6"
                }
            };
            var positionAnswers = new _Question_single_select(positionQuestion, false);

            // Shows the current span in milliseconds, e.g. a one-minute span shows "60000"; SET
            // parses it back.
            QuestionModel updateQuestion = new QuestionModel()
            {
                text = "Check Updates Interval (in ms)",
                answer = API.UPDATE_SURVEYS_SPAN.TotalMilliseconds.ToString()
            };
            var updateCell = new QuestionTitleView(updateQuestion, 2, true);
            var updateQuestionText = new _Question_free_text(updateQuestion);

            var storeViewCell = new QuestionTitleView(new QuestionModel()
            {
                text = "Store View"
            }, 6, false);

            // Unlike the question fields, each store-view switch writes its setting on every
            // toggle, without waiting for SET.
            var showStoreViewClaim = new Switch()
            {
                HorizontalOptions = LayoutOptions.End,
                IsToggled = Helpers.Settings.ShowStoreViewClaim
            };
            showStoreViewClaim.Toggled += (sender, e) =>
            {
                if(e != null)
                    Helpers.Settings.ShowStoreViewClaim = e.Value;
            };
            var labelCell = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Store View For Claim Projects",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // The label sits in the Auto column, sized to its text. The switch is added at column
            // 1, row 0, in the Star column and end-aligned, so it sits at the right edge.
            var gridA = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Star}
                },
                Children =
                {
                    labelCell,
                    { showStoreViewClaim, 1, 0 },
                },
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5, 10, 5, 0)
            };

            // Same layout and save-on-toggle behavior as the claim switch, here for
            // ShowStoreViewRecommended.
            var showStoreViewRecommended = new Switch()
            {
                HorizontalOptions = LayoutOptions.End,
                IsToggled = Helpers.Settings.ShowStoreViewRecommended
            };
            showStoreViewRecommended.Toggled += (sender, e) => {
                if(e != null)
                    Helpers.Settings.ShowStoreViewRecommended = e.Value;
            };
            var labelCellB = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Store View For Recommended Projects",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            var gridB = new Grid
            {
                ColumnDefinitions =
                        {
                                new ColumnDefinition {Width = GridLength.Auto},
                                new ColumnDefinition {Width = GridLength.Star}
                        },
                Children =
                        {
                                labelCellB,
                                { showStoreViewRecommended, 1, 0 },
                        },
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5, 10, 5, 0)
            };

            // Same layout and save-on-toggle behavior again, here for ShowStoreViewAll.
            var showStoreViewAll = new Switch()
            {
                HorizontalOptions = LayoutOptions.End,
                IsToggled = Helpers.Settings.ShowStoreViewAll
            };
            showStoreViewAll.Toggled += (sender, e) => {
                if(e != null)
                    Helpers.Settings.ShowStoreViewAll = e.Value;
            };
            var labelCellC = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Store View For All Projects",
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            var gridC = new Grid
            {
                ColumnDefinitions =
                        {
                                new ColumnDefinition {Width = GridLength.Auto},
                                new ColumnDefinition {Width = GridLength.Star}
                        },
                Children =
                        {
                                labelCellC,
                                { showStoreViewAll, 1, 0 },
                        },
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5, 10, 5, 0)
            };


            // Kept in the outer stack outside the ScrollView, so it stays on screen below the
            // scrolled form.
            var btnSet = new CustomButton
            {
                Text = "SET",
                HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End
            };

            // Runs synchronously on the UI thread, between UI.Busy and UI.NotBusy.
            btnSet.Command = new Command(() =>
            {
                UI.Busy(this);
                btnSet.IsEnabled = false;

                // SetTarget runs first, so API.ROOT_URL and the HTTP setting are changed before
                // the token is placed on App.Api.
                SetTarget();
                App.Api.Token = tokenQuestion.answer;
                double d = 0;
                // If parsing fails, d stays 0 and the update span becomes zero; e.g. "30000" gives
                // 30 seconds.
                Double.TryParse(updateQuestion.answer, out d);
                API.UPDATE_SURVEYS_SPAN = TimeSpan.FromMilliseconds(d);

                btnSet.IsEnabled = true;

                // Reads the selected position choice. "Other" contributes its typed text, and
                // every other choice contributes its fixed value.
                var finalPosition = positionQuestion.choices.FirstOrDefault(x => x.selected);
                var final = "";
                if (finalPosition.allow_text) {
                    final = finalPosition.optional_value;
                } else {
                    final = finalPosition.value;
                }
                // Only a change moves the position: picking the first choice keeps startPosition
                // and skips this block. A new position goes into App.Position and is saved with a
                // UTC timestamp. startPosition is then updated, so a repeated SET with the same
                // value does nothing; e.g. Boston gives latitude 42.3601, longitude -71.0589.
                if (final != startPosition) {
                    App.Position = GetStringPosition(final);
                    talraRel.Helpers.Settings.LastLatitude = App.Position.Latitude;
                    talraRel.Helpers.Settings.LastLongitude = App.Position.Longitude;
                    talraRel.Helpers.Settings.LastLocationTimestamp = DateTime.UtcNow;
                    startPosition = final;
                }
                UI.NotBusy(this);
            });

            // The outer stack holds the scrolling form and, below it, the SET button; the first
            // row of the form opens the network log.
            Content = new StackLayout
            {
                Padding = 0,
                Children =
                {
                    new ScrollView
                    {
                        Padding = 0,
                        Content = new StackLayout
                        {
                            Padding = 0,
                            Spacing = 0,
                            Children =
                            {
                                new ContentView
                                {
                                    Padding = new Thickness(20, 10),
                                    Content = new CustomButton() {Text = "NETWORK LOG",HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command(async () =>
                    {
                        await Navigation.PushAsync(new NetworkLogPage(), App.ShouldAnimate);
                    })}
                                },
                                apiTargetCell,
                                apiTargetChoices,
                                updateCell,
                                updateQuestionText,
                                tokenCell,
                                tokenQuestionText,
                                positionCell,
                                positionAnswers,
                                httpTargetCell,
                                httpTargetChoices,
                                storeViewCell,
                                gridA,
                                gridB,
                                gridC
                            }
                        }
                    },
                    btnSet
                }
            };
        }

        /// <summary>
        /// The position string shown when the page was built, or the one last applied by SET; it is
        /// the baseline that SET compares against.
        /// </summary>
        private string startPosition;

        /// <summary>
        /// Formats as "lat, lng" with default double formatting. A null position gives ", " because
        /// both null-conditional parts become null.
        /// </summary>
        private string GetPositionString(Position position) {
            return string.Format("{0}, {1}", position?.Latitude.ToString(), position?.Longitude.ToString());
        }
        /// <summary>
        /// Inverse of GetPositionString: a string that splits into exactly two comma-separated
        /// parts is parsed, and leading spaces are accepted, so "33.7490, -84.3880" gives (33.749,
        /// -84.388). Any other count of parts, or a part that fails to parse, leaves 0 for that
        /// coordinate, so an empty "Other" entry yields (0, 0).
        /// </summary>
        private Position GetStringPosition(string position) {
            var pieces = Utilities.OnNull(position, "").Split(new char[] {','});
            double lat = 0;
            double lng = 0;
            if (pieces.Length == 2) {
                Double.TryParse(pieces[0], out lat);
                Double.TryParse(pieces[1], out lng);
            }
            return new Position()
            {
                Latitude = lat,
                Longitude = lng
            };
        }

        /// <summary>
        /// Requires a selected choice in each of the two questions, because First throws otherwise.
        /// It applies the API root, maps the HTTP choice onto UseSimpleHttp and saves the target
        /// and the Custom text. Last, it shows the toast, which reads the values just saved.
        /// </summary>
        void SetTarget()
        {
            var target = apiTargetQuestion.choices.First(x => x.selected);
            ApplyTarget(target.value, target.optional_value);

            var httpTarget = httpQuestion.choices.First(x => x.selected).value;
            // Any value other than the two known ones leaves UseSimpleHttp as it was.
            switch (httpTarget)
            {
                case "simple":
                    Helpers.Settings.UseSimpleHttp = true;
                    break;

                case "modern":
                    Helpers.Settings.UseSimpleHttp = false;
                    break;
            }

            Helpers.Settings.APITarget = target.value;
            // Saved from the Custom choice whether or not it is selected, so typed text survives
            // switching to Staging or Production.
            Helpers.Settings.APICustomTarget = apiTargetQuestion.choices.First(x => x.value == "Custom").optional_value;

            ShowApiTargetToast();
        }

        /// <summary>
        /// Sets API.ROOT_URL for a target as the debug page names it; App applies the persisted
        /// target at start the same way.
        /// </summary>
        public static void ApplyTarget(string targetValue, string customTarget)
        {
            // An unrecognized target leaves API.ROOT_URL unchanged; Custom uses the typed text
            // exactly as given.
            switch (targetValue)
            {
                case "Staging":
                    API.ROOT_URL = "https://api-staging.example/api/";
                    break;

                case "Production":
                    API.ROOT_URL = "https://api.example/api/";
                    break;

                case "Custom":
                    API.ROOT_URL = customTarget;
                    break;
            }
        }

        /// <summary>
        /// Resolves the platform toast service through DependencyService and returns its task. The
        /// toast shows the persisted target name as its title and the current root URL as its text,
        /// for two seconds.
        /// </summary>
        public static Task<bool> ShowApiTargetToast()
        {
            return DependencyService.Get<IToastNotificator>()
                                    .Notify(ToastNotificationType.Info,
                                            "API Target: " + Helpers.Settings.APITarget,
                                            API.ROOT_URL,
                                            TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Callers that omit the times leave them at default(DateTime), and the entry's duration
        /// then shows "?s"; both times must be passed to get a number.
        /// </summary>
        public static void AddNetworkEntry(string type,
                                           string request,
                                           string response,
                                           string body = null,
                                           DateTime requestTime = default(DateTime),
                                           DateTime responseTime = default(DateTime))
        {
            NETWORK_LOG.Add(new NetworkEntry()
            {
                type = type,
                request = request,
                response = response,
                body = body,
                request_time = requestTime,
                response_time = responseTime
            });
        }

        /// <summary>
        /// Lists the shared NETWORK_LOG in insertion order, oldest first, using one NetworkLogCell
        /// per entry.
        /// </summary>
        class NetworkLogPage : CustomPage
        {

            public NetworkLogPage()
            {
                Title = "Network Log";

                var list = new CustomListView(typeof(NetworkLogCell));
                list.ItemSelected += async (object sender, SelectedItemChangedEventArgs e) =>
                {
                    var rootFromSelectedItem = (NetworkEntry)e.SelectedItem;
                    // Clearing the selection lets the same row be tapped again. It also raises
                    // ItemSelected once more with a null item, which the following check ignores.
                    list.SelectedItem = null;
                    if (rootFromSelectedItem == null)
                        return;
                    await Navigation.PushAsync(new NetworkDetailPage(rootFromSelectedItem), App.ShouldAnimate);
                };

                list.ItemsSource = NETWORK_LOG;

                this.Content = list;
            }
        }

        /// <summary>
        /// Shows each field as a bold heading, its value below it and a padded spacer, in the order
        /// Type, Duration, Request, Body, Response; a null body or response shows an empty label.
        /// </summary>
        private class NetworkDetailPage : ContentPage {
            public NetworkDetailPage(NetworkEntry entry) {
                Title = "Request Details";

                List<Tuple<string, string>> items = new List<Tuple<string, string>>();
                items.Add(new Tuple<string, string>("Type", entry.type));
                items.Add(new Tuple<string, string>("Duration", entry.duration_text));
                items.Add(new Tuple<string, string>("Request", entry.request));
                items.Add(new Tuple<string, string>("Body", entry.body));
                items.Add(new Tuple<string, string>("Response", entry.response));

                var stack = new StackLayout
                {
                    Padding = 5,
                    Spacing = 0
                };

                foreach (Tuple<string, string> item in items) {
                    stack.Children.Add(
                        new CustomLabel
                        {
                            FontSize = 18,
                            FontAttributes = FontAttributes.Bold,
                            Text = item.Item1
                        }
                    );
                    stack.Children.Add(
                        new CustomLabel
                        {
                            FontSize = 14,
                            Text = item.Item2
                        }
                    );
                    stack.Children.Add(
                        new ContentView {
                            Padding = 5
                        }
                    );
                }

                this.Content = new ScrollView
                {
                    Padding = 0,
                    Content = stack
                };
            }
        }

		/// <summary>
		/// Each row's binding context is a NetworkEntry, so the two labels bind to
		/// type_and_duration_text and request by property name.
		/// </summary>
		class NetworkLogCell : ViewCell
		{
			public NetworkLogCell()
            {
                // The fixed width of 110 keeps the type column aligned across rows; the request
                // text beside it is truncated at a width of 250.
                var lblType = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = 110
                };
				lblType.SetBinding(Label.TextProperty, new Binding("type_and_duration_text"));

                var lblText = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
				{
					HorizontalOptions = LayoutOptions.Start,
					WidthRequest = 250,
				};
				lblText.LineBreakMode = LineBreakMode.TailTruncation;
                lblText.FontSize = 14;
				lblText.SetBinding(Label.TextProperty, new Binding("request"));

				// A padded horizontal strip of the two labels, followed by a BoxView styled as a
				// horizontal border that separates rows.
				View = new StackLayout
				{
                    Padding = 0,
					BackgroundColor = UI.White,
					Children =
					{
                        new StackLayout {
                            Padding = new Thickness(10,10,10,0),
                            Spacing = 0,
                            Children = {
                                new StackLayout {
                                    Orientation = StackOrientation.Horizontal,
                                    Spacing = 0,
                                    Padding = 0,
                                    Children = {
                                        lblType,
                                        new ContentView {
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            VerticalOptions = LayoutOptions.FillAndExpand,
                                            Content = lblText
                                        }
                                    }
                                }
                            }
                        },

						new BoxView{Style = UI.Styles.BorderH}
					}
				};
			}
		}
    }
}
