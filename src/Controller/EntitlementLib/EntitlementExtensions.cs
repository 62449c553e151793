using System;
using System.Collections.Generic;
using System.Linq;

namespace talnenia.Controller.EntitlementLib
{
    public static class EntitlementExtensions
    {
        /// <summary>
        ///     Adds or updates value (if key exists), returns bool to signal whether dictionary contents
        ///     actually changed
        /// </summary>
        /// <typeparam name="TKey">key type</typeparam>
        /// <typeparam name="TVal">value type</typeparam>
        /// <param name="dict">Dictionary</param>
        /// <param name="key">key</param>
        /// <param name="val">new or updated value</param>
        /// <returns>bool - whether dictionary contents actually changed</returns>
        public static bool UpsertIfChanged<TKey,TVal>(this IDictionary<TKey, TVal> dict, TKey key, TVal val) where TVal:IEqualityComparer<TVal>
        {
            // Any exception, such as a null val for an existing key or a read-only dictionary, is
            // swallowed and reported as false.
            bool addNewOrChangedValue = false;

            try
            {
                TVal currentValue;
                if (dict.TryGetValue(key, out currentValue))
                {
                    // Compares with object.Equals, not with the IEqualityComparer members the
                    // constraint demands. Example: with {a:1}, upserting (a,1) returns false and
                    // (a,2) returns true.
                    if (val.Equals(currentValue))
                    {
                        addNewOrChangedValue = false;
                    }

                    else
                    {
                        dict[key] = val;
                        addNewOrChangedValue = true;
                    }
                }
                else
                {
                    dict.Add(key, val);
                    addNewOrChangedValue = true;
                }
            }
            catch (Exception)
            {
            }

            return addNewOrChangedValue;
        }

        /// <summary>
        /// Removes key,value from Dictionary if not present in 'keeperDictionary'
        /// </summary>
        ///
        /// <typeparam name="TKey">key type</typeparam>
        /// <typeparam name="TVal">value type</typeparam>
        /// <param name="dictionaryToBePruned">pruned dictionary</param>
        /// <param name="keeperDictionary">dictionary containing keys, values that will be kept</param>
        /// <returns>bool - whether is pruned items removed from pruned dictionary</returns>
        public static bool Prune<TKey, TVal>(this IDictionary<TKey, TVal> dictionaryToBePruned, IDictionary<TKey, TVal> keeperDictionary, IList<TKey> changeList)
        {
            bool pruned = false;
            try
            {
                // ToList takes a snapshot so entries can be removed while iterating.
                foreach (var kv in dictionaryToBePruned.ToList())
                {
                    // Matches whole key-value pairs, so a key kept with a different value is also
                    // removed. Example: pruning {a:1, b:2} against {a:1, b:3} removes b, adds b to
                    // changeList and returns true.
                    if (!keeperDictionary.Contains(kv))
                    {
                        // key,val present in dictionaryToBePruned, but not in keeperDictionary
                        pruned = true;
                        dictionaryToBePruned.Remove(kv);
                        if (changeList != null) changeList.Add(kv.Key);
                    }
                }
            }
            catch (Exception)
            {
            }

            return pruned;
        }


    }
}
