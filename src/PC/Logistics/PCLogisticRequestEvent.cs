/*
 * An event request aimed at an event provider, always directed to the provider and constrained to
 * Event. On completion it converts the template resources at the provider's deposit for
 * scavenging, then starts the event with the executor. Its weight comes from a default base plus
 * the provider's priority, and an unlocked swimming perk adds deep water to the allowed terrain.
 */
using System;
using PC.TechTree;
using UnityEngine;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticRequestEvent : PCLogisticRequest
    {
        #region Inject

        [Inject] private PCDefaults Defaults;
        [Inject] private PCTechTreeManager TechTreeManager;

        #endregion
        #region Properties

        /// <summary>
        /// Gets ID of the event.
        /// </summary>
        [field: SerializeField]
        public IPCLogisticRequestEventProvider EventProvider { get; private set; }

        public override PCDataTilesTuple.EType TerrainRestrictions
        {
            get
            {
                PCDataTilesTuple.EType extendedRestictions = base.TerrainRestrictions;
                if (!TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked())
                {
                    extendedRestictions |= PCDataTilesTuple.EType.DeepWater;
                }

                return extendedRestictions;
            }
        }

        #endregion
        #region Initialization

        public void Initialize(IPCLogisticRequestEventProvider eventProvider)
        {
            EventProvider = eventProvider;
            Direction = ELogisticRequestDirection.ToProvider;
            // Direction is set before the base Initialize, so creation-event listeners already see
            // ToProvider.
            Initialize(ERequestConstrain.Event);
        }

        protected override void CompletedRequest()
        {
            base.CompletedRequest();
            PCResourceDepositInstance depositInstance =
                EventProvider.RequestProvider.LogisticPoint.StructureInstance.GetResourceDepositInstance();
            if (depositInstance)
            {
                depositInstance.ConvertTemplateResources(PCResourceManager.TribeTemplateRevealType.Scavenge, Int32.MaxValue);
            }

            // Runs after conversion, and with Executor still assigned, because Dispose only
            // follows once this hook returns.
            EventProvider.StartEvent(Executor);
        }

        #endregion

        public override float Weight
        {
            get
            {
                int calcResult = Defaults.Data.EventRequestBase;
                // Priority is centred by subtracting half the priority count rounded down.
                // Example: base 10, priority 3, count 5 gives floor(2.5)=2, so the weight is
                // 10+3-2=11.
                calcResult += EventProvider.LogisticPriority.GetPriority(true) - Mathf.FloorToInt(Defaults.WorkforcePrioritiesCount/2f);
                LastCalculatedWeight = calcResult;                
                return calcResult;
            }
        }
    }
}
