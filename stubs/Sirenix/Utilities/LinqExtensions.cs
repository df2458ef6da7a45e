// Stand-in for Odin's collection helpers (Sirenix.Utilities.LinqExtensions): ForEach, AddRange for sets, IsNullOrEmpty for lists, ToHashSet.
using System;
using System.Collections.Generic;

namespace Sirenix.Utilities
{
    public static class LinqExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                set.Add(item);
            }
        }

        /// <summary>
        /// Called as a plain static method by the game, so it is not an extension: that keeps it
        /// apart from System.Linq's ToHashSet.
        /// </summary>
        public static HashSet<T> ToHashSet<T>(IEnumerable<T> source)
        {
            return new HashSet<T>(source);
        }
    }
}
