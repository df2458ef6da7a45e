/*
 * Refills a deposit instance's resources on tick schedules whose rates can be shifted by stacked
 * modifiers. ReplenishRates keeps one summed tuple per resource, whose Item2 is used as the refill
 * amount and Item3 as the tick interval. RestartReplenishEvents reloads those rates from data when
 * given tuples, unregisters and clears the current events, and schedules new ones, optionally
 * carrying over each old event's remaining time. Each fired event hands the amount and a capacity
 * to the instance's ReplenishResource and schedules the next refill. ModifyReplenishRate counts
 * applied modifier values so that an opposite call cancels one, touching rates only when a value
 * first appears or is fully cancelled.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCResourceDepositInstanceReplenishController : VMSerializableScriptableObject
    {
        [OdinSerialize]
        public Dictionary<PCResource, PCTimeTickBasedEvent> ReplenishEvents = new Dictionary<PCResource, PCTimeTickBasedEvent>();

        [OdinSerialize]
        public Dictionary<PCResource, PCDataResourceDepositsTuple.DepositReplenishRateTuple> ReplenishRates = new Dictionary<PCResource, PCDataResourceDepositsTuple.DepositReplenishRateTuple>();
        
        [SerializeField]
        private Dictionary<int, int> ModifiersByCount = new Dictionary<int, int>();
        
        [Inject] private PCResourceManager ResourceManager;

        [field: SerializeField]
        public PCResourceDepositInstance RelatedDepositInstance { get; private set; }

        public void Initialize(PCResourceDepositInstance relatedDepositInstance)
        {
            RelatedDepositInstance = relatedDepositInstance;
            RestartReplenishEvents(RelatedDepositInstance.ResourceDeposit.Asset.Data.DepositReplenishRate);
        }

        public void ModifyReplenishRate(int modifier)
        {
            // Example: +2 on an empty map adds {2:1} and raises every amount by 2; a second +2
            // makes {2:2} with no rate change; -2 drops it to {2:1} and returns; another -2
            // removes the key and lowers every amount by 2.
            if (ModifiersByCount.ContainsKey(-modifier))
            {
                ModifiersByCount[-modifier]--;

                if (ModifiersByCount[-modifier]>0)
                {
                    return;
                }
                
                ModifiersByCount.Remove(-modifier);
            }
            else if(ModifiersByCount.ContainsKey(modifier))
            {
                // A repeat of an already-applied value only raises its count; rates are shifted
                // once per distinct value, not per call.
                ModifiersByCount[modifier]++;
                return;
            }
            else
            {
                ModifiersByCount.Add(modifier, 1);
            }

            foreach (var replenishData in ReplenishRates)
            {
                // Only the amount moves; the restart passes null so rates are not reloaded from
                // data, and false so each event keeps its remaining time.
                replenishData.Value.Item2 += modifier;
            }
            RestartReplenishEvents(null, false);
        }

        private void AddReplenishData(PCDataResourceDepositsTuple.DepositReplenishRateTuple replenishTuple)
        {
            var resource = ResourceManager.GetResource(replenishTuple.Item1);
            // Tuples naming the same resource are summed into one entry, both amount and interval:
            // (wood, 2, 5) and (wood, 1, 3) give amount 3 every 8 ticks.
            if (!ReplenishRates.TryGetValue(resource, out var replenishData))
            {
                replenishData = new PCDataResourceDepositsTuple.DepositReplenishRateTuple();
                ReplenishRates.Add(resource, replenishData);
                replenishData.Item1 = replenishTuple.Item1;
            }

            replenishData.Item2 += replenishTuple.Item2;
            replenishData.Item3 += replenishTuple.Item3;
        }
        
        public void RestartReplenishEvents(PCDataResourceDepositsTuple.DepositReplenishRateTuple[] replenishTupleToUpdate, bool resetTime = true)
        {
            if (replenishTupleToUpdate != null)
            {
                ReplenishRates.Clear();
                replenishTupleToUpdate.ForEach(AddReplenishData);
            }

            // Remaining time is captured before the events are unregistered and cleared; with
            // resetTime every entry is -1, which CreateReplenishEvent treats as the full interval.
            var resources = ReplenishEvents.Keys.ToList();
            var customTimeDictionary = new Dictionary<PCResource, int>();
            foreach (var resource in resources)
            {
                var replenishEvent = ReplenishEvents[resource];
                customTimeDictionary.Add(resource, resetTime ? -1 : replenishEvent.TimeLeft);
                replenishEvent.Unregister(ExecuteReplenish);
            }
            ReplenishEvents.Clear();

            // Resources no longer in ReplenishRates get no new event, and resources new to it
            // start from their full interval.
            foreach (var resource in ReplenishRates.Keys)
            {
                CreateReplenishEvent(
                    resource, 
                    customTimeDictionary.TryGetValue(resource, out var customTime) ? customTime : -1);
            }
        }

        private void CreateReplenishEvent(PCResource resource, int customTime = -1)
        {
            var replenishData = ReplenishRates[resource];
            // Clamp(x, 0, x) returns x for x of 0 or more and 0 for a negative x, so negative
            // amounts and intervals become 0.
            var max = Mathf.Clamp(replenishData.Item2, 0, replenishData.Item2);
            var min = Mathf.Clamp(replenishData.Item3, 0, replenishData.Item3);
            var customTicks = customTime;

            // An amount of 0 schedules nothing, so the resource stays listed in ReplenishRates but
            // never refills.
            if (max <= 0)
            {
                return;
            }
            
            // Capacity is looked up once here and travels in the event's parameters, so every
            // refill until the next restart reuses it.
            CreateReplenishEvent(resource, max, min, RelatedDepositInstance.GetCapacity(resource, replenishData), customTicks);
        }

        private void CreateReplenishEvent(PCResource resource, int count, int ticks, int capacity, int customTicks = -1)
        {
            // A custom time of 0 or less means the configured interval is used. Example: an event
            // with 2 of 5 ticks left survives a restart with 2, and the refills after it use 5
            // again because ExecuteReplenish passes no custom time.
            var ticksWhenReplenish = customTicks <= 0 ? ticks : customTicks;
            if (ticksWhenReplenish <= 0)
            {
                return;
            }
            
            // Assigning by key replaces any previous event for the resource; the parameter order
            // must match what ExecuteReplenish reads.
            ReplenishEvents[resource] = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                ticksWhenReplenish,
                ExecuteReplenish,
                new object[] {resource, count, ticks, capacity});
        }

        private void ExecuteReplenish(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            var resource = timeTickBasedEvent.Parameters[0] as PCResource;
            var count = System.Convert.ToInt32(timeTickBasedEvent.Parameters[1]);
            var ticks = System.Convert.ToInt32(timeTickBasedEvent.Parameters[2]);
            var capacity = System.Convert.ToInt32(timeTickBasedEvent.Parameters[3]);
            RelatedDepositInstance.ReplenishResource(resource, count, capacity);
            CreateReplenishEvent(resource, count, ticks, capacity);
        }

        public IEnumerable<PCResource> GetReplenishableResources()
        {
            // This is the dictionary's live key collection, so it reflects later restarts while
            // being enumerated elsewhere.
            return ReplenishRates.Keys;
        }
        
        public override void OnDestroy()
        {
            // Callbacks are left registered when the game controller reports that OnDestroy work
            // may not run.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                foreach (var replenishEvent in ReplenishEvents)
                {
                    replenishEvent.Value.Unregister(ExecuteReplenish);    
                }   
            }
            base.OnDestroy();
        }
    }
}
