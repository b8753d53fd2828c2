/*
 * ViewPager whose touch handlers catch Java IllegalArgumentException from the base implementation
 * and report the event as not handled (false) instead of crashing. Both constructors pass straight
 * to ViewPager, so the view can be created in code or inflated from an XML layout.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Support.V4.View;

namespace talraRel.Android.Views
{
    public class ViewPagerTouch : ViewPager
    {
        public ViewPagerTouch(Context context) : base(context)
        {
        }

        public ViewPagerTouch(Context context, IAttributeSet attr) : base(context, attr)
        {
        }

        public override bool OnTouchEvent(MotionEvent ev)
        {
            try
            {
                return base.OnTouchEvent(ev);
            }
            catch (Java.Lang.IllegalArgumentException)
            {
            }

            return false;
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            try
            {
                return base.OnInterceptTouchEvent(ev);
            }
            catch (Java.Lang.IllegalArgumentException)
            {
            }

            return false;
        }
    }
}
