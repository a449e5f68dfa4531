/*
 * String helpers: taking the rightmost characters, and collapsing or testing whitespace-only
 * strings.
 */
using System;

namespace Obvirio.Telvivex.Util
{
	static class StringUtil
    {
        public static string TakeRightmost(this string str, int len)
        {
            if (str == null) { throw new ArgumentNullException("str"); }
            if (len < 0) { throw new ArgumentOutOfRangeException("len"); }

            // Asking for more characters than exist returns the whole string. For example, "abc"
            // with len 5 gives "abc", and "abcdef" with len 3 gives "def".
            var actual = Math.Min(len, str.Length);
            return str.Substring(str.Length - actual, actual);
        }

		/// <summary>
        /// Trim str and convert empty strings to null
		/// </summary>
        public static string CollapseToNull (string str)
		{
			if (str != null)
			{
				str = str.Trim();
				return str.Length > 0 ? str : null;
			}
			else
			{
                return null;
			}
		}

        public static bool IsNullOrBlank(string str)
        {
            // Whitespace-only strings count as blank.
            return str == null || str.Trim().Length == 0;
        }
    }
}
