/*
 * Electricity generator function: it creates a building range and an electricity service module
 * tied to the building manager's electricity service, and exposes both to range and service
 * consumers. Its production points are fixed at one, and daily material demand and efficiency are
 * derived from that value and the work phase length. The range is disposed with the function.
 */
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionElectricityGenerator : PCBuildingFunctionAbstract, IRangeClient, IPCBuildingFunctionModuleElectricityServiceProvider, IProductionPointsProvider
    {
        [SerializeField] private PCBuildingRange Range;
        [SerializeField] private PCBuildingFunctionModuleElectricityService ServiceModule;

        public PCBuildingRange GetBuildingRange() => Range;


        public PCBuildingFunctionModuleElectricityService ElectricityService => ServiceModule;

        public PCBuildingFunctionModuleService GetServiceModule() => ServiceModule;

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => ServiceModule.GetProductionSubmodule();

        protected override void OnInitialize()
        {
            base.OnInitialize();

            Range = GenericFactory.Create<PCBuildingRange>(this);

            ServiceModule = GenericFactory.Create<PCBuildingFunctionModuleElectricityService>(this);
            // The service module is initialized before the range itself is, receiving the freshly
            // created range object, which is only initialized on the next step.
            ServiceModule.Initialize(this, BuildingManager.GetState().ElectricityService, Range, null, this, false);
            
            Range.Initialize(BuildingInstance, Function.DefaultRange, this);
        }

        /// <summary>
        /// The range counts as fully active only while the service has an electricity grid,
        /// otherwise it counts as inactive.
        /// </summary>
        public float GetActiveRangePercent() => ElectricityService.ElectricityGrid ? 1 : 0;
        public int GetCalculatedProductionPoints()
        {
            return 1;
        }

        /// <summary>
        /// Intentionally empty, since production points are the constant returned above.
        /// </summary>
        public void CalculateProductionPoints() {}

        public float GetDailyProductionDemandForResource(string resourceID, int buildingWorkingTicksPerCycle, int baseTicksPerProductionTick)
        {
            // With no production materials configured, there is no demand for any resource.
            if (GetProductionSubmodule().GetMaterials.IsEmpty()) return 0;
            
            return GetProductionSubmodule().GetMaterials.TryGetResourceValueById(resourceID) *
                   GetDailyEfficiency(buildingWorkingTicksPerCycle, baseTicksPerProductionTick);
        }
        
        public float GetDailyEfficiency(int buildingWorkingTicksPerCycle, int baseTicksPerProductionTick)
        {
            return GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(GetCalculatedProductionPoints(), buildingWorkingTicksPerCycle, baseTicksPerProductionTick);
        }
        
        public float GetDailyEfficiencyBasedOnProductionPointsAndWorkPhaseLength(int productivity, int workPhaseLength, int baseTicksPerProductionTick)
        {
            if (productivity == 0) return 0;

            // Division inside the parentheses is integer division, so partial production ticks are
            // dropped before the cast. Example: workPhaseLength 10, baseTicksPerProductionTick 3,
            // productivity 1 gives 10/3 = 3, times 1 = 3, then divided by the function's
            // production points (say 2) = 1.5.
            return ((float)(workPhaseLength / baseTicksPerProductionTick * productivity) /
                    Function.GetProductionPoints());
        }

        protected override void OnDisposing()
        {
            base.OnDisposing();
            // Disposes the range only when the reference tests true.
            if (Range)
            {
                Range.Dispose();
            }
        }
    }
}
