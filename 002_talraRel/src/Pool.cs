/*
 * Keeps reusable T objects in two lists, available and issued. Get and GetSpecific move items from
 * available to issued, and Release and ReleaseAll move them back.
 */
using System.Collections.Generic;
using Survey.Helper;

namespace talraRel
{
	public class Pool<T> where T : new()
	{
		private List<T> available = new List<T>();
		private List<T> issued = new List<T>();

		public void Release(T t)
		{
			makeAvailable(t);
		}

		public void ReleaseAll()
		{
			// Copies issued first because makeAvailable removes from that list while looping.
			makeAvailable(issued.ToArray());
		}

		public T Get()
		{
			if (available.HasItems())
			{
				var pooledT = available[0];
				issue(pooledT);
				return pooledT;
			}

			var newT = new T();
			issue(newT);
			return newT;
		}

		public T GetSpecific(System.Predicate<T> compare)
		{
			foreach (var t in available)
			{
				if (compare(t))
				{
					issue(t);
					return t;
				}
			}

			// Unlike Get, no new item is made when nothing matches.
			return default(T);
		}

		private void issue(T t)
		{
			available.Remove(t);
			if (!issued.Contains(t))
				issued.Add(t);
		}

		private void makeAvailable(params T[] items)
		{
			foreach (T item in items)
			{
				if (!available.Contains(item))
					available.Add(item);
			}

			foreach (T item in items)
				issued.Remove(item);
		}
	}
}
