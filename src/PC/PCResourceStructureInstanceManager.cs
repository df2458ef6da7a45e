/*
 * Connects a structure's resource supplies and heaps as a logistic request provider. Initialize
 * creates a PCResourceHeapManager and a PCResourceSupplyManager parented to this object. The
 * transfer methods build temporary sets of amounts and hand them to SupplyManager.TryUseSupplies
 * and HeapManager.AddResourcesToHeaps, or pull from heaps back into supplies.
 * GetResourcesTotalAmount sums stored supply, supply deliveries under way and heap requests being
 * executed by the building's request receiver, filtered by human and non-human resources.
 */
using Sirenix.OdinInspector;
using System;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using IXRANEX;
using Zenject;
using static PC.PCResourceSet;

namespace PC
{
    public class PCResourceStructureInstanceManager : PCLogisticRequestProvider
    {
        [Inject] PCResourceSet.Factory ResourceSetFactory;
        [Inject] PCResourceManager ResourceManager;

        public PCResourceHeapManager HeapManager;
        public PCResourceSupplyManager SupplyManager;

        public override void Initialize(PCLogisticPoint logisticPoint, ERequestConstrain requestConstrain = ERequestConstrain.Porter,
            bool registerProvider = true)
        {
            // The base provider setup runs before the heap and supply managers are created and
            // initialized.
            base.Initialize(logisticPoint, requestConstrain, registerProvider);
            HeapManager = GenericFactory.Create<PCResourceHeapManager>(this);
            HeapManager.Initialize(this);

            SupplyManager = GenericFactory.Create<PCResourceSupplyManager>(this);
            SupplyManager.Initialize(this);
        }

        public void TransferSuppliesToHeaps()
        {
            // Temporary set holding every positive supply amount; it is destroyed right after the
            // transfer.
            var toHeap = ResourceSetFactory.Create();

            foreach (var supply in SupplyManager.Supplies)
            {
                if (supply.SupplyAmount > 0)
                {
                    toHeap.AddResource(supply.Resource, supply.SupplyAmount);
                }
            }

            // No capacity limit applies, so all of each supply is taken and SetCapacity receives
            // capacity minus that amount: amount 6 with capacity 10 moves 6 and asks for capacity
            // 4.
            TransferSuppliesToHeaps(toHeap, false);
            DestroyImmediate(toHeap);
        }

        public void TransferOverloadedSuppliesToHeaps()
        {
            var toHeap = ResourceSetFactory.Create();

            foreach (var supply in SupplyManager.Supplies)
            {
                // Only the part above capacity goes: amount 12 with capacity 10 moves 2.
                // Capacities are left unchanged here.
                var amountToHeap = supply.SupplyAmount - supply.SupplyCapacity;
                if (amountToHeap > 0)
                {
                    toHeap.AddResource(supply.Resource, amountToHeap);
                }
            }

            SupplyManager.TryUseSupplies(toHeap, false);
            HeapManager.AddResourcesToHeaps(toHeap, false, true, true);
            DestroyImmediate(toHeap);
        }

        public void TransferSuppliesToHeaps(PCResourceSet needs, bool limitToSupplyCapacity = true)
        {
            TransferSuppliesToHeaps(needs.GetValueByResourceData(), limitToSupplyCapacity);
        }

        public void TransferSuppliesToHeaps(ValueByResourceData needsValueByResourceData, bool limitToSupplyCapacity = true)
        {
            var newNeeds = new ValueByResourceData();
            foreach (var need in needsValueByResourceData)
            {
                PCResourceSupply supply = SupplyManager.GetSupplyByResource(need.Key);
                if (supply != null)
                {
                    int value = 0;
                    if (limitToSupplyCapacity)
                    {
                        // Takes what lies above the lowered capacity, capped at the need: need 3,
                        // amount 10 and capacity 8 give min(3, 10 - 5) = 3.
                        value = Mathf.Min(need.Value, (supply.SupplyAmount - (supply.SupplyCapacity - need.Value)));
                    }
                    else
                    {
                        value = Mathf.Min(need.Value, (supply.SupplyAmount));
                    }

                    // SetCapacity is asked for the current capacity minus the full need, whatever
                    // value was computed above.
                    SupplyManager.GetSupplyByResource(need.Key).SetCapacity(supply.SupplyCapacity - need.Value, true);

                    newNeeds.AddResource(need.Key, value);
                }

            }
            // Resources without a supply never reach newNeeds.
            SupplyManager.TryUseSupplies(newNeeds, false);
            HeapManager.AddResourcesToHeaps(newNeeds, false, true, true);

        }

        public void TryToTransferFromHeapsToSupply(PCResourceSet requestedResources, bool reduceBySupplyAmount = true, float multiplier = 1f)
        {
            TryToTransferFromHeapsToSupply(requestedResources.GetValueByResourceData(), reduceBySupplyAmount, multiplier);
        }

        public void TryToTransferFromHeapsToSupply(ValueByResourceData requestedValueByResourceData, bool reduceBySupplyAmount = true, float multiplier = 1f, bool createSupply = false)
        {
            foreach (var entry in requestedValueByResourceData)
            {
                var supply = SupplyManager.GetSupplyByResource(entry.Key);
                // Without a supply the entry is skipped, unless createSupply adds an empty one
                // first; the PCResourceSet overload never creates supplies.
                if (!supply)
                {
                    if (createSupply)
                    {
                        SupplyManager.AddSupply(entry.Key, 0);
                        supply = SupplyManager.GetSupplyByResource(entry.Key);
                    }
                    else
                    {
                        continue;
                    }
                }

                // The cast truncates, so 5 at multiplier 1.5 gives 7. With reduceBySupplyAmount
                // the supply's current amount is subtracted: requested 10 with 4 in supply needs
                // 6, and a heap holding 3 yields only 3.
                var requestedValue = (int)(entry.Value * multiplier);
                var neededValue = reduceBySupplyAmount ? requestedValue - supply.SupplyAmount : requestedValue;
                if (neededValue > 0)
                {
                    var heap = HeapManager.GetHeapByResource(entry.Key);
                    if (heap)
                    {
                        var takenValue = Mathf.Min(heap.HeapAmount, neededValue);
                        if (takenValue > 0)
                        {
                            heap.TakeResource(takenValue);
                            supply.AddResource(takenValue);
                            // The supply and the heap each report their change only when something
                            // moved.
                            SupplyManager.NotifyResourceSupplyChanged(supply);
                            HeapManager.NotifyResourceHeapChanged(heap);
                        }
                    }
                }
            }

            // Sent once after the loop, even when nothing moved.
            HeapManager.NotifyAnyHeapResourceChanged();
        }

        public int GetResourcesTotalAmount(bool addHuman, bool addNotHuman = false)
        {
            int amount = 0;
            foreach (var supply in SupplyManager.Supplies)
            {
                // The two flags select human, non-human or both; with both false nothing is
                // counted and the result is 0.
                var isHuman = ResourceManager.IsHumanResource(supply.Resource, out _);

                if (isHuman && !addHuman) continue;
                if (!isHuman && !addNotHuman) continue;

                amount += supply.SupplyAmount;
                // Adds the executing amounts of to-supply requests, that is, resources already on
                // their way.
                amount += GetSupplyIncomingValue(supply);
            }

            amount += GetRequestReceiverResourceAmount(addHuman, addNotHuman);

            return amount;
        }

        int GetSupplyIncomingValue(PCResourceSupply supply)
        {
            int amount = 0;
            foreach (var req in supply.Requests)
            {
                if (req is PCLogisticRequestResourceToSupply supplyRequest)
                {
                    amount += supplyRequest.ExecutingAmount;
                }
            }

            return amount;
        }

        /// <summary>
        /// Return incoming amount only of given resource
        /// </summary>
        public int GetRequestReceiverResourceAmount(PCResource resource)
        {
            return GetRequestReceiverResourceAmount(res => res == resource);
        }

        /// <summary>
        /// Returns incoming human and not-human resource amount
        /// </summary>
        int GetRequestReceiverResourceAmount(bool addHuman, bool addNotHuman)
        {
            return GetRequestReceiverResourceAmount(resource =>
            {
                var isHumanResource = ResourceManager.IsHumanResource(resource, out _);
                // True for human resources only when addHuman is set, and for all others only when
                // addNotHuman is set.
                return (!isHumanResource || addHuman) && (isHumanResource || addNotHuman);
            });
        }

        int GetRequestReceiverResourceAmount(Func<PCResource, bool> condition)
        {
            // Without a building instance, or when its active function offers no request handler,
            // there is nothing incoming.
            if (LogisticPoint.StructureInstance.ProvideBuildingInstance == null)
                return 0;

            var amount = 0;
            if (LogisticPoint.StructureInstance.ProvideBuildingInstance.ActiveFunction is IPCBuildingFunctionModuleRequestHandlerProvider module)
            {
                foreach (var executor in module.RequestHandler.GetLogisticRequestReceiver().GetExecutors())
                {
                    // Only executors busy with a from-heap request count, at their executing
                    // amount, and only when the condition accepts that request's resource.
                    if (executor.IsExecutingRequest())
                    {
                        if (executor.RequestExecuteCommand.GetRequest() is PCLogisticRequestResourceFromHeap heapRequest)
                        {
                            if (condition(heapRequest.Resource))
                            {
                                amount += heapRequest.ExecutingAmount;
                            }
                        }
                    }
                }
            }

            return amount;
        }
    }

}
