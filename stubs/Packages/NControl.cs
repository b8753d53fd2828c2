// Stand-in for the NControl package (NControl.Abstractions): a content view that keeps the delegate it is drawn with.
// No renderer is rebuilt here, so nothing is drawn.
using System;
using NGraphics;
using Rect = NGraphics.Rect;
using Xamarin.Forms;

namespace NControl.Abstractions
{
	public class NControlView : ContentView
	{
		public NControlView(Action<ICanvas, Rect> drawingFunction)
		{
			DrawingFunction = drawingFunction;
		}

		public Action<ICanvas, Rect> DrawingFunction { get; }
	}
}
