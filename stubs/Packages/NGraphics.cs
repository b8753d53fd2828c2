// Stand-in for the NGraphics package: the canvas interface and the value types a view is drawn with.
using System.Collections.Generic;

namespace NGraphics
{
	public interface ICanvas
	{
		void FillEllipse(Rect frame, Color color);
		void DrawEllipse(Rect frame, Pen pen = null, Brush brush = null);
		void DrawPath(IEnumerable<PathOp> ops, Pen pen = null, Brush brush = null);
	}

	public struct Rect
	{
		public Rect(double x, double y, double width, double height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public double X { get; }
		public double Y { get; }
		public double Width { get; }
		public double Height { get; }
	}

	/// <summary>A colour with red, green, blue and alpha from 0 to 1.</summary>
	public struct Color
	{
		public Color(double red, double green, double blue, double alpha)
		{
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}

		public double Red { get; }
		public double Green { get; }
		public double Blue { get; }
		public double Alpha { get; }
	}

	public class Pen
	{
		public Pen(Color color, double width)
		{
			Color = color;
			Width = width;
		}

		public Color Color { get; }
		public double Width { get; }
	}

	public abstract class Brush
	{
	}

	public class SolidBrush : Brush
	{
		public SolidBrush(Color color)
		{
			Color = color;
		}

		public Color Color { get; }
	}

	public abstract class PathOp
	{
	}

	public class MoveTo : PathOp
	{
		public MoveTo(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; }
		public double Y { get; }
	}

	public class LineTo : PathOp
	{
		public LineTo(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; }
		public double Y { get; }
	}
}
