/*
 * Service function that gives a service to structures within a range and is powered by its single
 * workforce. OnInitialize looks up the mode's service, creates a range and a service module, and
 * ties them together with the workforce and this function as the production points provider. The
 * active share of the range depends on the needed service, the provided materials and the workers
 * present. Range changes on the building update the radius until the function is disposed.
 */
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Production points are fixed per tick rather than computed, because the service runs on
    /// resource consumption.
    /// </summary>
    public class PCBuildingFunctionCitizenService : PCBuildingFunctionWithWorkforces, IRangeClient, IPCBuildingFunctionModuleServiceProvider, IPCBuildingFunctionModuleProductionProvider, IProductionPointsProvider
    {
        [Inject]
        private PCDefaults Defaults;
        [SerializeField] private PCBuildingRange Range;
        [SerializeField] private PCBuildingFunctionModuleService ServiceModule;


        //
        //Range
        //
        public PCBuildingRange GetBuildingRange() => Range;

        //
        //Service
        //
        public PCBuildingFunctionModuleService GetServiceModule()
        {
            return ServiceModule;
        }

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
        {
            return ServiceModule.GetProductionSubmodule();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            InitializeWorkforces(1);
            // A missing service is only logged as an error; initialization goes on with whatever
            // the lookup returned.
            if (!BuildingManager.TryGetBuildingService(Function.ServiceId, out PCBuildingService service))
            {
                Debug.LogErrorFormat("PCBuildingFunctionCitizenService[{0}].Initialize: cannot find service[{1}]", Function.Type.ToString(), Function.ServiceId);
            }

            // The module receives the range before the range is initialized. The radius comes from
            // GetRange, which includes trait modifiers.
            Range = GenericFactory.Create<PCBuildingRange>(this);
            ServiceModule = GenericFactory.Create<PCBuildingFunctionModuleService>(this);
            ServiceModule.Initialize(this, service, Range, Workforces[0], this);
            Range.Initialize(BuildingInstance, GetRange(), this);
            BuildingInstance.ProductionRangeChanged += OnProductionRangeChanged;
        }

        /// <summary>
        /// Recomputes the radius with the current trait modifiers whenever the building reports a
        /// range change.
        /// </summary>
        private void OnProductionRangeChanged() => Range.SetRadius(GetRange());

        /// <summary>
        /// The range is inactive (0) unless the needed service is present and materials are
        /// provided; otherwise the share follows the workers on site.
        /// </summary>
        public float GetActiveRangePercent() => IsNeededServiceProvided && GetProductionSubmodule().IsMaterialsProvided ? PCBuildingRange.GetActiveRangePercentBasedOnWorkers(BuildingInstance) : 0;

        /// <summary>
        /// A constant from defaults, independent of the number of workers.
        /// </summary>
        public int GetCalculatedProductionPoints()
        {
            return Defaults.ProductionPointsPerProductionTickInResourceFueledService;
        }

        public void CalculateProductionPoints() 
        {
            //nothing to calculate, because it is fueled on resource consumption
        }

        /// <summary>
        /// Removes the range-changed handler that OnInitialize subscribed.
        /// </summary>
        protected override void OnDisposing()
        {
            base.OnDisposing();
            if(Range) Range.Dispose();
            BuildingInstance.ProductionRangeChanged -= OnProductionRangeChanged;
        }
    }
}
