/*
 * Builds a tabbed popup for one survey place and lets the user run actions on it from the tabs or
 * from a row of up to three buttons. The constructor picks a title from the context, starts a map
 * thumbnail load, and adds tabs depending on which data the context holds. It then looks up the
 * start, directions and preview actions and wires them to one shared command. Every action,
 * whether from a tab or a button, goes through OnActionSelected, which lets one action run at a
 * time and refreshes the context and assignment tab afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

using talraRel.Helpers;
using talraRel.Helpers.SurveyPlaceActions;

namespace talraRel
{
    public class SurveyPlacePopup : TabbedPopup
    {
        /// <summary>
        /// Set while an action is awaited, so a second tap is ignored instead of running a second
        /// action at the same time.
        /// </summary>
        bool actionInProgress;
        /// <summary>
        /// Kept so the assignment step can be refreshed after an action; stays null when the
        /// context has no place.
        /// </summary>
        AssignmentPopupTab assignment_tab;
        Command actionTapCommand;

        /// <summary>
        /// The title comes from the survey title, else the place's location name. Only when neither
        /// exists does the address fill the subtitle, so a popup with a title gets no subtitle.
        /// </summary>
        public SurveyPlacePopup(CustomPage page, PopupContext surveyPlace) : base(page, true)
        {
            BindingContext = surveyPlace;

            if (!string.IsNullOrEmpty(surveyPlace.survey?.title))
            {
                Title = surveyPlace.survey.title;
            }
            else if (!string.IsNullOrEmpty(surveyPlace.place?.location_name))
            {
                Title = surveyPlace.place.location_name;
            }
            else if (surveyPlace.place != null && surveyPlace.place.has_address)
            {
                Subtitle = surveyPlace.place?.address_and_location;
            }

            if (surveyPlace.place != null && surveyPlace.place.HasLocation)
            {
                // Not awaited, so the popup builds at once and the thumbnail appears whenever the
                // load finishes.
                GetPlaceThumbnail(surveyPlace.place);
            }

            // Assignment
            if (surveyPlace.place != null)
            {
                assignment_tab = new AssignmentPopupTab(page, surveyPlace)
                {
                    OnActionSelected = OnActionSelected
                };
                // Tab order is assignment, location, project. A context with a survey but no place
                // gets only the project tab.
                AddTab(assignment_tab);

                // Location
                if (surveyPlace.place.HasLocation)
                {
                    AddTab(new PlacePopupTab(page, surveyPlace)
                    {
                        OnActionSelected = OnActionSelected
                    });
                }
            }

            // Project
            if (surveyPlace.survey != null)
            {
                AddTab(new ProjectPopupTab(page, surveyPlace)
                {
                    OnActionSelected = OnActionSelected
                });
            }

            // Runs after all tabs are added, so the selection can choose among every tab.
            SelectTab();

            // Actions
            var mainAction = surveyPlace.Actions.Find(x => x.IsActionAvailable(surveyPlace.survey_place) && IsMainAction(x));
            var drivingDirections = surveyPlace.Actions.Find(x => x.GetType() == typeof(ActionDrivingDirections) && x.IsActionAvailable(surveyPlace.survey_place));
            var previewResponses = surveyPlace.Actions.Find(x => x.IsActionAvailable(surveyPlace.survey_place) && x.GetType() == typeof(ActionViewExampleResponses));

            // Example responses take priority; ActionPreview fills the preview button only when no
            // example-responses action is available.
            if (previewResponses == null)
            {
                previewResponses = surveyPlace.Actions.Find(x => x.IsActionAvailable(surveyPlace.survey_place) && x.GetType() == typeof(ActionPreview));
            }

            // layout
            var stacklayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Padding = new Thickness(10, 0, 10, 20),
                Spacing = 50
            };

            var mainActionIcon = new Image { Source = "start.png", HorizontalOptions = LayoutOptions.Center, HeightRequest = 45 };
            var drivingDirectionsIcon = new Image { Source = "directions.png", HorizontalOptions = LayoutOptions.Center, HeightRequest = 45 };
            var previewResponsesIcon = new Image { Source = "preview.png", HorizontalOptions = LayoutOptions.Center, HeightRequest = 45 };

            mainActionIcon.Source = "start_retail.png";
            drivingDirectionsIcon.Source = "directions_retail.png";
            previewResponsesIcon.Source = "preview_retail.png";

            var mainActionLabel = new CustomLabel(NamedSize.Medium)
            {
                HorizontalOptions = LayoutOptions.Center,
                Style = UI.Styles.LabelCondensedLarge,
                TextColor = UI.LightBlack
            };

            var mainActionLayout = new StackLayout
            {
                Children = { mainActionIcon, mainActionLabel },
                IsVisible = mainAction != null
            };
            mainActionLabel.SetBinding(Label.TextProperty, new Binding("action_title"));
            // The binding replaces the IsVisible value set above once a binding context is
            // present. Visibility then follows preferred_action rather than the mainAction found
            // at build time.
            mainActionLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("preferred_action", converter: new TemplateConverter<SurveyPlaceAction, bool>(x => x != null && IsMainAction(x))));

            var drivingDirectionsLayout = new StackLayout
            {
                Children =
                {
                    drivingDirectionsIcon,
                    new CustomLabel(NamedSize.Medium)
                    {
                        Text = drivingDirections?.action,
                        HorizontalOptions = LayoutOptions.Center,
                        Style = UI.Styles.LabelCondensedLarge,
                        TextColor = UI.LightBlack
                    }
                },
                IsVisible = drivingDirections != null
            };
            var previewResponsesLayout = new StackLayout
            {
                Children =
                {
                    previewResponsesIcon,
                    new CustomLabel(NamedSize.Medium)
                    {
                        Text = "Preview",
                        HorizontalOptions = LayoutOptions.Center,
                        Style = UI.Styles.LabelCondensedLarge,
                        TextColor = UI.LightBlack
                    }
                },
                IsVisible = previewResponses != null
            };

            // Shared by all three buttons. A tapped main action is replaced by the context's
            // preferred_action, so the button runs what the bound label shows. A null parameter,
            // from a button whose action was not found, reaches OnActionSelected and is rejected
            // there.
            actionTapCommand = new Command(async parameter => {
                var context = (PopupContext)BindingContext;
                // By design a tapped main action runs the popup's preferred action
                if (context != null && context.has_action && IsMainAction((SurveyPlaceAction)parameter))
                {
                    await OnActionSelected(context, context.preferred_action);
                }
                else
                {
                    await OnActionSelected(context, (SurveyPlaceAction)parameter);
                }
            });
            mainActionLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = actionTapCommand, CommandParameter = mainAction });
            drivingDirectionsLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = actionTapCommand, CommandParameter = drivingDirections });
            previewResponsesLayout.GestureRecognizers.Add(new TapGestureRecognizer { Command = actionTapCommand, CommandParameter = previewResponses });

            stacklayout.Children.Add(mainActionLayout);
            stacklayout.Children.Add(drivingDirectionsLayout);
            stacklayout.Children.Add(previewResponsesLayout);

            // add button to popup
            Children.Add(stacklayout);
        }

        /// <summary>
        /// async void, so the caller cannot await it. The image source is assigned on the main
        /// thread because it updates the UI.
        /// </summary>
        async void GetPlaceThumbnail(PlaceModel place)
        {
            var mapImageSource = await (App.DeviceInfo?.GetMapThumbnail(place));

            Device.BeginInvokeOnMainThread(() => {
                ThumbnailSource = mapImageSource;
            });
        }

        /// <summary>
        /// Returns false only when nothing ran: no survey place, no action, or another action still
        /// running. It returns true after any run, even a failed one, so the result does not report
        /// the action's success.
        /// </summary>
        async Task<bool> OnActionSelected(PopupContext context, SurveyPlaceAction action)
        {
            if (context?.survey_place == null || action == null || actionInProgress)
            {
                return false;
            }

            // Blocks taps from any tab or button during the await. An exception from the action
            // counts as a failed action, so the flag is still reset below.
            actionInProgress = true;

            // The popup stays successful once any action has succeeded. For example, a prior
            // success followed by a failure gives true || false, so it remains true.
            bool popupSuccess = IsPopupSuccess;

            bool success;
            try
            {
                success = await action.OnActionSelected(context.survey_place, page);
            }
            catch (Exception)
            {
                success = false;
            }

            IsPopupSuccess = popupSuccess || success;

            // The context is notified before the assignment step is refreshed, so the step reads
            // the updated assignment.
            context.NotifyDataChange();

            Device.BeginInvokeOnMainThread(() =>
            {
                assignment_tab?.assignment_step?.Update(context.survey_place?.assignment);
            });

            actionInProgress = false;
            return true;
        }

        /// <summary>
        /// Compares exact runtime types, so classes derived from these types do not count as main
        /// actions unless they are listed here.
        /// </summary>
        bool IsMainAction(SurveyPlaceAction action)
        {
            return action != null && (
                action.GetType() == typeof(ActionStart) || action.GetType() == typeof(ActionContinue) || action.GetType() == typeof(ActionStartDisabled) || 
                action.GetType() == typeof(ActionStartShipping) || action.GetType() == typeof(ActionStartShippingClient) || action.GetType() == typeof(ActionStartShippingHold) ||
                action.GetType() == typeof(ActionRequest) || action.GetType() == typeof(ActionClaim)
            );
        }
    }

    public class PopupContext : PlaceContext
    {
        /// <summary>
        /// Static, so one list of action instances is built on first use and shared by every
        /// PopupContext. Its order sets the priority of the Find calls in the popup.
        /// </summary>
        static List<SurveyPlaceAction> _actions;
        public override List<SurveyPlaceAction> Actions
        {
            get
            {
                if (_actions == null)
                {
                    _actions = new List<SurveyPlaceAction>() {
                        new ActionStart(), new ActionStartShipping(), new ActionStartShippingClient(), new ActionStartShippingHold(),
                        new ActionStartDisabledTimeWindow(), new ActionStartDisabledUpcoming(), new ActionStartDisabledNotInRadius(), new ActionRequestDisabledPending(), new ActionRequestDisabledInLine(),
                        new ActionUpload(), new ActionContinue(), new ActionShowBonusDetails(), new ActionContinueDisabledUpload(),
                        new ActionRequest(), new ActionRequestWaitList(),
                        new ActionClaim(), new ActionConfirm(),
                        new ActionExtendDeadline(), new ActionExtendDeadlineDisabled(), new ActionSpecialRequest(),
                        new ActionPreview(), new ActionViewExampleResponses(),
                        new ActionEnroute(), new ActionShowShipmentTracking(), new ActionShowMap(), new ActionDrivingDirections(), new ActionAddCalendar(false), new ActionShowCalendarEvent(),
                        new ActionProjectInfo()
                    };
                }
                return _actions;
            }
        }

        /// <summary>
        /// Built lazily and shared across all instances, like the action list.
        /// </summary>
        static List<SurveyPlaceAction> _destructiveActions;
        public override List<SurveyPlaceAction> DestructiveActions
        {
            get
            {
                if (_destructiveActions == null)
                {
                    _destructiveActions = new List<SurveyPlaceAction>() {
                        new ActionDelete(), new ActionDeleteReservation(), new ActionDeleteClaim(), new ActionDeleteRequest()
                    };
                }
                return _destructiveActions;
            }
        }

        public PopupContext(SurveyPlace surveyPlace) : base(surveyPlace)
        {
        }
    }
}
