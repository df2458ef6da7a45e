/*
 * Keeps the resource heaps for one logistic request provider, with at most one heap per resource
 * as long as they are created through AddHeap. It builds heaps from a need set scaled by a
 * multiplier, adds produced resources to the matching heap (global resources go to the resource's
 * own value instead), and forwards the heaps' requests to the provider. Each heap calls
 * RemoveEmptyHeap after changes, and the manager disposes and drops heaps whose amount and
 * capacity are both at or below zero. Heap takes and additions raise the manager's change events
 * and notify the provider. Initialize must receive the provider before AddHeap, which reads its
 * logistic point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using IXRANEX;
using UnityEngine;
using Zenject;


namespace PC
{
    public class PCResourceHeapManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Re-sorted by Resource.SortIndex each time a new heap is added, so list order, and the
        /// order of the GetAll lists, follows that index.
        /// </summary>
        public List<PCResourceHeap> Heaps = new List<PCResourceHeap>();
        [SerializeField] private PCLogisticRequestProvider RequestProvider;
        /// <summary>
        /// The set most recently passed to AddHeaps; ShrinkCapacities reads it, so AddHeaps must
        /// have run first.
        /// </summary>
        [SerializeField] private PCResourceSet Need;

        #region Public methods

        public void Initialize(PCLogisticRequestProvider requestProvider)
        {
            RequestProvider = requestProvider;
            name = RequestProvider.name + " " + GetType();
        }
        
        public PCLogisticRequestProvider GetProvider()
        {
            return RequestProvider;
        }

        #endregion


        #region Public - Ovverrideded methods

        /// <summary>
        /// Listeners come off every heap first. Heaps that still hold stock are left undisposed
        /// with an error; otherwise ClearHeaps disposes them, and its second unbind is harmless
        /// because removing an absent handler does nothing.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                UnbindHeaps();

                if (!IsEmpty())
                {
                    Debug.LogError($"No empty ResourceHeapManager was destroyed. It should be transfered to warehouse or cleared before! RequestProvider: {RequestProvider}");
                }
                else
                {
                    ClearHeaps();
                }
            }

            base.OnDestroy();
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Heaps call this after every change, so it usually returns at once; it acts only when
        /// both amount and capacity are zero or below.
        /// </summary>
        public void RemoveEmptyHeap(PCResourceHeap heap)
        {
            if(!heap.ShouldBeDisposed())
            {
                return;
            }

            UnbindHeap(heap);
            heap.Dispose();
            Heaps.Remove(heap);
        }

        /// <summary>
        /// Disposes every heap and empties the list once afterwards instead of removing entries
        /// inside the loop.
        /// </summary>
        public void ClearHeaps()
        {
            foreach(PCResourceHeap heap in Heaps)
            {
                UnbindHeap(heap);
                heap.Dispose();
            }
            Heaps.Clear();
        }

        private void UnbindHeaps()
        {
            foreach(PCResourceHeap heap in Heaps)
            {
                UnbindHeap(heap);
            }
        }

        private void UnbindHeap(PCResourceHeap heap)
        {
            heap.EventResourceTaken -= HeapResourceChanged;
        }

        /// <summary>
        /// Iterates a copy because a flush can end in RemoveEmptyHeap, which removes the heap from
        /// Heaps during the loop.
        /// </summary>
        public void FlushHeaps()
        {
            foreach (PCResourceHeap heap in Heaps.ToList())
            {
                heap.FlushResource();
            }
        }

        /// <summary>
        /// New capacity is the larger of the current amount and the need, or 0 if the resource is
        /// not needed. With amount 3 and need 5 it becomes 5; with amount 7 it becomes 7; an empty,
        /// unneeded heap gets 0 and is removed.
        /// </summary>
        public void ShrinkCapacities()
        {
            foreach (PCResourceHeap heap in Heaps.ToList())
            {
                heap.SetCapacity(Math.Max(heap.HeapAmount, Need.ValueByResource.ContainsKey(heap.Resource) ? Need.ValueByResource[heap.Resource] : 0));
            }
        }

        /// <summary>
        /// Negative values become 0, for example -3 gives 0, and others pass through unchanged.
        /// </summary>
        public void SetHeapCapacity(PCResourceHeap heap, int capacity)
        {
            heap.SetCapacity(Mathf.Clamp(capacity, 0, capacity));
        }
        
        /// <summary>
        /// Capacity is the need times the multiplier, truncated: need 5 at 1.5 gives 7. Negative
        /// results are skipped, and fullfill starts each heap full.
        /// </summary>
        public void AddHeaps(PCResourceSet need, float capacityMultplier = 1, bool fullfill = false, bool isProductionResource = false)
        {
            Need = need;
            foreach (KeyValuePair<PCResource, int> pair in need.ValueByResource)
            {
                int capacity = (int)(pair.Value * capacityMultplier);
                if(capacity >= 0)
                {
                    AddHeap(pair.Key, capacity, fullfill ? capacity : 0, false, isProductionResource);
                }
            }
        }

        /// <summary>
        /// A new heap gets its flag and listener before Initialize, which may already raise a
        /// request. For an existing heap the capacity is only ever raised, and the amount is added
        /// through AddResource.
        /// </summary>
        public void AddHeap(PCResource resource, int capacity, int amount = 0, bool ignoreCapacity = false, bool isProductionResource = false)
        {
            PCResourceHeap heap = GetHeapByResource(resource);
            if (heap == null)
            {
                heap = GenericFactory.Create<PCResourceHeap>(this);
                heap.IsProductionResource = isProductionResource;
                Heaps.Add(heap);
                heap.EventResourceTaken += HeapResourceChanged;
                heap.Initialize(RequestProvider.LogisticPoint, this, resource, capacity, amount);

                //Kind of sorting heaps array
                Heaps.Sort((a, b) => a.Resource.SortIndex.CompareTo(b.Resource.SortIndex));
            }
            else
            {
                Debug.LogWarning($"AddHeap: heap already exist: {resource}");

                heap.IsProductionResource = isProductionResource;
                if(heap.GetCapacity() < capacity)
                {
                    heap.SetCapacity(capacity);
                    Debug.LogWarning($"Heap capacity extended: {resource}");
                }

                if (amount > 0)
                {
                    heap.AddResource(amount, ignoreCapacity);
                }
            }
        }

        public void RegisterRequest(PCLogisticRequestResource request)
        {
            RequestProvider?.RegisterRequest(request);
        }

        /// <summary>
        /// Tells the provider after every change and raises EventHeapEmpty whenever no heap holds
        /// stock, so it can fire repeatedly; it needs a non-null RequestProvider.
        /// </summary>
        public void NotifyAnyHeapResourceChanged()
        {
            EventAnyHeapResourceChanged?.Invoke(this);
            RequestProvider.OnHeapResourcesChanged();
            
            if (IsEmpty())
            {
                EventHeapEmpty?.Invoke();
            }
        }

        [field: SerializeField] public event Action<PCResourceHeapManager> EventAnyHeapResourceChanged;
        public event Action<PCResource> EventNonSerializedHeapResourceChanged;
        [field: SerializeField] public event Action EventHeapEmpty;

        /// <summary>
        /// Non-positive amounts do nothing. Global resources skip heaps and change the resource
        /// value, tagged with the heap source and the structure's asset id, or an empty id without
        /// a structure. Otherwise the first matching heap gets the amount. If none matches, a heap
        /// is created when extending, or with ignoreHeapCapacity at capacity 0. Otherwise an error
        /// is logged.
        /// </summary>
        public void AddResourcesToHeap(PCResource product, int amount, bool extendIfNotExist = false, bool withInvokeListeners = true, bool ignoreHeapCapacity = false)
        {
            if (amount <= 0)
            {
                return;
            }

            bool compatibleResourceHeapExist;

            if (product.Asset.Data.IsGlobal)
            {
                var structureInstance = RequestProvider ? RequestProvider.LogisticPoint.StructureInstance : null;
                product.ChangeResourceValue(amount, new Tuple<string, string>(EResourceChangeSourceType.Heap.ToString(), structureInstance ? structureInstance.GetAssetID() : ""));
                return;
            }

            compatibleResourceHeapExist = false;
            foreach (PCResourceHeap heap in Heaps)
            {
                if (heap.Resource.Equals(product))
                {
                    heap.AddResource(amount, ignoreHeapCapacity);
                    compatibleResourceHeapExist = true;
                    break;
                }
            }

            if (!compatibleResourceHeapExist)
            {
                if (extendIfNotExist)
                {
                    AddHeap(product, Math.Abs(amount), amount, ignoreHeapCapacity);
                }
                else if (ignoreHeapCapacity)
                {
                    // With capacity 0, the new heap holds the whole amount above capacity and
                    // stays alive because its amount is above zero.
                    AddHeap(product, 0, amount, ignoreHeapCapacity);
                }
                else
                {
                    Debug.LogError("AddResourcesToHeap failed: no contains " + product.Asset.Data.ID + " to add amount: " + amount);
                }
            }

            // Raised whether or not a heap took the amount.
            EventNonSerializedHeapResourceChanged?.Invoke(product);

            if (withInvokeListeners)
            {
                NotifyAnyHeapResourceChanged();
            }
        }

        public void AddResourcesToHeaps(PCResourceSet products, bool extendIfNotExist = false, bool withInvokeListeners = true, bool ignoreHeapCapacity = false)
        {
            AddResourcesToHeaps(products.GetValueByResourceData(), extendIfNotExist, withInvokeListeners, ignoreHeapCapacity);
        }

        /// <summary>
        /// Each resource is added with listeners suppressed, then notified once at the end instead
        /// of once per resource.
        /// </summary>
        public void AddResourcesToHeaps(ValueByResourceData productsValueByResourceData, bool extendIfNotExist = false, bool withInvokeListeners = true, bool ignoreHeapCapacity = false)
        {
            foreach (KeyValuePair<PCResource, int> product in productsValueByResourceData)
            {
                AddResourcesToHeap(product.Key, product.Value, extendIfNotExist, false, ignoreHeapCapacity);
            }

            if (withInvokeListeners)
            {
                NotifyAnyHeapResourceChanged();
            }
        }

        /// <summary>
        /// Subscribed to each heap's EventResourceTaken in AddHeap.
        /// </summary>
        public void HeapResourceChanged(PCResourceHeap heap)
        {
            NotifyAnyHeapResourceChanged();
            NotifyResourceHeapChanged(heap);
        }

        #endregion

        #region Heap methods

        /// <summary>
        /// Returns the first match and skips null or destroyed entries.
        /// </summary>
        public PCResourceHeap GetHeapByResource(PCResource resource)
        {
            foreach(PCResourceHeap heap in Heaps)
            {
                if(heap && heap.Resource.Equals(resource))
                {
                    return heap;
                }
            }
            return null;
        }
        public PCResourceHeap GetHeapById(string resourceId)
        {
            foreach (PCResourceHeap heap in Heaps)
            {
                if (heap && heap.Resource.GetId().Equals(resourceId))
                {
                    return heap;
                }
            }
            return null;
        }

        /// <summary>
        /// True also when there are no heaps.
        /// </summary>
        public bool IsEmpty()
        {
            foreach (PCResourceHeap heap in Heaps)
            {
                if(heap && heap.HeapAmount > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With no heaps this returns false rather than vacuously true.
        /// </summary>
        public bool IsFull()
        {
            foreach (PCResourceHeap heap in Heaps)
            {
                if (heap && heap.HeapAmount < heap.GetCapacity())
                {
                    return false;
                }
            }

            return Heaps.Count > 0;
        }

        public bool IsAnyFull()
        {
            foreach (PCResourceHeap heap in Heaps)
            {
                if (heap && heap.HeapAmount >= heap.GetCapacity())
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// A global need passes only if the resource can gather at least that much. A non-global
        /// need fails only when its heap would overflow: amount 8, capacity 10 and need 3 gives 11,
        /// which is over 10. Needs without a heap do not fail. The result needs at least one heap
        /// unless every need is global.
        /// </summary>
        public bool IsFreePlaceForAllNeeds(PCResourceSet needs, out bool onlyGlobal)
        {
            onlyGlobal = true;
            foreach (KeyValuePair<PCResource, int> need in needs.ValueByResource)
            {
                if(need.Key.Asset.Data.IsGlobal)
                {
                    if (need.Key.CanGatherMoreResource(out int value) && value >= need.Value)
                    {
                        continue;
                    }
                    return false;
                }
                onlyGlobal = false;

                PCResourceHeap heap = GetHeapByResource(need.Key);
                if(heap)
                {
                    if (heap.HeapAmount + need.Value > heap.GetCapacity())
                    {
                        return false;
                    }
                }
            }

            return Heaps.Count > 0 | onlyGlobal;
        }

        /// <summary>
        /// Same order as Heaps, so indices line up with GetAllHeapsCapacities and GetAllHeapsIDs.
        /// </summary>
        public List<int> GetAllHeapsAmounts()
        {
            List<int> heapsAmounts = new List<int>();
            foreach (PCResourceHeap heap in Heaps)
            {
                heapsAmounts.Add(heap.HeapAmount);
            }

            return heapsAmounts;
        }

        public List<int> GetAllHeapsCapacities()
        {
            List<int> heapsCapacities = new List<int>();
            foreach (PCResourceHeap heap in Heaps)
            {
                heapsCapacities.Add(heap.GetCapacity());
            }

            return heapsCapacities;
        }

        public void NotifyResourceHeapChanged(PCResourceHeap heap)
        {
            EventNonSerializedHeapResourceChanged?.Invoke(heap.Resource);
        }

        public List<string> GetAllHeapsIDs()
        {
            return Heaps.Select(heap => heap.Resource.GetId()).ToList();
        }

        /// <summary>
        /// Only positive entries lower a capacity, by the truncated value times the multiplier, and
        /// never below 0. Capacity 10 with need 4 at 1.5 becomes 4, and a heap reaching 0 while
        /// empty is removed.
        /// </summary>
        public void DecreaseHeapsCapacities(PCResourceSet set, float multiplier)
        {
            foreach (KeyValuePair<PCResource, int> need in set.ValueByResource)
            {
                if (need.Value > 0)
                {
                    PCResourceHeap heap = GetHeapByResource(need.Key);
                    if (heap)
                    {
                        SetHeapCapacity(heap, heap.GetCapacity() - (int)(need.Value * multiplier));
                    }
                }
            }
        }

        #endregion
    }
}
