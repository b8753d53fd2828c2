using System;

namespace talraRel
{
    /// <summary>
    /// Event arguments carrying a single value, such as the new state of a checkbox.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
