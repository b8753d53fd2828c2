// Stands in for Android.Text: input types, key listeners, and text layout measured with SkiaSharp (lines wrapped at the width).
using System;
using System.Collections.Generic;
using Android.Graphics;
using SkiaSharp;

namespace Android.Text
{
	[Flags]
	public enum InputTypes { Null = 0, ClassText = 1, ClassNumber = 2, NumberFlagSigned = 0x1000 }

	public interface IKeyListener : Android.Runtime.IJavaObject { }

	public class TextKeyListener : Java.Lang.Object, IKeyListener { }

	public class TextPaint : Paint { }

	public abstract class Layout : Java.Lang.Object
	{
		public abstract int Height { get; }

		public sealed class Alignment : Java.Lang.Object
		{
			Alignment() { }
			public static readonly Alignment AlignNormal = new Alignment();
			public static readonly Alignment AlignCenter = new Alignment();
			public static readonly Alignment AlignOpposite = new Alignment();
		}
	}

	// Breaks the text into lines no wider than the width (at spaces, else mid-word) and stacks them.
	public class StaticLayout : Layout
	{
		readonly int height;

		public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
		{
			using var font = paint.Font;
			var lines = 0;
			foreach (var paragraph in (source ?? "").Split('\n'))
			{
				var rest = paragraph;
				do
				{
					lines++;
					var n = (int)font.BreakText(rest, Math.Max(1, width));
					if (n <= 0) n = 1;
					if (n < rest.Length)
					{
						var space = rest.LastIndexOf(' ', n - 1, n);
						if (space > 0) n = space + 1;
					}
					rest = rest.Length > n ? rest.Substring(n) : "";
				} while (rest.Length > 0);
			}
			var lineHeight = font.Spacing * spacingmult + spacingadd;
			height = (int)Math.Ceiling(lines * lineHeight);
		}

		public override int Height => height;
	}
}
