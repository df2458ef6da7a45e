using System;
using System.Collections.Generic;
using UnityEngine;

namespace PC
{
    /// <summary>
    /// Items that are each free or busy, with the free ones kept in the order they became free:
    /// TryGetFree gives the one free the longest. TryGetFree only looks; the caller marks the item
    /// it takes with SetBusy. Every free item is also in All.
    /// </summary>
    [Serializable]
    public class BusyQueue<T>
    {
        [SerializeField] private List<T> AllItems = new List<T>();
        [SerializeField] private List<T> FreeItems = new List<T>();

        public IReadOnlyCollection<T> All => AllItems;

        public bool HasAny => AllItems.Count > 0;
        public bool HasFree => FreeItems.Count > 0;
        public bool HasBusy => AllItems.Count > FreeItems.Count;

        public bool Contains(T item) => AllItems.Contains(item);

        /// <summary>
        /// An item already held is left as it is.
        /// </summary>
        public void AddNewFree(T item)
        {
            if (Contains(item))
            {
                return;
            }

            AllItems.Add(item);
            FreeItems.Add(item);
        }

        public void AddNewBusy(T item)
        {
            if (Contains(item))
            {
                return;
            }

            AllItems.Add(item);
        }

        public bool TryGetFree(out T item)
        {
            return TryGetFree(out item, null);
        }

        /// <summary>
        /// Gives the first free item, in queue order, that passes predicate (any when predicate is
        /// null), or default(T) when none does.
        /// </summary>
        public bool TryGetFree(out T item, Func<T, bool> predicate)
        {
            foreach (T freeItem in FreeItems)
            {
                if (predicate == null || predicate(freeItem))
                {
                    item = freeItem;
                    return true;
                }
            }

            item = default;
            return false;
        }

        public void SetBusy(T item)
        {
            FreeItems.Remove(item);
        }

        /// <summary>
        /// The item goes to the back of the free queue. Items not in All, and items already free,
        /// are ignored.
        /// </summary>
        public void SetFree(T item)
        {
            if (!Contains(item) || FreeItems.Contains(item))
            {
                return;
            }

            FreeItems.Add(item);
        }

        public void Remove(T item)
        {
            AllItems.Remove(item);
            FreeItems.Remove(item);
        }
    }
}
