using System;

namespace talraRel
{
    public static class Tooling
    {
        /// <summary>
        /// Runs droid on Android and other everywhere else.
        /// </summary>
        public static void IfDroid(Action droid, Action other)
        {
            if (App.IsAndroid)
            {
                droid?.Invoke();
            }
            else
            {
                other?.Invoke();
            }
        }
    }
}
