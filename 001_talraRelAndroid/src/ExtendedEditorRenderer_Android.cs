/*
 * Gives the custom editor on Android a drawable background that swaps when focus changes, an
 * optional Send or Done keyboard action, and an optional placeholder hint. OnElementChanged sets
 * the starting background once and sets up the return key, the hint and the editor-action handler.
 * OnControlEditorAction turns Send or Done into the element's OnEnterPressed.
 * OnElementPropertyChanged watches IsFocused to swap between two drawables.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views.InputMethods;
using Android.Widget;
using talraRel.Android;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(talraRel.CustomEditor), typeof(ExtendedEditorRenderer_Android))]
namespace talraRel.Android
{
    public class ExtendedEditorRenderer_Android : EditorRenderer
    {
        public ExtendedEditorRenderer_Android(Context context) : base(context)
        {

        }

        public ExtendedEditorRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// Makes sure the starting background is applied only on the first element change that has
        /// a native control.
        /// </summary>
        private bool isSet;

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            if((!isSet) && Control != null) {
                isSet = true;
                Drawable backImage = global::Android.Support.V4.Content.ContextCompat.GetDrawable(this.Context, 2130837643);
                Control.SetBackground(backImage);
            }

            // The single & evaluates both operands, but the block still runs only when both are
            // true.
            if (Control != null & e.NewElement != null)
            {
                var view = e.NewElement as CustomEditor;

                // For Send and Done the field is single-line, so Enter fires the labelled IME
                // action instead of adding a newline. The 100-line limit and disabled horizontal
                // scrolling still let long text wrap across visual lines. Return keeps the default
                // multi-line behaviour.
                switch (view.ReturnKey)
                {
                    case CustomEntry.ReturnKeyType.Send:
                        Control.SetSingleLine(true);
                        Control.SetImeActionLabel("Send", ImeAction.Send);
                        Control.SetMaxLines(100);
                        Control.SetHorizontallyScrolling(false);
                        break;
                    case CustomEntry.ReturnKeyType.Done:
                        Control.SetSingleLine(true);
                        Control.SetImeActionLabel("Done", ImeAction.Done);
                        Control.SetMaxLines(100);
                        Control.SetHorizontallyScrolling(false);
                        break;
                    case CustomEntry.ReturnKeyType.Return:
                        break;
                }
                // The Send or Done action reaches OnEnterPressed only when Expands is set;
                // otherwise the handler is never attached.
                if (view.Expands)
                    Control.EditorAction += OnControlEditorAction;

                if (!string.IsNullOrEmpty(view.Placeholder))
                {
                    Control.Hint = view.Placeholder;
                }
            }
            
        }
        /// <summary>
        /// Handled starts false so any other action keeps Android's default handling. Send and Done
        /// call OnEnterPressed and are then marked handled.
        /// </summary>
        private void OnControlEditorAction(object sender, global::Android.Widget.TextView.EditorActionEventArgs ev) {
            ev.Handled = false;
            if(ev.ActionId == ImeAction.Send || ev.ActionId == ImeAction.Done) {
                (this.Element as CustomEditor)?.OnEnterPressed();
                ev.Handled = true;
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            var source = (CustomEditor)sender;
            // Reacts only to IsFocused changes: the focused state gets one drawable, and losing
            // focus restores the one applied in OnElementChanged.
            if (Control != null && source != null && e != null && e.PropertyName == "IsFocused") {
                
                if (source.IsFocused)
                {
                    Drawable backImage = global::Android.Support.V4.Content.ContextCompat.GetDrawable(this.Context, 2130837644);
                    Control.SetBackground(backImage);
                }
                else
                {
                    Drawable backImage = global::Android.Support.V4.Content.ContextCompat.GetDrawable(this.Context, 2130837643);
                    Control.SetBackground(backImage);
                }
            }
        }
    }
}
