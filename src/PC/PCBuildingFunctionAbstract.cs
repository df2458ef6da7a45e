/*
 * Base class for the runtime behaviour of a building's function: it handles activation, pausing,
 * the needed-service state, and disposal. SetDataForInitialize links the function data, then
 * Initialize attaches the building instance, subscribes to service changes and calls the
 * OnInitialize hook. Activate and Deactivate raise or lower the resource storage limit only when
 * the active state actually changes, and Pause and Unpause act only when this is the building's
 * active function. Subclasses extend the behaviour through OnInitialize, OnPaused, OnUnpaused and
 * OnDisposing, and outside listeners follow the C# events. Disposal marks the instance, unhooks it
 * from its mode and building, pauses it, notifies listeners and destroys the object.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using IXRANEX;
using Zenject;
using static PC.PCBuildingManager;

namespace PC
{
    public abstract class PCBuildingFunctionAbstract : VMSerializableScriptableObject, IDisposableInstance
    {
        /// <summary>
        /// Maps each function type to its concrete class, one entry per type, so the map must grow
        /// whenever a new function class is added.
        /// </summary>
        public static SerializableDictionary<PCDataBuildingsModesTuple.EFunctionType, Type>
            BuildingModeFunctionTypeToClass =
                new SerializableDictionary<PCDataBuildingsModesTuple.EFunctionType, Type>
                {
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Default,
                        typeof(PCBuildingFunctionDefault)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Production,
                        typeof(PCBuildingFunctionResourceProduction)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ProductionRange,
                        typeof(PCBuildingFunctionRangeResourceProduction)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Shelter,
                        typeof(PCBuildingFunctionCitizenShelter)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Service,
                        typeof(PCBuildingFunctionCitizenService)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Warehouse,
                        typeof(PCBuildingFunctionResourceWarehouse)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ElectricityGenerator,
                        typeof(PCBuildingFunctionElectricityGenerator)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Immigration,
                        typeof(PCBuildingFunctionCitizenImmigration)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Shack,
                        typeof(PCBuildingFunctionCitizenShack)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.AccessPoint,
                        typeof(PCBuildingFunctionAccessPoint)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Scavenging,
                        typeof(PCBuildingFunctionScavenge)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Encampment,
                        typeof(PCBuildingFunctionEncampment)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp,
                        typeof(PCBuildingFunctionScavengerCamp)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.PolicePoint,
                        typeof(PCBuildingFunctionPolicePoint)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ExperienceGathering,
                        typeof(PCBuildingFunctionExperienceGathering)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ResourceGathering,
                        typeof(PCBuildingFunctionResourceGathering)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.Pier,
                        typeof(PCBuildingFunctionPier)
                    },
                    {
                        PCDataBuildingsModesTuple.EFunctionType.ProgressAction,
                        typeof(PCBuildingFunctionProgressAction)
                    },
                };
        
        /// <summary>
        /// Set at the start of OnDisposed and checked to reject a second dispose; serialized under
        /// a short JSON key like the members below.
        /// </summary>
        [SerializeField, JsonProperty("ISD")]
        private bool IsDisposed;
        /// <summary>
        /// Event backing fields are serialized too, under short keys, and are raised by the state
        /// changes below.
        /// </summary>
        [field: SerializeField, JsonProperty("EA")] public event Action EventActivated;
        [field: SerializeField, JsonProperty("EDA")] public event Action EventDeactivated;
        [field: SerializeField, JsonProperty("EP")] public event Action EventPaused;
        [field: SerializeField, JsonProperty("EU")] public event Action EventUnpaused;
        [field: SerializeField, JsonProperty("EC")] public event Action<PCCluster, PCCluster> EventSetCluster;
        [field: SerializeField, JsonProperty("ED")] public event Action<IDisposableInstance> EventDisposed;
        [field: SerializeField, JsonProperty("EPCR")] public event Action EventPrepareLogisticRequestRecieversToCancelRequests;
        [field: SerializeField, JsonProperty("ENSP")] public event Action EventNeededServiceProvided;
        [field: SerializeField, JsonProperty("ENSU")] public event Action EventNeededServiceUnprovided;

        /// <summary>
        /// Set by SetDataForInitialize; Initialize and nearly every member dereference it, so it
        /// must be set first.
        /// </summary>
        [field: SerializeField, JsonProperty( "F")] public PCBuildingFunction Function { get; private set; }
        [field: SerializeField, JsonProperty("BI")] public PCBuildingInstance BuildingInstance { get; private set; }

        public PCBuildingService NeededService => Function.ServiceNeeded;
        /// <summary>
        /// True when no service is needed, or when the structure lies in range of the needed
        /// service.
        /// </summary>
        [field: SerializeField, JsonProperty("ISP")] public bool IsNeededServiceProvided { get; private set; }

        [Inject]
        protected PCResourceManager ResourceManager;
        [Inject]
        protected PCBuildingManager BuildingManager;
        /// <summary>
        /// Starts paused, so the first Unpause call actually runs OnUnpaused and raises
        /// EventUnpaused.
        /// </summary>
        [SerializeField] private bool Paused = true;

        public bool IsPaused() => Paused;
        [field: SerializeField, JsonProperty("IA")] public bool IsActive { get; private set; } = false;

        /// <summary>
        /// Starts from the mode's EventLock data in Initialize and can be changed later through
        /// ChangeEventLockState.
        /// </summary>
        [field: SerializeField, JsonProperty("ELS")] public bool EventLockState { get; private set; } = false;

        public void SetDataForInitialize(PCBuildingFunction function)
        {
            Function = function;
        }

        /// <summary>
        /// The needed-service state is computed before subscribing, so later provided events are
        /// compared against a valid previous value.
        /// </summary>
        public void Initialize(PCBuildingInstance buildingInstance)
        {
            EventLockState = Function.RelatedBuildingMode.Asset.Data.EventLock;
            BuildingInstance = buildingInstance;
            this.SetParent(BuildingInstance);

            RefreshIsNeededServiceProvided();
            if (NeededService)
                BuildingInstance.ServiceProvidedEvent += OnServiceProvided;
            OnInitialize();
        }
        /// <summary>
        /// The storage tier limit is raised only on the inactive-to-active transition, so calling
        /// Activate twice does not raise it twice; EventActivated fires on every call.
        /// </summary>
        public void Activate()
        {
            if (!IsActive)
            {
                ResourceManager.IncreaseResourcesLimit(Function.RelatedBuildingMode.Asset.Data.StorageTier);
            }

            IsActive = true;
            EventActivated?.Invoke();
            // A function starts running only when the building is in a cluster, with scavenger
            // camps exempt from that requirement; otherwise it stays paused until SetCluster calls
            // Unpause.
            if (BuildingInstance.ClusterInfo.Cluster != null ||
                BuildingInstance.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                Unpause();
            }
        }
        /// <summary>
        /// Mirrors Activate: the limit is lowered only if the function was active. Without a
        /// building instance, the event and Pause are skipped, because Pause reads the building's
        /// active function.
        /// </summary>
        public void Deactivate()
        {
            if (IsActive)
            {
                ResourceManager.DecreaseResourcesLimit(Function.RelatedBuildingMode.Asset.Data.StorageTier);
            }

            IsActive = false;
            if (!BuildingInstance)
                return;
            EventDeactivated?.Invoke();
            Pause();
        }

        protected virtual void OnInitialize()
        {

        }

        /// <summary>
        /// Only the building's active function can be paused, unless ignoreActiveFunctionCheck
        /// skips that check; an already paused function does nothing.
        /// </summary>
        public void Pause(bool ignoreActiveFunctionCheck = false)
        {
            if (Paused == false)
            {
                if (ignoreActiveFunctionCheck || BuildingInstance.ActiveFunction == this)
                {
                    Paused = true;
                    OnPaused();
                    EventPaused?.Invoke();
                }
            }
        }

        protected virtual void OnPaused()
        {

        }

        public void Unpause()
        {
            // Unpausing has no bypass flag, so a function that is not the active one always stays
            // paused.
            if (Paused && BuildingInstance.ActiveFunction == this)
            {
                Paused = false;
                OnUnpaused();
                EventUnpaused?.Invoke();
            }
        }
        protected virtual void OnUnpaused()
        {

        }

        /// <summary>
        /// Asks the structure's function-influence cache whether it lies within range of the needed
        /// service.
        /// </summary>
        private void RefreshIsNeededServiceProvided()
        => IsNeededServiceProvided = NeededService == null ||
         BuildingInstance.GetStructureInstance().FunctionsInfluencesCache.IsInRangeOfService(NeededService);

        /// <summary>
        /// Reacts only to the needed service's id, and raises an event only when the provided state
        /// actually flips, so repeated notifications with no change stay silent.
        /// </summary>
        private void OnServiceProvided(string serviceId, bool provided)
        {
            if (NeededService && serviceId == NeededService.GetId())
            {
                bool oldValue = IsNeededServiceProvided;
                RefreshIsNeededServiceProvided();
                if (oldValue != IsNeededServiceProvided)
                {
                    if (IsNeededServiceProvided)
                        EventNeededServiceProvided?.Invoke();
                    else
                        EventNeededServiceUnprovided?.Invoke();
                }
            }
        }

        public virtual int GetProductionPoints()
        {
            return Function.GetProductionPoints();
        }

        public virtual int GetWorkforceSlots()
        {
            return Function.GetWorkforceSlots();
        }

        /// <summary>
        /// Changing cluster always tries to unpause, and then passes both the new and the old
        /// cluster to listeners.
        /// </summary>
        public virtual void SetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            Unpause();
            EventSetCluster?.Invoke(newCluster, oldCluster);
        }

        /// <summary>
        /// Base building capacity plus the trait modifier for function capacity, or plus 0 when the
        /// building has no traits manager.
        /// </summary>
        public int Capacity =>
            BuildingInstance.Building.GetCapacity() +
            (BuildingInstance.BuildingInstanceTraitsManager
                ? BuildingInstance.BuildingInstanceTraitsManager.GetIntModifier(Traits.EBuildingModifiers
                    .FunctionCapacity)
                : 0);
        /// <summary>
        /// Scales the mode's range by the traits' production range multiplier (1 without traits)
        /// and rounds; for example range 5 × 1.2 = 6.
        /// </summary>
        public int GetRange() 
            => Mathf.RoundToInt(
                Function.DefaultRange * (BuildingInstance.BuildingInstanceTraitsManager
                    ? BuildingInstance.BuildingInstanceTraitsManager.GetTotalProductionRangeModifier()
                    : 1));
        public bool IsVisibleStructure() => true;

        /// <summary>
        /// Dispose and OnDisposed both log and return on a repeated call.
        /// </summary>
        public void Dispose()
        {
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

            // Marked first, so listeners and OnDestroy see the instance as disposed while the
            // teardown below runs.
            IsDisposed = true;
            Function.RelatedBuildingMode.UnregisterFromBuildingInstancesWithActiveMode(BuildingInstance);
            if (NeededService)
                BuildingInstance.ServiceProvidedEvent -= OnServiceProvided;
            Pause();
            OnDisposing();
            EventDisposed?.Invoke(this);
            // The object is destroyed last, after subclasses and listeners have used it.
            DestroyImmediate(this);
        }

        public void PrepareLogisticRequestRecieversToCancelRequests()
        {
            EventPrepareLogisticRequestRecieversToCancelRequests?.Invoke();
        }

        protected virtual void OnDisposing()
        {

        }

        public void AddOnDisposedListener(Action<IDisposableInstance> listener)
        {
            EventDisposed += listener;
        }
        public void RemoveOnDisposedListener(Action<IDisposableInstance> listener)
        {
            EventDisposed -= listener;
        }
        public bool WasDisposed() => IsDisposed;
        
        /// <summary>
        /// A destroy without an earlier Dispose logs a message and disposes then, when the game
        /// controller allows OnDestroy logic to run.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed())
            {
                VMDebug.InstanceDestroyedWithoutDispose(this.GetType());
                Dispose();
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Tells the related mode, so whatever it tracks about locks is updated.
        /// </summary>
        public void ChangeEventLockState(bool locked)
        {
            EventLockState = locked;
            Function.RelatedBuildingMode.NotifyLockChanged();
        }
    }
}
