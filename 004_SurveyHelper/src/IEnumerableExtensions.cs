/*
 * LINQ-style helpers that treat a null sequence as empty, count and join elements, and skip or
 * take with long counts. DistinctBy, FullJoin, SkipLong and TakeLong are deferred, so their checks
 * and selectors run only when the result is enumerated. FullJoin pairs two sequences by key so
 * that each key from either side appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Survey.Helper
{
    public static class IEnumerableExtensions
    {
        public static IEnumerable<T> OnNull<T>(this IEnumerable<T> source, IEnumerable<T> replacement)
        {
            return source ?? replacement;
        }

        public static IEnumerable<T> AsNotNull<T>(this IEnumerable<T> source)
        {
            return source.OnNull(new T[] { });
        }

        public static bool HasItems<T>(this IEnumerable<T> source)
        {
            // Count() walks the whole sequence rather than stopping at the first element.
            return source.AsNotNull().Count() > 0;
        }

        /// <summary>
        /// Returns the matching fraction between 0 and 1; for example, 3 matches out of 4 gives
        /// 0.75. An empty or null source gives 0. The source is enumerated twice.
        /// </summary>
        public static double Pct<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var source_count = Convert.ToDouble(source.AsNotNull().Count());
            var source_count_pred = Convert.ToDouble(source.AsNotNull().Count(predicate));

            if (source_count_pred == 0 && source_count == 0)
            {
                return 0;
            }

            return source_count_pred / source_count;
        }

        public static string Stringify<T>(this IEnumerable<T> original, string seperator = "", string format = "{0}")
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();

            if (original != null)
            {
                int current = 0;

                foreach (var element in original)
                {
                    // The format is applied to each element, and the separator goes only between
                    // elements: [1, 2, 3] with ", " gives "1, 2, 3". Count() is re-evaluated on
                    // each pass, so the source is walked again for every element.
                    result.Append(string.Format(format, element));

                    if (!string.IsNullOrEmpty(seperator) && current < original.Count() - 1)
                    {
                        result.Append(seperator);
                    }

                    current++;
                }
            }

            return result.ToString();
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                return;
            }

            foreach (var item in source)
            {
                action(item);
            }
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();

            // The first element for each key is kept and source order is preserved; Add returns
            // false for a key already seen.
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }

        public static IEnumerable<(TValue value1, TKey uniqueKey, TValue value2)> FullJoin<TElement, TKey, TValue>(
            this IEnumerable<TElement> leftSet,
            IEnumerable<TElement> rightSet,
            Func<TElement, TKey> uniqueKeySelector,
            Func<TElement, int, TValue> valueSelector)
            where TKey : IEquatable<TKey>
        {
            // valueSelector gets each element's index within its own set. These selections are
            // deferred and re-run each time the join is enumerated.
            var leftSetSelection = leftSet
                .Select((element, index) => (uniqueKeySelector(element), valueSelector(element, index)));
            var rightSetSelection = rightSet
                .Select((element, index) => (uniqueKeySelector(element), valueSelector(element, index)));

            var comparer = new FullJoinKeyEqualityComparer<TKey>();

            // The left-to-right pass gives each left key with its right value or default, and the
            // right-to-left pass does the reverse; Union keeps one tuple per key, the first seen.
            // For example, left keys A, B and right keys B, C give (lA, A, default), (lB, B, rB),
            // (default, C, rC). SingleOrDefault throws when a key repeats on the matching side.
            return
                leftSetSelection.GroupJoin(
                rightSetSelection,
                x => x.Item1,
                x => x.Item1,
                (outer, inner) => (outer.Item2, outer.Item1, inner.SingleOrDefault().Item2),
                comparer)
            .Union(
                rightSetSelection.GroupJoin(
                leftSetSelection,
                x => x.Item1,
                x => x.Item1,
                (outer, inner) => (inner.SingleOrDefault().Item2, outer.Item1, outer.Item2),
                comparer),
                new FullJoinPairEqualityComparer<TValue, TKey>());
        }

        internal class FullJoinKeyEqualityComparer<TKey> : IEqualityComparer<TKey> where TKey : IEquatable<TKey>
        {
            public bool Equals(TKey x, TKey y) => x.Equals(y);

            public int GetHashCode(TKey obj) => obj.GetHashCode();
        }

        internal class FullJoinPairEqualityComparer<TValue, TKey> : IEqualityComparer<(TValue value1, TKey uniqueKey, TValue value2)>
            where TKey : IEquatable<TKey>
        {
            /// <summary>
            /// Equality looks only at the key, which is what lets Union drop the right-side copy of
            /// a key present on both sides.
            /// </summary>
            public bool Equals((TValue value1, TKey uniqueKey, TValue value2) x, (TValue value1, TKey uniqueKey, TValue value2) y) => x.uniqueKey.Equals(y.uniqueKey);

            public int GetHashCode((TValue value1, TKey uniqueKey, TValue value2) obj) => obj.uniqueKey.GetHashCode();
        }

        /// <summary>
        /// Skips count elements; if the source runs out first, nothing is yielded, and a count of
        /// zero or less yields everything. The null check fires on first enumeration, not at the
        /// call.
        /// </summary>
        public static IEnumerable<TSource> SkipLong<TSource>(this IEnumerable<TSource> source, long count)
        {
            if (source == null) throw new ArgumentNullException("source");
            using (IEnumerator<TSource> e = source.GetEnumerator())
            {
                while (count > 0 && e.MoveNext()) count--;
                if (count <= 0)
                {
                    while (e.MoveNext()) yield return e.Current;
                }
            }
        }

        public static IEnumerable<TSource> TakeLong<TSource>(this IEnumerable<TSource> source, long count)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (count > 0)
            {
                foreach (TSource element in source)
                {
                    yield return element;
                    // Breaking right after the count-th yield keeps the source from being advanced
                    // past it; a count of zero or less yields nothing.
                    if (--count == 0) break;
                }
            }
        }
    }
}
