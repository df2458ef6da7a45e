/*
 * Turns each finished production cycle of a building into tribe experience for the citizens
 * working there. Initialize first creates the production submodule, fed by the workforce, and then
 * a supply controller that is given the production materials. InitializeProductionLinking
 * subscribes to the cycle-finished event. When a cycle ends, the experience comes from cycle
 * points if there are no materials, or from the textbook value if there are. Workers of any tribe
 * that has reached its maximum experience are then removed. Pausing and destruction return the
 * materials of a running cycle to the heaps.
 */
using System.Linq;
using PC.Citizens;
using PC.Notifications;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleExperienceGatheringHandler : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleProductionUser, IPCBuildingFunctionModuleProductionProvider
    {
        [SerializeField] private PCSupplyStateController SupplyStateController;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCCitizenManager CitizenManager;
        [field: SerializeField] public PCCitizenWorkforce Workforce { get; private set; }
        [SerializeField] private PCBuildingFunctionModuleProductionSubmodule Production;

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
        {
            return Production;
        }

        //########### Initialization ############//
        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
        {
            base.Initialize(rootFunction);

            Workforce = workforce;
            Production = GenericFactory.Create<PCBuildingFunctionModuleProductionSubmodule>(this);
            Production.Initialize(RootFunction, this, Workforce, Workforce, true);
            // This is created after Production because its Initialize takes
            // Production.GetMaterials.
            SupplyStateController = GenericFactory.Create<PCSupplyStateController>(this);
            SupplyStateController.Initialize(RootFunction.BuildingInstance.GetStructureInstance(), Production.GetMaterials, RootFunction.BuildingInstance.GetStructureInstance().GetSupplyManager(), false);
        }

        //########### Deinitialization ############//
        private void ReturnProductionMaterials()
        {
            //Return back materials
            if (Production.ProductionCycle.IsRunning())
                RootFunction.BuildingInstance.GetStructureInstance().GetHeapManager().AddResourcesToHeaps(Production.GetMaterials);
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            // Materials go back to the structure's heaps only while a cycle is running, so pausing
            // mid-cycle returns what the cycle had taken.
            ReturnProductionMaterials();

            if (SupplyStateController != null)
                SupplyStateController.Deactivate();
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();

            if (SupplyStateController != null)
                SupplyStateController.Activate();
        }

        //########### Submodule linking ############//
        public void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
        {
            Production = productionModule;
            // Each call adds another subscription, and OnDestroying removes one.
            Production.EventFinishedProductionCycle += OnFinishedProductionCycle;
        }

        private void OnFinishedProductionCycle()
        {
            // With no materials, each worker adds the per-worker value, scaled by its tribe's
            // experience-gain modifier and truncated to int. Example: 40 per worker with modifier
            // 1.5 adds 60 for each worker of that tribe.
            if (Production.GetMaterials.IsEmpty())
            {
                float gatheredExperience = GetExperienceGatheredByWorkerOnFinishedProductionCycle();
                foreach (PCCitizen citizen in Workforce.WorkingCitizens)
                {
                    PCCitizenTribe tribe = citizen.Tribe;
                    tribe.TribeExperience.AddExperience((int)(gatheredExperience * tribe.TribeTraitsManager.GetFloatModifier(Traits.ECitizenTribeModifiers.TribeExperienceGain)));
                }
            }
            else
            {
                // With materials, each tribe gets its modified textbook experience times its share
                // of the workers, rounded up. Example: value 100, 2 of 5 workers gives ceil(100 *
                // 0.4) = 40.
                var groups = Workforce.WorkingCitizens.GroupBy(c => c.Tribe);
                // With no workers there are no groups, so this count is never used as a divisor
                // when it is zero.
                int count = Workforce.WorkingCitizens.Count;
                foreach (var group in groups)
                {
                    group.Key.TribeExperience.AddExperience(Mathf.CeilToInt(GetExperienceGainValueForTribe(group.Key) * ((float)group.Count() / count)));
                }
            }

            // These are tribes at or above their maximum experience. The loop runs from the end,
            // so the indices still to be visited stay valid if RemoveWorker takes entries out of
            // WorkingCitizens.
            var citizensToRemove = new System.Collections.Generic.HashSet<PCCitizenTribe>(CitizenManager.GetTribes().Where(t => t.TribeExperience.ExperienceValue >= t.TribeExperience.MaxExperienceValue));
            for (int i = Workforce.WorkingCitizens.Count - 1; i >= 0; i--)
            {
                PCCitizen citizen = Workforce.WorkingCitizens[i];
                if (citizensToRemove.Contains(citizen.Tribe))
                {
                    Workforce.RemoveWorker(citizen, true);
                }
            }
        }

        //########### Production costs ############//
        private int GetExperienceGainValueForTribe(PCCitizenTribe tribe)
        {
            // The int cast truncates. Example: textbook 100 with modifier 1.25 gives 125, and with
            // modifier 0.333 gives 33.
            return (int)(Defaults.Data.TextbookExperience * tribe.TribeTraitsManager.GetFloatModifier(Traits.ECitizenTribeModifiers.TribeExperienceGain));
        }

        public float GetExperiencePoolGatheredOnFinishedProductionCycle()
        {
            if (Production.GetMaterials.IsEmpty())
            {
                // Neither pool total applies tribe modifiers: it is the per-worker value times the
                // worker count without materials, and the plain textbook value with them.
                return GetExperienceGatheredByWorkerOnFinishedProductionCycle() * Workforce.WorkingCitizens.Count;
            }
            else
            {
                return Defaults.Data.TextbookExperience;
            }
        }

        public float GetExperienceGatheredByTribeOnFinishedProductionCycle(PCCitizenTribe tribeInWorkforce)
        {
            // Without materials, the per-worker value is multiplied by the tribe's worker count
            // with no tribe modifier. With materials, the same rounded-up share as
            // OnFinishedProductionCycle is used. The method returns 0 if the tribe has no worker
            // here.
            var groups = Workforce.WorkingCitizens.GroupBy(c => c.Tribe);
            if (Production.GetMaterials.IsEmpty())
            {
                foreach (var group in groups)
                {
                    if (group.Key == tribeInWorkforce)
                    {
                        return GetExperienceGatheredByWorkerOnFinishedProductionCycle() * group.Count();
                    }
                }
            }
            else
            {
                int count = Workforce.WorkingCitizens.Count;
                foreach (var group in groups)
                {
                    if (group.Key == tribeInWorkforce)
                    {
                        return Mathf.CeilToInt(GetExperienceGainValueForTribe(group.Key) * ((float)group.Count() / count));
                    }
                }
            }

            return 0;
        }

        public float GetExperienceGatheredByWorkerOnFinishedProductionCycle()
        {
            // A modifier of 0 in the building mode data is read as 1. Example: 20 cycle points,
            // ratio 2 and modifier 0 give (int)(20 * 2 * 1) = 40.
            float modifier = RootFunction.Function.RelatedBuildingMode.Asset.Data.ExperienceProductionModifier == 0 ? 1 : RootFunction.Function.RelatedBuildingMode.Asset.Data.ExperienceProductionModifier;
            return (int)(Production.GetProductionCyclePoints() * Defaults.ProductionToExperienceRatio * modifier);
        }

        public bool CanStartProduction()
        {
            return true;
        }

        public bool CanFinishProduction()
        {
            return true;
        }

        //########### Lifetime ############//
        protected override void OnDestroying()
        {
            base.OnDestroying();
            // As on pause, the materials of a running cycle are returned before the event
            // subscription from InitializeProductionLinking is dropped.
            ReturnProductionMaterials();
            Production.EventFinishedProductionCycle -= OnFinishedProductionCycle;
        }
    }
}
