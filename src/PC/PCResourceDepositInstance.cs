/*
 * Tracks the resources left in one deposit attached to a structure, and drives what happens as
 * they are gathered, reserved, replenished and used up. Initialize fills
 * ResourceDepositsCollection from the deposit definition and any derelict module resources,
 * creates the optional replenish and decay controllers, and links the instance into its structure.
 * Gathering code calls CalculateProducts, which picks resources in turn through
 * ResourceGatheringDatas and subtracts what it takes. The removal paths then run OnEmptyHeap,
 * which raises events, sends a stacked notification and may remove the deposit once the
 * structure's heap manager is also empty. Reservations, tribe template conversion and telemetry
 * all work on the same collection, and static helpers list the deposit structures served by a
 * building's functions.
 */
namespace PC
{
	using System.Linq;
	using System.Collections.Generic;
	using System;
	using System.Runtime.Serialization;
	using ModestTree;
	using Newtonsoft.Json;
	using PC.Buildings;
	using PC.Citizens;
	using PC.Logistics;
	using PC.Notifications;
	using PC.TechTree;
	using PC.TerrainGrid;
	using PC.Extensions;
	using UnityEngine;
	using IXRANEX;
	using Zenject;
	using EVisibility = PC.TerrainGrid.PCTerrainGridTileVisibilityController.Visibility;

	/// <summary>
	/// Standalone deposit, not connected to Heap. It controls itself and Structure.
	/// </summary>
	public class PCResourceDepositInstance : VMSerializableScriptableObject, IDisposable
	{
		/// <summary>
		/// Used only to defer post-load work: HandleDeserialization subscribes to EventGameLoaded
		/// and OnGameLoaded or OnDestroy unsubscribes.
		/// </summary>
		[Inject]
		IGameManager GameManager;

		[Inject]
		PCScavengeRequestsManager ScavengeRequestsManager;

		[Inject]
		PCDepositGroupManager       DepositGroupManager;

		[Inject]
		PCResourceSet.Factory       ResourceSetFactory;

		[Inject]
		PCResourceManager           ResourceManager;
		
		[Inject]
		PCResourceDepositManager    ResourceDepositManager;

		[Inject]
		PCTelemetryManager          TelemetryManager;

		[Inject]
		ITimeManager                TimeManager;

		[Inject]
		PCClusterManager            ClusterManager;

		[Inject]
		INotificationManager        NotificationManager;

		[Inject]
		PCTerrainGridManager TerrainGridManager;

		[Inject]
		PCTechTreeManager           TechTreeManager;
		
		
		/// <summary>
		/// Owning structure, set by Initialize; most methods dereference it without a null check,
		/// so Initialize must run before them.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "SI")]
		PCStructureInstance StructureInstance;

		/// <summary>
		/// Round-robin cursor into ResourceGatheringDatas; it is serialized, so the rotation
		/// continues where it stopped after a load.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "GI")]
		int NextResourceGatheringIndex;
		
		/// <summary>
		/// Current amounts per resource. Gathering and removal never cap or subtract a negative
		/// entry, so such an entry can be gathered again and again without running out.
		/// </summary>
		[JsonProperty(PropertyName = "RDC")]
		public PCResourceSet ResourceDepositsCollection;
		
		/// <summary>
		/// Set by OnDisposed; Dispose and OnDisposed read it through WasDisposed to report a second
		/// dispose instead of repeating the work.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "D")]
		bool Disposed;
		
		
		
		[field: SerializeField, JsonProperty(PropertyName = "EDR")]
		public event Action<PCResourceDepositInstance> EventDepositRemove;
		
		/// <summary>
		/// Raised after RemoveDeposit has cleared the structure; unlike EventDepositRemove it
		/// carries no serialization attributes.
		/// </summary>
		public event Action<PCResourceDepositInstance> EventNonSerializedDepositRemoved;

		[field: SerializeField, JsonProperty(PropertyName = "EDE")]
		public event Action<PCResourceDepositInstance> EventDepositEmpty;
		
		/// <summary>
		/// Raised when the empty state flips, from OnEmptyHeap when the deposit empties and from
		/// ResourceAddedToEmptyCollection when it fills again.
		/// </summary>
		public event Action<PCResourceDepositInstance> EventNonSerializedHeapEmptyStateChanged;
		
		[field: SerializeField, JsonProperty(PropertyName = "EVC")]
		public event Action<PCResource, int> EventResourceValueChanged;

		public event Action<PCResourceDepositInstance> EventNonSerializedDepositResourceValueChanged;

		
		[field: SerializeField, JsonProperty(PropertyName = "RD")]
		public PCResourceDeposit ResourceDeposit { get; private set; }

		/// <summary>
		/// Amounts promised to pending requests. GetResourceAmount subtracts them unless
		/// ignoreReserved is set, and GetNextResourceGatheringData skips any resource with a
		/// reservation.
		/// </summary>
		[field: SerializeField, JsonProperty(PropertyName = "RR")]
		public PCResourceSet ReservedResources { get; private set; }

		/// <summary>
		/// Sum of every amount added through AddResources after its multiplier. It is the
		/// denominator of GetTotalResourcesPercent, and telemetry is only sent when it is at least
		/// 1.
		/// </summary>
		[field: SerializeField, JsonProperty(PropertyName = "AD")]
		public int InitialResourceAmountInDeposit { get; private set; }

		[field: SerializeField, JsonProperty(PropertyName = "RC")]
		public PCResourceDepositInstanceReplenishController ReplenishController { get; private set; }

		/// <summary>
		/// Uses the Unity object bool conversion, so it is true only while a replenish controller
		/// exists and has not been destroyed.
		/// </summary>
		public bool IsReplenishable => ReplenishController;
		
		[field: SerializeField, JsonProperty(PropertyName = "DC")]
		public PCResourceDepositInstanceDecayController DecayController { get; private set; }

		public bool IsDecayable => DecayController;
		
		/// <summary>
		/// Makes Uncover-type template conversion run only once per deposit, even across saves.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "TC")]
		bool UncoveredTemplatesConverted;

		/// <summary>
		/// Ordered gathering entries, one per resource, walked round-robin by
		/// GetNextResourceGatheringData.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "GD")]
		List<PCResourceDepositGatheringData> ResourceGatheringDatas = new List<PCResourceDepositGatheringData>();

		/// <summary>
		/// Number of active scavenge requests; while above zero the during-scavenge effect is
		/// shown. It is serialized so OnGameLoaded can restore the effect.
		/// </summary>
		[SerializeField, JsonProperty(PropertyName = "SRC")]
		int ScavengeRequestsCount;

		/// <summary>
		/// Lookup by resource over the same entries as ResourceGatheringDatas. JSON does not save
		/// it, so OnGameLoaded rebuilds it from the list.
		/// </summary>
		[SerializeField, JsonIgnore]
		Dictionary<PCResource, PCResourceDepositGatheringData> ResourceGatheringDataByResource = new Dictionary<PCResource, PCResourceDepositGatheringData>();

		/// <summary>
		/// Spawned lazily by ActivateDuringScavengeEffectIfNecessary, toggled rather than
		/// recreated, and destroyed in OnDestroy.
		/// </summary>
		[JsonIgnore]
		GameObject DuringScavengeEffect;


		public void Initialize(PCResourceDeposit resourceDeposit, PCStructureInstance structureInstance)
		{
			ResourceDeposit   = resourceDeposit;
			StructureInstance = structureInstance;

			// Both sets are owned by this instance; the value-change subscription forwards every
			// amount change to this class's own events through OnResourceValueChanged.
			ResourceDepositsCollection                   =  ResourceSetFactory.Create(this);
			ResourceDepositsCollection.EventResourceValueChanged += OnResourceValueChanged;
			ReservedResources                            =  ResourceSetFactory.Create(this);
			// Reset before AddResources, because AddResources only accumulates into this total.
			InitialResourceAmountInDeposit               =  0;

			AddResources(ResourceDeposit.DepositResourcesList);
			
			// For a derelict building, each derelict module's resources are added on top of the
			// definition's resources and also count toward the initial total.
			PCBuildingInstance ownerOfDeposit = StructureInstance.GetStructureContent() as PCBuildingInstance;
			
			if (ownerOfDeposit is not null && ownerOfDeposit.Building.IsDerelict)
			{
				foreach (PCBuildingDerelictModule module in ownerOfDeposit.DerelictModulesController.DerelictModules)
				{
					AddResources(module.DataInstance.Resources);
				}
			}
			
			// A controller is created only when the asset defines rates, which is what
			// IsReplenishable and IsDecayable test.
			if (ResourceDeposit.Asset.Data.DepositReplenishRate.Any())
			{
				ReplenishController = GenericFactory.Create<PCResourceDepositInstanceReplenishController>(this);
				ReplenishController.Initialize(this);
			}
			
			if (ResourceDeposit.Asset.Data.DepositDecayRate.Any())
			{
				DecayController = GenericFactory.Create<PCResourceDepositInstanceDecayController>(this);
				DecayController.Initialize(this);
			}

			// Links both ways and parents this object to the structure before naming it after the
			// deposit id.
			StructureInstance.SetDepositInstance(this);
			SetParent(StructureInstance);
			
			name = ResourceDeposit.GetId();
			
			// Moves human-type resources to the front, so they come first in gathering order.
			ReorderDepositCollectionWithHumanTypeResourcesOnFront();
		}

		/// <summary>
		/// Empties the shared static result lists used by GetDepositsInRange and
		/// GetDepositsInWorld.
		/// </summary>
		public static void ClearStatics()
		{
			_DepositsInRange          ?.Clear();
			_DepositsInWorldCache     ?.Clear();
		}


		public override void OnDestroy()
		{
			// The load-event handler is removed only when the game controller allows OnDestroy
			// logic to run for this object.
			if(PCGameController.CanExecuteOnDestroyMethod(this))
			{
				GameManager.EventGameLoaded -= OnGameLoaded;
			}
			
			if (DuringScavengeEffect != null)
			{
				Destroy(DuringScavengeEffect);
			}

			base.OnDestroy();
		}


		/// <summary>
		/// Non-human amounts are scaled and rounded with Convert.ToInt32, which rounds halves to
		/// even: 10 × 1.5 gives 15, and 5 × 0.5 = 2.5 gives 2. Human-category amounts are never
		/// scaled.
		/// </summary>
		public void AddResources(PCResourceSet resourceSet, float notHumanResourcesMultiplicator = 1f)
		{
			foreach (KeyValuePair<PCResource,int> pair in resourceSet.ValueByResource)
			{
				int increasedAmount = pair.Key.IsHumanCategory() ? pair.Value : Convert.ToInt32(pair.Value * notHumanResourcesMultiplicator);
				
				ResourceDepositsCollection.AddResource(pair.Key, increasedAmount);
				InitialResourceAmountInDeposit += increasedAmount;
			}
		}

		public PCStructureInstance GetStructureInstance()
		{
			return StructureInstance;
		}

		public PCResourceDeposit GetResourceDeposit()
		{
			return ResourceDeposit;
		}

		public PCBuildingInstance GetBuildingInstance()
		{
			return StructureInstance.GetStructureContent() as PCBuildingInstance;
		}

		public void Dispose()
		{
			// A repeated dispose logs an error and returns, and OnDisposed repeats the same guard
			// for callers that use it directly.
			if (WasDisposed())
			{
				VMDebug.ErrorInstanceMultipleDispose(this.GetType());
				return;
			}

			OnDisposed();
		}

		public void OnDisposed()
		{
			if (WasDisposed())
			{
				VMDebug.ErrorInstanceMultipleDispose(this.GetType());
				return;
			}

			// Unhooks this instance from completion events of every request on the structure's
			// resource manager; entries that are null or destroyed are skipped.
			if (this.StructureInstance != null)
			foreach (PCLogisticRequest logisticRequest in this.StructureInstance.GetStructureResourceManager().Requests)
			{
				if (logisticRequest)
				{
					logisticRequest.EventRequestCompleted -= OnRequestFinished_TryRemoveDeposit;
				}
			}

			ResourceDeposit.OnInstanceDisposed(this);

			// Drops the one-shot listener that OnEmptyHeap may have attached.
			ResourceDepositsCollection.EventResourceValueChanged -= ResourceAddedToEmptyCollection;
			
			// The flag is set before the null check below, so a second call still reports a
			// repeated dispose even when StructureInstance is missing.
			Disposed = true;

			if (StructureInstance == null)
			{
				Debug.LogError("Resource deposit destroyed but StructureInstance == null");
				return;
			}

			// Each tile the structure covers is told to clear its reference to the disposed
			// deposit.
			foreach (PCTerrainGridTile tile in StructureInstance.OccupiedTiles)
			{
				tile.Content.ClearDisposedTileResource();
			}
		}

		public bool WasDisposed()
		{
			return Disposed;
		}

		public void OnGatheringCycleFinished()
		{
			// Spawns the optional explosion effect at the structure, then runs the emptiness
			// handling, which does nothing if resources remain.
			if (ResourceDeposit.Asset.ResourceExplosionEffect != null)
			{
				Instantiate(ResourceDeposit.Asset.ResourceExplosionEffect, StructureInstance.VisualPosition, Quaternion.identity);
			}
			
			OnEmptyHeap();
		}
		
		private void OnEmptyHeap()
		{
			if(!IsEmpty())
			{
				return;
			}

			// Removing before adding keeps at most one subscription, even if the deposit is
			// reported empty several times.
			ResourceDepositsCollection.EventResourceValueChanged -= ResourceAddedToEmptyCollection;
			ResourceDepositsCollection.EventResourceValueChanged += ResourceAddedToEmptyCollection;
			
			EventDepositEmpty?.Invoke(this);

			// Buildings that are deconstructed immediately on depletion get no "deposit cleared"
			// notification.
			if (!GetResourceDeposit().DefaultBuilding.DeconstructImmediatelyAfterDepositDepletion())
			{
				SendDepositClearedNotification();
			}
			
			RemoveIfEmpty();

			// Raised last, after RemoveIfEmpty may already have removed the deposit.
			EventNonSerializedHeapEmptyStateChanged?.Invoke(this);
		}

		private void SendDepositClearedNotification()
		{
			PCBuilding building = GetBuildingInstance().Building;

			// Nothing is sent for constructable buildings or for buildings that do not require a
			// deposit.
			if (building.IsConstructable() || !building.RequireResourceDeposit)
			{
				return;
			}

			// If a DepositCleared log is already stacked, this deposit is added to it and the
			// count is one more than the current stack: with 3 stacked entries the text shows 4.
			PCNotificationLog log = NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.DepositCleared);

			if (log)
			{
				log.Stack(out PCNotificationStackableEntity notificationStackableEntity,
				          LocalizationStaticKeys.LOGS_Log_DepositCleared,
				          new Dictionary<string, string>() { { "DepositClearsAmount", $"{log.StackedEntitiesCount + 1}" } })
				   .SetSource(GetStructureInstance(), notificationStackableEntity);
				return;
			}
			
			// Otherwise a new low-priority log is created with a count of 1, stacked with this
			// structure as its source and sent.
			log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_DepositCleared,
			                                                                     TerrainGridManager.ResourceGatheringWorkforceIcon,
			                                                                     ENotificationType.DepositCleared,
			                                                                     new Dictionary<string, string>() { { "DepositClearsAmount", 1.ToString() } })
			   .AsLow()
			   .Stack(out PCNotificationStackableEntity stackableEntity)
			   .SetSource(GetStructureInstance(), stackableEntity);
			
			NotificationManager.SendLog(log);
		}

		/// <summary>
		/// One-shot listener attached while the deposit is empty; the first change that leaves
		/// resources unsubscribes it and raises the empty-state event.
		/// </summary>
		private void ResourceAddedToEmptyCollection(PCResource resource, int valueChange)
		{
			if (IsEmpty())
			{
				return;
			}
			
			ResourceDepositsCollection.EventResourceValueChanged -= ResourceAddedToEmptyCollection;
			EventNonSerializedHeapEmptyStateChanged?.Invoke(this);
		}
		
		public void RemoveIfEmpty()
		{
			if (!IsEmpty())
			{
				return;
			}

			// Removal is considered when the deposit cannot replenish, when it decays, disappears
			// on depletion and its building cannot be deconstructed, or when a group that is
			// neither selectable nor allows derelicts contains it.
			if (IsReplenishable == false ||
			    IsDecayable && ResourceDeposit.Asset.Data.DisappearOnDeplation && GetBuildingInstance().Building.Asset.Data.Deconstructable == false ||
			    DepositGroupManager.Groups.Any(g => g.IsSelectable == false && g.IsDerelictsAllowed == false && g.DepositInstances.Contains(this)))
			{
				// The EmptyDeposit state replaces NoWorkforce, except for buildings that use
				// group-based deposit production.
				if (GetResourceDeposit().DefaultBuilding.Asset.Data.UseGroupForDepositProduction == false)
				{
					StructureInstance.StatesManager.AddState(PCStructureStateData.StructureState.EmptyDeposit);
					StructureInstance.StatesManager.RemoveState(PCStructureStateData.StructureState.NoWorkforce);
				}

				// Removal waits until the structure's own heaps are empty; otherwise
				// TryRemoveDeposit is attached once, through unsubscribe then subscribe, to
				// EventHeapEmpty.
				if (StructureInstance.GetStructureResourceManager().HeapManager.IsEmpty())
				{
					RemoveDeposit();
				}
				else
				{
					StructureInstance.GetStructureResourceManager().HeapManager.EventHeapEmpty -= TryRemoveDeposit;
					StructureInstance.GetStructureResourceManager().HeapManager.EventHeapEmpty += TryRemoveDeposit;
				}
			}
			else if (IsReplenishable && GetBuildingInstance().Building.Asset.Data.Deconstructable)
			{
				GetBuildingInstance().SetDeconstructable(true);
			}
		}

		private void OnRequestFinished_TryRemoveDeposit(PCLogisticRequest finishedRequest)
		{
			TryRemoveDeposit();
		}

		public void TryRemoveDeposit()
		{
			RemoveDeposit();
		}

		public void RemoveDeposit()
		{
			// Listeners are notified before the building and structure are changed, so they still
			// see the deposit attached.
			EventDepositRemove?.Invoke(this);

			// Removes the deferred handler that RemoveIfEmpty may have attached.
			StructureInstance.GetStructureResourceManager().HeapManager.EventHeapEmpty -= TryRemoveDeposit;

			PCBuildingInstance buildingInstance = GetBuildingInstance();

			if (buildingInstance != null)
			{
				// For non-constructable buildings the building is either removed at once, leaving
				// the structure with no content, or reverted to its default function with the
				// asset's deconstructable flag; the grid area is refreshed in both cases.
				if (buildingInstance.Building.IsConstructable() == false)
				{
					if (buildingInstance.Building.DeconstructImmediatelyAfterDepositDepletion())
					{
						buildingInstance.DeconstructBuildingImmediately();
						StructureInstance.SetStructureContent(EStructureType.Unknown, null);
					}
					else
					{
						buildingInstance.OverrideFunctionWithDefault();
						buildingInstance.SetDeconstructable(GetBuildingInstance().Building.Asset.Data.Deconstructable);
					}

					StructureInstance.RefreshGridArea();
				}
				else
				{
					// Constructable buildings only fall back to their default function.
					buildingInstance.OverrideFunctionWithDefault();
				}
			}

			StructureInstance.RemoveDeposit();

			EventNonSerializedDepositRemoved?.Invoke(this);
		}

		public void AddResource(string resource, int count)
		{
			ResourceDepositsCollection.AddResource(resource, count);
		}

		/// <summary>
		/// Passes the capacity as both amount and limit, so every resource with a replenish rate is
		/// topped up to full in one call.
		/// </summary>
		public void ReplenishAllResources()
		{
			if (!ReplenishController)
			{
				return;
			}

			foreach (var resourceProperties in ReplenishController.ReplenishRates)
			{
				var resource = resourceProperties.Key;
				int capacity = GetCapacity(resource, resourceProperties.Value);
				ReplenishResource(resource, capacity, capacity);
			}
		}

		public void ReplenishResource(PCResource resource, int count, int capacity)
		{
			// Example: with 30 present and capacity 100, a count of 20 adds 20 and a count of 90
			// adds 70. At or above capacity, nothing is added.
			var existingResourceValue = ResourceDepositsCollection.TryGetResourceValueById(resource.Asset.Data.ID);

			if (existingResourceValue >= capacity)
			{
				return;
			}

			var replenishAmount = Mathf.Min(count, capacity - existingResourceValue);

			ResourceDepositsCollection.AddResource(resource, replenishAmount);

			// If the resource had run out, gathering is switched back on in every group containing
			// this deposit that is not selectable or already has the resource marked active.
			if (existingResourceValue <= 0)
			{
				foreach (var depositGroup in DepositGroupManager.Groups.Where(g =>
					         g.DepositInstances.Contains(this) && (g.IsSelectable == false || g.Resources.FirstOrDefault(r => r.Resource == resource)?.Active == true)))
				{
					depositGroup.SetResourceGathering(resource, true, true);
				}
			}
		}

		public bool ContainsResource(PCResource resource)
		{
			return ResourceDepositsCollection.ContainsResource(resource);
		}

		/// <summary>
		/// Returns the stored amount minus reservations unless ignoreReserved is set, and 0 for an
		/// unknown resource. Example: 50 stored with 20 reserved gives 30. The result is not
		/// clamped, so reservations above the stock give a negative value.
		/// </summary>
		public int GetResourceAmount(PCResource resource, bool ignoreReserved = false)
		{
			int result;
			if (ResourceDepositsCollection.ValueByResource.TryGetValue(resource, out result))
			{
				if (!ignoreReserved && ReservedResources.ValueByResource.TryGetValue(resource, out int reservedValue))
				{
					result -= reservedValue;
				}

				return result;
			}

			return 0;
		}

		/// <summary>
		/// Only building archetypes that can be built now pass. If the deposit has a default
		/// building, the archetype must be it or one of the optional buildings.
		/// </summary>
		public bool CanPlaceStructure(IBuildableArchetype structureArchetype)
		{
			if (structureArchetype == null)
			{
				return false;
			}

			if (!structureArchetype.CanBuildNow())
			{
				return false;
			}

			if (structureArchetype.GetStructureType() == EStructureType.Building)
			{
				PCBuilding buildingArchetype = (PCBuilding)structureArchetype;

				if (buildingArchetype
				 && ResourceDeposit.DefaultBuilding
				 && !buildingArchetype.Equals(ResourceDeposit.DefaultBuilding)
				 && !ResourceDeposit.OptionalBuildingsList.Exists(a => a.Equals(buildingArchetype)))
				{
					return false;
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// True as soon as any resource in needs has a nonzero amount here; negative amounts count
		/// too.
		/// </summary>
		public bool HaveAnyResourcesInDepositByNeeds(PCResourceSet needs)
		{
			foreach (KeyValuePair<PCResource,int> need in needs.ValueByResource)
			{
				if (ResourceDepositsCollection.ValueByResource.ContainsKey(need.Key))
				{
					if (ResourceDepositsCollection.ValueByResource[need.Key] != 0)
					{
						return true;
					}
				}
			}

			return false;
		}

		public bool CheckHaveSomethingToScavengeNowInDepositGroup(IDepositGroup depositGroup, bool ignoreReserved)
		{
			foreach (KeyValuePair<PCResource,int> depositResource in ResourceDepositsCollection.ValueByResource)
			{
				PCResource resource = depositResource.Key;

				if (!resource)
				{
					continue;
				}

				// Reservations are ignored when asked, when there is no building, when its active
				// function is not scavenging, or when a waiting scavenge request already covers
				// the resource. Otherwise the free amount must be nonzero, and the group must list
				// the resource as active.
				if (GetResourceAmount(resource, ignoreReserved || StructureInstance.BuildingInstance == null ||
				                                StructureInstance.BuildingInstance.ActiveFunction is not PCBuildingFunctionScavenge scavengeFunction ||
				                                scavengeFunction.RequestProvider.Requests.Any(r => r is PCLogisticRequestScavenge scavengeRequest && scavengeRequest.ResourcesToScavenge.ContainsResource(resource) &&
				                                                                                   scavengeRequest.State == ELogisticRequestState.Waiting)) != 0
				 && depositGroup.Resources.FirstOrDefault(resData => resData.Resource == resource) is { Active: true } )
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Builds the products actually available from a wish list, optionally for one resource
		/// only. Each positive amount is capped by the deposit amount and by the free space in the
		/// target heap. Example: want 10, deposit 6, heap 17 of 20 gives min(3, 6) = 3. The amount
		/// is subtracted unless onlyCheck is set or supplies are undepletable.
		/// </summary>
		public PCResourceSet CalculateProducts(PCResourceSet potentialProducts, PCResourceHeapManager targetHeapManager, bool onlyCheck = false, PCResource onlyForResource = null)
		{
			PCResourceSet resultSet = ResourceSetFactory.Create();

			foreach (KeyValuePair<PCResource,int> potentialProductPair in potentialProducts.ValueByResource)
			{
				if (onlyForResource != null && potentialProductPair.Key != onlyForResource)
				{
					continue;
				}

				if (ResourceDepositsCollection.ContainsResource(potentialProductPair.Key) == true)
				{
					var depositResourceValue = ResourceDepositsCollection.ValueByResource[potentialProductPair.Key];
					var isNegativeValue      = depositResourceValue < 0;

					PCResourceHeap resourceHeap = null;
					
					if (targetHeapManager)
					{
						resourceHeap = targetHeapManager.GetHeapByResource(potentialProductPair.Key);
					}

					int resultValue = potentialProductPair.Value;
					
					if (resultValue > 0)
					{
						// A negative deposit amount is never used as a cap and never subtracted,
						// so it can supply any requested amount.
						if (!isNegativeValue && resultValue > depositResourceValue)
						{
							resultValue = depositResourceValue;
						}

						if (resourceHeap)
						{
							resultValue = Mathf.Min(resourceHeap.GetCapacity() - resourceHeap.HeapAmount, resultValue);
						}
					}

					if (resultValue > 0)
					{
						resultSet.AddResource(potentialProductPair.Key, resultValue);

						if (!isNegativeValue && !onlyCheck && ResourceDepositManager.AreSuppliesUnDepletable == false)
						{
							ResourceDepositsCollection.AddResource(potentialProductPair.Key, -resultValue);
							CallDepositValueChangeEventInTelemetry(potentialProductPair.Key, -resultValue);
						}
					}
				}
			}

			return resultSet;
		}

		/// <summary>
		/// Takes one resource, chosen round-robin, and sizes the amount as the smaller of its free
		/// deposit amount and the per-request capacity for the executor's citizen. The result
		/// records which gathering entry it came from.
		/// </summary>
		public PCResourceSet CalculateProducts(PCResourceHeapManager targetHeapManager, bool removeResource = true, bool iterateResource = true, PCResource onlyForResource = null,
		                                       PCLogisticRequestExecutor potentialExecutor = null)
		{
			PCResourceSet resultSet = ResourceSetFactory.Create();

			PCResourceDepositGatheringData gatheringData = GetNextResourceGatheringData(targetHeapManager, iterateResource, out int depositValue, onlyForResource);

			if (gatheringData != null)
			{
				int resultValue = Mathf.Min(depositValue, gatheringData.Resource.GetResourceRequestCapacity(potentialExecutor ? potentialExecutor.Citizen : null));

				resultSet.AddResource(gatheringData.Resource, resultValue);
				resultSet.ParentResourceGatheringData = gatheringData;

				// The amount is subtracted immediately only when no executor is given; with an
				// executor the set is a preview.
				if (removeResource && !potentialExecutor && ResourceDepositManager.AreSuppliesUnDepletable == false)
				{
					RemoveResourceAmountFromDeposit(gatheringData.Resource, resultValue);
				}
			}

			return resultSet;
		}

		/// <summary>
		/// Capacity - maximal allowed amount of resources in the deposit (including both SourceProperties and ScavengeProperties).
		/// </summary>
		public int GetCapacity(PCResource resource, PCDataResourceDepositsTuple.DepositReplenishRateTuple replenishRateData)
		{
			// Lookup order: the asset's maximum capacity, then the amount in the deposit
			// definition, then the replenish rate's second value. Example: no maximum entry, 40 in
			// the definition gives 40. With none of these, the result is 0.
			var maxCapacityTuple = ResourceDeposit.Asset.Data.DepositMaximumCapacity.FirstOrDefault(c => c.Item1 == resource.Asset.Data.ID);

			if (maxCapacityTuple != null)
			{
				return maxCapacityTuple.Item2;
			}

			if (ResourceDeposit.DepositResourcesList.ValueByResource.TryGetValue(resource, out int resourceValue))
			{
				return resourceValue;
			}

			// When the caller passes no rate, it is looked up among the replenish controller's
			// rates by resource id.
			if (replenishRateData == null && ReplenishController)
			{
				replenishRateData = ReplenishController.ReplenishRates.Values.FirstOrDefault(r => r.Item1 == resource.Asset.Data.ID);
			}

			if (replenishRateData == null)
			{
				return 0;
			}

			return replenishRateData.Item2;
		}

		private float GetResourcePercent(PCResource resource)
		{
			// Reservations are ignored here, so 25 of a capacity of 100 is 0.25 even if some of it
			// is promised. A zero capacity gives 0 instead of dividing.
			int capacity = GetCapacity(resource, null);

			if (capacity > 0)
			{
				return (float)GetResourceAmount(resource, true) / capacity;
			}

			return 0;
		}

		public float GetResourcePercent()
		{
			float result = 0f;

			// Averages the per-resource fractions over the resources in the deposit definition.
			// Example: 0.5 and 1.0 give 0.75. With no definition resources the result is 0.
			if (ResourceDeposit.DepositResourcesList.ValueByResource.Count > 0)
			{
				foreach (KeyValuePair<PCResource, int> resourceData in ResourceDeposit.DepositResourcesList.ValueByResource)
				{
					result += GetResourcePercent(resourceData.Key);
				}

				result /= ResourceDeposit.DepositResourcesList.ValueByResource.Count;
			}

			return result;
		}

		public List<PCResourceDepositGatheringData> GetHumanResourceDepositData()
		{
			InitializeResourceGatheringData();

			// Returns null rather than an empty list when there are no gathering entries;
			// otherwise it returns human-category entries that still have a positive amount.
			if (ResourceGatheringDatas.IsEmpty())
			{
				return null;
			}

			return ResourceGatheringDatas.Where(r => r.Resource.IsHumanCategory() && ResourceDepositsCollection.TryGetResourceValue(r.Resource) > 0).ToList();
		}

		private PCResourceDepositGatheringData GetNextResourceGatheringData(PCResourceHeapManager targetHeapManager, bool iterateResource, out int depositValue, PCResource onlyForResource = null)
		{
			InitializeResourceGatheringData();
			depositValue = 0;

			if (ResourceGatheringDatas.IsEmpty())
			{
				return null;
			}

			// The do-while starts at the cursor and visits each entry once, wrapping at the end,
			// until it is back at the cursor.
			var currentResourceIndex = NextResourceGatheringIndex;
			var genericCase          = onlyForResource == null;

			// When a specific resource is asked for but has no gathering entry, nothing is scanned
			// and null is returned.
			if (genericCase || ResourceGatheringDatas.Exists(r => r.Resource == onlyForResource))
			{
				PCResourceSet derelictModulesRequired = null;
				PCBuildingInstance buildingInstance = StructureInstance.GetStructureContent() as PCBuildingInstance;

				// Amounts locked by derelict modules are held back from gathering.
				if (buildingInstance is not null && buildingInstance.Building.IsDerelict)
				{
					derelictModulesRequired = buildingInstance.DerelictModulesController.LockedResources;
				}

				do
				{
					var resourceData   = ResourceGatheringDatas[currentResourceIndex];
					var currentResource = resourceData.Resource;

					if (genericCase || currentResource == onlyForResource)
					{
						int moduleDataRequiresValue = 0;

						if (derelictModulesRequired != null)
						{
							derelictModulesRequired.ValueByResource.TryGetValue(currentResource, out moduleDataRequiresValue);
						}

						ReservedResources.ValueByResource.TryGetValue(currentResource, out int reservedResourcesValue);

						// A resource with any reservation is skipped entirely, so the reserved
						// value subtracted below is always 0 and only module locks reduce the
						// amount.
						if (reservedResourcesValue == 0 && ResourceDepositsCollection.ValueByResource.TryGetValue(currentResource, out depositValue))
						{
							depositValue = depositValue - reservedResourcesValue - moduleDataRequiresValue;

							var isNegativeValue = depositValue < 0;
							var resourceHeap    = targetHeapManager ? targetHeapManager.GetHeapByResource(currentResource) : null;

							// The entry must be active and have a positive free amount, or a
							// negative stored amount.
							if (resourceData.IsActive() && (depositValue > 0 || isNegativeValue))
							{
								// With a target heap manager, the matching heap must exist and not
								// be full; without one, any eligible entry is taken.
								if (!targetHeapManager || resourceHeap && !resourceHeap.IsFull())
								{
									// The cursor moves just past the chosen entry, so the next
									// call starts with the following resource. Example: 3 entries,
									// cursor 1, entry 1 reserved and entry 2 eligible returns
									// entry 2 and sets the cursor to 0.
									if (iterateResource)
									{
										NextResourceGatheringIndex = currentResourceIndex + 1;
										if (NextResourceGatheringIndex == ResourceGatheringDatas.Count)
										{
											NextResourceGatheringIndex = 0;
										}
									}

									return resourceData;
								}
							}
						}
					}

					currentResourceIndex++;

					if (currentResourceIndex == ResourceGatheringDatas.Count)
					{
						currentResourceIndex = 0;
					}
				}
				while (currentResourceIndex != NextResourceGatheringIndex);
			}

			return null;
		}
		
		public void ReserveResources(PCResourceSet resourcesToReserve)
		{
			// Reservations accumulate; UnreserveResources is their counterpart.
			ReservedResources.AddFromAnother(resourcesToReserve);
		}

		public void UnreserveResources(PCResourceSet resourcesToReserve)
		{
			UnreserveResources(resourcesToReserve.GetValueByResourceData());
		}

		public void UnreserveResources(ValueByResourceData toUnreserveValueByResourceData)
		{
			ReservedResources.SubFromAnother(toUnreserveValueByResourceData);
			// Entries that drop to zero are removed; negative ones stay (alsoLessThenZero is false).
			ReservedResources.RemoveAllEmpty(alsoLessThenZero:false);
		}

		/// <summary>
		/// Removes each amount, clamped to what is left. Emptiness handling can be skipped with
		/// executeOnEmpty, and zero entries are pruned at the end.
		/// </summary>
		public void RemoveResourcesFromDeposit(PCResourceSet resourceSet, bool executeOnEmpty = true)
		{
			foreach (KeyValuePair<PCResource,int> pair in resourceSet.ValueByResource)
			{
				RemoveResourceAmountFromDeposit(pair.Key, pair.Value);
			}

			if (executeOnEmpty)
			{
				OnEmptyHeap();
			}

			// Passing true also prunes entries below zero, unlike the false used elsewhere.
			ResourceDepositsCollection.RemoveAllEmpty(true);
		}

		public void RemoveAllResourcesFromDeposit()
		{
			// Iterates over a copy, because removing amounts changes the live collection.
			ValueByResourceData resources = new ValueByResourceData();

			resources.AddFromAnother(ResourceDepositsCollection.GetValueByResourceData());

			foreach (KeyValuePair<PCResource, int> pair in resources)
			{
				RemoveResourceAmountFromDeposit(pair.Key, pair.Value);
			}

			// Negative entries were left untouched by the removal above and are dropped here by
			// the pruning with true.
			OnEmptyHeap();

			ResourceDepositsCollection.RemoveAllEmpty(true);
		}

		private void RemoveResourceAmountFromDeposit(PCResource resource, int amount)
		{
			// A missing resource only logs a warning with the centre tile coordinates.
			if (!ResourceDepositsCollection.ValueByResource.TryGetValue(resource, out int resourceValue))
			{
				Debug.LogWarning($"[{StructureInstance.CenterTile.GlobalIndex_X},{StructureInstance.CenterTile.GlobalIndex_Y}] {GameObjectName} ResourceDepositsCollection.ValueByResource doesn't contains: {resource}");
				return;
			}
			
			// Negative entries are never reduced.
			if(resourceValue < 0)
			{
				return;
			}
			
			// Clamps the removal to what is left: removing 8 from 5 removes 5, leaving 0.
			if (resourceValue - amount < 0)
			{
				amount = resourceValue;
			}

			ResourceDepositsCollection.AddResource(resource, -amount);
			CallDepositValueChangeEventInTelemetry(resource, -amount);
		}

		public virtual bool IsEmpty()
		{
			// Empty means the collection holds no resources as judged by HaveSomeResources.
			return !ResourceDepositsCollection.GetValueByResourceData().HaveSomeResources();
		}

		/// <summary>
		/// true if the deposit has been removed
		/// </summary>
		public virtual bool TryRemoveResource()
		{
			CanRemoveSourceNow();

			return false;
		}

		public virtual bool CanRemoveSourceNow()
		{
			// Removable only when both the deposit and the structure's heaps are empty.
			return IsEmpty() && StructureInstance.GetStructureResourceManager().HeapManager.IsEmpty();
		}

		#region Displayable Implementation

		#region IDisplayable Implementation

		public IConsumableArchetype GetConsumableArchetype()
		{
			return ResourceDeposit;
		}

		public string GetName()
		{
			return ResourceDeposit.GetNameKey().GetTranslationFromId();
		}

		public string GetDescription()
		{
			return ResourceDeposit.GetDescription();
		}

		#endregion

		public bool CanGatherNow()
		{
			// Both the deposit definition must allow gathering and this instance must not be
			// disposed.
			if (ResourceDeposit.CanGatherNow() == false)
			{
				return false;
			}

			if (WasDisposed())
			{
				return false;
			}

			return true;
		}

		public bool CanCreateNewDepositGroup()
		{
			// False when a group is centred on this structure's tile, or when a group selects
			// exactly one building and it is this structure's content.
			return !DepositGroupManager.Groups.Any(g => g.SelectedArea.GetCenterTile() == StructureInstance.CenterTile
			                                        || g.SelectedBuildings.Count == 1 && g.SelectedBuildings.First() == StructureInstance.GetStructureContent());
		}

		#endregion

		public virtual bool IsNaturalResource()
		{
			return ResourceDeposit.IsNaturalResource();
		}

		private void InitializeResourceGatheringData()
		{
			// Builds entries only when the list is null; the field initializer and saved data
			// normally provide a list.
			if (ResourceGatheringDatas != null)
			{
				return;
			}

			ResourceGatheringDatas = new List<PCResourceDepositGatheringData>();

			foreach (PCResource resource in ResourceDepositsCollection.ValueByResource.Keys)
			{
				CreateGatheringData(resource);
			}
		}

		private PCResourceDepositGatheringData CreateGatheringData(PCResource resource)
		{
			var gatheringData = GenericFactory.Create<PCResourceDepositGatheringData>(this);
			gatheringData.Initialize(resource);

			ResourceGatheringDatas.Add(gatheringData);
			// Dictionary.Add throws on a duplicate resource, so callers check the lookup before
			// creating an entry.
			ResourceGatheringDataByResource.Add(resource, gatheringData);

			return gatheringData;
		}

		public void RegisterGatheringGroup(IDepositGroup group, PCResource resource)
		{
			InitializeResourceGatheringData();

			// Creates the gathering entry on demand when the resource has none yet.
			if (!ResourceGatheringDataByResource.TryGetValue(resource, out var data))
			{
				data = CreateGatheringData(resource);
			}

			data.AddGroup(group);
		}

		public void UnregisterGatheringGroup(IDepositGroup group, PCResource resource)
		{
			// Unknown resources are ignored.
			if (ResourceGatheringDataByResource.TryGetValue(resource, out var data))
			{
				data.RemoveGroup(group);
			}
		}

		/// <param name="chosenTribe"> If you don't know which tribe to reward, simple method will be chosen automatically. </param>
		public void ConvertTemplateResources(PCCitizenTribe chosenTribe, int maxCountToConvert = int.MaxValue)
		{
			// Always uses the Scavenge reveal type with the given tribe.
			ConvertTemplateResources(PCResourceManager.TribeTemplateRevealType.Scavenge, chosenTribe, maxCountToConvert);
		}

		public void ConvertTemplateResources(PCResourceManager.TribeTemplateRevealType source, int maxCountToConvert = int.MaxValue)
		{
			// Passes no tribe, leaving the choice to the resource manager's parsing.
			ConvertTemplateResources(source, null, maxCountToConvert);
		}
		
		public void IncrementScavengeRequestsCount()
		{
			// Each increment must be matched by DecrementScavengeRequestsCount; the effect stays
			// visible until the count drops to zero or below.
			ScavengeRequestsCount ++;
			
			ActivateDuringScavengeEffectIfNecessary();
		}

		private void ActivateDuringScavengeEffectIfNecessary()
		{
			// Only shown while requests are active and the asset defines an effect. An existing
			// effect is reactivated rather than spawned again.
			if (ScavengeRequestsCount <= 0 || ResourceDeposit.Asset.ResourceDuringScavengeEffect == null)
			{
				return;
			}
				
			if (DuringScavengeEffect)
			{
				DuringScavengeEffect.SetActive(true);
				return;
			}
				
			DuringScavengeEffect = Instantiate(ResourceDeposit.Asset.ResourceDuringScavengeEffect, StructureInstance.VisualPosition, Quaternion.identity);
		}
		
		public void DecrementScavengeRequestsCount()
		{
			ScavengeRequestsCount --;
			
			if (ScavengeRequestsCount <= 0)
			{
				if(DuringScavengeEffect)
				{
					DuringScavengeEffect.SetActive(false);
				}
			}
		}
		
		private void ConvertTemplateResources(PCResourceManager.TribeTemplateRevealType source, PCCitizenTribe chosenTribe, int maxCountToConvert)
		{
			// Uncover conversion is marked done before any work, so later Uncover calls return at
			// once.
			if (source == PCResourceManager.TribeTemplateRevealType.Uncover)
			{
				if (UncoveredTemplatesConverted)
				{
					return;
				}

				UncoveredTemplatesConverted = true;
			}

			PCResourceSet moduleResources = null;
			PCBuildingInstance building   = StructureInstance.GetStructureContent() as PCBuildingInstance;

			if (building is not null && building.Building.IsDerelict)
			{
				moduleResources = building.DerelictModulesController.LockedResources;
			}
				
			// Filters template-category entries into a list first, because the loop modifies the
			// collection.
			foreach (KeyValuePair<PCResource, int> resource in ResourceDepositsCollection.ValueByResource.Where(r => r.Key.Category == ResourceManager.ResourceCategoriesAssets.TribeTemplateCategory).ToList())
			{
				// Proceeds only when the template parses to a tribe with the same reveal type as
				// the source and that tribe has a human resource.
				if (ResourceManager.TryParseTribeTemplateResource(resource.Key, chosenTribe, out PCCitizenTribe tribe, out var revealType) && source == revealType && ResourceManager.TryGetHumanResource(tribe, out PCResource humanResource))
				{
					switch (revealType)
					{
						case PCResourceManager.TribeTemplateRevealType.Uncover:
							// Moves up to maxCountToConvert from the template entry to the tribe's
							// human resource; the -1f factor takes the amount off the template.
							// Module-locked amounts are converted the same way, in full.
							int uncoverValue = Math.Min(maxCountToConvert, resource.Value);

							ResourceDepositsCollection.AddResource(resource.Key, uncoverValue, -1f);
							ResourceDepositsCollection.AddResource(humanResource, uncoverValue);
							
							if (moduleResources != null && moduleResources.ValueByResource.TryGetValue(resource.Key, out var derelictValue))
							{
								moduleResources.AddResource(resource.Key, derelictValue, -1f);
								moduleResources.AddResource(humanResource, derelictValue);
							}
							
							break;
						case PCResourceManager.TribeTemplateRevealType.Scavenge:
							// The module-locked share stays a template. Example: 10 template with
							// 4 locked converts 6; if the locks cover everything, nothing
							// converts.
							int scavengeValue = Math.Min(maxCountToConvert, resource.Value);

							if (moduleResources != null && moduleResources.ValueByResource.TryGetValue(resource.Key, out var requiredForModulesValue))
							{
								scavengeValue -= requiredForModulesValue;
							}
							
							if (scavengeValue > 0)
							{
								ResourceDepositsCollection.AddResource(resource.Key, scavengeValue, -1f);
								ResourceDepositsCollection.AddResource(humanResource, scavengeValue);

								// Reservations on the template are moved to the human resource in
								// full.
								if (ReservedResources.ValueByResource.TryGetValue(resource.Key, out int reservedResources))
								{
									ReservedResources.AddResource(resource.Key, reservedResources, -1f);
									ReservedResources.AddResource(humanResource, reservedResources);
								}

								// Pending scavenge requests for the template are retargeted to the
								// human resource. This assumes the active function is scavenging.
								foreach (var request in (StructureInstance.ProvideBuildingInstance.ActiveFunction as PCBuildingFunctionScavenge).RequestProvider.Requests.Where(r => r is PCLogisticRequestScavenge scavengeRequest && scavengeRequest.ResourcesToScavenge.ContainsResource(resource.Key)))
								{
									(request as PCLogisticRequestScavenge).ConvertTribeTemplate(resource.Key, humanResource);
								}

								// In each group with this deposit, gathering of the template is
								// switched off and the human resource inherits the template's
								// active flag.
								foreach (var depositGroup in DepositGroupManager.Groups.Where(g => g.DepositInstances.Contains(this) && g.Resources.Any(r => r.Resource == resource.Key)))
								{
									bool active = depositGroup.Resources.First(r => r.Resource == resource.Key).Active;
									depositGroup.SetResourceGathering(resource.Key, false, true);
									depositGroup.SetResourceGathering(humanResource, active, true);
								}
							}
							
							break;
					}
				}
			}

			// Zero entries left by the transfers are pruned from all three sets, and humans are
			// moved to the front again.
			ReservedResources.RemoveAllEmpty(alsoLessThenZero:false);
			ResourceDepositsCollection.RemoveAllEmpty(alsoLessThenZero:false);
			moduleResources?.RemoveAllEmpty(alsoLessThenZero:false);

			ReorderDepositCollectionWithHumanTypeResourcesOnFront();
		}

		private void ReorderDepositCollectionWithHumanTypeResourcesOnFront()
		{
			// Nothing to do for a single entry or when there are no humans.
			ValueByResourceData currentCollection = ResourceDepositsCollection.ValueByResource;
			
			if(currentCollection.Count <= 1 || currentCollection.HasAnyHumans() == false)
			{
				return;
			}

			PCResourceSet orderedSet = ResourceSetFactory.Create(this);

			// OrderByDescending on a bool puts human-type resources first, and the sort is stable,
			// so the other entries keep their order.
			currentCollection.Keys.OrderByDescending(resource => resource.IsHumanTypeResource()).ToList().ForEach(r => orderedSet.AddResource(r, currentCollection[r]));

			// Subtracting the copy zeroes every entry, pruning removes them, and re-adding
			// rebuilds the collection in the new order; this depends on the set keeping insertion
			// order. The temporary set is destroyed afterward.
			ResourceDepositsCollection.SubFromAnother(orderedSet);
			ResourceDepositsCollection.RemoveAllEmpty(alsoLessThenZero:false);
			ResourceDepositsCollection.AddFromAnother(orderedSet);

			DestroyImmediate(orderedSet);
		}
		
		public void TurnResourcesIntoQuestResources()
		{
			ResourceDepositsCollection.TurnResourcesIntoQuestResources();
		}

		private void CallDepositValueChangeEventInTelemetry(PCResource resource, int valueChange)
		{
			// Only deposits that started with at least 1 unit are reported, and only once the
			// telemetry host is initialized.
			bool tracked = InitialResourceAmountInDeposit >= 0 + 1;

			if (!TelemetryManager.HostIsInitialized || !tracked)
			{
				return;
			}

			PCCluster cluster = StructureInstance.ProvideBuildingInstance.ClusterInfo.Cluster;

			// When the structure has no cluster, the first cluster whose building range covers the
			// centre tile is used; with none found, the cluster name is empty.
			if (!cluster)
			{
				cluster = ClusterManager.GetState().Clusters.FirstOrDefault(c =>
					c.ClusterBuildingManager.IsInRange(StructureInstance.CenterTile));
			}

			// Reports the change together with the amount after it, the current tick and the game
			// time of day.
			int resultValue = ResourceDepositsCollection.TryGetResourceValue(resource);
			var data        = new
			{
				Daytime         = TelemetryManager.Telemetry_Daytime,
				DepositArcheype = ResourceDeposit.GetAssetID(),
				Resource        = resource.GetId(),
				ValueChange     = valueChange,
				Value           = resultValue,
				Cluster         = cluster ? cluster.GetClusterNameKeyId() : "",
				Tick            = TimeManager.CurrentTick,
			};
			TelemetryManager.TrySetEvent("deposit_value_changed", data);
		}

		#region Serialization

		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);

			// Post-load fixes run once the whole game has loaded, because the gathering entries
			// and the manager state they need may not be ready yet.
			lock (GameManager)
			{
				GameManager.EventGameLoaded += OnGameLoaded;
			}
		}

		private void OnGameLoaded()
		{
			// Unsubscribes first, so the handler runs only once per load.
			GameManager.EventGameLoaded -= OnGameLoaded;

			if(ResourceGatheringDataByResource == null)
			{
				ResourceGatheringDataByResource = new Dictionary<PCResource, PCResourceDepositGatheringData>();
			}
			else
			{
				ResourceGatheringDataByResource.Clear();
			}
			
			if (ResourceGatheringDatas == null)
			{
				return;
			}
			
			// Rebuilds the lookup from the saved list, logging and skipping null entries or
			// entries without a resource.
			foreach (var data in ResourceGatheringDatas)
			{
				if (data == null)
				{
					Debug.LogError(this + "->OnGameLoaded() - data == null!");
					continue;
				}

				if (data.Resource == null)
				{
					Debug.LogError(this + "->OnGameLoaded() - data.Resource == null!");
					continue;
				}

				ResourceGatheringDataByResource.Add(data.Resource, data);
			}

			// Restores the scavenge effect from the saved request count.
			ActivateDuringScavengeEffectIfNecessary();
		}

		#endregion
		
		#region Static
		
		/// <summary>
		/// Shared result buffers: every call clears and refills them, so a returned list is only
		/// valid until the next call.
		/// </summary>
		private static List<PCStructureInstance> _DepositsInRange          = new List<PCStructureInstance>();
		private static List<PCStructureInstance> _DepositsInWorldCache     = new List<PCStructureInstance>();
		
		public static IReadOnlyList<PCStructureInstance> GetDepositsInRange(PCBuilding                                     selectedBuilding,
		                                                                    PCBuildingManager                              buildingManager,
		                                                                    PCResourceDepositManager                       resourceDepositManager,
		                                                                    PCCluster                                      cluster,
		                                                                    PCWorldObjectGridCoords                        rangeOwnerCoords,
		                                                                    out PCBuildingRange.RangeData rangeData,
																			bool                                           includeHidden = true)
		{
			// Filters the deposits served by the building's functions by the building's full range
			// in the cluster, measured from rangeOwnerCoords, and returns that range through
			// rangeData.
			IReadOnlyList<PCStructureInstance> depositsInWorld = GetDepositsInWorld(selectedBuilding, buildingManager, resourceDepositManager, cluster, includeHidden);
			PCBuildingRange.RangeData buildingRange   = selectedBuilding.GetRange(cluster);
			
			_DepositsInRange.Clear();
			
			foreach (PCStructureInstance deposit in depositsInWorld)
			{
				if (PCWorldObjectController.IsInRange(buildingRange.FullRange, rangeOwnerCoords, deposit.GridCoords))
				{
					_DepositsInRange.Add(deposit);
				}
			}
			
			rangeData = buildingRange;

			return _DepositsInRange;
		}

		public static IReadOnlyList<PCStructureInstance> GetDepositsInWorld(PCBuilding selectedBuilding, PCBuildingManager buildingManager, PCResourceDepositManager resourceDepositManager, PCCluster cluster, bool includeHidden = true)
		{
			_DepositsInWorldCache.Clear();
			
			// Collects structures of every default-building instance of deposits tied to the
			// building's unlocked function modes. Null instances or structures are logged and
			// skipped, and hidden ones are left out when includeHidden is false.
			foreach (var function in selectedBuilding.Functions)
			{
				PCBuildingModeInstance relatedBuildingMode = function.RelatedBuildingMode;
				
				if (relatedBuildingMode.HasAnyFunctionDeposit && relatedBuildingMode.IsPerkLocked() == false)
				{
					foreach (PCResourceDeposit modeDeposit in relatedBuildingMode.FunctionDeposits)
					{
						foreach (PCBuildingInstance depositBuildingInstance in modeDeposit.DefaultBuilding.BuildingInstances)
						{
							if (depositBuildingInstance is null)
							{
								Debug.LogError("GetDepositsInWorld No buildingInstance for modeDeposit: " + modeDeposit);
								continue;
							}
							
							PCStructureInstance depositBuildingInstanceInstance = depositBuildingInstance.GetStructureInstance();
							
							if (depositBuildingInstanceInstance is null)
							{
								Debug.LogError("GetDepositsInWorld No structureInstance in " + depositBuildingInstance + " for modeDeposit: " + modeDeposit);
								continue;
							}
							
							if (!includeHidden && depositBuildingInstanceInstance.Visibility == EVisibility.Hidden)
							{
								continue;
							}
							
							_DepositsInWorldCache.Add(depositBuildingInstanceInstance);
						}
					}
				}
			}
			
			return _DepositsInWorldCache;
		}
		
		#endregion

		private void OnResourceValueChanged(PCResource resource, int value)
		{
			// Forwards collection changes to both the detailed and the instance-only events.
			EventResourceValueChanged?.Invoke(resource, value);
			EventNonSerializedDepositResourceValueChanged?.Invoke(this);
		}

		public int GetTotalResourcesPercent()
		{
			// Current total as a percentage of the initial total, clamped to 0–100. Example: 30
			// left of 120 gives 25.
			return Mathf.Clamp((int)((float)ResourceDepositsCollection.TotalAmount / InitialResourceAmountInDeposit * 100), 0, 100);
		}

		public IDepositGroup GetRelatedDepositGroup()
		{
			// Returns the first group containing this deposit, or null.
			return DepositGroupManager.Groups.FirstOrDefault(g => g.DepositInstances.Contains(this));
		}
		
		public bool IsReachable(Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null)
		{
			// Checks run in order and stop at the first failure: deep water, then high region,
			// then whether a scavenger receiver can reach the logistic point.
			return CheckUnderWaterReachability() &&
			       CheckHighRegionReachability() &&
			       CheckLogisticReachability(additionalReceiverCheck);
		}
		
		public bool CheckLogisticReachability(Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null)
		{
			// Reachable when the scavenge manager finds any closest receiver for the building's
			// logistic point, subject to the optional extra check.
			return ScavengeRequestsManager.GetClosestReceiverForLogisticPoint(GetBuildingInstance().GetStructureInstance().LogisticPoint,
			                                                                  false, 
			                                                                  true,
			                                                                  ERequestConstrain.Scavenger,
			                                                                  additionalReceiverCheck) != null;
		}
		
		public bool CheckHighRegionReachability()
		{
			return GetBuildingInstance().LogisticPoint.Tile.IsHighRegionAvailable();
		}

		public bool CheckUnderWaterReachability()
		{
			// Surface buildings always pass; otherwise deep water at the logistic point requires
			// the diving equipment tech to be unlocked.
			if (GetBuildingInstance().Building.Asset.Data.OnSurface)
			{
				return true;
			}
			
			//get building instance under deposit and check if it is under water

			if (GetBuildingInstance().LogisticPoint.Tile.IsDeepWater() == false)
			{
				return true;
			}

			return TechTreeManager.GetState().DivingEquipment.IsLocked() == false;
		}
		
		public bool CheckShallowWaterReachability()
		{
			// Same pattern for shallow water, gated by the scavenger swimming perk.
			if (GetBuildingInstance().Building.Asset.Data.OnSurface)
			{
				return true;
			}
			
			if (GetBuildingInstance().LogisticPoint.Tile.IsShallowWater() == false)
			{
				return true;
			}
			
			return TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked() == false;
		}
	}
}
