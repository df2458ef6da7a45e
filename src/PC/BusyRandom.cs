using System;
using System.Collections.Generic;
using Random = UnityEngine.Random;

namespace PC
{
    /// <summary>
    /// Free and busy items where TryGetFree picks among the matching free items at random. The
    /// picks come from the random state given at creation, so the same state gives the same
    /// order of picks; the global Random state is left as it was.
    /// </summary>
    public class BusyRandom<T> : IBusySet<T>
    {
        private readonly List<T> FreeItems = new List<T>();
        private readonly HashSet<T> BusyItems = new HashSet<T>();
        private readonly List<T> Candidates = new List<T>();
        private Random.State RandomState;

        public BusyRandom(Random.State randomState)
        {
            RandomState = randomState;
        }

        /// <summary>
        /// An item already held, free or busy, is not added again.
        /// </summary>
        public void AddNewFree(T item)
        {
            if (FreeItems.Contains(item) || BusyItems.Contains(item))
            {
                return;
            }

            FreeItems.Add(item);
        }

        public bool TryGetFree(ref T item, Func<T, bool> predicate)
        {
            Candidates.Clear();
            foreach (T freeItem in FreeItems)
            {
                if (predicate == null || predicate(freeItem))
                {
                    Candidates.Add(freeItem);
                }
            }

            if (Candidates.Count == 0)
            {
                item = default;
                return false;
            }

            item = Candidates[NextIndex(Candidates.Count)];
            Candidates.Clear();
            return true;
        }

        /// <summary>
        /// Only a free item becomes busy; anything else is ignored.
        /// </summary>
        public void SetBusy(T item)
        {
            if (FreeItems.Remove(item))
            {
                BusyItems.Add(item);
            }
        }

        private int NextIndex(int count)
        {
            Random.State oldState = Random.state;
            Random.state = RandomState;
            int index = Random.Range(0, count);
            RandomState = Random.state;
            Random.state = oldState;
            return index;
        }
    }
}
