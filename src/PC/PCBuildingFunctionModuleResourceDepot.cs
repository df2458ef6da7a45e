/*
 * Gives an access-point building function a per-resource capacity set and keeps the structure's
 * supply manager in step with it. Initialize builds the capacity set from the function's
 * access-point resource list, activation sets up needed supplies from it and pulls resources from
 * heaps, and deactivation reduces capacities and moves the overflow back to heaps. Pausing clears
 * the NoSupply state, sets up the needed supplies with a factor of 0 and cancels supply requests;
 * unpausing restores the factor of 1 and tracks supply changes to set or clear NoSupply.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;
using static PCDataBuildingsModesTuple;

namespace PC
{
    public class PCBuildingFunctionModuleResourceDepot : PCBuildingFunctionModuleAbstract
    {
        [Inject] PCResourceSet.Factory ResourceSetFactory;

        [SerializeField] private PCResourceSet ResourcesCapacity;

        /// <summary>
        /// Resolved through the root function on each access; SupplyManager is null whenever the
        /// structure has no resource manager.
        /// </summary>
        private PCResourceStructureInstanceManager StructureResourceManager => RootFunction.BuildingInstance.GetStructureInstance().GetStructureResourceManager();
        public PCResourceSupplyManager SupplyManager => StructureResourceManager?.SupplyManager;

        public override void Initialize(PCBuildingFunctionAbstract rootFunction)
        {
            base.Initialize(rootFunction);

            ResourcesCapacity = ResourceSetFactory.Create(this);
            PCResourceSet.SplitResourcesListBetweenSets(rootFunction.Function.AccessPointResourcesList, null, ResourcesCapacity,1 );
        }

        /// <summary>
        /// Changes the capacity of each listed resource by the change, e.g. change 3 adds 3 to every
        /// listed resource, then shrinks or extends the supplies by the absolute change.
        /// </summary>
        public void ChangeResourcesCapacityBasedOnUSlotsChange(int change)
        {
            if (change == 0)
            {
                return;
            }
            // Only AccessPoint functions with a non-empty resource list have capacities to change.
            if (RootFunction.Function.Type != EFunctionType.AccessPoint || RootFunction.Function.AccessPointResourcesList.IsNullOrEmpty())
            {
                return;
            }

            // Cancelling first keeps pending requests from surviving the change.
            SupplyManager.CancelAllSuplliesRequests();

            foreach (var resourceNameToCount in PCResourceSet.GetParsedResources(RootFunction.Function.AccessPointResourcesList))
            {
                ResourcesCapacity.AddResource(resourceNameToCount.Key, change, 1f, 1f);
            }

            // For change -2, each listed resource's capacity drops by 2 above, then
            // ReduceCapacities(2, 1f) runs here.
            if (change < 0)
            {
                SupplyManager.ReduceCapacities(Mathf.Abs(change), 1f);
            }
            else
            {
                SupplyManager.ExtendSuppliesCapacityByValue(change);
            }
        }

        protected override void OnPaused()
        {
            base.OnPaused();
            // Unsubscribing before the changes below keeps RefreshSupplyState from running while
            // paused, so the NoSupply state removed next stays off.
            SupplyManager.EventSupplyResourcesChanged -= RefreshSupplyState;
            RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.NoSupply);
            SupplyManager.SetupNeededSupplies(ResourcesCapacity, 0f, false);

            SupplyManager.CancelAllSuplliesRequests();
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            SupplyManager.SetupNeededSupplies(ResourcesCapacity, 1f, false);
            SupplyManager.InvokeSuppliesListChanged();
            SupplyManager.EventSupplyResourcesChanged += RefreshSupplyState;
            // Subscribing alone does not report the current supplies, so the state is refreshed
            // once here.
            RefreshSupplyState(SupplyManager);
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            SupplyManager.SetupNeededSupplies(ResourcesCapacity, 1f, false);

            StructureResourceManager.TryToTransferFromHeapsToSupply(ResourcesCapacity, true, 1f);
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();

            SupplyManager.ReduceCapacities(ResourcesCapacity, 1f);

            StructureResourceManager.TransferOverloadedSuppliesToHeaps();
        }

        /// <summary>
        /// NoSupply is set only when no resource in the capacity set has a positive SupplyAmount;
        /// an empty capacity set leaves the state as it is.
        /// </summary>
        private void RefreshSupplyState(PCResourceSupplyManager manager)
        {
            if (ResourcesCapacity.IsEmpty())
            {
                return;
            }


            bool haveSupply = false;
            // With capacities for two resources where one has a supply amount of 0 and the other
            // 4, the loop stops at the second and NoSupply is removed.
            foreach (var resource in ResourcesCapacity.ValueByResource)
            {
                var supply = manager.GetSupplyByResource(resource.Key);
                if (supply != null && supply.SupplyAmount > 0)
                {
                    haveSupply = true;
                    break;
                }
            }

            if (haveSupply)
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.NoSupply);
            }
            else
            {
                RootFunction.BuildingInstance.GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.NoSupply);
            }
        }
    }
}
