/*
 * Runs a delegate through Android's AsyncTask. Asyncer<Result> runs its Func in RunInBackground
 * and passes the result to the callback in OnPostExecute. SimpleAsyncer adapts a plain Action pair
 * by returning true.
 */
using System;

using Android.OS;

namespace talraRel.Android
{
	public class SimpleAsyncer : Asyncer<bool>
	{
		public SimpleAsyncer(Action task, Action callback = null, bool autoExecute = true) : base(
			() =>
			{
				task?.Invoke();
				return true;
			},
			(bool x) =>
			{
				callback?.Invoke();
			},
			autoExecute
		)
		{

		}
	}

	/// <summary>
	/// makes async tasks painless to specify
	/// </summary>
	public class Asyncer<Result> : AsyncTask<Java.Lang.Void, Java.Lang.Void, Result> where Result : new()
	{
		Func<Result> task;
		Action<Result> callback;

		//result param is specified, task and callback are lambda expressions/inline functions
		public Asyncer(Func<Result> task, Action<Result> callback, bool autoExecute = true)
		{
			this.task = task;
			this.callback = callback;

			// Execution starts inside the constructor, so task and callback must be assigned
			// before this point.
			if (autoExecute)
				Execute(new Java.Lang.Void[0]);
		}

		protected override Result RunInBackground(params Java.Lang.Void[] @params)
		{
			if (task != null)
			{
				Result result = task();
				return result;
			}
			else
				return default(Result);
		}

		protected override void OnPostExecute(Result result)
		{
			// A cancelled task never calls its callback.
			if (IsCancelled)
				return;

			callback?.Invoke(result);
		}
	}
}
