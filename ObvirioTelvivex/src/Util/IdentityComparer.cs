/*
 * Compares by reference and identity hash, so distinct instances with equal values count as
 * different keys.
 */
using System.Collections.Generic;

namespace Obvirio.Telvivex.Util
{
	internal class IdentityComparer<T> : IEqualityComparer<T>
	{
		public bool Equals(T x, T y)
		{
			return object.ReferenceEquals(x, y);
		}

		public int GetHashCode(T obj)
		{
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
		}
	}
}
