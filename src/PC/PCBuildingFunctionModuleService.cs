/*
 * Acts as a service-providing building module that ties together a production submodule, a service
 * range and an optional workforce. Initialize stores these, creates the production submodule, and
 * makes the range refresh whenever the workforce changes, the materials status changes, or the
 * root function gains or loses its needed service. Structures that enter or leave the active range
 * register or unregister this service in their influence cache. IsInActiveRange tests a citizen
 * against that range while the root function is not paused.
 */
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionModuleService : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleProductionUser,
        IPCBuildingFunctionModuleProductionProvider
    {
        [SerializeField]
        private PCBuildingFunctionModuleProductionSubmodule Production;
        [SerializeField]
        private PCBuildingService Service;
        [SerializeField]
        protected PCBuildingRange Range;
        [SerializeField] 
        private PCCitizenWorkforce Workforce;

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => Production;
        public PCBuildingService GetService() => Service;
        public PCBuildingRange GetRange() => Range;

        public virtual void Initialize(PCBuildingFunctionAbstract rootFunction, PCBuildingService service,
            PCBuildingRange range, PCCitizenWorkforce workforce,
            IProductionPointsProvider productionPointsProvider, bool createProductionCircleWithoutMaterials = false)
        {
            // The base initialization runs first, so RootFunction is set before it is passed to
            // the submodule and subscribed to below.
            base.Initialize(rootFunction);

            Service = service;
            Range = range;
            Workforce = workforce;
            if (Workforce)
            {
                Workforce.SetParent(this);

                // Removing the handler before adding it keeps a single subscription if Initialize
                // runs more than once with the same workforce.
                Workforce.EventWorkforceValueChanged -= OnWorkforceChangedValue;
                Workforce.EventWorkforceValueChanged += OnWorkforceChangedValue;
            }

            GenericFactory
                .Create<PCBuildingFunctionModuleProductionSubmodule>(this)
                .Initialize<PCBuildingFunctionModuleService>(RootFunction, this, Workforce, productionPointsProvider,
                    createProductionCircleWithoutMaterials);

            // This uses the same remove-then-add pattern, so repeated initialization does not
            // register the range handlers twice.
            Range.EventRegisteredNewStructureInActiveRange -= OnRegisteredStructureInActiveRange;
            Range.EventUnregisteredStructureInActiveRange -= OnUnregisteredStructureInActiveRange;
            Range.EventRegisteredNewStructureInActiveRange += OnRegisteredStructureInActiveRange;
            Range.EventUnregisteredStructureInActiveRange += OnUnregisteredStructureInActiveRange;

            // GetProductionSubmodule returns the Production field, which this class assigns only
            // in InitializeProductionLinking; it has to be linked by this point, or this
            // dereference throws.
            GetProductionSubmodule().EventProvidedMaterialsStatusChanged += Range.RefreshActiveRange;
            
            // These two subscriptions have no prior removal, so each call to Initialize adds
            // another pair.
            RootFunction.EventNeededServiceProvided += Range.RefreshActiveRange;
            RootFunction.EventNeededServiceUnprovided += Range.RefreshActiveRange;
        }
        
        private void OnWorkforceChangedValue(PCCitizenWorkforce workforce)
        {
            // Any workforce value change recomputes the active range, whatever the new value is.
            Range.RefreshActiveRange();
        }

        private void OnRegisteredStructureInFullRange(PCStructureInstance structure)
        {
            structure.FunctionsInfluencesCache.NotifyRegisteredInFullServiceRange(this);
        }

        private void OnUnregisteredStructureInFullRange(PCStructureInstance structure)
        {
            structure.FunctionsInfluencesCache.NotifyUnregisteredInFullServiceRange(this);
        }


        
        private void OnRegisteredStructureInActiveRange(PCStructureInstance structure)
        {
            structure.FunctionsInfluencesCache.RegisterServiceInRange(this);
        }

        private void OnUnregisteredStructureInActiveRange(PCStructureInstance structure)
        {
            // A null structure is logged as an error and ignored instead of dereferenced.
            if (structure == null)
            {
                Debug.LogError("Structure is null");
                return;
            }
            
            structure.FunctionsInfluencesCache.UnregisterServiceInRange(this);
        }

        public virtual void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
        {
            Production = productionModule;
        }

        public virtual bool CanStartProduction()
        {
            // This is virtual and unconditionally true here, so this module never blocks
            // production unless a derived class overrides it.
            return true;
        }

        public virtual bool CanFinishProduction()
        {
            return true;
        }

        /// <summary>
        /// Only the workforce and range handlers are removed here; the root function subscriptions
        /// made in Initialize stay attached.
        /// </summary>
        protected override void OnDestroying()
        {
            base.OnDestroying();

            if (Workforce)
            {
                Workforce.EventWorkforceValueChanged -= OnWorkforceChangedValue;
            }

            if (Range != null)
            {
                Range.EventRegisteredNewStructureInActiveRange -= OnRegisteredStructureInActiveRange;
                Range.EventUnregisteredStructureInActiveRange -= OnUnregisteredStructureInActiveRange;
            }
            
            // Range is cleared only when InternalDestroy is set; otherwise the reference is kept
            // after its handlers are detached.
            if (InternalDestroy)
            {
                Range = null;
            }
        }

        public bool IsInActiveRange(PCCitizen citizen)
        {
            // A paused root function makes the citizen count as out of range, and in that case the
            // range lookup is skipped entirely.
            return !RootFunction.IsPaused() && Range.IsInRange(citizen, PCBuildingRange.RangeType.Active);
        }
    }
}
