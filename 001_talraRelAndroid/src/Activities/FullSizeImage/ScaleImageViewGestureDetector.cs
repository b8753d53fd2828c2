/*
 * Handles gestures for a ScaleImageView. A double tap zooms the view to its maximum at the tapped
 * point and then calls Cutting on it.
 */
using Android.Views;

namespace talraRel.Android.Activities.FullSizeImage
{
    public class ScaleImageViewGestureDetector : GestureDetector.SimpleOnGestureListener
    {
        private readonly ScaleImageView m_ScaleImageView;

        public ScaleImageViewGestureDetector(ScaleImageView imageView)
        {
            m_ScaleImageView = imageView;
        }

        /// <summary>
        /// Returns true for every down event, so each touch sequence is reported as handled from
        /// its start.
        /// </summary>
        public override bool OnDown(MotionEvent e)
        {
            return true;
        }

        public override bool OnDoubleTap(MotionEvent e)
        {
            m_ScaleImageView.MaxZoomTo((int)e.GetX(), (int)e.GetY());
            m_ScaleImageView.Cutting();
            return true;
        }
    }
}
