using System;
using Xamarin.Forms;

namespace talraRel
{
    public interface IQuestionView
    {
        event EventHandler OnRequestFocusNext;
        /// <summary>
        /// Value changes use App.EmptyHandler rather than EventHandler.
        /// </summary>
        event App.EmptyHandler OnValueChanged;

        void DisposeQuestion();

        /// <summary>
        /// Forces the keyboard to bring up.
        /// </summary>
        void RequestFocus();

        /// <summary>
        /// If this question contains any valid answers.
        /// </summary>
        /// <returns></returns>
        bool HasValidAnswer();

        string GetLinearInvalidMessage();
    }
}
