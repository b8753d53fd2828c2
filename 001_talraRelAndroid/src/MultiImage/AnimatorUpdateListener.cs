/*
 * Adapts Android's ValueAnimator update interface to a C# delegate, forwarding each animation
 * frame to OnUpdate when one is set.
 */
using System;
using Android.Animation;
using Android.Graphics;
using Java.Lang;

namespace talraRel.Android.MultiImage
{
	public class AnimatorUpdateListener : Java.Lang.Object, ValueAnimator.IAnimatorUpdateListener
	{
		public Action<ValueAnimator> OnUpdate { get; set; }

		public void OnAnimationUpdate(ValueAnimator animation)
		{
			OnUpdate?.Invoke(animation);
		}
	}
}
