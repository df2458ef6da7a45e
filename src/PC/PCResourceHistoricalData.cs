using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Net change of each resource per cycle, for the average balance that quests, conditions and
    /// effects read. A cycle is BaseTicksPerCycle ticks, counted from tick 0. Only the last
    /// AverageBalanceCyclesCount finished cycles (from the defaults) are kept.
    /// </summary>
    public class PCResourceHistoricalData : VMSerializableScriptableObject
    {
        [Inject] private ITimeManager TimeManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private IGameManager GameManager;
        [Inject] private PCResourceManager ResourceManager;

        /// <summary>
        /// Net change by cycle index, per resource id. A cycle without changes has no entry.
        /// </summary>
        [SerializeField] private Dictionary<string, Dictionary<int, int>> BalanceByCycleByResourceId = new Dictionary<string, Dictionary<int, int>>();

        /// <summary>
        /// The cycle in which recording began; cycles before it count as missing, not as zero.
        /// </summary>
        [SerializeField] private int FirstCycle;

        [NonSerialized] private List<PCResource> BoundResources = new List<PCResource>();

        public PCResourceHistoricalData Initialize(PCResourceManager resourceManager)
        {
            FirstCycle = GetCurrentCycle();
            BindToResources(resourceManager);
            return this;
        }

        /// <summary>
        /// Average net change per cycle over the last cyclesCount finished cycles, rounded to the
        /// nearest int; for example +30, -10 and +10 give 10. When fewer cycles have finished (or
        /// are kept) it averages over those; before the first cycle ends it gives the running
        /// cycle's change so far.
        /// </summary>
        public int AvarageBalance(string resourceId, int cyclesCount)
        {
            if (resourceId == null || !BalanceByCycleByResourceId.TryGetValue(resourceId, out Dictionary<int, int> balanceByCycle))
            {
                return 0;
            }

            int currentCycle = GetCurrentCycle();
            int cycles = Mathf.Min(Mathf.Max(1, cyclesCount), GetKeptCyclesCount());
            int firstCycle = Mathf.Max(FirstCycle, currentCycle - cycles);
            int finishedCycles = currentCycle - firstCycle;
            if (finishedCycles <= 0)
            {
                return balanceByCycle.TryGetValue(currentCycle, out int runningBalance) ? runningBalance : 0;
            }

            int sum = 0;
            for (int cycle = firstCycle; cycle < currentCycle; cycle++)
            {
                if (balanceByCycle.TryGetValue(cycle, out int balance))
                {
                    sum += balance;
                }
            }

            return Mathf.RoundToInt(sum / (float)finishedCycles);
        }

        private void OnResourceValueChanged((PCResource Resource, int Value) change)
        {
            if (change.Value == 0 || !change.Resource)
            {
                return;
            }

            string resourceId = change.Resource.GetId();
            if (!BalanceByCycleByResourceId.TryGetValue(resourceId, out Dictionary<int, int> balanceByCycle))
            {
                balanceByCycle = new Dictionary<int, int>();
                BalanceByCycleByResourceId.Add(resourceId, balanceByCycle);
            }

            int currentCycle = GetCurrentCycle();
            if (balanceByCycle.TryGetValue(currentCycle, out int balance))
            {
                balanceByCycle[currentCycle] = balance + change.Value;
                return;
            }

            // A resource's first change in a cycle also drops its cycles too old to be kept.
            balanceByCycle[currentCycle] = change.Value;
            RemoveCyclesBefore(balanceByCycle, currentCycle - GetKeptCyclesCount());
        }

        private static void RemoveCyclesBefore(Dictionary<int, int> balanceByCycle, int oldestKeptCycle)
        {
            List<int> oldCycles = null;
            foreach (int cycle in balanceByCycle.Keys)
            {
                if (cycle < oldestKeptCycle)
                {
                    (oldCycles ??= new List<int>()).Add(cycle);
                }
            }

            oldCycles?.ForEach(cycle => balanceByCycle.Remove(cycle));
        }

        private int GetCurrentCycle()
        {
            int ticksPerCycle = Defaults.Data.BaseTicksPerCycle;
            if (ticksPerCycle <= 0)
            {
                return 0;
            }

            return TimeManager.CurrentTick / ticksPerCycle;
        }

        private int GetKeptCyclesCount()
        {
            return Mathf.Max(1, Defaults.AverageBalanceCyclesCount);
        }

        #region Resource events

        private void BindToResources(PCResourceManager resourceManager)
        {
            UnbindFromResources();
            foreach (PCResource resource in resourceManager.RuntimeStateList)
            {
                resource.EventNonSerializedValueChanged += OnResourceValueChanged;
                BoundResources.Add(resource);
            }
        }

        private void UnbindFromResources()
        {
            BoundResources ??= new List<PCResource>();
            foreach (PCResource resource in BoundResources)
            {
                if (resource)
                {
                    resource.EventNonSerializedValueChanged -= OnResourceValueChanged;
                }
            }

            BoundResources.Clear();
        }

        /// <summary>
        /// The resource events are not saved, so they are bound again once the game has loaded.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            BindToResources(ResourceManager);
        }

        public override void OnDestroy()
        {
            UnbindFromResources();
            base.OnDestroy();
        }

        #endregion
    }
}
