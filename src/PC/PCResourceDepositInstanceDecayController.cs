/*
 * Drains a deposit instance's stock down toward a configured floor on a tick schedule. Initialize
 * reads the deposit data's decay tuples (resource id, amount, ticks), pairs each with a minimum
 * capacity by resource id, and stores one pooled tick event per resource in DecayEvents. When an
 * event fires, ExecuteDecay removes at most the configured amount without dropping below the
 * floor, schedules a fresh event for the same resource, then lets the instance remove itself if
 * empty. OnDestroy unregisters the callback from every stored event.
 */
using System.Linq;
using System.Collections.Generic;
using Sirenix.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCResourceDepositInstanceDecayController : VMSerializableScriptableObject
    {
        [SerializeField][OdinSerialize]
        private Dictionary<PCResource, PCTimeTickBasedEvent> DecayEvents = new Dictionary<PCResource, PCTimeTickBasedEvent>();

        [Inject]
        private PCResourceManager ResourceManager;

        [field:SerializeField]
        public PCResourceDepositInstance RelatedDepositInstance { get; private set; }

        public void Initialize(PCResourceDepositInstance relatedDepositInstance)
        {
            RelatedDepositInstance = relatedDepositInstance;
            var decayTuples = RelatedDepositInstance.ResourceDeposit.Asset.Data.DepositDecayRate;
            for (var i = 0; i < decayTuples.Length; i++)
            {
                var replenishData = decayTuples[i];
                // The floor is matched by resource id; a resource with no minimum-capacity entry
                // gets a floor of 0, so decay can empty it completely.
                var depositMinimumCapacityTuple = RelatedDepositInstance.ResourceDeposit.Asset.Data.DepositMinimumCapacity
                    .FirstOrDefault(c => c.Item1 == replenishData.Item1);

                CreateDecayEvent(ResourceManager.GetResource(replenishData.Item1), replenishData.Item2, replenishData.Item3,
                    depositMinimumCapacityTuple != null ? depositMinimumCapacityTuple.Item2 : 0);
            }
        }

        private void CreateDecayEvent(PCResource resource, int count, int ticks, int capacity)
        {
            // Assigning by key replaces any earlier event for this resource, so DecayEvents holds
            // only the latest one; the parameter array is read back by position in ExecuteDecay.
            DecayEvents[resource] = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                ticks,
                ExecuteDecay,
                new object[] {resource, count, ticks, capacity});
        }

        private void ExecuteDecay(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            var resource = timeTickBasedEvent.Parameters[0] as PCResource;
            var count = System.Convert.ToInt32(timeTickBasedEvent.Parameters[1]);
            var ticks = System.Convert.ToInt32(timeTickBasedEvent.Parameters[2]);
            var capacity = System.Convert.ToInt32(timeTickBasedEvent.Parameters[3]);

            var currentResourceValue = RelatedDepositInstance.ResourceDepositsCollection.TryGetResourceValueById(resource.Asset.Data.ID);
            // Example: stock 10, floor 4, count 5 removes min(5, 6) = 5; stock 6 with the same
            // settings removes min(5, 2) = 2, landing exactly on the floor. At or below the floor
            // nothing is removed.
            if (currentResourceValue > capacity)
            {
                // The amount goes through AddResource negated, so stock falls for a positive
                // configured count.
                RelatedDepositInstance.ResourceDepositsCollection.AddResource(resource, -Mathf.Min(count, currentResourceValue - capacity));
            }
            // The next event is scheduled even when nothing was removed, so decay keeps cycling
            // for as long as this controller lives.
            CreateDecayEvent(resource, count, ticks, capacity);
            RelatedDepositInstance.RemoveIfEmpty();
        }
        
        public override void OnDestroy()
        {
            // Callbacks are left registered when the game controller reports that OnDestroy work
            // may not run.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                foreach (var decayEvent in DecayEvents)
                {
                    decayEvent.Value.Unregister(ExecuteDecay);    
                }
            }
            base.OnDestroy();
        }
    }
}
