/*
 * LINQ-style helpers that turn sequences into dictionaries and sets, compare key sets, and run
 * actions against a dictionary under an optional lock. Each helper that takes a sequence accepts
 * null for it without throwing. The two lock helpers do the key check and the change inside one
 * lambda, so both run together under the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365
{
    public static class CollectionUtil
    {
        /// <summary>
        /// Dictionary of the items by key (items without a key are left out; for a repeated key the last item wins).
        /// </summary>
        public static Dictionary<TKey, T> Dic_ConvertToDictionary<TKey, T>(this IEnumerable<T> items, Func<T, TKey> getKey,
            Func<T, bool> filter = null, IEqualityComparer<TKey> comparer = null)
        {
            // The comparer decides which keys count as equal: for example,
            // StringComparer.OrdinalIgnoreCase makes "A" and "a" a single key.
            var result = new Dictionary<TKey, T>(comparer ?? EqualityComparer<TKey>.Default);
            if (items == null)
            {
                return result;
            }
            foreach (var item in items)
            {
                if (filter != null && !filter(item))
                {
                    continue;
                }
                var key = getKey(item);
                // Guards against null keys, which the dictionary would refuse; for value-type keys
                // the check always passes.
                if (key != null)
                {
                    result[key] = item;
                }
            }
            return result;
        }

        public static Dictionary<TKey, T> ConvertToDictionary<TKey, T>(this IEnumerable<T> items, Func<T, TKey> getKey)
        {
            // Uses no filter and the default comparer.
            return Dic_ConvertToDictionary(items, getKey);
        }

        /// <summary>
        /// Two-level dictionary: first key, then second key.
        /// </summary>
        public static Dictionary<TKey1, Dictionary<TKey2, T>> Dic_ConvertToDictionaryDic<TKey1, TKey2, T>(this IEnumerable<T> items,
            Func<T, TKey1> getKey1, Func<T, TKey2> getKey2)
        {
            var result = new Dictionary<TKey1, Dictionary<TKey2, T>>();
            foreach (var group in (items ?? Enumerable.Empty<T>()).GroupBy(getKey1))
            {
                // Each group becomes its own inner dictionary, so null second keys are dropped and
                // a repeated second key keeps the last item of the group.
                result[group.Key] = Dic_ConvertToDictionary(group, getKey2);
            }
            return result;
        }

        public static HashSet<TKey> Hash_ConvertToHash<TKey, T>(this IEnumerable<T> items, Func<T, TKey> getKey)
        {
            // Repeated keys collapse into one entry.
            return new HashSet<TKey>((items ?? Enumerable.Empty<T>()).Select(getKey));
        }

        public static HashSet<T> Hash_ConvertToHash<T>(this IEnumerable<T> items)
        {
            return new HashSet<T>(items ?? Enumerable.Empty<T>());
        }

        /// <summary>
        /// Splits keys against the dictionary: in both, only in keys (onlyInOther), only in the dictionary (onlyInDic).
        /// </summary>
        public static void Dic_CompareTwoDictionary<TKey, T>(Dictionary<TKey, T> dic, IEnumerable<TKey> otherKeys,
            out List<TKey> common, out List<TKey> onlyInOther, out List<TKey> onlyInDic)
        {
            common = new List<TKey>();
            onlyInOther = new List<TKey>();
            // Uses the dictionary's comparer so both sides agree on equality; dic must not be
            // null.
            var seen = new HashSet<TKey>(dic.Comparer);
            foreach (var key in otherKeys ?? Enumerable.Empty<TKey>())
            {
                // Null keys and repeats are skipped, so each key lands in at most one list, and
                // only once.
                if (key == null || !seen.Add(key))
                {
                    continue;
                }
                if (dic.ContainsKey(key))
                {
                    common.Add(key);
                }
                else
                {
                    onlyInOther.Add(key);
                }
            }
            // These are the keys never seen in otherKeys. For example, dic keys a, b and otherKeys
            // b, c, c give common [b], onlyInOther [c] and onlyInDic [a].
            onlyInDic = dic.Keys.Where(k => !seen.Contains(k)).ToList();
        }

        /// <summary>
        /// Adds item under its key, or calls whenExist with it when the key is there; under lockObj when given.
        /// </summary>
        public static void Dic_AddToDictionary<TKey, T>(T item, Dictionary<TKey, T> dic, Func<T, TKey> getKey, Action<T> whenExist, object lockObj)
        {
            Action add = () =>
            {
                var key = getKey(item);
                // An item whose key already exists is passed to whenExist and not stored, so the
                // dictionary keeps the first item; a null key throws from ContainsKey.
                if (dic.ContainsKey(key))
                {
                    if (whenExist != null)
                    {
                        whenExist(item);
                    }
                }
                else
                {
                    dic.Add(key, item);
                }
            };
            // With a null lockObj the work runs unguarded, so callers sharing a dictionary must
            // pass the same lock object.
            if (lockObj == null)
            {
                add();
            }
            else
            {
                lock (lockObj)
                {
                    add();
                }
            }
        }

        /// <summary>
        /// Calls whenFound with the value of key, or whenNotFound with the key; under lockObj when given.
        /// </summary>
        public static void Dic_DoThings<TKey, T>(this Dictionary<TKey, T> dic, TKey key, Action<T> whenFound, Action<TKey> whenNotFound, object lockObj)
        {
            Action act = () =>
            {
                T value;
                if (dic.TryGetValue(key, out value))
                {
                    // A missing callback is skipped, so either callback may be null.
                    whenFound?.Invoke(value);
                }
                else
                {
                    whenNotFound?.Invoke(key);
                }
            };
            if (lockObj == null)
            {
                act();
            }
            else
            {
                lock (lockObj)
                {
                    act();
                }
            }
        }

        public static string Enum_ToStr<T>(this IEnumerable<T> items, string separator)
        {
            // Null items give null, and an empty sequence gives an empty string.
            return items == null ? null : string.Join(separator, items);
        }

        public static void Enum_ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // A null sequence does nothing.
            if (items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
