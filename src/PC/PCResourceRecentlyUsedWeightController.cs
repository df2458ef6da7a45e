/*
 * Tracks a weight that is reset to DefaultWeight and then raised by one on each firing of a pooled
 * time-tick event until it reaches zero. RefreshRecentlyServicedWeight starts the cycle,
 * ChangeRecentlyServicedWeight creates a new event after each step, and ClearEvent unregisters any
 * pending one. Initialize must set DefaultWeight and Interval before a refresh; otherwise the
 * serialized values are used.
 */
using Sirenix.Serialization;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCResourceRecentlyUsedWeightController : VMSerializableScriptableObject
    {
        [SerializeField][OdinSerialize] PCTimeTickBasedEvent RecentlyServicedChangeEvent;
        [field: SerializeField] public int RecentlyServicedWeight { get; private set; }

        [SerializeField] int DefaultWeight;
        [SerializeField] int Interval;

        public PCResourceRecentlyUsedWeightController Initialize(int weight, int interval)
        {
            DefaultWeight = weight;
            Interval = interval;
            return this;
        }

        public void RefreshRecentlyServicedWeight()
        {
            RecentlyServicedWeight = DefaultWeight;
            // Unregistering the old event first keeps a pending firing from raising the freshly
            // reset weight.
            ClearEvent();
            RecentlyServicedChangeEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                Interval,
                ChangeRecentlyServicedWeight
            );
        }

        /// <summary>
        /// Example: DefaultWeight -2 gives -1 after the first firing and 0 after the second, where
        /// no new event is created. A non-negative default stops after one firing, at the default
        /// plus one.
        /// </summary>
        void ChangeRecentlyServicedWeight(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            RecentlyServicedWeight++;
            if (RecentlyServicedWeight >= 0)
            {
                RecentlyServicedChangeEvent = null;
                return;
            }

            RecentlyServicedChangeEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                Interval,
                ChangeRecentlyServicedWeight);
        }

        void ClearEvent()
        {
            if (RecentlyServicedChangeEvent != null)
            {
                RecentlyServicedChangeEvent.Unregister(ChangeRecentlyServicedWeight);
            }

            RecentlyServicedChangeEvent = null;
        }

        public override void OnDestroy()
        {
            // Clearing is skipped when PCGameController does not allow OnDestroy work, but the
            // base OnDestroy still runs.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ClearEvent();
            }

            base.OnDestroy();
        }
    }

}
