using System;
using Android.Content;
using Android.Widget;

namespace talraRel.Android.Activities.FullSizeImage
{
    /// <summary>
    /// An image view that zooms in on a point and keeps the zoomed image over its edges.
    /// </summary>
    public class ScaleImageView : ImageView
    {
        private const float MaxScale = 3f;

        private float m_Scale = 1f;
        private float m_TranslateX;
        private float m_TranslateY;

        public ScaleImageView(Context context) : base(context)
        {
        }

        public void MaxZoomTo(int x, int y)
        {
            // The tapped point stays under the finger while the scale grows to the maximum.
            var factor = MaxScale / m_Scale;
            m_TranslateX = x - (x - m_TranslateX) * factor;
            m_TranslateY = y - (y - m_TranslateY) * factor;
            m_Scale = MaxScale;
        }

        public void Cutting()
        {
            // A side smaller than the view is centred; a larger one may not leave a gap at an edge.
            m_TranslateX = Cut(m_TranslateX, (ImageBitmap?.Width ?? Width) * m_Scale, Width);
            m_TranslateY = Cut(m_TranslateY, (ImageBitmap?.Height ?? Height) * m_Scale, Height);
        }

        private static float Cut(float translate, float imageSize, float viewSize)
        {
            if (imageSize <= viewSize)
                return (viewSize - imageSize) / 2;
            return Math.Min(0, Math.Max(viewSize - imageSize, translate));
        }
    }
}
