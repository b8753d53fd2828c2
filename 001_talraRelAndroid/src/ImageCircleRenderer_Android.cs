/*
 * Draws an image element clipped to a circle with a thin light gray outline. The view switches to
 * a software layer when first attached. DrawChild then clips the child to the circle, draws it,
 * restores the canvas and strokes the border.
 */
using System;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Resource = Android.Resource;
using Android.Views;
using Android.Util;
using Image = Xamarin.Forms.Image;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.ImageCircle), typeof(talraRel.Android.ImageCircleRenderer_Android))]
namespace talraRel.Android
{
    public class ImageCircleRenderer_Android : ImageRenderer
    {
        public ImageCircleRenderer_Android(Context context) : base(context)
        {
        }
        public ImageCircleRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement == null)
            {
                // Software rendering keeps the path clip in DrawChild in effect on devices where
                // hardware acceleration does not support clipping to a path.
                SetLayerType(LayerType.Software,null);
            }
        }

        protected override bool DrawChild(Canvas canvas, global::Android.Views.View child, long drawingTime)
        {
            try
            {
                // The radius is half the shorter side minus half the nominal stroke width; for a
                // 200 by 150 view, 150 / 2 = 75, minus 5 gives 70.
                float radius = Math.Min(Width, Height) / 2;
                int strokeWidth = 10;
                radius -= strokeWidth / 2;

                //Create path to clip
                Path path = new Path();
                path.AddCircle(Width / 2, Height / 2, radius, Path.Direction.Ccw);

                // Save and Restore limit the clip to drawing the child, so the border is drawn
                // unclipped.
                canvas.Save();
                canvas.ClipPath(path);
                bool result = base.DrawChild(canvas, child, drawingTime);
                canvas.Restore();

                //Create path for circle border
                path = new Path();
                path.AddCircle(Width / 2, Height / 2, radius, Path.Direction.Ccw);

                Paint paint = new Paint();
                paint.AntiAlias = true;
                paint.StrokeWidth = 2;
                paint.SetStyle(Paint.Style.Stroke);
                paint.Color = Xamarin.Forms.Color.LightGray.ToAndroid();

                canvas.DrawPath(path, paint);

                paint.Dispose();
                path.Dispose();

                return result;
            }
            catch (Exception)
            {
            }

            // If anything above throws, the child is drawn normally, with no clip or border.
            return base.DrawChild(canvas, child, drawingTime);
        }
    }



}
