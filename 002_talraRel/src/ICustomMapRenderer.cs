/*
 * Renderer contract for adding and clearing map pins and waypoint routes. AddPin takes an optional
 * action that defaults to null.
 */
using CarouselView.FormsPlugin.Abstractions;
using Survey.TransitionLogic;
using System;
using static talraRel.GoogleModels;
using Xamarin.Forms;
using talraRel;

namespace talraRel {
    public interface ICustomMapRenderer {
        void AddPin (ExtendedPin pin, Action action = null);
        void ClearPins ();
        void DrawWaypoints (Waypoints waypoints);
        void ClearWaypoints ();
    }
}
