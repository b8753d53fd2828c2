// Part of the Vision stand-in (Android.Gms.Vision): the grey levels of a bitmap, and the NV21 camera data a picture gives.
using Android.Graphics;
using SkiaSharp;

namespace Android.Gms.Vision
{
	/// <summary>One grey byte a pixel (ITU-R BT.601 luma) of a bitmap, row by row.</summary>
	class BitmapLuminance
	{
		readonly byte[] u, v;

		public BitmapLuminance(Bitmap bitmap)
		{
			SKBitmap sk = bitmap.sk;
			Width = sk.Width;
			Height = sk.Height;
			Matrix = new byte[Width * Height];
			u = new byte[Width * Height];
			v = new byte[Width * Height];
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					SKColor c = sk.GetPixel(x, y);
					int i = y * Width + x;
					Matrix[i] = Clamp(((66 * c.Red + 129 * c.Green + 25 * c.Blue + 128) >> 8) + 16);
					u[i] = Clamp(((-38 * c.Red - 74 * c.Green + 112 * c.Blue + 128) >> 8) + 128);
					v[i] = Clamp(((112 * c.Red - 94 * c.Green - 18 * c.Blue + 128) >> 8) + 128);
				}
			}
		}

		public int Width { get; }

		public int Height { get; }

		public byte[] Matrix { get; }

		static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);

		/// <summary>NV21: the grey plane, then V and U of each 2×2 block, interleaved.</summary>
		public byte[] ToNv21()
		{
			int chromaWidth = (Width + 1) / 2, chromaHeight = (Height + 1) / 2;
			var nv21 = new byte[Width * Height + chromaWidth * chromaHeight * 2];
			System.Array.Copy(Matrix, nv21, Matrix.Length);
			int o = Width * Height;
			for (int y = 0; y < Height; y += 2)
			{
				for (int x = 0; x < Width; x += 2)
				{
					int i = y * Width + x;
					nv21[o++] = v[i];
					nv21[o++] = u[i];
				}
			}
			return nv21;
		}
	}
}
