/*
 * Keeps one PCResourceSupply per resource for a logistic request provider, in a list resorted by
 * each resource's SortIndex whenever a supply is created. Supplies are created or resized through
 * AddSupply and consumed through UseSupplies, which can also shrink capacity and removes a supply
 * once both its stock and capacity reach zero. Availability checks and shortfall figures use each
 * supply's unreserved amount. Supplies send their requests back through RegisterRequest to the
 * provider, and the manager relays their resource-added events as its own; Initialize must set the
 * provider before supplies are added.
 */
using Newtonsoft.Json;
using PC.Logistics;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCResourceSupplyManager : VMSerializableScriptableObject
	{
		[Inject]
		private readonly PCResourceSet.Factory ResourceSetFactory;
		[field: SerializeField][field: JsonProperty(PropertyName = "P")] public PCLogisticRequestProvider RequestProvider { get; private set; }

		[JsonProperty(PropertyName = "S")] public List<PCResourceSupply> Supplies = new List<PCResourceSupply>();

		/// <summary>
		/// Scratch set reused by GetMissingResources, so each call clears and returns the same
		/// instance, overwriting the previous result.
		/// </summary>
		[JsonIgnore]
		private PCResourceSet _MissingResourcesTemp;

		public event Action<PCResourceSupplyManager> EventNonSerializedSuppliesListChanged;

		[field: SerializeField][field: JsonProperty(PropertyName = "ESC")] public event Action<PCResourceSupplyManager> EventSupplyResourcesChanged;
		[field: SerializeField][field: JsonProperty(PropertyName = "ESA")] public event Action EventSupplyResourcesAdded;
		[field: SerializeField][field: JsonProperty(PropertyName = "ESU")] public event Action EventSupplyResourcesUsed;
		[field: SerializeField][field: JsonProperty(PropertyName = "ESRC")] public event Action<PCResource> EventSupplyResourceChanged;

		#region SuppliesNotifiers
		public void RegisterRequest(PCLogisticRequestResource request)
		{
			RequestProvider.RegisterRequest(request);
		}

		public List<int> GetAllSuppliesAmounts()
		{
			return Supplies.Select(supply => supply.SupplyAmount).ToList();
		}

		public List<int> GetAllSuppliesCapacities()
		{
			return Supplies.Select(supply => supply.SupplyCapacity).ToList();
		}

		public List<string> GetAllSuppliesIDs()
		{
			return Supplies.Select(supply => supply.Resource.GetId()).ToList();
		}

		private List<ELogisticRequestState> GetSuppliesLogisticStates()
		{
			// A supply with no waiting request counts as Completed, matching
			// PCResourceSupply.GetRequestState.
			return Supplies.Select(a => a.WaitingRequest == null ? ELogisticRequestState.Completed : a.WaitingRequest.State).ToList();
		}
		#endregion

		public void Initialize(PCLogisticRequestProvider requestProvider)
		{
			RequestProvider = requestProvider;
		}

		public void SetupNeededSupplies(PCResourceSet need, float capacityMultiplier = 1, bool extendSupplyCapacity = false)
		{
			AddSupplies(need, capacityMultiplier, extendSupplyCapacity);
		}

		/// <summary>
		/// Capacity is truncated after scaling: a need of 5 with multiplier 1.5 gives 7; entries of
		/// zero or less create nothing.
		/// </summary>
		private void AddSupplies(PCResourceSet need, float capacityMultiplier = 1, bool extendSupplyCapacity = false)
		{
			foreach (KeyValuePair<PCResource, int> pair in need.ValueByResource)
			{
				if (pair.Value > 0)
				{
					AddSupply(pair.Key, (int)(pair.Value * capacityMultiplier), extendSupplyCapacity);
				}
			}
		}

		public bool TryUseSupplies(PCResourceSet resources, bool reduceCapacityByUsedResourceValue = false)
		{
			return TryUseSupplies(resources.GetValueByResourceData(), reduceCapacityByUsedResourceValue);
		}
		/// <summary>
		/// Checks every positive entry against unreserved stock first, so either all resources are
		/// taken or none.
		/// </summary>
		public bool TryUseSupplies(ValueByResourceData valueByResourceData, bool reduceCapacityByUsedResourceValue = false)
		{
			if (!ContainsResources(valueByResourceData)) { return false; }

			UseSupplies(valueByResourceData, reduceCapacityByUsedResourceValue);

			return true;
		}

		public void UseSupplies(PCResourceSet resources, bool reduceCapacityByUsedResourceValue = false, bool forceRemoveSupplies = false)
		{
			UseSupplies(resources.GetValueByResourceData(), reduceCapacityByUsedResourceValue, forceRemoveSupplies);
		}
		public void UseSupplies(ValueByResourceData valueByResourceData, bool reduceCapacityByUsedResourceValue = false, bool forceRemoveSupplies = false)
		{
			foreach (KeyValuePair<PCResource, int> pair in valueByResourceData)
			{
				// Negative amounts are treated as zero; resources with no supply are skipped.
				int resourceValue = Mathf.Max(0, pair.Value);
				PCResourceSupply supply = GetSupplyByResource(pair.Key);
				if (supply != null)
				{
					// Capacity is lowered before the stock is taken, so the request regenerated by
					// TryGetResource targets the new capacity; for capacity 10, stock 4 and use 4
					// this leaves capacity 6 and stock 0.
					if (reduceCapacityByUsedResourceValue)
					{
						supply.SetCapacity(supply.SupplyCapacity - resourceValue);
					}
					// Takes nothing if stock is short, since TryGetResource is all or nothing.
					supply.TryGetResource(resourceValue);
					EventSupplyResourceChanged?.Invoke(supply.Resource);

					// Forced removal disposes the supply even with stock left; otherwise it goes
					// only when stock and capacity are both zero or less.
					if (forceRemoveSupplies)
					{
						RemoveSupply(supply);
					}
					else
					{
						RemoveSupplyIfNotNeeded(supply);
					}
				}

			}
			// Summary events fire once per call, after every entry is handled, even when nothing
			// matched.
			EventSupplyResourcesUsed?.Invoke();
			EventSupplyResourcesChanged?.Invoke(this);
		}

		public void ReserveResources(PCResourceSet resources)
		{
			// Every resource in the set needs an existing supply, as the lookup result is used
			// without a null check.
			foreach (KeyValuePair<PCResource, int> pair in resources.ValueByResource)
			{
				PCResourceSupply supply = GetSupplyByResource(pair.Key);
				supply.Reserve(pair.Value);
			}
		}

		public void UnreserveResources(PCResourceSet resources)
		{
			foreach (KeyValuePair<PCResource, int> pair in resources.ValueByResource)
			{
				PCResourceSupply supply = GetSupplyByResource(pair.Key);
				supply.Unreserve(pair.Value);
			}
		}

		public void ReduceCapacities(PCResourceSet resources, float multiplier)
		{
			// Example: capacity 10, value 4, multiplier 1.5 gives 10 - 6 = 4; results are clamped
			// at zero and missing supplies skipped.
			foreach (KeyValuePair<PCResource, int> pair in resources.ValueByResource)
			{
				PCResourceSupply supply = GetSupplyByResource(pair.Key);

				if (supply == null) { continue; }

				supply.SetCapacity(Mathf.Max(0, supply.SupplyCapacity - (int)(pair.Value * multiplier)));
				RemoveSupplyIfNotNeeded(supply);
			}
		}

		public void ReduceCapacities(int value, float multiplier)
		{
			// Runs backward because each step may remove the supply from Supplies.
			for (int i = Supplies.Count - 1; i >= 0; i--)
			{
				PCResourceSupply supply = Supplies[i];
				ReduceCapacityByValue(supply, value, multiplier);
			}
		}

		public void ReduceCapacityByValue(PCResourceSupply supply, int value, float multiplier = 1f)
		{
			supply.SetCapacity(Mathf.Max(0, supply.SupplyCapacity - (int)(value * multiplier)));
			RemoveSupplyIfNotNeeded(supply);
		}

		public bool ContainsResources(PCResourceSet resources)
		{
			return ContainsResources(resources.GetValueByResourceData());
		}
		public bool ContainsResources(ValueByResourceData valueByResourceData)
		{
			// Empty or non-positive requirements pass; a missing supply or too little unreserved
			// stock for any positive entry fails.
			foreach (KeyValuePair<PCResource, int> pair in valueByResourceData)
			{
				if (pair.Value > 0)
				{
					PCResourceSupply supply = GetSupplyByResource(pair.Key);

					if (!supply || supply.SupplyAmountWithoutReserved < pair.Value)
					{
						return false;
					}
				}
			}

			return true;
		}

		public PCResourceSet GetMissingResources(PCResourceSet expectedResources)
		{
			if (_MissingResourcesTemp == null)
			{
				_MissingResourcesTemp = ResourceSetFactory.Create();
			}
			else
			{
				_MissingResourcesTemp.ClearSet();
			}

			PCResourceSet missingResources = _MissingResourcesTemp;
			// Example: expecting 10 with 6 unreserved records 4 missing; with no supply all 10 are
			// missing; fully covered resources are left out.
			foreach (KeyValuePair<PCResource, int> pair in expectedResources.ValueByResource)
			{
				PCResourceSupply supply = GetSupplyByResource(pair.Key);
				int value = 0;
				if (!supply)
				{
					value = pair.Value;
				}
				else if (supply.SupplyAmountWithoutReserved < pair.Value)
				{
					value = pair.Value - supply.SupplyAmountWithoutReserved;
				}
				if (value > 0)
				{
					missingResources.AddResource(pair.Key, value);
				}
			}

			return missingResources;
		}

		//For example if you expect 10 1x (pair of values), but you have 6 1xs, the value will return you 0.6
		public float GetSupplyFullfillAsPercentage(PCResourceSet expectedResources)
		{
			float value = 0;
			int overallAmount = 0;
			int currentOverallAmount = 0;
			// Each resource's contribution is capped at its expected amount, so surplus in one
			// cannot cover another: expecting 10 A and 10 B while holding 15 A and 0 B gives 10 /
			// 20 = 0.5; an empty expectation gives 0.
			foreach (KeyValuePair<PCResource, int> pair in expectedResources.GetValueByResourceData())
			{
				int expectedAmount = pair.Value;
				overallAmount += expectedAmount;

				PCResourceSupply supply = GetSupplyByResource(pair.Key);
				if (!ReferenceEquals(supply, null))
				{
					int currentAmount = supply.SupplyAmountWithoutReserved;
					if (currentAmount > expectedAmount)
					{
						currentAmount = expectedAmount;
					}
					currentOverallAmount += currentAmount;
				}
			}

			if (overallAmount > 0)
			{
				value = (float)currentOverallAmount / overallAmount;
			}

			return value;
		}

		public void InvokeSuppliesListChanged()
		{
			EventNonSerializedSuppliesListChanged?.Invoke(this);
		}
		private void OnSupplyResourceAdded(PCResourceSupply supply)
		{
			EventSupplyResourcesAdded?.Invoke();
			EventSupplyResourceChanged?.Invoke(supply.Resource);
			EventSupplyResourcesChanged?.Invoke(this);
		}

		/// <summary>
		/// Negative capacity creates nothing and only logs a warning. A new supply is added to the
		/// list before Initialize, then the list is resorted; removing the handler before adding it
		/// keeps exactly one subscription. An existing supply gets capacity added when
		/// extendSupplyCapacity is set, otherwise replaced.
		/// </summary>
		public void AddSupply(PCResource resource, int capacity, bool extendSupplyCapacity = false, bool generateRequests = true)
		{
			PCResourceSupply supply = GetSupplyByResource(resource);

			if (!supply)
			{
				if (capacity >= 0)
				{
					supply = GenericFactory.Create<PCResourceSupply>(this);
					Supplies.Add(supply);
					supply.Initialize(RequestProvider, this, resource, capacity, generateRequests);
					Supplies.Sort((a, b) => a.Resource.SortIndex.CompareTo(b.Resource.SortIndex));

					supply.EventResourceAdded -= OnSupplyResourceAdded;
					supply.EventResourceAdded += OnSupplyResourceAdded;
				}
				else
				{
					Debug.LogWarning("AddSupply: the supply capacity is wrong ( " + capacity + " )");
				}
			}
			else
			{
				if (extendSupplyCapacity)
				{
					supply.SetCapacity(supply.SupplyCapacity + capacity, generateRequests);
				}
				else
				{
					supply.SetCapacity(capacity, generateRequests);
				}
			}
		}

		public void ExtendSuppliesCapacityByValue(int value)
		{
			if (value <= 0) { return; }

			// Every target already exists, so AddSupply takes its extend branch and never adds to
			// Supplies during this enumeration.
			foreach (PCResourceSupply supply in Supplies)
			{
				AddSupply(supply.Resource, value, true);
			}
		}

		/// <summary>
		/// Linear search returning the first supply whose resource id string matches, or null.
		/// </summary>
		public PCResourceSupply GetSupplyById(string resourceId)
		{
			for (int i = Supplies.Count, index = 0; index < i; index++)
			{
				PCResourceSupply supply = Supplies[index];
				if (supply.Resource.GetId().Equals(resourceId))
				{
					return supply;
				}
			}

			return null;
		}

		public PCResourceSupply GetSupplyByResource(PCResource resource)
		{
			TryGetSupplyByResource(resource, out PCResourceSupply supply);
			return supply;
		}

		/// <summary>
		/// Linear scan comparing resources with ==; the out value is null when nothing matches.
		/// </summary>
		public bool TryGetSupplyByResource(PCResource resource, out PCResourceSupply supply)
		{
			for (int count = Supplies.Count, index = 0; index < count; index++)
			{
				PCResourceSupply candidate = Supplies[index];
				if (candidate.Resource == resource)
				{
					supply = candidate;
					return true;
				}
			}
			supply = null;
			return false;
		}

		public void CompleteSupplyRequests()
		{
			// A supply with no requests gives a null WaitingRequest and is skipped.
			Supplies.ForEach(a => { if (a.WaitingRequest != null) { a.WaitingRequest.ForceCompleteRequest(); } });
		}

		private void RemoveSupplyIfNotNeeded(PCResourceSupply supply)
		{
			// Amount and capacity must both be zero or less; a supply still holding stock stays
			// even at zero capacity.
			if (supply.SupplyAmount <= 0 && supply.SupplyCapacity <= 0)
			{
				RemoveSupply(supply);
			}
		}

		private void RemoveSupply(PCResourceSupply supply)
		{
			// Dispose cancels the supply's requests and destroys it, so it must not be used after
			// removal from the list.
			supply.Dispose();
			Supplies.Remove(supply);
		}

		public void CancelAllSuplliesRequests()
		{
			foreach (PCResourceSupply supply in Supplies)
			{
				supply.CancelAllRequests();
			}
		}

		public void NotifyResourceSupplyChanged(PCResourceSupply supply)
		{
			EventSupplyResourceChanged?.Invoke(supply.Resource);
		}

		public int GetSupplyAmount(PCResource resource)
		{
			// Missing resources report 0.
			PCResourceSupply s = GetSupplyByResource(resource);
			return s != null ? s.SupplyAmount : 0;
		}

		public PCResourceSet GetAllSuppliesAsResourceSet()
		{
			// Builds a new set on each call, unlike the reused scratch set in GetMissingResources.
			PCResourceSet temp = ResourceSetFactory.Create();
			foreach (PCResourceSupply supply in Supplies)
			{
				temp.AddResource(supply.Resource, supply.SupplyAmount);
			}
			return temp;
		}
	}
}
