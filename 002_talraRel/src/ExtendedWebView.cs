/*
 * Extends an external-link web view with three events that other code raises through public
 * methods. BroadcastEvent and BroadcastValue pass strings on to subscribers. Share hands a file
 * name and subject to a handler and returns its task for the caller to await. Two nullable padding
 * values, unset by default, are kept as bindable properties, and an auto-size flag defaults to
 * true.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace talraRel
{
    public class ExtendedWebView : OpenExternalWebView
    {
        public event JavascriptEventArgs OnJavascriptEvent;
        public event JavascriptKeyValueArgs OnJavascriptValue;
        public event ShareArgs OnShareRequest;

        public static readonly BindableProperty NativePaddingLeftProperty = 
            BindableProperty.Create(nameof(NativePaddingLeft), typeof (Nullable<int>), typeof (ExtendedWebView), null);

        public static readonly BindableProperty NativePaddingRightProperty =
            BindableProperty.Create(nameof(NativePaddingRight), typeof(Nullable<int>), typeof(ExtendedWebView), null);

        public Nullable<int> NativePaddingLeft 
        {
            get { return (Nullable<int>) GetValue(NativePaddingLeftProperty); }
            set
            {
                // Skips SetValue when the value is unchanged, and a null compared with null counts
                // as unchanged.
                if (NativePaddingLeft != value)
                {
                    SetValue(NativePaddingLeftProperty, value);
                }
            }
        }

        public Nullable<int> NativePaddingRight
        {
            get { return (Nullable<int>) GetValue(NativePaddingRightProperty); }
            set
            {
                if (NativePaddingRight != value)
                {
                    SetValue(NativePaddingRightProperty, value);
                }
            }
        }

        public void BroadcastEvent(string eventId)
        {
            OnJavascriptEvent?.Invoke(eventId);
        }

        public void BroadcastValue(string valueKey, string value)
        {
            OnJavascriptValue?.Invoke(valueKey, value);
        }

        public Task Share(string fileName, string subject)
        {
            // With no subscriber this returns an already completed task, so callers can always
            // await it; with several subscribers, Invoke returns only the last handler's task.
            return OnShareRequest == null ?
                Task.FromResult(true) :
                OnShareRequest.Invoke(fileName, subject);
        }

        public delegate void JavascriptEventArgs(string eventId);
        public delegate void JavascriptKeyValueArgs(string valueKey, string value);
        public delegate Task ShareArgs(string fileName, string subject);

        public bool ShouldAutoSize { get; set; } = true;

    }
}
