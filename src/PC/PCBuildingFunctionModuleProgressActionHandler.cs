/*
 * Owns a production submodule and reacts to each finished cycle. On each finish it may activate a
 * game event configured on the building mode, then records a closure for the building. Production
 * may start only while the cycle is not done, and finishing is always allowed.
 */
using UnityEngine;
using Zenject;
using PC.Buildings;
using PC.Citizens;
using PC.GameEvents;

namespace PC
{
    public class
        PCBuildingFunctionModuleProgressActionHandler : PCBuildingFunctionModuleAbstract,
            IPCBuildingFunctionModuleProductionUser, IPCBuildingFunctionModuleProductionProvider
    {
        [Inject]
        private PCGameEventsManager GameEventsManager;
        
        [SerializeField]
        private PCBuildingFunctionModuleProductionSubmodule Production;
        
        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => Production;

        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
        {
            base.Initialize(rootFunction);
            
            Production = GenericFactory.Create<PCBuildingFunctionModuleProductionSubmodule>(this);
            // The workforce is passed both as the workforce and as the production points provider.
            // The cycle is created even without materials.
            Production.Initialize(RootFunction, this, workforce, workforce);
        }

        /// <summary>
        /// The submodule calls this back during its own Initialize, assigning the same instance and
        /// subscribing to finished cycles.
        /// </summary>
        public virtual void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
        {
            Production = productionModule;
            Production.EventFinishedProductionCycle += OnProductionFinished;
        }

        private void OnProductionFinished()
        {
            Debug.LogError("Progress Action Finished!");
            // The event is activated only when an ID is configured and matches a known event.
            if (!RootFunction.Function.RelatedBuildingMode.Asset.Data.ActivateEventAfterCycle.IsNullOrEmpty() &&
                GameEventsManager.GetState().GetEventsByID().TryGetValue(RootFunction.Function.RelatedBuildingMode.Asset.Data.ActivateEventAfterCycle, out var gameEvent))
            {
                GameEventsManager.GetState().TryForceEventActivation(gameEvent, out _);
            }
                
            var closeBuildingAfterCycleValue = RootFunction.Function.RelatedBuildingMode.Asset.Data.CloseBuildingAfterCycle;
            
            // A negative first value gives -1. Otherwise the value is divided by 0.1 and rounded,
            // so 0.3 gives 3.
            int cycleCount = closeBuildingAfterCycleValue.Item1 < 0 ? -1 : Mathf.RoundToInt(closeBuildingAfterCycleValue.Item1 / 0.1f);
            RootFunction.BuildingInstance.CreateRelatedClosureData(cycleCount, closeBuildingAfterCycleValue.Item2, PCBuildingClosureData.ESource.Other);
        }

        public bool CanStartProduction()
        {
            return !Production.ProductionCycle.Done;
        }

        public bool CanFinishProduction()
        {
            return true;
        }
    }
}
