// Stands in for Android.Animation: value animators stepping on the main loop (a frame every 16 ms) through their interpolator.
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views.Animations;

namespace Android.Animation
{
	public abstract class Animator : Java.Lang.Object
	{
		public abstract void Start();
		public virtual void Cancel() { }
	}

	public class ValueAnimator : Animator
	{
		readonly float from, to;
		readonly List<IAnimatorUpdateListener> listeners = new List<IAnimatorUpdateListener>();
		IInterpolator interpolator;
		long duration = 300;
		long startedAt;
		bool running;

		ValueAnimator(float from, float to) { this.from = from; this.to = to; AnimatedValue = from; }

		/// <summary>
		/// Only the first and last values are kept, so middle keyframes are skipped; Android's
		/// OfFloat animates through every value given, in order.
		/// </summary>
		public static ValueAnimator OfFloat(params float[] values) => new ValueAnimator(values[0], values[values.Length - 1]);

		public Java.Lang.Object AnimatedValue { get; private set; }
		public bool IsRunning => running;

		public ValueAnimator SetDuration(long duration) { this.duration = Math.Max(0, duration); return this; }
		public void SetInterpolator(IInterpolator value) => interpolator = value;
		public void AddUpdateListener(IAnimatorUpdateListener listener) => listeners.Add(listener);

		public override void Start()
		{
			running = true;
			startedAt = Looper.MainLooper.UptimeMillis;
			Frame();
		}

		public override void Cancel() => running = false;

		void Frame()
		{
			if (!running) return;
			var t = duration == 0 ? 1f : Math.Min(1f, (Looper.MainLooper.UptimeMillis - startedAt) / (float)duration);
			var f = interpolator?.GetInterpolation(t) ?? (float)(Math.Cos((t + 1) * Math.PI) / 2 + 0.5);
			AnimatedValue = from + (to - from) * f;
			foreach (var l in listeners.ToArray()) l.OnAnimationUpdate(this);
			if (t >= 1f) running = false;
			else Looper.MainLooper.Post(Frame, 16);
		}

		public interface IAnimatorUpdateListener : Android.Runtime.IJavaObject
		{
			void OnAnimationUpdate(ValueAnimator animation);
		}
	}
}
