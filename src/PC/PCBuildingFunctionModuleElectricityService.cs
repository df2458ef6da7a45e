/*
 * Runs an electricity-producing building function as a generator for the grid system. It reports
 * ProvidedEnergy, asks PCElectricityGridsManager to refresh its grid when the range changes or the
 * module is paused or unpaused, and has the current grid redistribute energy when a production
 * cycle starts or finishes. The grid manager assigns the grid back through SetElectricityGrid,
 * which also limits the range to that grid.
 */
using PC.Citizens;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleElectricityService : PCBuildingFunctionModuleService
    {
        [Inject] PCElectricityGridsManager ElectricityGridsManager;

        [field: SerializeField] public PCElectricityGrid ElectricityGrid { get; private set; }

        /// <summary>
        /// Returns the mode's Energy when no materials are needed, production is running or
        /// starting, or Energy is zero or less; otherwise 0. Example: a generator that needs
        /// materials and whose cycle is idle provides 0.
        /// </summary>
        public int ProvidedEnergy => GetProductionSubmodule().GetMaterials.IsEmpty() 
                                     || GetProductionSubmodule().ProductionCycle.IsRunning() 
                                     || GetProductionSubmodule().IsStarting 
                                     || RootFunction.Function.RelatedBuildingMode.Asset.Data.Energy <= 0
            ? RootFunction.Function.RelatedBuildingMode.Asset.Data.Energy 
            : 0;

        public override void Initialize(PCBuildingFunctionAbstract rootFunction, PCBuildingService service, PCBuildingRange range, PCCitizenWorkforce workforce,
            IProductionPointsProvider productionPointsProvider, bool createProductionCircleWithoutMaterials)
        {
            base.Initialize(rootFunction, service, range, workforce, productionPointsProvider, createProductionCircleWithoutMaterials);
            
            // Detaches the range refresh from material-status changes, so this module's range is
            // refreshed through SetElectricityGrid.
            GetProductionSubmodule().EventProvidedMaterialsStatusChanged -= Range.RefreshActiveRange;

            // Cycle events matter only when production consumes materials, because only then does
            // ProvidedEnergy follow the cycle.
            if (GetProductionSubmodule().GetMaterials.IsEmpty() == false)
            {
                GetProductionSubmodule().EventStartingProductionCycle += OnProductionCycleChangedStatus;
                GetProductionSubmodule().EventFinishedProductionCycle += OnProductionCycleChangedStatus;
            }

            Range.ActiveRangeChangedEvent += OnRangeChanged;
            RefreshGrid();
        }

        private void OnRangeChanged(PCStructureInstance structureInstance)
        {
            RefreshGrid();
        }

        private void RefreshGrid()
        {
            ElectricityGridsManager.RefreshGridForGenerator(this);
        }

        /// <summary>
        /// The grid becomes the range limiter, and the refresh is told whether the grid was just
        /// cleared.
        /// </summary>
        public void SetElectricityGrid(PCElectricityGrid electricityGrid)
        {
            ElectricityGrid = electricityGrid;
            Range.RangeLimiter = ElectricityGrid;
            Range.RefreshActiveRange(electricityGrid == null);
        }

        public void UnsetElectricityGrid()
        {
            SetElectricityGrid(null);
        }

        private void OnProductionCycleChangedStatus()
        {
            if (ElectricityGrid == null)
                return;

            ElectricityGrid.DistributeEnergy();
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            RefreshGrid();
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            RefreshGrid();
        }
    }
}
