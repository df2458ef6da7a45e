/*
 * Runs a production cycle for a building function on behalf of a linked user module, taking
 * materials from the structure's supplies. Initialize builds the per-cycle material set from the
 * function's resources and creates the cycle. It then subscribes to supply, service, workforce and
 * trait events, links the user and makes a first start attempt. A cycle starts only when the
 * function is not disposed, a cycle exists and is not running, the needed service is provided, a
 * working workforce exists if one is required, the user allows it and the materials can be drawn.
 * Pausing moves supplied materials back to heaps, and unpausing sizes the supplies again and
 * refills them. A prepared/unprepared pair of handlers swaps which supply event it listens to.
 * OnDestroying detaches everything and disposes the cycle.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Traits;
using IXRANEX;
using Zenject;

namespace PC
{
    public class
        PCBuildingFunctionModuleProductionSubmodule : PCBuildingFunctionModuleAbstract, IProductionClient
    {
        [Inject]
        private PCResourceSet.Factory ResourceSetFactory;
        [Inject]
        private PCResourceManager ResourceManager;
        [Inject]
        private PCDefaults Defaults;

        /// <summary>
        /// Holds the materials one cycle consumes. It is built with the sign of the function's
        /// resources flipped, the same negation used when supply capacities are sized from those
        /// resources.
        /// </summary>
        [SerializeField]
        private PCResourceSet Materials;
        
        /// <summary>
        /// Set from RootFunction.GetProductionPoints in Initialize and again whenever the traits
        /// manager reports a change to the production points modifier.
        /// </summary>
        [SerializeField]
        private int ProductionCyclePoints;
        
        [field: SerializeField]
        public PCProductionCycle ProductionCycle { get; private set; }
        
        /// <summary>
        /// Resolved on every access. SupplyManager and HeapManager are null whenever this is null.
        /// </summary>
        private PCResourceStructureInstanceManager StructureResourceManager =>
            RootFunction.BuildingInstance.GetStructureInstance().GetStructureResourceManager();

        public PCResourceSupplyManager SupplyManager => StructureResourceManager?.SupplyManager;
        public PCResourceHeapManager HeapManager => StructureResourceManager?.HeapManager;
        
        /// <summary>
        /// Cleared by Initialize when no workforce is given. While it is false, workforce changes
        /// neither pause nor unpause production, and the start check skips the workforce condition.
        /// </summary>
        public bool IsWorkforceRequired = true;
        [SerializeField]
        private PCCitizenWorkforce Workforce;

        [field: SerializeField]
        public bool IsMaterialsProvided { get; private set; }
        [field: SerializeField]
        public bool IsManuallyPaused { get; private set; }
        
        public PCResourceSet GetMaterials => Materials;

        /// <summary>
        /// True only while the start event and StartProductionCycle run, so listeners can tell a
        /// fresh start apart. It is not serialized to JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsStarting { get; private set; }
        
        [field: SerializeField]
        public event Action EventStartingProductionCycle;
        [field: SerializeField]
        public event Action EventFinishedProductionCycle;
        [field: SerializeField]
        public event Action<PCBuildingFunctionModuleProductionSubmodule> EventProductionProgressUpdated;
        [field: SerializeField]
        public event Action EventProvidedMaterialsStatusChanged;
        [field: SerializeField]
        public event Action EventNeededSuppliesArePrepared;
        [field: SerializeField]
        public event Action EventNeededSuppliesAreUnprepared;

        [field: SerializeField]
        public IPCBuildingFunctionModuleProductionUser LinkedUser { get; private set; }

        public void Initialize<T>(
            PCBuildingFunctionAbstract rootFunction, 
            T userToLink, 
            PCCitizenWorkforce workforce,
            IProductionPointsProvider productionPointsProvider,
            bool createProductionCircleWithoutMaterials = true) where T : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleProductionUser
        {
            base.Initialize(rootFunction);
            
            SetParent(userToLink);
            LinkedUser = userToLink;
            Workforce = workforce;

            if (!Workforce)
            {
                IsWorkforceRequired = false;
            }
                
            Materials = ResourceSetFactory.Create(this);
            Materials.AddNegativeFromAnother(rootFunction.Function.Resources);

            SetProductionCyclePoints(RootFunction.GetProductionPoints());
            
            // A cycle is created unless the caller opts out and the material set is empty. In that
            // case no cycle exists and TryToStartProductionCycle returns at once.
            if (createProductionCircleWithoutMaterials || !Materials.IsEmpty())
            {
                ProductionCycle = GenericFactory.Create<PCProductionCycle>(this);
                ProductionCycle.Initialize(productionPointsProvider, this);
                ProductionCycle.EventCheckCanFinishProductionCycle += OnCheckCanFinishProductionCycle;
                
                if (Workforce && Workforce.GetWorkforceSlots() > 0)
                {
                    Workforce.EventWorkforceValueChanged += OnWorkforceValueChanged;
                }
            }

            // When materials are needed, every supply addition retries the start. When none are
            // needed, the materials count as provided for good.
            if (!Materials.IsEmpty())
            {
                SupplyManager.EventSupplyResourcesAdded += TryToStartProductionCycle;
            }
            else
            {
                IsMaterialsProvided = true;
            }

            RootFunction.EventNeededServiceUnprovided += PauseProduction;
            RootFunction.EventNeededServiceProvided += UnpauseProduction;

            PCTraitsManagerMode modeTraitsManager = RootFunction.Function.RelatedBuildingMode.ModeTraitsManager;
            
            if (modeTraitsManager)
            {
                // Buildings with a resource deposit do not follow material changes from traits.
                if (!RootFunction.BuildingInstance.Building.ResourceDeposit)
                {
                    modeTraitsManager.EventMaterialsResourcesChanged += OnMaterialsResourceChanged;
                }
                modeTraitsManager.ProductionPointsModifierChangedEvent += OnProductionPointsModifierChanged;
            }

            // The user must be linked before the first start attempt, because that attempt asks
            // LinkedUser.CanStartProduction.
            LinkedUser.InitializeProductionLinking(this);
            
            TryToStartProductionCycle();
            // Only one of these two calls acts, depending on the current supply state. It fires
            // its event and subscribes the opposite handler. With supplies ready, the prepared
            // event fires and the unprepared check starts listening to supply use.
            NotifyIfNeededResourcesArePrepared();
            NotifyIfNeededResroucesAreUnprepared();
        }

        /// <summary>
        /// The cycle asks whether it may finish. The fail callback runs only when the linked user
        /// refuses.
        /// </summary>
        private void OnCheckCanFinishProductionCycle(Action onFailAction)
        {
            if (!CanFinishProductionCycle())
            {
                onFailAction?.Invoke();
            }
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            
            // Supplies are sized to the materials times the activity multiplier before being
            // filled from heaps, so the transfer has capacity to fill.
            SupplyManager.SetupNeededSupplies(Materials, Defaults.ActivitySupplyCapacityPerResourceMultiply, true);
            StructureResourceManager.TryToTransferFromHeapsToSupply(Materials, true, Defaults.ActivitySupplyCapacityPerResourceMultiply);
            
            SupplyManager.InvokeSuppliesListChanged();
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            
            if (ProductionCycle && ProductionCycle.IsRunning())
            {
                ProductionCycle.StopProductionCycle(false);
            }

            // The materials are scaled by the same multiplier used when the supplies were sized,
            // then moved back to heaps before the capacities shrink.
            if (ProductionCycle && StructureResourceManager)
            {
                ValueByResourceData materialsSupplyData = new ValueByResourceData();
                materialsSupplyData.AddFromAnother(Materials.GetValueByResourceData(), Defaults.ActivitySupplyCapacityPerResourceMultiply);
                StructureResourceManager.TransferSuppliesToHeaps(materialsSupplyData);
            }
            
            SupplyManager.ReduceCapacities(Materials, Defaults.ActivitySupplyCapacityPerResourceMultiply);
        }

        private void OnProductionPointsModifierChanged()
        {
            SetProductionCyclePoints(RootFunction.GetProductionPoints());
        }

        private void OnMaterialsResourceChanged()
        {
            // The material set is rebuilt from the function's current resources after a trait
            // changes them.
            SupplyManager.CancelAllSuplliesRequests();

            var oldValue = Materials.ValueByResource.Keys;
            var oldResourceSet = RootFunction.Function.Resources;
            
            Materials.ClearSet();
            Materials.AddNegativeFromAnother(oldResourceSet);

            foreach (var key in oldValue)
            {
                PCResourceSupply supply = SupplyManager.GetSupplyByResource(key);
                // The target capacity is the negated function value times the multiplier, minus
                // the current capacity. For example, a value of -2 with a multiplier of 3 gives 6.
                // A current capacity of 4 adds 2, and a current capacity of 9 reduces by 3.
                int capacityToAdd = (int)(-oldResourceSet.ValueByResource[key] * Defaults.ActivitySupplyCapacityPerResourceMultiply) -
                                    (supply ? supply.SupplyCapacity : 0);

                if (capacityToAdd > 0)
                {
                    SupplyManager.AddSupply(key, capacityToAdd);
                }
                else if (capacityToAdd < 0)
                {
                    SupplyManager.ReduceCapacityByValue(supply, Mathf.Abs(capacityToAdd));
                }
            }

            // An emptied set marks the materials as provided. A set that is not empty leaves the
            // flag as it was.
            if (Materials.IsEmpty())
            {
                IsMaterialsProvided = true;
            }
            
            if (!ProductionCycle.IsRunning())
            {
                TryToStartProductionCycle();
            }
            
            SupplyManager.InvokeSuppliesListChanged();
        }

        /// <summary>
        /// When supplies become ready, this stops listening for additions, listens for use instead
        /// and announces readiness.
        /// </summary>
        private void NotifyIfNeededResourcesArePrepared()
        {
            if (AreNeededMaterialsAvailableInSupplies())
            {
                SupplyManager.EventSupplyResourcesAdded -= NotifyIfNeededResourcesArePrepared;
                SupplyManager.EventSupplyResourcesUsed += NotifyIfNeededResroucesAreUnprepared;
                EventNeededSuppliesArePrepared?.Invoke();
            }
        }

        /// <summary>
        /// The mirror of the prepared check: once supplies fall short, it listens for additions
        /// again and announces the shortage.
        /// </summary>
        private void NotifyIfNeededResroucesAreUnprepared()
        {
            if (!AreNeededMaterialsAvailableInSupplies())
            {
                SupplyManager.EventSupplyResourcesUsed -= NotifyIfNeededResroucesAreUnprepared;
                SupplyManager.EventSupplyResourcesAdded += NotifyIfNeededResourcesArePrepared;
                EventNeededSuppliesAreUnprepared?.Invoke();
            }
        }

        public bool AreNeededMaterialsAvailableInSupplies()
        {
            foreach (var material in GetMaterials.ValueByResource)
            {
                PCResourceSupply supply = SupplyManager.GetSupplyByResource(material.Key);

                // A material counts as available only when its supply holds more than its capacity
                // minus one scaled batch. For example, capacity 10, amount 2 and multiplier 3 need
                // more than 4 in supply. A missing supply fails.
                if (supply == null || supply.SupplyAmount <= supply.SupplyCapacity - material.Value * Defaults.ActivitySupplyCapacityPerResourceMultiply)
                {
                    return false;
                }
            }

            return true;
        }

        private void OnWorkforceValueChanged(PCCitizenWorkforce workforce)
        {
            if (!IsWorkforceRequired)
            {
                return;
            }
            
            // No working citizens pauses production. Any other count tries to unpause, which still
            // checks the service and the manual pause.
            if (workforce.GetWorkingWorkforceCount() == 0)
            {
                PauseProduction();
            }
            else
            {
                UnpauseProduction();
            }
        }
        
        public void ManuallyPauseProduction()
        {
            // The flag keeps UnpauseProduction from resuming until ManuallyUnpauseProduction
            // clears it.
            IsManuallyPaused = true;
            
            PauseProduction();
        }
        
        public void PauseProduction()
        {
            ProductionCycle.PauseProductionCycle();
        }

        public void UnpauseProduction()
        {
            if (!CanStartOrUnpause() || IsManuallyPaused)
            {
                return;
            }
            
            ProductionCycle.UnpauseProductionCycle();
            TryToStartProductionCycle();
        }
        
        public void ManuallyUnpauseProduction()
        {
            IsManuallyPaused = false;
            
            UnpauseProduction();
        }
        
        public bool IsProductionPaused()
        {
            return ProductionCycle.IsPaused();
        }

        private bool CanStartOrUnpause()
        {
            if (!RootFunction.IsNeededServiceProvided)
            {
                return false;
            }

            // Workers are demanded only when the workforce has slots, so a required workforce with
            // zero slots does not block.
            if (IsWorkforceRequired && Workforce.GetWorkforceSlots() > 0 && Workforce.GetWorkingWorkforceCount() == 0)
            {
                return false;
            }

            return true;
        }

        private void TryToUseRequiredMaterials()
        {
            if (!Materials.IsEmpty())
            {
                bool matProvidedPrev = IsMaterialsProvided;
                // Supplies are consumed only after the availability check passes. The status event
                // fires only when the flag flips.
                IsMaterialsProvided = AreNeededMaterialsAvailableInSupplies() && SupplyManager.TryUseSupplies(Materials, false);
                
                if (matProvidedPrev != IsMaterialsProvided)
                {
                    EventProvidedMaterialsStatusChanged?.Invoke();
                }
            }
        }

        public void TryToStartProductionCycle()
        {
            if (RootFunction.WasDisposed() || !ProductionCycle || ProductionCycle.IsRunning()) return;

            if (!CanStartOrUnpause())
            {
                return;
            }

            if (LinkedUser.CanStartProduction())
            {
                TryToUseRequiredMaterials();

                // With empty materials the flag stays true, so the cycle starts without consuming
                // anything.
                if (IsMaterialsProvided)
                {
                    IsStarting = true;
                    EventStartingProductionCycle?.Invoke();
                    
                    // The cycle resumes from its stored progress rather than from zero.
                    ProductionCycle.StartProductionCycle(ProductionCycle.GetProgress());
                    IsStarting = false;
                }
            }
        }

        public void SetProductionCyclePoints(int value)
        {
            ProductionCyclePoints = value;
        }
        
        public PCProductionCycle GetProductionCycle()
        {
            return ProductionCycle;
        }

        public int GetProductionCyclePoints()
        {
            return ProductionCyclePoints;
        }

        public void OnProductionCycleUpdated(float progress)
        {
            EventProductionProgressUpdated?.Invoke(this);
        }

        public void OnProductionCycleFinished()
        {
            EventFinishedProductionCycle?.Invoke();
            // A finished cycle immediately attempts the next one.
            TryToStartProductionCycle();
        }

        public bool CanFinishProductionCycle()
        {
            return LinkedUser.CanFinishProduction();
        }

        public float GetProductionProgress()
        {
            if (!ProductionCycle)
            {
                return 0;
            }
            
            return ProductionCycle.GetProgress();
        }

        public bool IsProgressHidden()
        {
            return ProductionCycle.IsProgressHidden();
        }

        public PCCitizenWorkforce GetWorkforce() => Workforce;

        /// <summary>
        /// Multiplies the per-cycle amount by the cycles left or the maximum number of cycles. For
        /// example, 2 per cycle over 5 cycles gives 10. A resource that is not in the materials
        /// gives 0.
        /// </summary>
        public int PredictProductionResourceConsumption(string resourceID, bool countWhatLeftInMilestone = false)
        {
            PCResource resource = ResourceManager.GetResource(resourceID);

            if (GetMaterials.ValueByResource.ContainsKey(resource))
            {
                return GetMaterials.ValueByResource[resource] *
                       (countWhatLeftInMilestone
                           ? ProductionCycle.GetProductionCyclesLeft()
                           : ProductionCycle.GetMaxProductionCycles());
            }
            
            return 0;
        }

        protected override void OnDestroying()
        {
            base.OnDestroying();

            if (RootFunction)
            {
                RootFunction.EventNeededServiceUnprovided -= PauseProduction;
                RootFunction.EventNeededServiceProvided -= UnpauseProduction;
                
                PCTraitsManagerMode modeTraitsManager = RootFunction.Function.RelatedBuildingMode.ModeTraitsManager;
                
                if (modeTraitsManager)
                {
                    if (!RootFunction.BuildingInstance.Building.ResourceDeposit)
                    {
                        modeTraitsManager.EventMaterialsResourcesChanged -= OnMaterialsResourceChanged;
                    }
                    modeTraitsManager.ProductionPointsModifierChangedEvent -= OnProductionPointsModifierChanged;
                }
                
                if (Workforce)
                {
                    Workforce.EventWorkforceValueChanged -= OnWorkforceValueChanged;
                }
            }

            // Supply handlers are detached only while a structure resource manager exists to reach
            // them through.
            if (StructureResourceManager)
            {
                SupplyManager.EventSupplyResourcesAdded -= TryToStartProductionCycle;
                SupplyManager.EventSupplyResourcesUsed -= NotifyIfNeededResroucesAreUnprepared;
                SupplyManager.EventSupplyResourcesAdded -= NotifyIfNeededResourcesArePrepared;
            }
            
            if (ProductionCycle)
            {
                ProductionCycle.Dispose();
            }
        }
    }
}
