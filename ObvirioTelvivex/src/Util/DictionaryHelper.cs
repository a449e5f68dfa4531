/*
 * Static helpers over IDictionary: a content hash that ignores insertion order, merging where
 * later dictionaries win, subtraction and key restriction, value-wise equality, and small lookup
 * and construction shortcuts. Hash sorts entries by key and writes each key and value as UTF-8
 * text into one stream before hashing, so dictionaries whose entries print alike hash alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Obvirio.Telvivex.Util
{
    static class DictionaryHelper
    {
        public static byte[] Hash<K,V>(IDictionary<K,V> dict, HashAlgorithm hash)
        {
            if (dict == null) throw new ArgumentNullException("dict");

            // Sorting makes the hash independent of enumeration order; OrderBy uses the default
            // comparer, so keys that are not comparable throw once the loop enumerates.
            var orderedKeys = dict.ToList()
                .OrderBy(kvp => kvp.Key);

            using (var ms = new MemoryStream())
            {
                foreach (var kvp in orderedKeys)
                {
                    byte[] foldedKey = FoldString(kvp.Key.ToString());
                    ms.Write(foldedKey, 0, foldedKey.Length);

                    // Convert.ToString writes a null value as an empty string, while the key uses
                    // ToString directly.
                    byte[] foldedValue = FoldString(Convert.ToString(kvp.Value));
                    ms.Write(foldedValue, 0, foldedValue.Length);
                }

                // Rewinds the stream so ComputeHash reads from the start; otherwise the stream
                // sits at its end and the hash covers no bytes.
                ms.Seek(0, SeekOrigin.Begin);

                byte[] value = hash.ComputeHash(ms);
                return value;
            }
        }

        static byte[] FoldString(string s)
        {
            byte[] result = Encoding.UTF8.GetBytes(s);
            return result;
        }

        /// <summary>
        /// Uses Add, so for a Dictionary a key already present throws ArgumentException with
        /// earlier items already added; returns the same dictionary typed as D for chaining.
        /// </summary>
        public static D AddRange<D, K, V>(this D dict, IEnumerable<KeyValuePair<K, V>> items) where D : IDictionary<K, V>
        {
            foreach (var kvp in items)
            {
                dict.Add(kvp);
            }
            return dict;
        }

        /// <summary>
        /// Extension on any value: "a".KVP(1) builds the pair ("a", 1), e.g. for AddRange.
        /// </summary>
        public static KeyValuePair<K, V> KVP<K, V>(this K key, V value)
        {
            return new KeyValuePair<K, V>(key, value);
        }

        /// <summary>
        /// Later dictionaries overwrite earlier ones key by key: {a:1,b:2} then {b:3} gives
        /// {a:1,b:3}. With no arguments the result is empty.
        /// </summary>
        public static Dictionary<K, V> MergeLeft<K, V>(params IDictionary<K, V>[] dicts)
        {
            var dict = new Dictionary<K, V>();
            foreach (var item in dicts)
            {
                foreach (var kvp in item)
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }
            return dict;
        }

        public static Dictionary<K, V> MergeLeft<K, V>(this IEnumerable<IDictionary<K, V>> dicts)
        {
            return MergeLeft(dicts.ToArray());
        }

        public static V GetOrDefault<K, V>(this IDictionary<K, V> dict, K key)
        {
            return GetOrElse(dict, key, default(V));
        }

        /// <summary>
        /// TryGetValue means a missing key yields defaultValue instead of throwing; GetOrDefault
        /// passes default(V), e.g. 0 for int.
        /// </summary>
        public static V GetOrElse<K, V>(IDictionary<K, V> dict, K key, V defaultValue)
        {
            V value;
            if (dict.TryGetValue(key, out value)) return value;
            else return defaultValue;
        }

        public static IDictionary<K, V> CreateWithDefault<K, V>(IEnumerable<K> keys, V defaultValue)
        {
            // Every key maps to the same defaultValue instance; a duplicate key makes ToDictionary
            // throw.
            return keys.ToDictionary(key => key, key => defaultValue);
        }

        public static IDictionary<K, V> Subtract<K, V>(
            this IDictionary<K, V> left, IDictionary<K, V> right)
        {
            var result = new Dictionary<K, V>();
            foreach (var kvp in left)
            {
                var key = kvp.Key;
                var leftVal = kvp.Value;
                V rightVal;
                var rightHasVal = right.TryGetValue(key, out rightVal);
                // An entry is kept when right lacks the key, only one side is null, or Equals says
                // they differ: {a:1,b:2} minus {a:1,b:5} gives {b:2}. Keys found only in right are
                // ignored.
                if (!rightHasVal || (null == leftVal) != (null == rightVal) || (null != leftVal && !leftVal.Equals(rightVal)))
                {
                    result[key] = leftVal;
                }
            }
            return result;
        }

        public static IDictionary<K, V> RestrictToKeys<K, V>
            (IDictionary<K, V> dict, IEnumerable<K> keys)
        {
            // A null dict gives null rather than an empty result; keys absent from dict are
            // skipped, and a repeated key is stored once.
            if (null == dict) return null;
            var result = new Dictionary<K, V>();
            foreach (var key in keys)
            {
                V val;
                if (dict.TryGetValue(key, out val))
                {
                    result[key] = val;
                }
            }
            return result;
        }

        /// <summary>
        /// Equal counts plus every key of a found in b with an equal value means equal, and two
        /// nulls count as equal. Values use their own Equals, so reference types without an
        /// override compare by identity.
        /// </summary>
        public static bool Equals<K, V>(IDictionary<K, V> a, IDictionary<K, V> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kvp in a)
            {
                var aVal = kvp.Value;
                V bVal;
                if (!b.TryGetValue(kvp.Key, out bVal)) return false;
                if (null != aVal && !aVal.Equals(bVal)) return false;
                if (null == aVal && null != bVal) return false;
            }

            return true;
        }
    }
}
