/*
 * Treats two transition targets as equal when their keys match, and two nulls are equal too.
 */
namespace Survey.TransitionLogic
{
	public class TransitionTargetComparer : System.Collections.Generic.IEqualityComparer<ITransitionTarget>
	{
		public bool Equals( ITransitionTarget x, ITransitionTarget y )
		{
			if ( x == null && y == null )
			{
				return true;
			}

			if ( x == null || y == null )
			{
				return false;
			}

			return x.key == y.key;
		}

		public int GetHashCode( ITransitionTarget obj )
		{
			// Null targets and null keys hash to 0, which agrees with Equals, where two null keys
			// are equal.
			if ( obj == null || obj.key == null )
			{
				return 0;
			}

			return obj.key.GetHashCode();
		}
	}
}
