using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.Util {
	public static class EnumerableUtil {
		// if two IEnumerables holds same items in different order, this returns true
		public static bool DataEquals<T>(IEnumerable<T> a, IEnumerable<T> b) {
			// Items must be comparable by the default comparer; duplicates count, so {1,1,2}
			// differs from {1,2,2}.
			return a.OrderBy(x => x).SequenceEqual(b.OrderBy(x => x));
		}


		// Select function with two source IEnumerable and a "zip" function.
		// unlike the build-in LINQ, shorter source is padded  and not truncated
		public static IEnumerable<T> ZipMap<T, A, B>(IEnumerable<A> a, IEnumerable<B> b, Func<A, B, T> func) {
			// Both sources are enumerated several times; the shorter side supplies default(A) or
			// default(B) past its end.
			int count = Math.Max(a.Count(), b.Count());
			return Enumerable.Range(0, count).Select(i => func(a.ElementAtOrDefault(i), b.ElementAtOrDefault(i)));
		}


		// similar to Partitioner.Create ^^;,
		// but maintain ordering of collection by returning a LinkedList instead of Array
		public static IEnumerable<IEnumerable<T>> GroupByN<T>(this IEnumerable<T> source, int groupSize) {
			if(groupSize <= 0)
				throw new ArgumentOutOfRangeException("groupSize");

			// A fresh list is started after each yield, so groups already handed out are never
			// changed; the last group may be short, e.g. 5 items by 2 gives 2,2,1.
			LinkedList<T> owner = new LinkedList<T>();
			foreach(T item in source) {
				owner.AddLast(item);
				if(owner.Count == groupSize) {
					yield return owner;
					owner = new LinkedList<T>();
				}
			}
			if(owner.Count > 0) {
				yield return owner;
			}
		}


		// Split one IEnumerable to two, one by true-false of the predicate
		public static IEnumerable<T>[] Partition<T>(this IEnumerable<T> input, Func<T, bool> predicate) {
			var trues = new List<T>();
			var falses = new List<T>();
			foreach(T item in input) {
				if(predicate(item))
					trues.Add(item);
				else
					falses.Add(item);
			}
			// Index 0 holds items matching the predicate, index 1 the rest, each in input order.
			return new List<T>[] { trues, falses };
		}

	}
}
