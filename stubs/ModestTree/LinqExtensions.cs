// Stand-in for ModestTree's collection helpers (Zenject's utility library).
using System.Collections.Generic;

namespace ModestTree
{
    public static class LinqExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> enumerable)
        {
            using (IEnumerator<T> enumerator = enumerable.GetEnumerator())
            {
                return !enumerator.MoveNext();
            }
        }

        /// <summary>
        /// Position of the first equal item, or -1; lets arrays be searched like lists.
        /// </summary>
        public static int IndexOf<T>(this IList<T> list, T item)
        {
            return list.IndexOf(item);
        }
    }
}
