/*
 * Banner views for status messages: three standalone views (spinner with text, text with subtext,
 * text with progress bar) and a NotificationView that slides a NotificationTargetView in and out.
 * Show passes NotificationViewSettings to the target view, which copies the text and shows a bar
 * or spinner as flagged. When the bar is shown, the target writes its own SetProgress into the
 * settings so the caller can drive it. Hide, or a tap on the cancel area, collapses the banner,
 * clears the stored settings and hands them to the callbacks.
 */
using Xamarin.Forms;
using System;

namespace talraRel
{
    /// <summary>
    /// A white running spinner beside a centred label. Text keeps its value in _text and writes the
    /// same value to the label.
    /// </summary>
    public class ActivityView : ContentView
    {
        string _text;
        public string Text
        {
            get { return _text; }
            set { label.Text = _text = value; }
        }
        CustomLabel label;

        public ActivityView()
        {
            label = new CustomLabel(UI.Styles.LabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };
            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;

            Content = new StackLayout 
            { 
                Orientation = StackOrientation.Horizontal,
                Children = 
                {
                    new ActivityIndicator 
                    {
                        IsRunning = true,
                        Color = UI.White
                    }, 
                    label 
                } 
            };
        }
    }

    /// <summary>
    /// Text and subtext sit side by side, 1 unit apart. Here an empty SubText leaves the sublabel
    /// visible.
    /// </summary>
    public class SimpleTextView : ContentView
    {
        string _text;
        string _sub_text;

        public string Text
        {
            get { return _text; }
            set { label.Text = _text = value; }
        }

        public string SubText
        {
            get { return _sub_text; }
            set { subLabel.Text = _sub_text = value; }
        }
        CustomLabel label;
        CustomLabel subLabel;

        public SimpleTextView()
        {
            label = new CustomLabel(UI.Styles.LabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            subLabel = new CustomLabel(UI.Styles.SubLabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Children =
                {
                    label,
                    subLabel
                }
            };
        }
    }

    /// <summary>
    /// A label above a full-width progress bar. The bar shows from the start until ShowProgress
    /// sets it false.
    /// </summary>
    public class ProgressView : ContentView
    {
        string _text;

        public string Text
        {
            get { return _text; }
            set { label.Text = _text = value; }
        }

        public bool ShowProgress
        {
            set { progress.IsVisible = value; }
        }

        CustomLabel label;
        ProgressBar progress;

        public ProgressView()
        {
            label = new CustomLabel(UI.Styles.LabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            progress = new ProgressBar()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;

            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    label,
                    progress
                }
            };
        }

        /// <summary>
        /// On Android the value is set at once; other platforms animate to it over 250 ms with a
        /// cubic ease-in. ProgressBar takes a 0 to 1 fraction, so 0.5 means half full.
        /// </summary>
        public void setProgress(double percentage)
        {
            if(App.IsAndroid)
            {
                progress.Progress = percentage;
                return;
            }

            progress.ProgressTo(percentage, 250, Easing.CubicIn);
        }
    }

    /// <summary>
    /// Carries what a notification shows. SetProgress is filled in by NotificationTargetView when
    /// ShowProgress is true; after that, calling it moves that view's bar.
    /// </summary>
    public class NotificationViewSettings
    {
        public string Text { get; set; }
        public string SubText { get; set; }

        public bool ShowProgress { get; set; }
        public bool ShowActivity { get; set; }

        public Action<double> SetProgress { get; set; }
    }

    public class NotificationTargetView : ContentView
    {
        NotificationViewSettings _target;
        public NotificationViewSettings Target
        {
            get { return _target; }
            set
            {
                // A null Target clears both texts and, through the checks below, hides the bar and
                // the spinner.
                this.Text = value?.Text;
                this.SubText = value?.SubText;

                if (progress != null)
                {
                    progress.IsVisible = value != null && value.ShowProgress;

                    // value cannot be null here, because IsVisible was just set from value !=
                    // null. This overwrites any action already stored in the settings'
                    // SetProgress.
                    if (progress.IsVisible)
                        value.SetProgress = this.SetProgress;
                }

                if (activityIndicator != null)
                {
                    activityIndicator.IsVisible = value != null && value.ShowActivity;
                }

                _target = value;
            }
        }
        string _text;

        public string Text
        {
            get { return _text; }
            set
            {
                // When label is null, _text is not updated either, so the getter keeps the old
                // value.
                if (label != null)
                {
                    label.Text = _text = value;
                }
            }
        }

        string _sub_text;

        public string SubText
        {
            get { return _sub_text; }
            set
            {
                if (subLabel != null)
                {
                    subLabel.Text = _sub_text = value;
                    // With no subtext, the sublabel takes no space and the main label stands alone
                    // in the column.
                    subLabel.IsVisible = !string.IsNullOrEmpty(value);
                }
            }
        }

        CustomLabel label;
        CustomLabel subLabel;
        ProgressBar progress;
        ActivityIndicator activityIndicator;

        public NotificationTargetView()
        {
            label = new CustomLabel(UI.Styles.LabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            subLabel = new CustomLabel(UI.Styles.SubLabelPan)
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            progress = new ProgressBar()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            activityIndicator = new ActivityIndicator()
            {
                IsRunning = true,
                Color = UI.White,
                IsVisible = false
            };

            // The spinner sits on the left, then a column of label, sublabel and bar. The spinner
            // and bar stay hidden until a Target asks for them.
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    activityIndicator,
                    new StackLayout
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        Spacing = 1,
                        Children =
                        {
                            label,
                            subLabel,
                            progress
                        }
                    }
                }
            };

        }

        /// <summary>
        /// Uses the same Android/other split as ProgressView.setProgress; percentage is a 0 to 1
        /// fraction.
        /// </summary>
        void SetProgress(double percentage)
        {
            if (progress == null)
                return;

            if (App.IsAndroid)
            {
                progress.Progress = percentage;
                return;
            }

            progress.ProgressTo(percentage, 250, Easing.CubicIn);
        }
    }

    public class NotificationView : ContentView
    {
        /// <summary>
        /// Both events receive the view and the settings it was showing. For OnHidden, these are
        /// the settings read just before they were cleared.
        /// </summary>
        public delegate void OnNotificationChangeHandler(NotificationView view, NotificationViewSettings content);
        public event OnNotificationChangeHandler OnHidden;
        public event OnNotificationChangeHandler OnShown;

        bool _isShowing;

        public bool isShowing
        {
            get { return _isShowing; }
        }

        /// <summary>
        /// Full banner height that the show animation grows toward.
        /// </summary>
        static int sTargetHeight = 65;

        bool _isCancelable;

        public bool isCancelable
        {
            get { return _isCancelable; }
            set { setCancelable(value); }
        }

        NotificationViewSettings _targetContent;

        public NotificationViewSettings TargetContent
        {
            get { return _targetContent; }
        }

        NotificationTargetView targetView;
        ContentView cancelableView;
        Image cancelImage;
        /// <summary>
        /// Replaced on every Show, so a later Show without onCancel drops the earlier action.
        /// </summary>
        Action<NotificationViewSettings> onCancelAction;

        public NotificationView()
        {
            _isCancelable = true;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Center;
            BackgroundColor = UI.NotificationColor;

            // One recognizer is shared by the faint clear icon and the 40-wide strip around it, so
            // a tap on either calls Cancel.
            var tapCancelHandler = new TapGestureRecognizer
            {
                Command = new Command(() => { Cancel(); })
            };

            cancelImage = new Image()
            {
                Source = ImageSource.FromFile("ic_clear_black_36dp.png"),
                Opacity = 0.2
            };
            cancelImage.GestureRecognizers.Add(tapCancelHandler);

            cancelableView = new ContentView
            {
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 80,
                Content = new ContentView
                {
                    WidthRequest = 40,
                    HeightRequest = 25,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Content = cancelImage                    
                }
            };
            cancelableView.GestureRecognizers.Add(tapCancelHandler);

            targetView = new NotificationTargetView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children =
                {
                    new ContentView { WidthRequest = 40 },
                    targetView,
                    cancelableView
                }
            };
            // Zero height keeps the collapsed banner from taking layout space before the first
            // Show.
            HeightRequest = 0;
        }

        private void setCancelable(bool canCancel)
        {
            _isCancelable = canCancel;
            cancelImage.IsVisible = canCancel;
        }

        public void Cancel()
        {
            // Taps are ignored while cancelling is off or nothing is showing, including during the
            // hide animation, since Hide clears _isShowing first.
            if (!isCancelable) return;
            if (!isShowing) return;

            Hide(onCancelAction);
        }

        /// <summary>
        /// Removes every recognizer on the view itself, which includes each onClick command added
        /// by earlier Show calls. The cancel recognizer sits on child views and is kept.
        /// </summary>
        public void ClearClickEvents()
        {
            GestureRecognizers.Clear();
        }

        public void Show(NotificationViewSettings showTarget = null, Command onClick = null, Action<NotificationViewSettings> onCancel = null)
        {
            // Each Show with onClick adds another recognizer without removing older ones, so
            // commands pile up until ClearClickEvents is called.
            if (onClick != null)
            {
                GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = onClick,
                });
            }

            _targetContent = showTarget;
            targetView.Target = showTarget;
            onCancelAction = onCancel;
            IsVisible = true;
            _isShowing = true;

            // Android skips the animation and goes straight to full height.
            if (App.IsAndroid)
            {
                OnShowComplete();
            }
            else
            {
                // Both named animations are stopped so a running hide or show cannot keep changing
                // the height under this one.
                this.AbortAnimation("hide");
                this.AbortAnimation("show");

                // Height follows the eased progress but never drops below the current Height.
                // Starting from 30 at progress 0.2, it stays at 30 (65 × 0.2 = 13); at progress 1
                // it reaches 65.
                var animation = new Animation(
                    (progress) => HeightRequest = Math.Max(Height, sTargetHeight * progress), 0, 1, Easing.CubicOut);

                this.Animate("show", animation, length: 350, finished: (progress, repeat) => OnShowComplete());
            }
        }

        void OnShowComplete()
        {
            // Pins the final height at 65 whether the animation ended short or Android skipped it.
            HeightRequest = sTargetHeight;

            if (OnShown != null)
                OnShown(this, _targetContent);
        }

        public void Hide(Action<NotificationViewSettings> onHidden = null)
        {
            // Cleared first, so Cancel ignores taps and the pending hide completion can tell
            // whether a Show came in meanwhile.
            _isShowing = false;

            if (App.IsAndroid)
            {
                OnHideComplete(onHidden);
            }
            else
            {
                this.AbortAnimation("hide");
                this.AbortAnimation("show");

                // Mirrors the show animation: height never rises above the current Height. A
                // banner caught at 30 stays at 30 until 65 × (1 − p) drops below it, at about p =
                // 0.54.
                var animation = new Animation(
                    (progress) => HeightRequest = Math.Min(Height, sTargetHeight * (1 - progress)), 0, 1, Easing.CubicOut);

                this.Animate("hide", animation, length: 350, finished: (progress, repeat) =>
                {
                    // Show sets _isShowing to true before aborting this animation, so a hide cut
                    // short by a new Show neither hides the view nor fires the callbacks.
                    if (!_isShowing)
                        OnHideComplete(onHidden);
                });
            }
        }

        private void OnHideComplete(Action<NotificationViewSettings> onHidden)
        {
            IsVisible = false;
            HeightRequest = 0;
            // Read before clearing, so the callbacks still get the settings that were on screen;
            // TargetContent is null from here on.
            var viewData = _targetContent;
            _targetContent = null;

            // The one-off callback from Hide or Cancel runs before the OnHidden event.
            if (onHidden != null)
                onHidden(viewData);

            if (OnHidden != null)
                OnHidden(this, viewData);
        }

    }
}
