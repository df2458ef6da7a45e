// Stand-in for Nanomesh's collection helpers (Nanomesh): TryAdd that builds the value only when the key is new.
using System;
using System.Collections.Generic;

namespace Nanomesh
{
    public static class DictionaryExtensions
    {
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (dictionary.ContainsKey(key))
            {
                return false;
            }
            dictionary.Add(key, valueFactory(key));
            return true;
        }
    }
}
