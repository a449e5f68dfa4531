using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Obvirio.Telvivex.Util {
	/// <summary>
	/// Replaces {key} placeholders with the values given; unknown placeholders are kept as they are.
	/// </summary>
	class TextReplacer {
		public string Replace(string text, IDictionary<string, object> replacements) {
			return Regex.Replace(text, @"\{(\w+)\}", m => {
				object value;
				return replacements.TryGetValue(m.Groups[1].Value, out value) ? Convert.ToString(value) : m.Value;
			});
		}

		public static string Format(string text, IDictionary<string, object> replacements) {
			return new TextReplacer().Replace(text, replacements);
		}
	}
}
