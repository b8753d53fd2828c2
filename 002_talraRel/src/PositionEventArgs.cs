/*
 * Carries a Position to event handlers; it cannot be replaced after construction.
 */
using System;

namespace talraRel
{
    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; private set; }
    }
}
